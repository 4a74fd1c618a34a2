using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AppTheme = GalteNo.AppServices.EffectiveTheme;

namespace GalteNo.UI.Services;

/// <summary>Picks the branded icon an exe, window or taskbar pin wears for the current theme.</summary>
public static class BrandIcons
{
    /// <summary>The theme whose branded icons are currently applied.</summary>
    public static AppTheme Theme { get; private set; } = AppTheme.Dark;

    /// <summary>
    /// Per-theme caches, filled on first use; the dictionaries are not locked.
    /// </summary>
    private static readonly Dictionary<AppTheme, BitmapFrame> WindowIcons = new();

    private static readonly Dictionary<AppTheme, BitmapImage> TitleBarImages = new();

    private const string Pack = "pack://application:,,,/GalteNo;component/Assets/";

    /// <summary>The explicit taskbar identity this process runs under.</summary>
    public const string AppUserModelId = "GalteNo";

    public static event EventHandler? Changed;

    /// <summary>Switches the theme and raises <see cref="Changed"/> only when it actually changes.</summary>
    public static void Set(AppTheme theme)
    {
        // Repeated calls with the same theme raise nothing, so tracked windows are not repainted
        // needlessly.
        if (Theme == theme)
        {
            return;
        }

        Theme = theme;
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <returns>The pack URI of the ICO for the given theme.</returns>
    public static Uri IcoUri(AppTheme theme) => new(
        Pack + (theme == AppTheme.Light ? "app-light.ico" : "app-dark.ico"), UriKind.Absolute);

    /// <summary>The window icon for a theme, cached and frozen; falls back to the PNG when the ICO
    /// cannot be decoded.</summary>
    public static BitmapFrame WindowIcon(AppTheme theme)
    {
        if (!WindowIcons.TryGetValue(theme, out var icon))
        {
            try
            {
                icon = BitmapFrame.Create(IcoUri(theme));
            }
            catch (NotSupportedException)
            {
                // Used when the ICO cannot be decoded; the same PNGs serve as the title bar
                // images.
                icon = BitmapFrame.Create(new Uri(
                    Pack + (theme == AppTheme.Light ? "favicon-light-tile.png" : "favicon-black.png"), UriKind.Absolute));
            }

            // Frozen so the cached frame can be shared across windows and used from other threads.
            icon.Freeze();
            WindowIcons[theme] = icon;
        }

        return icon;
    }

    /// <returns>The cached, frozen title bar image for the given theme.</returns>
    public static ImageSource TitleBarImage(AppTheme theme)
    {
        if (!TitleBarImages.TryGetValue(theme, out var image))
        {
            image = new BitmapImage(new Uri(
                Pack + (theme == AppTheme.Light ? "favicon-light-tile.png" : "favicon-black.png"),
                UriKind.Absolute));
            image.Freeze();
            TitleBarImages[theme] = image;
        }

        return image;
    }

    /// <summary>Applies the branded icon to the window now and again whenever the theme changes, until
    /// the window closes. <paramref name="onChanged"/> runs alongside for anything else that paints
    /// with the branded mark.</summary>
    public static void Track(Window window, Action? onChanged = null)
    {
        ArgumentNullException.ThrowIfNull(window);
        Apply();
        // The handler is removed when the window closes; without that the static event would keep
        // closed windows alive.
        Changed += OnChanged;
        window.Closed += delegate { Changed -= OnChanged; };

        void Apply()
        {
            window.Icon = WindowIcon(Theme);
            onChanged?.Invoke();
        }

        void OnChanged(object? sender, EventArgs e)
        {
            // The event may be raised on any thread, so marshal onto the window's dispatcher.
            if (window.Dispatcher.CheckAccess())
            {
                Apply();
            }
            else
            {
                // Queued rather than blocking, so a theme change from a background thread never
                // waits on the UI thread.
                window.Dispatcher.InvokeAsync(Apply);
            }
        }
    }

    [DllImport("shell32.dll", EntryPoint = "SetCurrentProcessExplicitAppUserModelID", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(
        [MarshalAs(UnmanagedType.LPWStr)] string appId);

    /// <summary>Gives this process an explicit taskbar identity; call it before the first window exists.</summary>
    public static void SetProcessIdentity()
    {
        // A failure here must never take startup down.
        try
        {
            // Must run before the first window so taskbar grouping and pins use this identity; the
            // returned HRESULT is ignored.
            SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException
                                                     or COMException)
        {
        }
    }

}
