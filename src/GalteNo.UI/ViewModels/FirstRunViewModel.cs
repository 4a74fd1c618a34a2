/*
 * Backs a first-run screen: its submit command checks that the typed text is exactly four ASCII
 * digits, parses it, awaits the first run service with that number, then either shows the returned
 * error or raises Completed. IsBusy is held true around the await and drives CanSubmit.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;

namespace GalteNo.UI.ViewModels;

// Collects the 4-digit Publisher ID, hands it to the first run service, then raises
// Completed.
public sealed partial class FirstRunViewModel : ObservableObject
{
    private readonly IFirstRunService _firstRunService;

    [ObservableProperty] private string _publisherIdText = string.Empty;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>
    /// CanSubmit is computed from IsBusy, so each IsBusy change must also raise a change notice for
    /// CanSubmit.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmit))]
    private bool _isBusy;

    public FirstRunViewModel(IFirstRunService firstRunService)
    {
        _firstRunService = firstRunService;
    }

    public bool CanSubmit => !IsBusy;

    public event EventHandler? Completed;

    [RelayCommand]
    private async Task SubmitAsync()
    {
        // Clears the previous attempt's message before each new validation.
        ErrorMessage = null;

        // IsAsciiDigit rejects signs, spaces and non-ASCII digits, so the parse below cannot
        // throw. For example, "0042" passes and becomes 42.
        if (PublisherIdText.Length != 4 || !PublisherIdText.All(char.IsAsciiDigit))
        {
            ErrorMessage = "کد ناشر باید دقیقاً ۴ رقم باشد.";
            return;
        }

        int publisherId = int.Parse(PublisherIdText, CultureInfo.InvariantCulture);

        IsBusy = true;
        try
        {
            var result = await _firstRunService.CompleteFirstRunAsync(publisherId);
            if (result.IsFailure)
            {
                ErrorMessage = result.Error.Message;
                return;
            }
            Completed?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            // The finally block resets IsBusy on a failure return, on success and on an exception.
            IsBusy = false;
        }
    }
}
