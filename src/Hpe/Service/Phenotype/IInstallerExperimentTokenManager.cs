namespace Google.Hpe.Service.Phenotype
{
    /// <summary>
    /// Manages the experiment token of the installer's experiments. No code of the program asks it for anything
    /// yet, so it has no members.
    /// </summary>
    public interface IInstallerExperimentTokenManager
    {
    }
}
