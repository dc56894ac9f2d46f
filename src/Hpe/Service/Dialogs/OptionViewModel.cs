/*
 * One checkable option in a multi-choice dialog. Id and Content are fixed at construction, and
 * IsChecked is updated through BindableBase's SetProperty so bindings can change it and observe
 * the change.
 */
using Google.Play.Games.WpfUtils.Localization;
using Google.Play.Games.WpfUtils.ViewModels;
using System.Windows;

namespace Google.Hpe.Service.Dialogs
{
    public class OptionViewModel(
        string id,
        string content,
        bool isChecked) : BindableBase
    {
        private bool _isChecked = isChecked;

        public string Content { get; } = content;

        public string Id { get; } = id;

        public bool IsChecked
        {
            get => _isChecked;
            set => SetProperty(ref _isChecked, value);
        }
    }
}
