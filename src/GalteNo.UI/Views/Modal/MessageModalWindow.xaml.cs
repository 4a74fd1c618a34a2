/*
 * Dialog that shows a message with an icon chosen by its kind, an OK button, and a Cancel button
 * only when cancel text is given. OK, Cancel, the close button and Escape all lead into Complete,
 * which keeps only the first choice, stores it in Answer and passes it to Finish.
 */
using System.Windows;
using Wpf.Ui.Controls;

namespace GalteNo.UI.Views.Modal
{
    public partial class MessageModalWindow : ModalWindow
    {
        private bool _answered;

        public MessageModalWindow(string title, string message, MessageKind kind, string okText, string? cancelText, bool danger)
        {
            InitializeComponent();

            Title = title;
            HeaderTitle = title;
            MessageText.Text = message;
            OkButton.Content = okText;

            HeaderIcon = kind switch
            {
                MessageKind.Question => SymbolRegular.QuestionCircle24,
                MessageKind.Warning => SymbolRegular.Warning24,
                MessageKind.Error => SymbolRegular.ErrorCircle24,
                _ => SymbolRegular.Info24,
            };

            // Error messages get the danger look on OK whatever the danger argument says.
            if (danger || kind == MessageKind.Error)
            {
                OkButton.Appearance = ControlAppearance.Danger;
            }

            if (cancelText is null)
            {
                CancelButton.Visibility = Visibility.Collapsed;
                // The gap and cancel columns are zeroed too, so OK fills the button row alone.
                GapColumn.Width = new GridLength(0);
                CancelColumn.Width = new GridLength(0);
            }
            else
            {
                CancelButton.Content = cancelText;
            }

            // Focus starts on OK once the window is loaded.
            Loaded += (_, _) => OkButton.Focus();
        }

        public bool Answer { get; private set; }

        protected override void RequestClose() => Complete(false);

        private void OnOkClick(object sender, RoutedEventArgs e) => Complete(true);

        private void OnCancelClick(object sender, RoutedEventArgs e) => Complete(false);

        /// <summary>
        /// Later calls are ignored, so a second click or Escape after a choice cannot change Answer
        /// or call Finish again.
        /// </summary>
        private void Complete(bool answer)
        {
            if (_answered)
            {
                return;
            }
            _answered = true;
            Answer = answer;
            Finish(answer);
        }
    }
}
