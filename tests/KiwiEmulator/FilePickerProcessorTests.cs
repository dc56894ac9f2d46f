using Google.Hpe.Scoping;
using Google.Hpe.Scoping.Tests;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.KiwiEmulator.FileTransfer;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.V1;
using Google.Play.Games.Service.Emulator.API;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Google.Hpe.Service.Tests.AppSession.AppSessionTests;
using ErrorCode = Google.Hpe.Service.V1.FilePickerFailureResult.Types.ErrorCode;

namespace Google.Hpe.Service.Tests.KiwiEmulator;

/// <summary>
/// A file picker request answered by the container's processor, with Windows' dialog, the emulator and the app session
/// as stand-ins.
/// </summary>
public class FilePickerProcessorTests
{
    private static readonly string Picked = Path.Combine(Path.GetTempPath(), "pick.png");

    [Fact]
    public async Task AnswersWithThePickedValidFile_TheErrorOfAnyOtherOutcome_OrNothingWhenNoFileIsPicked()
    {
        var (valid, dialogs) = await AnswerAsync("image/png", Picked, null, hasSession: true);
        Assert.Equal((new Uri(Picked).AbsoluteUri, null), (valid.FileUri, valid.FailureResult));
        Assert.Equal(("image/png (*.png)|*.png", "Game"), dialogs.Single());

        var (invalid, _) = await AnswerAsync("image/png", Picked, ErrorCode.InvalidFile, hasSession: true);
        Assert.Equal(("", ErrorCode.InvalidFile), (invalid.FileUri, invalid.FailureResult.ErrorCode));

        var (none, _) = await AnswerAsync("image/png", null, null, hasSession: true);
        Assert.Equal(("", null), (none.FileUri, none.FailureResult));

        var (unsupported, noDialog) = await AnswerAsync("text/plain", Picked, null, hasSession: true);
        Assert.Equal(ErrorCode.InvalidRequest, unsupported.FailureResult.ErrorCode);
        Assert.Empty(noDialog);

        var (noSession, _) = await AnswerAsync("image/png", Picked, null, hasSession: false);
        Assert.Equal(ErrorCode.InternalError, noSession.FailureResult.ErrorCode);
    }

    private static async Task<(FilePickerResponse, List<(string, string)>)> AnswerAsync(
        string mimeType, string? picked, ErrorCode? validation, bool hasSession)
    {
        var root = TestScope.CreateActive();
        var responses = new List<FilePickerResponse>();
        var dialogs = new List<(string, string)>();
        var ready = Stand.Of<IEmulatorReadyController>(("SendFilePickerResponseAsync", a =>
        {
            responses.Add((FilePickerResponse)a[0]!);
            return Task.FromResult(true);
        }));
        var emulator = Stand.Of<IEmulatorController>(("GetEmulatorReadyScope", _ => root.WhenActive().JustProvide(ready)));
        var session = Stand.Of<IAppSessionScope>(("get_Request", _ => new LaunchGameRequest { Title = "Game" }));
        var operations = Stand.Of<IFilePickerOperations>(
            ("ShowFileDialogAsync", a =>
            {
                dialogs.Add(((string)a[0]!, (string)a[1]!));
                return Task.FromResult(picked);
            }),
            ("ValidateFile", _ => validation));

        // The program's processor, with Windows' file dialog and file checks as the host.
        await using var provider = BssServiceProviderTests.Create(services => services.AddSingleton(operations));
        var processor = provider.GetService<IFilePickerProcessorFactory>().Create(
            new FilePickerRequest { RequestId = "req-1", PackageName = "com.game", MimeType = mimeType }, emulator,
            hasSession ? root.WhenActive().JustProvide(session) : Scoped<IAppSessionScope>.Invalidated);
        root.Adopt(processor);
        await processor.WaitForInvalidationAsync().WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal("req-1", responses.Single().RequestId);
        return (responses.Single(), dialogs);
    }
}
