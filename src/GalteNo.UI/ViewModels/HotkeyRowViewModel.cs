using CommunityToolkit.Mvvm.ComponentModel;
using GalteNo.Domain.Translation;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// یک ردیف در جدول «میانبرهای صفحه‌کلید»: یک اقدام میانبر به‌همراه ترکیب فعلی آن و پیام خطای همین ردیف.
/// خطا محلی به همین ردیف می‌ماند و در هیچ ردیف دیگری نمایش داده نمی‌شود.
/// </summary>
public sealed partial class HotkeyRowViewModel : ObservableObject
{
    public HotkeyRowViewModel(TranslationHotkeyAction action, HotkeyGesture gesture)
    {
        Action = action;
        Label = TranslationHotkeys.Describe(action);
        // Assigns the backing field directly so construction raises no change notifications for
        // Gesture, Text or IsDefault.
        _gesture = gesture;
    }

    public TranslationHotkeyAction Action { get; }
    public string Label { get; }

    /// <summary>ترکیب فعلی این اقدام؛ با هر تغییر، متن و وضعیت پیش‌فرض هم اعلام می‌شوند.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Text), nameof(IsDefault))]
    private HotkeyGesture _gesture;

    public string Text => Gesture.Text;

    /// <summary>یعنی این ردیف هنوز روی ترکیب پیش‌فرضش است.</summary>
    public bool IsDefault => Gesture.Equals(TranslationHotkeys.DefaultFor(Action));

    /// <summary>پیام خطای همین ردیف؛ خالی یعنی ترکیب این اقدام پذیرفته است.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string _error = string.Empty;

    /// <summary>
    /// An empty Error means no error; any non-empty message, even whitespace, shows as an error on
    /// this row only.
    /// </summary>
    public bool HasError => Error.Length > 0;
}
