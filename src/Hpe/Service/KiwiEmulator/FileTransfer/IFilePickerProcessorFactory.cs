/*
 * Declares a factory that builds a FilePickerProcessor for one file picker request, given the
 * emulator controller and the scoped app session.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.V1;
using Google.Play.Games.Service.Emulator.API;

namespace Google.Hpe.Service.KiwiEmulator.FileTransfer;

/// <summary>
/// Factory for creating FilePickerProcessor instances.
/// </summary>
public interface IFilePickerProcessorFactory
{
    FilePickerProcessor Create(FilePickerRequest request, IEmulatorController emulatorController, Scoped<IAppSessionScope> appSessionScope);
}
