using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Google.Hpe.Utils;
using Google.Play.Games.Feedback;
using Google.Play.Games.Feedback.LogFilesCollectors;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Protobuf;

namespace Google.Hpe.Service.Feedback
{
    /// <summary>
    /// The feedback window's model: the user's description for the current launch request, and sending it with
    /// what the collectors gather (their files zipped, the session and system info). Collection stops waiting
    /// after the properties' timeout, and the report is sent with what was gathered by then.
    /// </summary>
    public sealed class FeedbackViewModel : INotifyPropertyChanged, IDisposable
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IFeedbackUploader _feedbackUploader;
        private readonly Dispatcher _dispatcher;
        private readonly IReadOnlyList<ILogFilesCollector> _collectors;
        private readonly IIoOperations _ioOperations;
        private readonly IFeedbackViewModelProperties _properties;
        private readonly IRecorderLogger _recorderLogger;
        private readonly CancellationTokenSource _disposedSource = new();

        private LaunchFeedbackRequestData _request = new();
        private string _description = "";
        private string _status = "";
        private bool _isSending;

        public FeedbackViewModel(
            IFeedbackUploader feedbackUploader,
            Dispatcher dispatcher,
            IEnumerable<ILogFilesCollector> collectors,
            IIoOperations ioOperations,
            IFeedbackViewModelProperties properties,
            IRecorderLogger recorderLogger)
        {
            _feedbackUploader = Require.NotNull(feedbackUploader);
            _dispatcher = Require.NotNull(dispatcher);
            _collectors = Require.NotNull(collectors).ToList();
            _ioOperations = Require.NotNull(ioOperations);
            _properties = Require.NotNull(properties);
            _recorderLogger = Require.NotNull(recorderLogger);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string WindowTitle => _properties.WindowTitle;

        /// <summary>What the user wrote.</summary>
        public string Description
        {
            get => _description;
            set
            {
                _description = value ?? "";
                OnPropertyChanged(nameof(Description));
                OnPropertyChanged(nameof(CanSend));
            }
        }

        /// <summary>What the window tells of the sending under way or done; empty before.</summary>
        public string Status
        {
            get => _status;
            private set
            {
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        /// <summary>Whether there is a description and no report is being sent.</summary>
        public bool CanSend => !_isSending && !string.IsNullOrWhiteSpace(_description);

        /// <summary>
        /// Starts the collectors' slow work that does not depend on a request. A collector that fails is logged and
        /// left out of the rest.
        /// </summary>
        public Task InitializeAsync() => Task.Run(() =>
        {
            foreach (var collector in _collectors)
            {
                try
                {
                    collector.Initialize();
                }
                catch (Exception e)
                {
                    _log.Warn($"{collector.GetType().Name} not initialized: {e}");
                }
            }
        });

        /// <summary>
        /// Sets what the next report is about and clears the form.
        /// </summary>
        public void SetRequest(LaunchFeedbackRequestData request)
        {
            _request = Require.NotNull(request);
            Description = "";
            Status = "";
        }

        /// <summary>
        /// Collects and sends the report; true if the server took it. Never throws.
        /// </summary>
        public async Task<bool> SendAsync()
        {
            if (!CanSend)
            {
                return false;
            }

            SetSending(true);
            var directory = new DirectoryInfo(
                Path.Combine(Path.GetTempPath(), "feedback-" + Guid.NewGuid().ToString("N")));
            try
            {
                Status = "Collecting logs...";
                _ioOperations.CreateDirectory(directory.FullName);
                var output = new SessionDependentOutput();
                await CollectAsync(_request, directory, output);

                Status = "Sending...";
                // Off the UI thread: zipping the collected files may take a while.
                var request = _request;
                var uploadRequest = await Task.Run(() => BuildRequest(request, directory, output));
                if (!await _feedbackUploader.UploadFeedbackAsync(uploadRequest))
                {
                    Status = "Your feedback could not be sent. Please try again.";
                    return false;
                }

                _recorderLogger.LogInstantEvent(_properties.FeedbackSubmittedEventCode);
                Status = "Thank you for your feedback.";
                return true;
            }
            catch (Exception e)
            {
                _log.Error($"Feedback not sent: {e}");
                Status = "Your feedback could not be sent. Please try again.";
                return false;
            }
            finally
            {
                TryDeleteDirectory(directory.FullName);
                SetSending(false);
            }
        }

        public void Dispose()
        {
            _disposedSource.Cancel();
            foreach (var collector in _collectors)
            {
                collector.Dispose();
            }
        }

        /// <summary>
        /// Runs every collector at once; after the timeout (none when it is not positive) they are cancelled and
        /// no longer waited for, and the timeout is recorded.
        /// </summary>
        private async Task CollectAsync(
            LaunchFeedbackRequestData request, DirectoryInfo directory, SessionDependentOutput output)
        {
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_disposedSource.Token);
            var all = Task.WhenAll(_collectors.Select(c => CollectAsync(c, request, directory, output,
                cancellation.Token)));
            var timeoutMs = _properties.SystemInfoCollectionTimeoutMs;
            if (timeoutMs > 0 && await Task.WhenAny(all, Task.Delay(TimeSpan.FromMilliseconds(timeoutMs))) != all)
            {
                _log.Warn($"Log collection timed out after {timeoutMs} ms; sending what was collected.");
                _recorderLogger.LogInstantEvent(_properties.LogsCollectionTimeoutEventCode);
                cancellation.Cancel();
                return;
            }

            await all;
        }

        private static async Task CollectAsync(ILogFilesCollector collector, LaunchFeedbackRequestData request,
            DirectoryInfo directory, SessionDependentOutput output, CancellationToken ct)
        {
            try
            {
                // Off the UI thread: a collector may do slow work before its first await.
                await Task.Run(() => collector.CollectOutputAsync(request, directory, output, ct), ct);
            }
            catch (Exception e)
            {
                _log.Warn($"{collector.GetType().Name} collected nothing: {e}");
            }
        }

        private UploadFeedbackRequest BuildRequest(
            LaunchFeedbackRequestData request, DirectoryInfo directory, SessionDependentOutput output)
        {
            ByteString sessionInfo;
            using (output.SessionInfoMutex.On())
            {
                sessionInfo = output.SessionInfo.ToByteString();
            }

            return new UploadFeedbackRequest
            {
                Description = _description,
                FeedbackSource = _properties.FeedbackSource,
                WindowsOsVersion = _properties.WindowsOsVersion,
                LastLaunchedPackage = request.LastLaunchedDevPackage ?? "",
                PostGameSurveyPackageName = request.PostGameSurveyPackageName ?? "",
                PostGameSurveySessionId = request.PostGameSurveySessionId ?? "",
                FeedbackEntryPoint = request.FeedbackEntryPoint,
                SessionInfo = sessionInfo,
                SystemInfo = output.SystemInfo.ToByteString(),
                LogsZip = ByteString.CopyFrom(Zip(directory)),
            };
        }

        /// <summary>The files in <paramref name="directory"/>, zipped; empty if they can't be.</summary>
        private static byte[] Zip(DirectoryInfo directory)
        {
            var zipPath = directory.FullName + ".zip";
            try
            {
                ZipFile.CreateFromDirectory(directory.FullName, zipPath, CompressionLevel.Optimal, false);
                return File.ReadAllBytes(zipPath);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _log.Warn($"Collected logs not zipped: {e}");
                return Array.Empty<byte>();
            }
            finally
            {
                File.Delete(zipPath);
            }
        }

        private void TryDeleteDirectory(string path)
        {
            try
            {
                if (_ioOperations.DirectoryExists(path))
                {
                    _ioOperations.DeleteDirectory(path, recursive: true);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _log.Warn($"Feedback directory {path} not deleted: {e}");
            }
        }

        private void SetSending(bool isSending)
        {
            _isSending = isSending;
            OnPropertyChanged(nameof(CanSend));
        }

        /// <summary>Raised on the window's dispatcher, whichever thread changed the property.</summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (_dispatcher.CheckAccess())
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            else
            {
                _dispatcher.BeginInvoke(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
            }
        }
    }
}
