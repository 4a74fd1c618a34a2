// Unit: brand icon switcher.
//
// The icon follows the theme. THE COLOUR INVERSION lives in the file:
//  -> app-dark.ico       : cream mark on an ebony circle (the light theme's app icon)
//  -> app-light.ico      : ebony mark on a cream circle (the dark theme's app icon)
//  -> favicon-black.png  : the bare black mark on transparent, title bar on light
//  -> favicon-light-tile.png: the cream tile, title bar and Settings badge on dark
// Every image is frozen once it is made, so any thread may use it.
//
// The process gets its own AppUserModelID, so the taskbar groups the app under it.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using GalteNo.AppServices;

namespace GalteNo.UI.Services;

/// <summary>
/// Window icons and title-bar images for the current theme, made once per theme and kept.
/// </summary>
public static class BrandIcons
{
	private const string Pack = "pack://application:,,,/GalteNo;component/Assets/";
	public const string AppUserModelId = "GalteNo";
	private static readonly Dictionary<EffectiveTheme, BitmapFrame> WindowIcons = new();
	private static readonly Dictionary<EffectiveTheme, BitmapImage> TitleBarImages = new();
	public static event EventHandler? Changed;
	public static EffectiveTheme Theme { get; private set; } = EffectiveTheme.Light;

	public static void Set(EffectiveTheme theme)
	{
		// Changed fires only on a real change of theme.
		if (Theme == theme) return;
		Theme = theme;
		Changed?.Invoke(null, EventArgs.Empty);
	}

	/// <summary>
	/// The file names are inverted on purpose: the dark theme uses app-light.ico.
	/// </summary>
	public static Uri IcoUri(EffectiveTheme theme) =>
		new(Pack + (theme == EffectiveTheme.Dark ? "app-light.ico" : "app-dark.ico"), UriKind.Absolute);

	/// <summary>Window icon for the theme, frozen and kept per theme.</summary>
	public static BitmapFrame WindowIcon(EffectiveTheme theme)
	{
		if (!WindowIcons.TryGetValue(theme, out var frame))
		{
			// BitmapFrame.Create throws NotSupportedException when the file cannot be decoded.
			try { frame = BitmapFrame.Create(IcoUri(theme)); }
			catch (NotSupportedException)
			{
				// An .ico that cannot be decoded falls back to the PNG for the theme.
				frame = BitmapFrame.Create(new Uri(Pack + (theme == EffectiveTheme.Dark
				? "favicon-light-tile.png" : "favicon-black.png"), UriKind.Absolute));
			}
			frame.Freeze();
			WindowIcons[theme] = frame;
		}
		return frame;
	}

	/// <summary>Title-bar image for the theme, frozen and kept per theme.</summary>
	public static ImageSource TitleBarImage(EffectiveTheme theme)
	{
		if (!TitleBarImages.TryGetValue(theme, out var image))
		{
			image = new BitmapImage(new Uri(Pack + (theme == EffectiveTheme.Dark
				? "favicon-light-tile.png" : "favicon-black.png"), UriKind.Absolute));
			image.Freeze();
			TitleBarImages[theme] = image;
		}
		return image;
	}
	
	/// <summary>Keeps the window's icon in step with the theme until the window closes.
	/// Changed may fire on any thread, so the update is marshalled onto the window's dispatcher;
	/// onChanged runs there too.
	/// </summary>
	public static void Track(Window window, Action? onChanged = null)
	{
		ArgumentNullException.ThrowIfNull(window);
		void Apply()
		{
			window.Icon = WindowIcon(Theme);
			onChanged?.Invoke();
		}
		void OnChanged(object? sender, EventArgs e)
		{
			if (window.Dispatcher.CheckAccess())
			{
				Apply();
				return;
			}
			// InvokeAsync rather than Invoke, so the thread raising Changed never waits on the UI
			// thread.
			window.Dispatcher.InvokeAsync(Apply);
		}
		// Applied once right away so the window starts with the current theme's icon.
		Apply();
		
		Changed += OnChanged;
		// Changed is static and would otherwise keep every tracked window alive after it closes.
		window.Closed += (_, _) => Changed -= OnChanged;
	}
	
	public static void SetProcessIdentity()
	{
		// If the shell call is unavailable or fails, the app runs on without its own ID.
		try { SetCurrentProcessExplicitAppUserModelID(AppUserModelId); }
		catch (Exception ex) when (
			ex is DllNotFoundException or EntryPointNotFoundException
				or COMException) { }
	}

	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	private static extern int SetCurrentProcessExplicitAppUserModelID(
		[MarshalAs(UnmanagedType.LPWStr)] string appId);
}
