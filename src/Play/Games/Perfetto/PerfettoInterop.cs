using System;
using System.Runtime.InteropServices;

namespace Google.Play.Games.Perfetto;

/// <summary>
/// The functions of the Perfetto SDK's C interface (its shared library build) that start tracing, bound to a
/// library loaded at run time.
/// </summary>
public sealed class PerfettoInterop
{
    /// <summary>The tracing backends a process can connect to (the SDK's backend bits).</summary>
    [Flags]
    public enum BackendType : uint
    {
        /// <summary>No backend.</summary>
        kUnspecifiedBackend = 0,

        /// <summary>Traces are collected inside this process.</summary>
        kInProcessBackend = 1 << 0,

        /// <summary>Traces go to the system tracing service.</summary>
        kSystemBackend = 1 << 1,
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr ArgsCreate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ArgsAction(IntPtr args);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void VoidAction();

    private readonly ArgsCreate _backendInitArgsCreate;
    private readonly ArgsAction _backendInitArgsDestroy;
    private readonly ArgsAction _inProcessInit;
    private readonly ArgsAction _systemInit;
    private readonly VoidAction? _trackEventInit;

    private PerfettoInterop(IntPtr library)
    {
        _backendInitArgsCreate = Bind<ArgsCreate>(library, "PerfettoProducerBackendInitArgsCreate");
        _backendInitArgsDestroy = Bind<ArgsAction>(library, "PerfettoProducerBackendInitArgsDestroy");
        _inProcessInit = Bind<ArgsAction>(library, "PerfettoProducerInProcessInit");
        _systemInit = Bind<ArgsAction>(library, "PerfettoProducerSystemInit");
        _trackEventInit = NativeLibrary.TryGetExport(library, "PerfettoTeInit", out var te)
            ? Marshal.GetDelegateForFunctionPointer<VoidAction>(te)
            : null;
    }

    /// <summary>
    /// Binds the functions of the library <paramref name="library"/>; null when it lacks one that starting
    /// tracing needs.
    /// </summary>
    public static PerfettoInterop? TryBind(IntPtr library)
    {
        try
        {
            return new PerfettoInterop(library);
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Connects the process to each backend in <paramref name="backends"/>, then starts track events.</summary>
    public void InitializeProducer(BackendType backends)
    {
        var args = _backendInitArgsCreate();
        try
        {
            if (backends.HasFlag(BackendType.kInProcessBackend))
            {
                _inProcessInit(args);
            }

            if (backends.HasFlag(BackendType.kSystemBackend))
            {
                _systemInit(args);
            }
        }
        finally
        {
            _backendInitArgsDestroy(args);
        }

        _trackEventInit?.Invoke();
    }

    private static T Bind<T>(IntPtr library, string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));
}
