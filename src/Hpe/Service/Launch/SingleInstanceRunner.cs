using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.Launch;

/// <summary>
/// Ensures that a process is running on the current machine for the current user in the
/// current Windows session. Time between subsequent launches can be arbitrarily short.
/// New instances will transfer their command line arguments to the primary (first) process,
/// which will invoke a callback on the main dispatcher's thread.
/// There can be at most one instance of this object per Windows session.
/// </summary>
public sealed class SingleInstanceRunner : IDisposable
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly Dispatcher _mainDispatcher;
    private readonly string _kernelObjectNameSuffix;
    private readonly SecurityIdentifier _currentUserIdentifier;

    // Lifetime of these is managed by the runner
    private EventWaitHandle _primaryInstanceReadyEvent;
    private EventWaitHandle _commandLineArgsWrittenEvent;
    private MemoryMappedFile _memoryMappedFile;

    private AtomicInteger _state;

    /// <summary>Constructor.</summary>
    /// <param name="mainDispatcher"><see cref="Dispatcher"/> of the main thread.</param>
    /// <param name="kernelObjectNameSuffix"><see cref="KernelObjectNameSuffix"/> to use.</param>
    /// <exception cref="PlatformNotSupportedException">
    /// thrown when current user identifier cannot be ascertained
    /// </exception>
    public SingleInstanceRunner(
        Dispatcher mainDispatcher,
        KernelObjectNameSuffix kernelObjectNameSuffix)
    {
        _mainDispatcher = Require.NotNull(mainDispatcher);
        // An empty suffix would make all three kernel object names collide with any other
        // empty-suffix use, so it is rejected.
        _kernelObjectNameSuffix = Require.NotEmpty(kernelObjectNameSuffix.Suffix);

        var currentUserIdentity = WindowsIdentity.GetCurrent();

        // Setting the thread principal is best-effort; security failures are ignored.
        try
        {
            // WindowsPrincipal can throw SecurityException under a restricted policy. Only the
            // thread principal is skipped in that case; the user SID is still read below.
            Thread.CurrentPrincipal = new WindowsPrincipal(currentUserIdentity);
        }
        catch (SecurityException)
        {
        }

        _currentUserIdentifier = currentUserIdentity.User;

        if (_currentUserIdentifier == null)
        {
            _log.Fatal($"System does not support authentication");
            // Marked Disposed before throwing so a later Dispose returns early without touching
            // handles.
            _state.Value = (int)InternalState.Disposed;
            throw new PlatformNotSupportedException("System does not support authentication");
        }
    }

    /// <summary>
    /// These single-letter prefixes keep the file and the two event names distinct under the shared
    /// suffix.
    /// </summary>
    private string MemoryMappedFileName => "M." + _kernelObjectNameSuffix;
    private string PrimaryInstanceReadyEventName => "F." + _kernelObjectNameSuffix;
    private string CommandLineArgsWrittenEventName => "C." + _kernelObjectNameSuffix;

    /// <summary>Starts the runner and decides if this process is the Primary instance.</summary>
    /// <returns><see cref="SingleInstanceState"/> to indicate the instance's role.</returns>
    public SingleInstanceState Start()
    {
        // Start may run only once; any second call fails this check.
        Check.True(_state.CompareAndSet((int)InternalState.NotStarted, (int)InternalState.Starting));

        var eventSecurity = new EventWaitHandleSecurity();
        // FullControl is granted only to the current user's SID, so a different user's process
        // cannot open these objects.
        eventSecurity.AddAccessRule(new EventWaitHandleAccessRule(
            _currentUserIdentifier,
            EventWaitHandleRights.FullControl,
            AccessControlType.Allow));

        // Creating the ready event doubles as the ownership test. Whoever creates it first is the
        // primary instance; later callers open the existing one.
        _primaryInstanceReadyEvent = EventWaitHandleAcl.Create(
            false,
            EventResetMode.AutoReset,
            PrimaryInstanceReadyEventName,
            out bool wasCreatedSuccessfully,
            eventSecurity);

        // In a subsequent instance, this open handle is later waited on in
        // SendLaunchArgsToPrimaryInstance.
        if (!wasCreatedSuccessfully)
        {
            _state.Value = (int)InternalState.StartedAsSubsequentInstance;

            return SingleInstanceState.SubsequentInstance;
        }

        // The primary must be the creator of the written-event too. If that event already exists
        // without a ready-event, the state is inconsistent.
        if (!BuildCommandLineArgsWrittenEvent(eventSecurity))
        {
            _log.Fatal($"Unexpected partial ownership of event handles");
            throw new InvalidOperationException("Unexpected partial ownership of event handles");
        }

        var mmfSecurity = new MemoryMappedFileSecurity();
        mmfSecurity.AddAccessRule(new AccessRule<MemoryMappedFileRights>(
            _currentUserIdentifier,
            MemoryMappedFileRights.ReadWrite,
            AccessControlType.Allow));

        try
        {
            // 0x1000 is 4096 bytes, so all encoded arguments together must fit in one 4 KB view.
            // Writes past the end throw, and the sender reports failure.
            _memoryMappedFile = MemoryMappedFile.CreateNew(
                MemoryMappedFileName,
                0x1000,
                MemoryMappedFileAccess.ReadWrite,
                MemoryMappedFileOptions.None,
                HandleInheritability.None);
            mmfSecurity.ApplyTo(_memoryMappedFile);
        }
        catch (Exception e)
        {
            _log.Fatal($"Error creating mmap file for primary app instance: {e}");
            throw;
        }

        _state.Value = (int)InternalState.StartedAsPrimaryInstance;
        return SingleInstanceState.PrimaryInstance;
    }

    /// <summary>
    /// Starts listening to subsequent instances of launch args. Do not call prematurely,
    /// or handlers may be called before all other launch services are fully initialized.
    /// Must be called only once, after this process started as the primary instance.
    /// </summary>
    public void StartReceivingSubsequentLaunchArgs(Action<LaunchArgs> onLaunchArgsReceived)
    {
        // This only succeeds from StartedAsPrimaryInstance, so it fails in a subsequent instance
        // or on a second call.
        Check.True(_state.CompareAndSet(
            (int)InternalState.StartedAsPrimaryInstance,
            (int)InternalState.LaunchArgsReceiverStartedAsPrimaryInstance));

        // LongRunning gives the worker its own thread, since it blocks on kernel events for the
        // life of the process.
        Task.Factory.StartNew(
            () => DoCommandLineWorkerWork(onLaunchArgsReceived),
            TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// Invoked from subsequent instances only; transfers command line to primary instance.
    /// </summary>
    /// <param name="launchArgs">
    /// <see cref="LaunchArgs"/> built from command line. They will be delivered to primary
    /// instance, who will then notify observer of these args.
    /// </param>
    /// <returns>true for success, false for failure.</returns>
    public bool SendLaunchArgsToPrimaryInstance(LaunchArgs launchArgs)
    {
        Check.True(_state.Value == (int)InternalState.StartedAsSubsequentInstance);

        // The auto-reset ready event lets exactly one sender through per worker loop. This
        // serialises concurrent senders, and the 2 second wait bounds startup races.
        if (!_primaryInstanceReadyEvent.WaitOne(TimeSpan.FromSeconds(2)))
        {
            _log.Error(
                $"Timed out waiting for instance to be ready",
                $"so unable to perform command: {launchArgs.CommandLine}");

            return false;
        }

        // A subsequent instance must only open the written-event. Creating it here means no
        // primary is listening.
        if (BuildCommandLineArgsWrittenEvent())
        {
            _log.Error($"Unexpected ownership of kernel event for subsequent instance");
            _commandLineArgsWrittenEvent.Dispose();

            return false;
        }

        try
        {
            _memoryMappedFile = MemoryMappedFile.OpenExisting(
                MemoryMappedFileName,
                MemoryMappedFileRights.ReadWrite);

            // Layout: an Int32 count, then each argument as a length-prefixed string. The reader
            // in DoCommandLineWorkerWork decodes the same layout. Example: ["a","bc"] is written
            // as count 2, then 1 'a', then 2 'bc'.
            using var binaryWriter = new BinaryWriter(_memoryMappedFile.CreateViewStream());

            binaryWriter.Write(launchArgs.RawArgs.Count);

            foreach (var arg in launchArgs.RawArgs)
            {
                binaryWriter.Write(arg);
            }

            return true;
        }
        catch (Exception e)
        {
            _log.Error(
                $"Error sending command line {launchArgs.CommandLine} to primary instance: {e}");

            return false;
        }
        finally
        {
            // Allow worker thread to read length (bytes) followed by command line args
            _commandLineArgsWrittenEvent?.Set();
        }
    }

    /// <summary>Releases all resources used by this instance.</summary>
    public void Dispose()
    {
        // The state swap makes Dispose idempotent. A second call sees Disposed and returns.
        switch ((InternalState)_state.GetAndSet((int)InternalState.Disposed))
        {
            case InternalState.NotStarted:
            case InternalState.Disposed:
                return;

            case InternalState.LaunchArgsReceiverStartedAsPrimaryInstance:
                // Wakes the worker blocked in SignalAndWait. It then sees Disposed and exits
                // before the handles close.
                _commandLineArgsWrittenEvent.Set();
                break;
        }

        _primaryInstanceReadyEvent?.Close();
        _commandLineArgsWrittenEvent?.Close();
        _memoryMappedFile?.Dispose();
    }

    private enum InternalState
    {
        NotStarted,
        Starting,
        StartedAsPrimaryInstance,
        LaunchArgsReceiverStartedAsPrimaryInstance,
        StartedAsSubsequentInstance,
        Disposed
    }

    // Returns whether the event was newly created. The security descriptor only applies when
    // the event is created; subsequent instances open the existing event.
    private bool BuildCommandLineArgsWrittenEvent(EventWaitHandleSecurity eventSecurity = null)
    {
        // An auto-reset event: each Set releases the worker for exactly one message.
        _commandLineArgsWrittenEvent = EventWaitHandleAcl.Create(
            false,
            EventResetMode.AutoReset,
            CommandLineArgsWrittenEventName,
            out bool wasCreatedSuccessfully,
            eventSecurity);

        return wasCreatedSuccessfully;
    }

    private void DoCommandLineWorkerWork(Action<LaunchArgs> onLaunchArgsReceived)
    {
        try
        {
            _log.Info($"Command line worker started.");

            for (;;)
            {
                // SignalAndWait is critical since it allows another (blocked) instance to know
                // about our state, and start using the mmap file.
                WaitHandle.SignalAndWait(_primaryInstanceReadyEvent, _commandLineArgsWrittenEvent);

                // This covers the wake-up from Dispose, which is not a real message.
                if (_state.Value == (int)InternalState.Disposed)
                {
                    _log.Info($"Command line worker stopped.");
                    return;
                }

                string[] rawArgs;

                try
                {
                    using var binaryReader = new BinaryReader(_memoryMappedFile.CreateViewStream());

                    var numArgs = binaryReader.ReadInt32();

                    // A negative count makes this allocation throw, and that is handled by the
                    // outer catch.
                    rawArgs = new string[numArgs];

                    for (var i = 0; i < numArgs; ++i)
                    {
                        rawArgs[i] = binaryReader.ReadString();
                    }
                }
                catch (EndOfStreamException)
                {
                    _log.Warn($"Command line worker received incomplete command line, ignored.");
                    continue;
                }

                // Invoke is synchronous, so the next sender is only admitted after the callback
                // returns on the main thread.
                _mainDispatcher.Invoke(onLaunchArgsReceived, new LaunchArgs(rawArgs));
            }
        }
        catch (Exception e)
        {
            // Errors caused by handles closing during Dispose are expected. They are logged as a
            // stop rather than rethrown.
            if (_state.Value == (int)InternalState.Disposed)
            {
                _log.Info($"Command line worker stopped.");
                return;
            }

            _log.Error($"Error from command line worker thread: {e:full}");
            throw;
        }
    }
}
