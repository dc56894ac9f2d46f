/*
 * View models for a dialog that lists several games as checkable options, with an optional
 * all-games option and two buttons. MultipleGamesDialogViewModel builds one unchecked
 * MultipleGamesOptionViewModel per SingleApp and reports the chosen button through RequestClose.
 * The all-games command pushes its state down to every option, while the per-game command pulls
 * the all-games state back up from the options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Hpe.Service.AppLibrary;
using Google.Play.Games.Service.UI;
using System.Windows.Input;
using Google.Play.Games.WpfUtils.ViewModels;

namespace Google.Hpe.Service.KiwiEmulator.DataWipeFix;

public class MultipleGamesDialogViewModel : BindableBase
{
    public string Title { get; }
    public string Text { get; }
    public int Width { get; }

    public ICommand PrimaryActionCommand { get; }
    public ICommand SecondaryActionCommand { get; }
    public ICommand HandleAllGamesOptionCommand { get; }
    public ICommand HandleIndividualGamesOptionCommand { get; }

    public MessageDialogButton PrimaryButton { get; }
    public MessageDialogButton SecondaryButton { get; }

    public List<MultipleGamesOptionViewModel> Games { get; }
    public bool HasAllGamesOption { get; }
    public string AllGamesOptionText { get; }

    private bool _isAllGamesOptionSelected;
    private readonly bool _isGamesListComplete;

    public MultipleGamesDialogViewModel(string title, string text, string primaryActionText, string secondaryActionText, int width, bool isGamesListComplete, List<SingleApp> games, string allGamesOptionText)
    {
        Title = title;
        Text = text;
        PrimaryButton = new MessageDialogButton { Content = primaryActionText };
        SecondaryButton = new MessageDialogButton { Content = secondaryActionText };
        PrimaryActionCommand = new RelayCommand(HandlePrimaryAction);
        SecondaryActionCommand = new RelayCommand(HandleSecondaryAction);
        Width = width;
        // Every option starts unchecked, and a game with no metadata or icon gets an empty image
        // source rather than null.
        Games = [.. games.Select((game) => new MultipleGamesOptionViewModel(game.PackageName, game.GetTitle(), game.GameMetadata?.AppIcon?.Url ?? "", false))];

        IsAllGamesOptionSelected = false;
        AllGamesOptionText = allGamesOptionText;
        _isGamesListComplete = isGamesListComplete;
        // The all-games option is offered only when its text is not null, empty or whitespace.
        HasAllGamesOption = !string.IsNullOrWhiteSpace(allGamesOptionText);
        HandleAllGamesOptionCommand = new RelayCommand(SynchronizeAllGamesOptionSelection);
        HandleIndividualGamesOptionCommand = new RelayCommand(UpdateSelectAllButton);
    }

    public event EventHandler<bool>? RequestClose;

    private void HandlePrimaryAction()
    {
        OnRequestClose(true);
    }

    private void HandleSecondaryAction()
    {
        OnRequestClose(false);
    }

    /// <summary>
    /// Subscribers receive true for the primary button and false for the secondary one.
    /// </summary>
    protected virtual void OnRequestClose(bool dialogResult)
    {
        RequestClose?.Invoke(this, dialogResult);
    }

    public bool IsAllGamesOptionSelected
    {
        get => _isAllGamesOptionSelected; set
        {
            SetProperty(ref _isAllGamesOptionSelected, value);
        }
    }

    /// <summary>
    /// Recomputes the all-games flag after a single option changes. An empty Games list counts as
    /// all selected, because All returns true for no elements.
    /// </summary>
    private void UpdateSelectAllButton()
    {
        var isAllSelected = Games.All((game) => game.IsChecked);

        // If new games can be appended to the list after the uninstall flow has completed, opting out of one of the options would select the "Select All" option and opt the user into the new game.
        // To avoid this we never want to select the "Select All" option if there are new games in flight.
        if (isAllSelected && !_isGamesListComplete)
        {
            return;
        }

        // Clearing still happens even when the list is incomplete. For example, with two of three
        // games checked, isAllSelected is false and the flag is set to false.
        IsAllGamesOptionSelected = isAllSelected;
    }

    private void SynchronizeAllGamesOptionSelection()
    {
        // Copies the current flag onto every option, so this command must run after
        // IsAllGamesOptionSelected has been updated. Each assignment raises that option's own
        // change notification.
        Games.ForEach((option) => option.IsChecked = IsAllGamesOptionSelected);
    }
}

/// <summary>
/// One checkable game row, keyed by package name, with the title and icon source shown to the user.
/// </summary>
public class MultipleGamesOptionViewModel : BindableBase
{
    public string PackageName { get; }
    public string GameTitle { get; }
    public string ImageSource { get; }

    private bool _isChecked;

    public MultipleGamesOptionViewModel(string packageName, string gameTitle, string imageSource, bool isChecked)
    {
        PackageName = packageName;
        GameTitle = gameTitle;
        ImageSource = imageSource;
        IsChecked = isChecked;
    }

    public bool IsChecked
    {
        get => _isChecked; set
        {
            SetProperty(ref _isChecked, value);
        }
    }
}
