namespace Google.Play.Games.Perfetto;

/// <summary>
/// Tracing of this process with the Perfetto library, loaded at run time from its DLL.
/// </summary>
public interface IPerfettoTrace
{
    /// <summary>Loads the Perfetto library at <paramref name="dllPath"/>; false when it is missing or unusable.</summary>
    bool LoadTraceLib(string dllPath);

    /// <summary>
    /// Connects this process to the tracing backends in <paramref name="backendType"/>. Only after a successful
    /// <see cref="LoadTraceLib"/>; later calls do nothing.
    /// </summary>
    void Initialize(PerfettoInterop.BackendType backendType);
}
