using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Xunit;

namespace Google.Hpe.Service.Tests.Support;

/// <summary>
/// The tests whose modules need the program's stages. The stages are process-wide and stay active once activated, so
/// these tests run one at a time after the parallel ones, among them the stages' own test, which needs them pending.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ProgramStages
{
    public const string Name = "program stages";

    /// <summary>Activates the stages of the production variant as the program's start does, up to EmulatorCompatible.</summary>
    public static void Activate()
    {
        var controller = new ProgramStagesController();
        controller.Activate<GooglePlayGames>();
        controller.Activate<Runnable>();
        controller.Activate<Visible>();
        controller.Activate<EmulatorCompatible>();
    }
}
