using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Google.Play.Games.Logging;
using Microsoft.Win32;

namespace Google.Play.Games.Service.UI;

/// <summary>
/// Shows themed dialogs as modal windows on the main thread's dispatcher.
/// </summary>
public sealed class DialogService : IDialogService
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly Dispatcher _dispatcher;
    private volatile bool _enabled = true;

    /// <param name="dispatcher">The dispatcher of the main thread, where the windows are made.</param>
    public DialogService(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    /// <inheritdoc />
    public bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    /// <inheritdoc />
    public Task<DialogOutcome> ShowThemedDialogAsync(DialogModel model, CancellationToken cancellationToken = default)
    {
        if (!Enabled || cancellationToken.IsCancellationRequested)
        {
            _log.Info($"Not showing dialog '{model.Header}': dialogs are disabled or the request was cancelled.");
            return Task.FromResult(DialogOutcome.None);
        }

        // On the main thread before its dispatcher runs (the launch stages' error dialogs) nothing would pump a queued
        // request, so the dialog is shown at once; its modal loop pumps the messages. Once the dispatcher runs (it then
        // is the thread's synchronization context), the request is queued and the caller goes on.
        if (_dispatcher.CheckAccess() && SynchronizationContext.Current is not DispatcherSynchronizationContext)
        {
            return Task.FromResult(ShowOnMainThread(model, cancellationToken));
        }

        return _dispatcher.InvokeAsync(() => ShowOnMainThread(model, cancellationToken)).Task;
    }

    /// <inheritdoc />
    public Task<string?> ShowSaveFileDialogAsync(SaveFileDialogContext context)
    {
        if (!Enabled)
        {
            _log.Info($"Not showing save dialog '{context.Title}': dialogs are disabled.");
            return Task.FromResult<string?>(null);
        }

        return _dispatcher.InvokeAsync(() => ShowSaveFileDialog(context)).Task;
    }

    private static string? ShowSaveFileDialog(SaveFileDialogContext context)
    {
        // The dialog opens in the given folder only if it exists, so it is made first.
        Directory.CreateDirectory(context.InitialDirectory);
        var dialog = new SaveFileDialog
        {
            Title = context.Title,
            InitialDirectory = context.InitialDirectory,
            DefaultExt = context.DefaultExtension,
            AddExtension = context.AddExtension,
            OverwritePrompt = context.OverwritePrompt,
        };
        var saved = context.Owner is null ? dialog.ShowDialog() : dialog.ShowDialog(context.Owner);
        return saved == true ? dialog.FileName : null;
    }

    private static DialogOutcome ShowOnMainThread(DialogModel model, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return DialogOutcome.None;
        }

        var window = new ThemedDialogWindow(model);
        // Cancelling closes the dialog from any thread; the window is closed on its own thread.
        using var registration = cancellationToken.Register(
            () => window.Dispatcher.BeginInvoke(window.Close));
        _log.Info($"Showing dialog '{model.Header}'");
        window.ShowDialog();
        _log.Info($"Dialog '{model.Header}' closed with {window.Outcome}");
        return window.Outcome;
    }
}
