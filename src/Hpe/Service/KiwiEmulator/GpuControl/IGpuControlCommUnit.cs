using Google.Play.Games.Observables;

namespace Google.Hpe.Service.KiwiEmulator.GpuControl
{
    /// <summary>
    /// Defines the Gpu Control communication layer between the game PC server and the guest VM.
    /// </summary>
    public interface IGpuControlCommUnit
    {
        /// <summary>
        /// Gets the port number. Meaningless if <see cref="Connected"/> is false.
        /// </summary>
        int Port { get; }

        /// <summary>
        /// Gets whether the two ends vGPU Control connections are connected to each other.
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// Gets the vGPU Control Controller.
        /// </summary>
        IGpuControlCommController Controller { get; }

        /// <summary>
        /// Gets the Gpu Control Communication state.
        /// </summary>
        IStateObservable<GpuControlCommState> ObservableGpuControlCommState { get; }
    }
}
