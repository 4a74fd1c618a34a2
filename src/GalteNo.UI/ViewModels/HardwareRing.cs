using System.Windows.Input;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// داده‌ی یک حلقه‌ی سخت‌افزار: کسری نسبت به حداقل موردنیاز، متن مرکز و سطرهای برچسب/مقدار
/// (شما، حداقل موردنیاز، پیشنهادی) به همراه یادداشت و اقدام اختیاری.
/// </summary>
public sealed record HardwareRing(
    string Title,
    string Icon,
    string Model,
    double Fraction,
    string CenterText,
    string Unit,
    HardwareStatusLevel Status,
    string UserText,
    string MinText,
    string RecText,
    string UserLabel = "شما",
    string MinLabel = "حداقل موردنیاز",
    string RecLabel = "پیشنهادی",
    string? Note = null,
    string? ActionText = null,
    ICommand? Action = null)
{
    /// <summary>
    /// Note counts as present only when non-empty, so an empty string hides the note row just as
    /// null does.
    /// </summary>
    public bool HasNote => !string.IsNullOrEmpty(Note);
    /// <summary>
    /// Both parts are required: a command without text, or text without a command, shows no action
    /// button.
    /// </summary>
    public bool HasAction => Action is not null && !string.IsNullOrEmpty(ActionText);
    /// <summary>
    /// Model is non-nullable here, so an empty string is what hides the model line.
    /// </summary>
    public bool HasModel => Model.Length > 0;
}
