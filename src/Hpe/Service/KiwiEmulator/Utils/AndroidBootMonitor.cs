/*
 * Tails an Android guest log file and turns recognized lines into events and a growing set of
 * boot-failure patterns. StartAsync links the caller's token and runs MonitorLogFileAsync, which
 * calls CheckLogsAsync every 100 ms until it is cancelled or a line matches a pattern that needs a
 * wipe. CheckLogsAsync reads every line available so far from one shared StreamReader under a
 * semaphore. The reader keeps its position between calls, so a line is handled once whether the
 * polling loop or an outside caller reads it. Dispose cancels the loop and closes the reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using System.Threading;

namespace Google.Hpe.Service.KiwiEmulator.Utils
{
    public class AndroidBootMonitor : IAndroidBootMonitor
    {
        private static readonly Logger _log = Logger.For<AndroidBootMonitor>();
        /// <summary>
        /// The reader's position carries over between CheckLogsAsync calls, so each call only sees
        /// lines appended since the previous read reached end of data.
        /// </summary>
        private readonly StreamReader _streamReader;
        private readonly IList<string> _bootFailureLogPatternsNeedingWipe;
        /// <summary>
        /// Order matters: the first pair whose Pattern a line contains is used, and a ProgressValue
        /// of zero or less raises no progress event.
        /// </summary>
        private readonly IList<(string Pattern, int ProgressValue)> _bootProgressLogPatterns;
        /// <summary>
        /// Failure patterns seen across all calls, exposed as BootFailureLogs; a pattern seen
        /// several times is stored once.
        /// </summary>
        private readonly HashSet<String> _bootFailureLogs = new HashSet<string>();
        private readonly int _logsPollingDelay = 100;
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Allows one CheckLogsAsync at a time, so the polling loop and direct callers never read
        /// the shared reader concurrently.
        /// </summary>
        private readonly SemaphoreSlim _logFileLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// These patterns are only recorded and logged; unlike the wipe patterns they neither stop
        /// monitoring nor raise an event.
        /// </summary>
        private static readonly string[] _bootFailureLogPatterns = new[]
        {
            "Failure starting system services",
            "DEBUG   : Cmdline: /system/bin/surfaceflinger",
            "Unable to generate SkSurface",
            "no suitable EGLConfig found, giving up",
            "Invalid SIT",
            "Wrong SIT",
            "recover_data",
            "recover_dentry",
            "recover_inode"
        };

        private static readonly string _acpiDaemonReadyPattern= "Waiting for power button down event";
        private static readonly string _doubleFaultPanicPattern = "traps: PANIC: double fault";
        private static readonly string _kernelPanicPattern = "Kernel panic -";
        /// <summary>
        /// Matches a successful mount of /data and captures the type= value up to the next comma or
        /// parenthesis, e.g. "__mount(source=x,target=/data,type=ext4,flags=0)=0: Success" gives
        /// "ext4".
        /// </summary>
        private static readonly Regex _dataMountRegex = new Regex(@"__mount\(.*target=/data.*type=(?<fstype>[^,\)]+).*?\)=0:\s*Success\s*$",RegexOptions.Compiled);
        public ISet<string> BootFailureLogs => _bootFailureLogs;
        public event EventHandler AndroidWipeRequired;
        public event EventHandler<BootProgressUpdateEventArgs> BootProgressUpdated;
        public event EventHandler GuestAcpiDaemonReady;
        public event EventHandler DoubleFaultPanic;
        public event EventHandler KernelPanic;
        public event EventHandler<string> UserdataFsDetected;

        private static Stream CreateFileStream(string logFilePath)
        {
            Require.NotEmpty(logFilePath);
            // FileShare.ReadWrite lets the log be opened while another process still holds it open
            // for writing.
            return new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        public AndroidBootMonitor(
            string logFilePath,
            IList<string> bootFailureLogPatternsNeedingWipe,
            IList<(string Pattern, int ProgressValue)> bootProgressLogPatterns)
            : this(CreateFileStream(logFilePath),
                    bootFailureLogPatternsNeedingWipe,
                    bootProgressLogPatterns)
        {
        }

        /// <summary>
        /// The reader wraps the given stream, and Dispose closes it through the reader.
        /// </summary>
        internal AndroidBootMonitor(
            Stream stream,
            IList<string> bootFailureLogPatternsNeedingWipe,
            IList<(string Pattern, int ProgressValue)> bootProgressLogPatterns)
        {
            _streamReader = new StreamReader(stream);
            _bootFailureLogPatternsNeedingWipe = Require.NotNull(bootFailureLogPatternsNeedingWipe);
            _bootProgressLogPatterns = Require.NotNull(bootProgressLogPatterns);
        }

        public string UserdataFsType { get; private set; }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // StartAsync may run once per instance: the source is never cleared, so a second call
            // throws even after the first has finished.
            if (_cancellationTokenSource != null)
            {
                throw new InvalidOperationException("Boot monitor already started.");
            }
            _cancellationTokenSource = cancellationToken.CreateLinkedCancellationTokenSource();
            // This task completes only when monitoring stops, through cancellation, Dispose or a
            // wipe-requiring line.
            await MonitorLogFileAsync(_cancellationTokenSource.Token);
        }

        private async Task MonitorLogFileAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Only a wipe-requiring line returns true; a double fault returns false, so
                    // polling goes on.
                    if (await CheckLogsAsync(cancellationToken))
                    {
                        _log.Warn($"Disk corruption detected in Android log, stopping monitor.");
                        return;
                    }

                    // Cancellation during the delay throws OperationCanceledException, caught
                    // below so StartAsync still completes normally.
                    await Task.Delay(_logsPollingDelay, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                _log.Info("Monitoring loop exited due to cancellation");
            }
        }

        /// <summary>
        /// Reads lines until ReadLineAsync returns null at the current end of data and checks each
        /// line in order. Returns true only for a wipe-requiring line; every other outcome,
        /// including a caught exception, returns false.
        /// </summary>
        public async Task<bool> CheckLogsAsync(CancellationToken cancellationToken)
        {
            // Waiting happens before the try, so a cancelled wait never releases a semaphore it
            // did not acquire.
            await _logFileLock.WaitAsync(cancellationToken);
            try
            {
                // Matches from this batch join _bootFailureLogs only at the end or on a wipe, so
                // an exception partway through drops them.
                var matches = new HashSet<string>();
                while (await _streamReader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
                {
                    // One line can add several patterns.
                    matches.UnionWith(_bootFailureLogPatterns.Where(line.Contains));
                    var bootFailureLogPatternNeedingWipe = _bootFailureLogPatternsNeedingWipe
                        .Where(line.Contains)
                        .FirstOrDefault();
                    // Only the first wipe pattern in list order is recorded, and lines after this
                    // one are left unread in the reader.
                    if (!string.IsNullOrEmpty(bootFailureLogPatternNeedingWipe))
                    {
                        _log.Warn($"Boot failure log needing wipe: '{bootFailureLogPatternNeedingWipe}'");
                        _bootFailureLogs.Add(bootFailureLogPatternNeedingWipe);
                        // Merged here because the early return skips the merge at the end.
                        _bootFailureLogs.UnionWith(matches);
                        AndroidWipeRequired?.Invoke(this, EventArgs.Empty);
                        return true;
                    }

                    var bootProgressPattern =
                        _bootProgressLogPatterns.FirstOrDefault(pattern => line.Contains(pattern.Pattern));
                    // FirstOrDefault on a value tuple yields (null, 0) when nothing matches, so a
                    // zero value means no match.
                    if (bootProgressPattern.ProgressValue > 0)
                    {
                        BootProgressUpdated?.Invoke(this,
                            new BootProgressUpdateEventArgs(bootProgressPattern.ProgressValue));
                    }


                    var foundFsType = GetFilesystemTypeForSuccessfulDataMount(line);
                    if (foundFsType != null)
                    {
                        _log.Info($"Successfully mounted /data with filesystem type: {foundFsType}");
                        // A later successful /data mount line overwrites this value.
                        UserdataFsType = foundFsType;
                        UserdataFsDetected?.Invoke(this, foundFsType);
                    }

                    if(line.Contains(_acpiDaemonReadyPattern))
                    {
                        GuestAcpiDaemonReady?.Invoke(this, EventArgs.Empty);
                    }

                    if(line.Contains(_kernelPanicPattern))
                    {
                        KernelPanic?.Invoke(this, EventArgs.Empty);
                    }

                    // A double fault ends this batch early; the remaining lines are read on the
                    // next poll.
                    if (line.Contains(_doubleFaultPanicPattern))
                    {
                        DoubleFaultPanic?.Invoke(this, EventArgs.Empty);
                        return false;
                    }
                }

                foreach (var match in matches)
                {
                    _log.Info($"Boot failure log match: '{match}'");
                }

                _bootFailureLogs.UnionWith(matches);
            }
            catch (OperationCanceledException)
            {
                _log.Info($"Android boot monitoring canceled.");
            }
            catch (Exception e)
            {
                // Other errors are logged and swallowed, and the loop tries again on its next
                // poll.
                _log.Error($"Exception while scraping boot failure logs: '{e:full}'");
            }
            finally
            {
                _logFileLock.Release();
            }

            return false;
        }

        /// <summary>
        /// Returns null for an empty or non-matching line, otherwise the captured filesystem type.
        /// </summary>
        private string GetFilesystemTypeForSuccessfulDataMount(string logLine)
        {
            if (string.IsNullOrEmpty(logLine)) return null;
            var match = _dataMountRegex.Match(logLine);
            if (!match.Success) return null;
            return match.Groups["fstype"].Value;
        }

        public void Dispose()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            // Closing the reader also closes the underlying file stream.
            _streamReader?.Close();
        }
    }
}
