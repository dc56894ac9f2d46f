/*
 * Packs crash-reporter annotations, the experiment flag snapshot, a texture cache path and
 * recorder test codes into a KiwiEmulatorProcessInvariants proto. It then writes that proto into
 * shared memory and exposes the memory's handle and size. Create builds the instance, and Dispose
 * releases the shared memory it owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.ProtobufUtils;
using Google.Play.Games.Service.CrashUploader.Api;

namespace Google.Hpe.Service.KiwiEmulator;

internal class ProcessInvariantsConfiguration : IDisposable
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly InvariantsSharedMemory? _processInvariantsSharedMemory;

    /// <summary>
    ///     Constructor used by unit tests to simulate existing SharedMemory without actually accessing the
    ///     underlying OS construct.
    /// </summary>
    /// <param name="sharedMemoryHandle">The shared memory handle, as an <see langword="nint" />.</param>
    /// <param name="sharedMemorySize">The shared memory size, in bytes.</param>
    internal ProcessInvariantsConfiguration(nint sharedMemoryHandle, int sharedMemorySize)
    {
        // This path holds no shared memory object, so only the given handle and size are exposed.
        SharedMemoryHandle = sharedMemoryHandle;
        SharedMemorySize = sharedMemorySize;
    }

    private ProcessInvariantsConfiguration(InvariantsSharedMemory processInvariantsSharedMemory)
    {
        // The handle and size are read once from the shared memory and kept, so they stay fixed
        // for this instance.
        _processInvariantsSharedMemory = Require.NotNull(processInvariantsSharedMemory);
        SharedMemoryHandle = processInvariantsSharedMemory.GetHandle();
        SharedMemorySize = processInvariantsSharedMemory.GetSize();
    }

    public nint SharedMemoryHandle { get; }
    public int SharedMemorySize { get; }

    public void Dispose()
    {
        _processInvariantsSharedMemory!.Dispose();
    }

    internal static ProcessInvariantsConfiguration Create(IBssCrashReporter crashReporter,
        ExperimentFlagSnapshot experimentFlagSnapshot,
        IRecorderState recorderState,
        EmulatorGraphicsSetting graphicsSetting)
    {
        _log.Info("Building emulator crash annotations.");
        var annotations = new Dictionary<string, string>();

        _log.Info("building process invariants configuration.");

        // Annotations are copied into a fresh dictionary. If the source repeats a key, a warning
        // is logged and the later value wins.
        foreach (var (key, value) in crashReporter.Annotations)
        {
            if (annotations.ContainsKey(key))
            {
                _log.Warn($"overwriting crash annotation {key} from {annotations[key]} to {value}");
            }

            annotations[key] = value;
        }

        KiwiEmulatorProcessInvariants processInvariants = new()
        {
            FlagSnapshot = experimentFlagSnapshot, StaticFlags = new StaticFlags()
        };

        // Null annotation values are stored as "(Unknown)".
        processInvariants.CrashAnnotations.Add(annotations.ToDictionary(kvp => kvp.Key,
            kvp => kvp.Value ?? "(Unknown)"));


        processInvariants.TestCodes = new TestCodes();
        processInvariants.TextureCachePath = graphicsSetting.TextureCachePath ?? "";
        // Each recorder test code is cast to long for the proto's repeated field.
        processInvariants.TestCodes.TestCode.AddRange(recorderState.GetTestCodes().Select(code => (long) code));

        // The returned instance owns the shared memory, and disposing it releases that memory.
        return new ProcessInvariantsConfiguration(InvariantsSharedMemory.CreateFromProto(processInvariants));
    }
}
