using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// یک مورد ناسالم به همراه عنوان/متن و دکمه‌های اقدام آن برای نمایش در برگه‌ی درمان.
/// </summary>
public sealed class HealthItemViewModel
{
    public HealthItemViewModel(string title, string message, IReadOnlyList<(string text, ICommand command)> actions)
    {
        Title = title;
        Message = message;
        // The actions are copied once into a new list, so later changes to the caller's list do
        // not reach the sheet.
        Actions = actions.Select(a => new HealthActionViewModel(a.text, a.command)).ToList();
    }

    public string Title { get; }
    public string Message { get; }
    public IReadOnlyList<HealthActionViewModel> Actions { get; }
}
