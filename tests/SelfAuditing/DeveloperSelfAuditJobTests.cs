using Google.Hpe.Service.Properties;
using Google.Hpe.Service.SelfAuditing;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Xunit;

namespace Google.Hpe.Service.Tests.SelfAuditing;

// The adb it makes is where the program looks for it, for the time of the test: no other test runs meanwhile.
[Collection(ProgramStages.Name)]
public class DeveloperSelfAuditJobTests
{
    /// <summary>
    /// The self-audit runs each certification test named (an unknown name is dropped) as its adb command on the game,
    /// and tiers the game by the tests that passed: here, on a device where the game is installed and starts but doesn't
    /// keep running, the lowest tier's tests pass and the next tier's fail.
    /// </summary>
    [Fact(Skip = BuildTimeConstants.IsDevEmulator ? null
        : "A job of the developer edition: dotnet test tests/Google.Hpe.Service.Tests.csproj -p:DevEmulator=true")]
    public async Task TheSelfAuditRunsTheCertificationTestsOnTheGameThroughAdbAndTiersTheGame()
    {
        // The emulator's adb, where the program finds it from its working folder (a shell script: not on Windows).
        var adb = Path.GetFullPath(AdbSettings.Default.AdbExecutable);
        Directory.CreateDirectory(Path.GetDirectoryName(adb)!);
        File.WriteAllText(adb, "#!/bin/sh\n# A device where the game is installed and starts, but doesn't keep running.\n" +
            "case \"$2\" in pm|monkey) exit 0;; *) exit 1;; esac\n");
        File.SetUnixFileMode(adb, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            await using var provider = BssServiceProviderTests.Create();
            // The dev tray's "self-audit" item opens the module's window, whose view model runs the tests through the
            // module's controller; the module makes its controller in the background when it is created.
            var module = provider.GetService<IDeveloperSelfAuditModule>();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            while (module.Controller == null)
            {
                await Task.Delay(20, timeout.Token);
            }

            var tests = module.Controller.ListTests().Select(t => t.Id).ToList();
            var outcome = await module.Controller.RunTestsAsync("com.example.game", tests.Append("gone").ToHashSet());

            Assert.Equal(new[] { TestStatus.Passed, TestStatus.Passed, TestStatus.Failed, TestStatus.Failed },
                tests.Select(id => outcome.TestOutcomes.Single(o => o.Id == id).Status));
            Assert.Equal(QualityTier.PlayableX86, module.Controller.GetGameTier(outcome).QualityTier);
            Assert.Equal(1, module.Controller.UniqueGameCombinationsCount);
        }
        finally
        {
            File.Delete(adb);
        }
    }
}
