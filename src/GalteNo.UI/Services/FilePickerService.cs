/*
 * Lets the user pick one existing file with the Win32 open dialog, owned by the main window.
 */
using System.Windows;
using Microsoft.Win32;

namespace GalteNo.UI.Services;

public sealed class FilePickerService : IFilePickerService
{
    public string? PickFile(string title, string filter)
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = filter,
            CheckFileExists = true,
            Multiselect = false,
        };

        // ShowDialog returns a nullable bool, so only true yields the path; false or null both
        // give null.
        return dialog.ShowDialog(Application.Current.MainWindow) == true ? dialog.FileName : null;
    }
}
