using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using GalteNo.AppServices;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Views;

/// <summary>
/// The translation memory of one game. It loads when shown, saves automatically while open and
/// releases its view model when closed.
/// </summary>
public partial class TranslationMemoryWindow : ModalWindow
{
    public TranslationMemoryWindow(string title, TranslationMemoryViewModel viewModel)
    {
        InitializeComponent();
        HeaderSubtitle = title;
        DataContext = viewModel;
        // Auto-save starts only after loading finishes, so it never saves before the memory has
        // been read.
        Loaded += async (_, _) =>
        {
            await viewModel.LoadAsync();
            viewModel.StartAutoSave();
        };
        // The view model is disposed on every close path, including ones that skip RequestClose.
        Closed += (_, _) => viewModel.Dispose();
    }

    /// <summary>Opens the translation memory of a game.</summary>
    public static void Open(int contentId, string title)
    {
        // Without the app's service provider or the memory service, nothing opens and no error is
        // raised.
        if ((System.Windows.Application.Current as App)?.Services?.GetService<ITranslationMemoryService>() is not { } service)
        {
            return;
        }

        PlaceOver(new TranslationMemoryWindow(title, new TranslationMemoryViewModel(service, contentId)));
    }

    /// <summary>Flushes pending edits before closing.</summary>
    protected override async void RequestClose()
    {
        if (DataContext is TranslationMemoryViewModel viewModel)
        {
            // async void: the base close waits for the flush, but the caller gets control back at
            // once.
            await viewModel.FlushAsync(false);
        }

        base.RequestClose();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => RequestClose();
}
