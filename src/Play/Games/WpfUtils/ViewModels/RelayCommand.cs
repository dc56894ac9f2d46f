using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Google.Play.Games.Logging;

namespace Google.Play.Games.WpfUtils.ViewModels;

/// <summary>
/// A command that runs a view model's method; it can always execute.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly Func<Task> _execute;

    /// <param name="execute">Runs when the command executes.</param>
    public RelayCommand(Action execute)
    {
        ArgumentNullException.ThrowIfNull(execute);
        _execute = () =>
        {
            execute();
            return Task.CompletedTask;
        };
    }

    /// <param name="execute">Started when the command executes; a failure of its task is logged.</param>
    public RelayCommand(Func<Task> execute)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    }

    /// <summary>
    /// Never raised: the command can always execute.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    /// <inheritdoc />
    public bool CanExecute(object? parameter) => true;

    /// <inheritdoc />
    public async void Execute(object? parameter)
    {
        // A command's caller (a button) can't await it, so a failure is logged here instead of being lost.
        try
        {
            await _execute();
        }
        catch (Exception e)
        {
            _log.Error($"Command failed: {e:full}");
        }
    }
}
