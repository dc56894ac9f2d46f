namespace Google.Hpe.Service.Phenotype
{
    /// <inheritdoc />
    public sealed class InstallerExperimentTokenManager : IInstallerExperimentTokenManager
    {
    }
}
