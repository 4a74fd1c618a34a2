/*
 * Builds the data for a translation help dialog: four key rows and a subtitle region hint, both
 * taken from the current hotkey bindings. Confirming finishes the dialog with true and cancelling
 * with false.
 */
using System.Windows;
using GalteNo.Domain.Translation;
using GalteNo.UI.Views.Modal;
using Wpf.Ui.Controls;

namespace GalteNo.UI.Views;

/// <summary>
/// Explains how translation works: the hotkeys and, when needed, how the subtitle region is picked.
/// Confirming or cancelling finishes the dialog.
/// </summary>
public partial class TranslationGuidanceWindow : ModalWindow
{
    public TranslationGuidanceWindow(string gameTitle, bool willAskForRegion, TranslationHotkeys hotkeys)
    {
        InitializeComponent();
        HeaderIcon = SymbolRegular.Translate24;
        HeaderSubtitle = gameTitle;

        // Rows are listed in display order, and the hint embeds the current SavedAreas key text so
        // that it matches the user's binding.
        DataContext = new GuidanceModel(
            willAskForRegion,
            Keys: new KeyRow[]
            {
                Row(TranslationHotkeyAction.WholeWindow),
                Row(TranslationHotkeyAction.SavedAreas),
                Row(TranslationHotkeyAction.Toggle),
                Row(TranslationHotkeyAction.Help),
            },
            RegionHint: $"با کلید «ترجمه\u200Cی ناحیه\u200Cهای انتخاب\u200Cشده» ({hotkeys[TranslationHotkeyAction.SavedAreas].Text}) یک بار ناحیه\u200Cی زیرنویس را می\u200Cکشید؛ دفعه\u200Cی بعد "
                + "برای این بازی دیگر پرسیده نمی\u200Cشود. کلیدها را از تنظیمات › فارسی\u200Cساز › کلیدهای میان\u200Cبر عوض کنید.");

        // Splits the binding text on '+' so each key is drawn on its own. For example,
        // "Ctrl+Shift+T" yields the parts "Ctrl", "Shift" and "T", placed beside the action's
        // description.
        KeyRow Row(TranslationHotkeyAction action) =>
            new(hotkeys[action].Text.Split('+'), TranslationHotkeys.Describe(action));
    }

    private void OnConfirmClick(object sender, RoutedEventArgs e) => Finish(true);
    private void OnCancelClick(object sender, RoutedEventArgs e) => Finish(false);

    internal sealed record KeyRow(IReadOnlyList<string> Parts, string Label);

    /// <summary>
    /// Carries the constructor's willAskForRegion flag along with the rows and hint, and is set as
    /// the data context.
    /// </summary>
    internal sealed record GuidanceModel(
        bool WillAskForRegion,
        IReadOnlyList<KeyRow> Keys,
        string RegionHint);
}
