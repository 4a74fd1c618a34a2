/*
 * Shows a yes/no question in its own window, with the title, question, detail and both button
 * labels supplied by the caller; Yes passes true to Finish and No passes false.
 */
using System.Windows;
using GalteNo.UI.Views.Modal;
using Button = Wpf.Ui.Controls.Button;

namespace GalteNo.UI.Views;

/// <summary>
/// A yes/no question as its own window.
/// </summary>
public partial class ConfirmWindow
{
    public ConfirmWindow(string title, string question, string detail, string yes, string no)
    {
        // Runs first because it creates the named elements set below; touching them before this
        // call would find them null.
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
