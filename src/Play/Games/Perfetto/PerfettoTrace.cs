using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Google.Play.Games.Logging;

namespace Google.Play.Games.Perfetto;

/// <summary>
/// Loads the Perfetto library once and connects this process to its tracing backends once.
/// </summary>
public sealed class PerfettoTrace : IPerfettoTrace
{
    private static readonly Logger _log = Logger.ForTag("Perfetto");

    private readonly object _lock = new();
    private PerfettoInterop? _interop;
    private int _initialized;

    /// <inheritdoc />
    public bool LoadTraceLib(string dllPath)
    {
        lock (_lock)
        {
            if (_interop != null)
            {
                return true;
            }

            if (string.IsNullOrEmpty(dllPath) || !File.Exists(dllPath))
            {
                _log.Warn($"Perfetto library not found at {dllPath}.");
                return false;
            }

            if (!NativeLibrary.TryLoad(dllPath, out var library))
            {
                _log.Warn($"Perfetto library at {dllPath} could not be loaded.");
                return false;
            }

            _interop = PerfettoInterop.TryBind(library);
            if (_interop == null)
            {
                _log.Warn($"Perfetto library at {dllPath} lacks the tracing functions.");
                NativeLibrary.Free(library);
                return false;
            }

            return true;
        }
    }

    /// <inheritdoc />
    public void Initialize(PerfettoInterop.BackendType backendType)
    {
        PerfettoInterop interop;
        lock (_lock)
        {
            if (_interop == null)
            {
                throw new InvalidOperationException("The Perfetto library is not loaded.");
            }

            interop = _interop;
        }

        if (Interlocked.Exchange(ref _initialized, 1) == 0)
        {
            interop.InitializeProducer(backendType);
            _log.Info($"Perfetto tracing started ({backendType}).");
        }
    }
}
