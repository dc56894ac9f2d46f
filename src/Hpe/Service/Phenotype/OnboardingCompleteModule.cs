namespace Google.Hpe.Service.Phenotype
{
    /// <summary>
    /// The phenotype side of a completed onboarding. No code of the program asks it for anything yet, so it has
    /// no members.
    /// </summary>
    public sealed class OnboardingCompleteModule
    {
    }
}
