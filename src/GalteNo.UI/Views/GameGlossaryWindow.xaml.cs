using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using GalteNo.AppServices;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Views;

/// <summary>
/// چارچوب واژه‌نامه بازی: جمع‌آوری واژه‌های انگلیسی، انتخاب معادل فارسی،
/// و ذخیره خودکار واژه‌نامه.
/// </summary>
public partial class GameGlossaryWindow : ModalWindow
{
    #region Fields

    /// <summary>نام نمایشی بازی برای مودال ترجمه جامعه.</summary>
    private readonly string _title;

    #endregion

    #region Constructors

    /// <summary>سازنده چارچوب واژه‌نامه.</summary>
    public GameGlossaryWindow(string title, GameGlossaryViewModel viewModel)
    {
        InitializeComponent();
        _title = title;
        HeaderSubtitle = title;
        DataContext = viewModel;
        // Auto-save starts only after loading, so the empty initial state is never saved over the
        // stored glossary.
        Loaded += async (_, _) => { await viewModel.LoadAsync(); viewModel.StartAutoSave(); };
        // The view model is disposed with the window, ending auto-save.
        Closed += (_, _) => viewModel.Dispose();
    }

    #endregion

    #region Methods

    /// <summary>
    /// باز کردن چارچوب واژه‌نامه یک بازی از اپلیکیشن.
    /// </summary>
    public static void Open(int contentId, string title)
    {
        // Without the app's service provider or a registered glossary service the window silently
        // does not open.
        if ((Application.Current as App)?.Services?.GetService<IGameGlossaryService>() is not { } service)
        {
            return;
        }

        PlaceOver(new GameGlossaryWindow(title, new GameGlossaryViewModel(service, contentId, title)));
    }

    /// <inheritdoc />
    private void OnCommunityClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is GameGlossaryViewModel viewModel)
        {
            CommunityTranslationsWindow.Open(viewModel.ContentId, _title);
        }
    }

    /// <summary>خروجی گرفتن از واژه‌نامه سفارشی کاربر.</summary>
    private async void OnExportClick(object sender, RoutedEventArgs e)
    {
        // The dialog opens without an owner window, and a cancel or false result exports nothing.
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "ذخیره‌ی واژه‌نامه", Filter = "واژه‌نامه‌ی سکانس (*.json)|*.json", FileName = "lorvedex-glossary.json" };
        if (dialog.ShowDialog() == true && DataContext is GameGlossaryViewModel viewModel)
        {
            await viewModel.ExportToAsync(dialog.FileName);
        }
    }

    /// <summary>خواندن واژه‌نامه از یک فایل.</summary>
    private async void OnImportClick(object sender, RoutedEventArgs e)
    {
        // Importing only runs after a file was picked and while the view model is still the
        // DataContext.
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "خواندن واژه‌نامه", Filter = "واژه‌نامه‌ی سکانس (*.json)|*.json" };
        if (dialog.ShowDialog() == true && DataContext is GameGlossaryViewModel viewModel)
        {
            await viewModel.ImportFromAsync(dialog.FileName);
        }
    }

    /// <inheritdoc />
    protected override async void RequestClose()
    {
        if (DataContext is GameGlossaryViewModel viewModel)
        {
            // پیش از بستن مودال، تغییرات واژه‌نامه ذخیره می‌شوند.
            await viewModel.FlushAsync(false);
        }

        // The base close runs only after the flush completes, so the window stays until pending
        // edits are written.
        base.RequestClose();
    }

    /// <inheritdoc />
    private void OnCloseClick(object sender, RoutedEventArgs e) => RequestClose();

    #endregion
}
