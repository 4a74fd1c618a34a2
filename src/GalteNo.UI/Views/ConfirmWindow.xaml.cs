/*
 * Asks a yes-or-no question in a modal window. Yes finishes with true and No finishes with false;
 * the caller supplies the title, the question, the detail and both button labels.
 */
using System.Windows;

namespace GalteNo.UI.Views
{
    public partial class ConfirmWindow : Modal.ModalWindow
    {
        public ConfirmWindow(string title, string question, string detail, string yes, string no)
        {
            InitializeComponent();

            HeaderTitle = title;
            QuestionText.Text = question;
            DetailText.Text = detail;
            YesButton.Content = yes;
            NoButton.Content = no;
        }

        private void OnYesClick(object sender, RoutedEventArgs e) => Finish(true);

        private void OnNoClick(object sender, RoutedEventArgs e) => Finish(false);
    }
}
