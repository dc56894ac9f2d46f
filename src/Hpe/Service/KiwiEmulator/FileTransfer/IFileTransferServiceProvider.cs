using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Jab;

namespace Google.Hpe.Service.KiwiEmulator.FileTransfer
{
    /// <summary>
    /// Registrations of the file picker module, which nothing asks for: it starts with the
    /// <see cref="EmulatorCompatible"/> stage, and the processor factory it hands each request to.
    /// Its <see cref="IFilePickerOperations"/> shows WPF dialogs and is registered by the WPF module.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IFilePickerProcessorFactory), typeof(FilePickerProcessor.Factory))]
    [Singleton(typeof(FilePickerModule))]
    [Transient(typeof(IEagerService<EmulatorCompatible>),
        typeof(SelfStartingEagerService<EmulatorCompatible, FilePickerModule>))]
    public interface IFileTransferServiceProvider
    {
    }
}
