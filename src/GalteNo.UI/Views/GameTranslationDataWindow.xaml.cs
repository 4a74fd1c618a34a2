/*
 * Sets up a per-game translation data window. When it loads, it loads the view model, then sets a
 * note about duplicate glossary groups, then builds an atmosphere section with auto-save and
 * attaches it to the view model. Services are resolved from the application's service provider; if
 * a service is missing, its step is skipped without a message. Three buttons open the glossary,
 * community and memory windows for the same content id and title. Closing first flushes the
 * atmosphere section, if one was attached, and then runs the base close.
 */
using GalteNo.AppServices;
using GalteNo.Common.Results;
using GalteNo.Download;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views.Modal;
using System;

namespace GalteNo.UI.Views;

/// <summary>
/// Per-game translation data: the atmosphere section, the glossary, the community translations
/// and the translation memory.
/// </summary>
public partial class GameTranslationDataWindow : ModalWindow
{
    /// <summary>
    /// Kept so that each child window opened from here is titled with the same game name.
    /// </summary>
    private readonly string _title;

    public GameTranslationDataWindow(string title, GameTranslationDataViewModel viewModel)
    {
        InitializeComponent();
        _title = title;
        HeaderTitle = $"تنظیمات فارسی‌سازی خودکار ({title})";
        Title = HeaderTitle;
        DataContext = viewModel;

        // The steps are awaited in order, so `Atmosphere` stays null until the duplicate note is
        // set and the section's own load has finished.
        Loaded += async (_, _) =>
        {
            await viewModel.LoadAsync();
            await ShowDuplicateNoteAsync(viewModel);
            await ShowAtmosphereAsync(viewModel);
        };
    }

    private async System.Threading.Tasks.Task ShowAtmosphereAsync(GameTranslationDataViewModel viewModel)
    {
        // Both the service provider and the atmosphere service must resolve. Otherwise
        // `Atmosphere` is never set, and `RequestClose` has nothing to flush.
        if ((System.Windows.Application.Current as App)?.Services is not { } services
            || services.GetService(typeof(IGameAtmosphereService)) is not IGameAtmosphereService atmosphere)
        {
            return;
        }

        var sessions = services.GetService(typeof(ITranslationSessionService)) as ITranslationSessionService;
        // The delegate is evaluated each time it is called, so it reflects the current active
        // session. Without a session service, `ActiveContentId` is read as null.
        var section = new GameAtmosphereViewModel(atmosphere, viewModel.ContentId,
            () => sessions?.ActiveContentId == viewModel.ContentId);
        // Disposing is tied to the window closing, because the section outlives this method.
        Closed += (_, _) => section.Dispose();

        await section.LoadAsync();
        section.StartAutoSave();
        viewModel.Atmosphere = section;
    }

    // ---------------------------------------------------------------------
    // Actions
    // ---------------------------------------------------------------------

    /// <summary>
    /// Shows the number of duplicate glossary groups on the card, so they can be merged in the glossary.
    /// </summary>
    private static async System.Threading.Tasks.Task ShowDuplicateNoteAsync(GameTranslationDataViewModel viewModel)
    {
        if ((System.Windows.Application.Current as App)?.Services?.GetService(typeof(IGameGlossaryService))
            is not IGameGlossaryService glossary)
        {
            return;
        }

        var groups = await glossary.FindDuplicatesAsync(viewModel.ContentId);
        // With no groups the note is cleared. Otherwise the count is formatted with `N0`, so 1234
        // shows with culture group separators, e.g. "1,234".
        viewModel.DuplicateNote = groups.Count == 0
            ? string.Empty
            : $"{groups.Count:N0} گروه واژه‌ی مشابه در واژه‌نامه هست "
              + "(مثل یک حرف اشتباه خوانده‌شده). در واژه‌نامه می‌توانید با «یکی کن» ادغامشان کنید.";
    }

    private void OnOpenGlossaryClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is GameTranslationDataViewModel viewModel)
        {
            GameGlossaryWindow.Open(viewModel.ContentId, _title);
        }
    }

    private void OnOpenCommunityClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is GameTranslationDataViewModel viewModel)
        {
            CommunityTranslationsWindow.Open(viewModel.ContentId, _title);
        }
    }

    private void OnOpenMemoryClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is GameTranslationDataViewModel viewModel)
        {
            TranslationMemoryWindow.Open(viewModel.ContentId, _title);
        }
    }

    protected override async void RequestClose()
    {
        // The `await` makes the flush finish before `base.RequestClose` runs.
        if (DataContext is GameTranslationDataViewModel viewModel && viewModel.Atmosphere is { } section)
        {
            await section.FlushAsync();
        }

        base.RequestClose();
    }

    private void OnCloseClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Goes through `RequestClose`, so the close button also flushes the atmosphere section.
        RequestClose();
    }
}
