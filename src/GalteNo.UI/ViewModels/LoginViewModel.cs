/*
 * Drives a sign-in dialog with three steps: entering a mobile number, entering a code sent to it,
 * or entering a password instead. Commands call IAccountSignInService, put any failure message in
 * ErrorText, and raise CloseRequested with true on success or false on cancel. IsCodeStep and
 * IsPasswordStep pick the step, and IsMobileStep is true only when both are false. A one-second
 * DispatcherTimer copies the service's ResendSecondsRemaining into ResendSeconds until it reaches
 * zero, and that value controls whether a resend is allowed.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.Common.Formatting;


namespace GalteNo.UI.ViewModels;

public sealed partial class LoginViewModel : ObservableObject
{
    private readonly IAccountSignInService _signIn;
    /// <summary>
    /// The timer runs only while a resend wait is pending. EnterCodeStep starts it, and it stops
    /// when it ticks to zero, on a successful verify, in ChangeNumber, or in Cancel.
    /// </summary>
    private readonly DispatcherTimer _countdown;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMobileStep))]
    private bool _isCodeStep;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMobileStep))]
    private bool _isPasswordStep;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool _isBusy;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanResend)), NotifyPropertyChangedFor(nameof(ResendText))]
    private int _resendSeconds;

    /// <summary>دلیل نمایش لاگین در آغاز مکالمه/ارسال دیدگاه (متن همیشه فارسی است).</summary>
    public string Reason { get; }

    /// <summary>
    /// This is a plain property with no change notification, so the view must write it in. Only
    /// SignInWithPasswordAsync reads it.
    /// </summary>
    public string Password { get; set; } = string.Empty;

    [ObservableProperty]
    private string _mobile = string.Empty;

    [ObservableProperty]
    private string _code = string.Empty;

    [ObservableProperty]
    private string _errorText = string.Empty;

    public LoginViewModel(IAccountSignInService signIn, string? reason, string? initialMobile)
    {
      
        _signIn = signIn;
        Reason = reason ?? string.Empty;
        _mobile = initialMobile ?? string.Empty;
        _countdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdown.Tick += (_, _) => TickCountdown();
    }

    /// <summary>پنجره دریافت اتمام و نتیجه موفق/لغو.</summary>
    public event EventHandler<bool>? CloseRequested;

    // ---- ویژگی‌های نمایشی ----
    public bool HasReason => Reason.Length > 0;
    public bool IsMobileStep => !IsCodeStep && !IsPasswordStep;
    public bool IsIdle => !IsBusy;
    public bool CanResend => ResendSeconds <= 0;
    public string ResendText => ResendSeconds > 0
        ? "ارسال دوباره‌ی کد تا " + PersianFormat.Number(ResendSeconds) + " ثانیه‌ی دیگر"
        : "ارسال دوباره‌ی کد";
    /// <summary>
    /// Uses the number the service last sent a code to, and falls back to the typed Mobile when
    /// none is recorded.
    /// </summary>
    public string CodeStepHint => "کد ۶ رقمی به شماره‌ی " + PersianFormat.Digits(_signIn.LastMobile ?? Mobile) + " پیامک شد.";

    // ---- فرمان‌ها ----
    [RelayCommand]
    private async Task SendCodeAsync()
    {
        // The IsBusy guard stops a second request from starting while one is awaited. The finally
        // block clears it even if the call throws.
        if (IsBusy) return;
        ErrorText = string.Empty;
        IsBusy = true;
        try
        {
            var result = await _signIn.RequestCodeAsync(Mobile);
            if (result.IsFailure)
            {
                // A too-soon resend still moves to the code step when the service holds a number,
                // because the earlier code can still be verified. In that case ErrorText stays
                // empty.
                if (result.Error.Code == "Account.ResendTooSoon" && _signIn.LastMobile is not null)
                {
                    // هم‌چنان قابل تایید هستیم (کد قبلی معتبر است)؛ فقط ارسال دوباره محدود شده.
                    EnterCodeStep();
                    return;
                }

                ErrorText = result.Error.Message;
                return;
            }

            EnterCodeStep();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task VerifyAsync()
    {
        if (IsBusy) return;
        ErrorText = string.Empty;
        IsBusy = true;
        try
        {
            // Verifies against the number the code was sent to, not against later edits of Mobile.
            var result = await _signIn.VerifyCodeAsync(_signIn.LastMobile ?? Mobile, Code);
            if (result.IsFailure)
            {
                ErrorText = result.Error.Message;
                // A failed attempt clears Code, so the user types it again.
                Code = string.Empty;
                return;
            }

            // Stops the timer before closing so it does not keep ticking into a closed dialog.
            _countdown.Stop();
            CloseRequested?.Invoke(this, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SignInWithPasswordAsync()
    {
        if (IsBusy) return;
        ErrorText = string.Empty;
        IsBusy = true;
        try
        {
            var result = await _signIn.SignInWithPasswordAsync(Mobile, Password);
            if (result.IsFailure)
            {
                ErrorText = result.Error.Message;
                return;
            }

            CloseRequested?.Invoke(this, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ShowPasswordStep()
    {
        ErrorText = string.Empty;
        IsPasswordStep = true;
    }

    [RelayCommand]
    private void ShowCodeWay()
    {
        ErrorText = string.Empty;
        // Returns to the mobile step unless IsCodeStep is still set.
        IsPasswordStep = false;
    }

    [RelayCommand]
    private void ChangeNumber()
    {
        _countdown.Stop();
        ErrorText = string.Empty;
        Code = string.Empty;
        IsCodeStep = false;
    }

    [RelayCommand]
    private async Task ResendAsync()
    {
        // Ignored while the countdown is above zero. Otherwise it reruns SendCodeAsync, with the
        // same busy guard and the same too-soon handling.
        if (!CanResend) return;
        await SendCodeAsync();
    }

    [RelayCommand]
    private void Cancel()
    {
        _countdown.Stop();
        CloseRequested?.Invoke(this, false);
    }

    private void EnterCodeStep()
    {
        IsCodeStep = true;
        Code = string.Empty;
        // CodeStepHint depends on the service's LastMobile, which no generated property tracks, so
        // its change is raised by hand.
        OnPropertyChanged(nameof(CodeStepHint));
        // Seeds the countdown from the service. For example, 60 remaining shows the waiting text
        // and starts the timer, while 0 leaves resend enabled at once.
        ResendSeconds = _signIn.ResendSecondsRemaining;
        if (ResendSeconds > 0)
            _countdown.Start();
    }

    private void TickCountdown()
    {
        // Reads the service value again on each tick instead of counting down locally.
        ResendSeconds = _signIn.ResendSecondsRemaining;
        if (ResendSeconds <= 0)
            _countdown.Stop();
    }
}
