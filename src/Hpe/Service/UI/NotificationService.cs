/*
 * Shows notice and splash-screen windows while a caller's task runs, and closes each window when
 * its task finishes. Each public method builds a view model and a window factory, then
 * ShowDialogForTask enforces the one-blocking-dialog rule and moves the work onto the UI thread.
 * ShowDialogForTaskOnMainThread closes any previous window that is still visible and creates the
 * new one. It then queues RunTaskAsync on the dispatcher and shows the window either modally or
 * modelessly. The last window, its type label and the blocking flag are state shared across calls.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Google.Hpe.Service.Dialogs;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.BattlestarEnvironment.API;

namespace Google.Hpe.Service.UI {
    public class NotificationService : INotificationService {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Kept so that the next notice can close this window when notices are chained; it is null
        /// if creating the window failed.
        /// </summary>
        private Window _lastDialogWindow;
        /// <summary>
        /// Holds the view model's ToString text and is used only to label log lines.
        /// </summary>
        private string _lastNoticeDialogType;
        private readonly Dispatcher _mainThreadDispatcher;
        private readonly IBattlestarEnvironment _battlestarEnvironment;

        /// Whether the last notice was blocking or not.
        private volatile bool _isShowingBlockingly;

        /// Create a notification service.
        ///
        /// param: mainThreadDispatcher The dispatcher corresponding to the main UI thread.
        /// param: battlestarEnvironment The config used to find the animated splash screen video source path.
        public NotificationService(
            Dispatcher mainThreadDispatcher,
            IBattlestarEnvironment battlestarEnvironment) {
            // Windows can only be created on this dispatcher's thread, and later calls detect that
            // thread with CheckAccess, so construction must happen on it too.
            Require.True(
                mainThreadDispatcher.CheckAccess(),
                "NotificationService must be created on the main thread");
            _mainThreadDispatcher = mainThreadDispatcher;
            _battlestarEnvironment = battlestarEnvironment;
        }

        public void ShowNoticeForTask(string text, Func<Task> taskToRun, bool blocking) {
            Require.NotNull(taskToRun);
            Require.NotNull(text);

            _log.Info($"Showing notice (text=\"{text}\"");
            var viewModel = new NoticeDialogViewModel(_battlestarEnvironment.ApplicationName, text);
            // The view model's ToString becomes the type label used in the log lines for this
            // notice.
            ShowDialogForTask(() => new NoticeDialogWindow(viewModel), taskToRun, viewModel.ToString(), blocking);
        }

        public void ShowAnimatedSplashScreen(Func<Task> taskToRun, bool blocking) {
            Require.NotNull(taskToRun);

            _log.Info($"Showing animated splash screen");
            var viewModel = new SplashScreenViewModel(
                SplashScreenViewModel.SplashScreenType.AnimatedSetupSplashScreen,
                _battlestarEnvironment.ApplicationName,
                _battlestarEnvironment.ContentDir);
            ShowDialogForTask(
                () => new AnimatedSetupSplashScreen(viewModel),
                taskToRun,
                viewModel.ToString(),
                blocking);
        }

        public void ShowSimplifiedSplashScreen(Func<Task> taskToRun, bool blocking) {
            Require.NotNull(taskToRun);

            _log.Info($"Showing simplified splash screen");
            var viewModel = new SplashScreenViewModel(
                SplashScreenViewModel.SplashScreenType.SimplifiedSetupSplashScreen,
                _battlestarEnvironment.ApplicationName,
                _battlestarEnvironment.ContentDir);
            ShowDialogForTask(
                () => new SimplifiedSetupSplashScreen(viewModel),
                taskToRun,
                viewModel.ToString(),
                blocking);
        }

        private void ShowDialogForTask(
            Func<Window> createWindowFunc, Func<Task> taskToRun, string noticeDialogType, bool blocking) {
            // Only allow one blocking dialog at a time
            if (_isShowingBlockingly) {
                throw new NotSupportedException(
                    "Cannot show a new notice over a current blocking notice whose task is still running");
            }
            _isShowingBlockingly = blocking;

            if (!_mainThreadDispatcher.CheckAccess()) {
                // Invoke passing the params to the method next since we can only create windows on the UI thread.
                Action<Func<Window>, string, Func<Task>, bool> invokeAction = ShowDialogForTaskOnMainThread;
                if (blocking) {
                    // Invoke waits for the UI thread, including its modal ShowDialog, so a
                    // blocking caller returns only after the task has ended; BeginInvoke queues
                    // the work and returns at once.
                    _mainThreadDispatcher.Invoke(
                        invokeAction, createWindowFunc, noticeDialogType, taskToRun, blocking);
                } else {
                    _mainThreadDispatcher.BeginInvoke(
                        invokeAction, createWindowFunc, noticeDialogType, taskToRun, blocking);
                }
                return;
            }
            ShowDialogForTaskOnMainThread(createWindowFunc, noticeDialogType, taskToRun, blocking);
        }

        private void ShowDialogForTaskOnMainThread(
            Func<Window> createWindowFunc, string noticeDialogType, Func<Task> taskToRun, bool blocking) {
            // Hide the last window if it's still there. This is strictly to support chained notices.
            if (_lastDialogWindow?.Visibility == Visibility.Visible) {
                _log.Info($"Hiding previous notice ({_lastNoticeDialogType}) for a new one");
                _lastDialogWindow.Close();
            }

            try {
                _lastNoticeDialogType = noticeDialogType;
                _lastDialogWindow = createWindowFunc();
                _log.Info($"Showing notice ({_lastNoticeDialogType}) for a new one");
            } catch (Exception e) {
                _lastDialogWindow = null;
                _log.Error($"Unable to show notice: {e:full}");
            }
            // Queued rather than awaited inline, so for a blocking notice RunTaskAsync runs inside
            // the message loop that ShowDialog starts below; if creation failed, a null window is
            // passed along.
            _mainThreadDispatcher.BeginInvoke(new Func<Func<Task>, Window, Task>(RunTaskAsync), taskToRun, _lastDialogWindow);
            // If the notice is blocking, show the dialog now. RunTaskAsync closes the dialog when the task is done.
            if (blocking) {
                // ShowDialog returns only once the window closes, normally from RunTaskAsync; when
                // creation failed, the null check skips it and the flag is cleared at once.
                _lastDialogWindow?.ShowDialog();
                _isShowingBlockingly = false;
            } else {
                _lastDialogWindow?.Show();
            }
        }

        /// <summary>
        /// Catches every exception from the task, so the error is logged and not rethrown, and the
        /// window is still closed in finally.
        /// </summary>
        private static async Task RunTaskAsync(Func<Task> taskToRun, Window dialogWindow) {
            try {
                await taskToRun();
            } catch (Exception e) {
                _log.Error($"Error while running notice task: {e:full}");
            } finally {
                // We must wait until here to unblock the caller to ensure the dialog is properly shown/hidden.
                if (dialogWindow?.IsVisible ?? false) {
                    dialogWindow.Close();
                }
            }
        }
    }
}
