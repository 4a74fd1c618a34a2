using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNo.AppServices;
using GalteNo.Common;
using GalteNo.Domain.Installation;
using GalteNo.Domain.Library;
using GalteNo.Domain.Translation;

namespace GalteNo.UI.ViewModels;

/// <summary>One selectable UI font (bundled or an imported file).</summary>
public sealed record FontChoice(string Id, string Title, string? FilePath, string FamilyName)
{
    /// <summary>The built-in default is identified by a null FilePath.</summary>
    public static FontChoice Bundled { get; } =
        new("Vazirmatn", "وزیرمتن (پیش\u200Cفرض)", null, "Vazirmatn");
}

/// <summary>
/// A per-game cache row with a single button. While <see cref="IsConfirming"/> is set the
/// button asks "Are-you-sure?" instead of offering the delete.
/// </summary>
public sealed partial class CacheGameRow : ObservableObject
{
    public CacheGameRow(GameCacheInfo info) => Info = info;

    public GameCacheInfo Info { get; }

    /// <summary>
    /// Setting IsConfirming also notifies ButtonText, so a bound button relabels without a separate
    /// notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ButtonText))]
    private bool isConfirming;

    /// <summary>
    /// The button text depends only on IsConfirming; the row holds no delete logic, so the caller
    /// decides what a second press does.
    /// </summary>
    public string ButtonText => IsConfirming ? "مطمئنید؟ دوباره بزنید" : "پاک کردن";
}

/// <summary>One available OCR engine in the picker.</summary>
public sealed record OcrEngineChoice(TranslationOcrEngine Engine, string Title, string Description);

/// <summary>One translation service provider in the picker.</summary>
public sealed record TranslationProviderChoice(
    TranslationProviderKind Kind, string Title, bool RequiresKey);

/// <summary>One speed preset in the picker.</summary>
public sealed record SpeedPresetChoice(
    TranslationSpeedPreset Preset, string Title, string Description);

/// <summary>
/// One horizontal-alignment option as shown in the translation editor's text-alignment
/// picker. <see cref="Label"/> is the localized (Persian) text used in the UI;
/// <see cref="Value"/> is the domain enum.
/// </summary>
public sealed record TranslationTextAlignmentOption(
    TranslationTextAlignment Value, string Label);

/// <summary>
/// A confirmation screen shown before a destructive uninstall. The user picks the
/// scope — full removal or removing the game while keeping the downloaded files.
/// </summary>
public sealed class UninstallConfirmationViewModel
{
    public required string ContentTitle { get; init; }
    /// <summary>
    /// ExecutableStillPresent is required but nothing in this class reads it.
    /// </summary>
    public required bool ExecutableStillPresent { get; init; }

    /// <summary>True when the game is not in our registry (a foreign/unknown game):
    /// only "remove from the launcher" is offered — Lorvedex never touches foreign files.</summary>
    public bool IsExternal { get; init; }

    /// <summary>
    /// Full removal is hidden for external games, leaving the remove-only option as the single
    /// choice.
    /// </summary>
    public bool ShowFullRemoval => !IsExternal;

    /// <summary>
    /// The remove-only label and description both switch on IsExternal, so an external game is
    /// described as removed from the list only, with files and play time kept.
    /// </summary>
    public string RemoveOnlyLabel => IsExternal ? "حذف از لانچر" : "فقط حذف بازی";

    public string RemoveOnlyDescription => IsExternal
        ? "بازی فقط از فهرست لانچر برداشته می\u200Cشود. فایل\u200Cهای بازی و پوشه\u200Cی آن دست\u200Cنخورده می\u200Cماند و زمان بازی شما نگه داشته می\u200Cشود."
        : "بازی از روی سیستم حذف می\u200Cشود؛ فایل\u200Cهای دانلودی باقی می\u200Cمانند و بعداً بدون دانلود دوباره قابل نصب است.";
}
