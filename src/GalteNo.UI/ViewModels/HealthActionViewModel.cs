using System.Windows.Input;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// یک دکمه‌ی اقدام در برگه‌ی درمان که در <see cref="HealthItemViewModel"/> نمایش داده می‌شود.
/// </summary>
public sealed record HealthActionViewModel(string Text, ICommand Command);
