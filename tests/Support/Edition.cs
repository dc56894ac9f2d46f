using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;

namespace Google.Hpe.Service.Tests.Support;

/// <summary>
/// The edition the tests are built for (<see cref="BuildTimeConstants.IsDevEmulator"/>): its variant's stage is the
/// one the program's stage manager activates, and the jobs of the consumer edition's own modules run in it only.
/// </summary>
internal static class Edition
{
    /// <summary>The skip reason of a job whose modules run in the consumer edition's stage (GooglePlayGames) only.</summary>
    public const string? ConsumerOnly = BuildTimeConstants.IsDevEmulator
        ? "A job of the consumer edition: dotnet test tests/Google.Hpe.Service.Tests.csproj" : null;

    /// <summary>Activates the edition's variant, as the program's stage manager does (the host's IsDev).</summary>
    public static void Activate(ProgramStagesController controller)
    {
        if (BuildTimeConstants.IsDevEmulator)
        {
            controller.Activate<DevEmulator>();
        }
        else
        {
            controller.Activate<GooglePlayGames>();
        }
    }
}
