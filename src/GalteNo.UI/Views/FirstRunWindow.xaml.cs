using System.Diagnostics;
using System.Windows;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Views;

/// <summary>
/// معرفی و راه‌اندازی اولیه نخستین اجرای برنامه.
/// </summary>
public partial class FirstRunWindow : ModalWindow
{
    #region Constructors

    /// <summary>سازنده مودال راه‌اندازی اولیه.</summary>
    public FirstRunWindow(FirstRunViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.Completed += OnCompleted;
        Loaded += (_, _) => PublisherBox.Focus();
    }

    #endregion

    #region Methods

    /// <inheritdoc />
    private void OnCompleted(object? sender, EventArgs e)
    {
        // The modal is shown before shutdown so the user learns why the window disappears.
        MessageModal.Show("GalteNo", "تنظیمات اولیه با موفقیت ذخیره شد. برنامه مجدداً راه‌اندازی می‌شود.", MessageKind.Info, "باشه");
        RestartApplication();
    }

    /// <summary>اجرای دوباره برنامه پس از ذخیره شدن تنظیمات، و سپس خروج.</summary>
    private static void RestartApplication()
    {
        // ProcessPath can be null or empty; then the app just exits without relaunching.
        var path = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(path))
        {
            Process.Start(path);
        }

        // Shutdown runs even if no new process was started, so the first-run window never stays
        // open after completion.
        Application.Current.Shutdown();
    }

    #endregion
}
