namespace GalteNo.UI.Views;

/// <summary>
/// The WebView2 user data folder (<c>%LocalAppData%\GalteNo\WebView2</c>), shared by the app's web views.
/// </summary>
public static class WebViewPaths
{
    /// <summary>
    /// Every web view that uses this folder shares cookies and cache; the value is computed once
    /// per process.
    /// </summary>
    public static string UserDataFolder { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteNo", "WebView2");
}
