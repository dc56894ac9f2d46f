/*
 * View model for a dialog with a title, text, a list of checkable options and two buttons. Each
 * button's command raises RequestClose with true for the primary button or false for the secondary
 * one, and the hosting window turns that value into its dialog result.
 */
using Google.Play.Games.Service.UI;
using Google.Play.Games.WpfUtils.Localization;
using Google.Play.Games.WpfUtils.ViewModels;
using System.Windows;
using System.Windows.Input;

namespace Google.Hpe.Service.Dialogs
{
    public class MultiChoiceDialogViewModel : BindableBase
    {
        public MultiChoiceDialogViewModel(
            string title,
            string text,
            string primaryActionText,
            string secondaryActionText,
            int width,
            List<OptionViewModel> options)
        {
            Title = title;
            Text = text;
            // The caller's list is stored, not copied, so after the dialog closes the IsChecked
            // values of its options show what the user picked.
            Options = options;

            PrimaryButton = new MessageDialogButton()
            {
                Content = primaryActionText,
            };

            SecondaryButton = new MessageDialogButton()
            {
                Content = secondaryActionText
            };

            PrimaryActionCommand = new RelayCommand(HandlePrimaryAction);
            SecondaryActionCommand = new RelayCommand(HandleSecondaryAction);
            Width = width;
        }

        /// <summary>
        /// Invoked with the null-conditional operator, so with no subscriber the button commands do
        /// nothing.
        /// </summary>
        public event EventHandler<bool> RequestClose;
        public string Title { get; }
        public string Text { get; }
        public int Width { get; }
        public ICommand PrimaryActionCommand { get; }
        public ICommand SecondaryActionCommand { get; }
        public List<OptionViewModel> Options { get; }
        public MessageDialogButton PrimaryButton { get; }
        public MessageDialogButton SecondaryButton { get; }

        private void HandlePrimaryAction()
        {
            OnRequestClose(true);
        }

        private void HandleSecondaryAction()
        {
            OnRequestClose(false);
        }

        protected virtual void OnRequestClose(bool dialogResult)
        {
            RequestClose?.Invoke(this, dialogResult);
        }
    }
}
