using System.Windows;
using GalteNo.AppServices;
using GalteNo.Domain.Appearance;
using Microsoft.Win32;
using Wpf.Ui.Appearance;

namespace GalteNo.UI.Services;

/// <summary>
/// Applies the theme the appearance setting asks for, and follows Windows while that setting is
/// "system". Each change installs the palette, the window icons and the controls' theme.
/// </summary>
public sealed class ThemeManager(IAppearanceService appearance) : IThemeManager
{
    /// <summary>The theme the start painted before the services were up.</summary>
    public static EffectiveTheme EarlyApplied { get; set; }

    public EffectiveTheme Current { get; private set; }

    public event EventHandler? Changed;

    public void Initialize()
    {
        Current = EarlyApplied;
        appearance.Changed += (_, _) => OnUi(Apply);
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (e.Category == UserPreferenceCategory.General && appearance.Mode == AppThemeMode.System)
            {
                OnUi(Apply);
            }
        };
        Apply();
    }

    private void Apply()
    {
        var theme = ThemeLogic.Resolve(appearance.Mode, ThemePalettes.IsSystemLight());
        ThemePalettes.Install(theme);
        ApplicationThemeManager.Apply(theme == EffectiveTheme.Light ? ApplicationTheme.Light : ApplicationTheme.Dark);
        BrandIcons.Set(theme);
        if (theme == Current)
        {
            return;
        }

        Current = theme;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.InvokeAsync(action);
        }
    }
}
