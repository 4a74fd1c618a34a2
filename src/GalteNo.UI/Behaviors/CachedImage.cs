using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using GalteNo.AppServices;

namespace GalteNo.UI.Behaviors;

/// <summary>
/// Attached property that loads Image.Source from the shared disk cache
/// (IImageCacheService) instead of downloading it per element, so a thumbnail
/// shown by several cards downloads once. SVG sources are skipped: WPF cannot
/// decode them.
/// </summary>
public static class CachedImage
{
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached(
            "Source",
            typeof(string),
            typeof(CachedImage),
            new PropertyMetadata(null, OnSourceChanged));

    public static string GetSource(DependencyObject obj) => (string)obj.GetValue(SourceProperty);

    public static void SetSource(DependencyObject obj, string value) => obj.SetValue(SourceProperty, value);

    /// <summary>
    /// Async void because it is a property-changed callback; failures outside the catch below are
    /// not observed by any caller.
    /// </summary>
    private static async void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Image image)
        {
            return;
        }

        // Clears the old picture first so a recycled element never shows the previous item while
        // loading.
        image.Source = null;
        string url = e.NewValue as string;
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        IImageCacheService cache = (Application.Current as App)?.Services?
            .GetService<IImageCacheService>();
        // Without a registered cache the original URL is loaded directly.
        string local = null;
        if (cache is not null)
        {
            local = await cache.GetLocalPathAsync(url).ConfigureAwait(true);
        }

        // The element may have been recycled for another item while awaiting.
        if (GetSource(image) != url)
        {
            return;
        }

        // Checks the path rather than the whole URL so a query string does not hide the SVG
        // extension.
        if (!Uri.TryCreate(local ?? url, UriKind.Absolute, out Uri uri)
            || uri.AbsolutePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = uri;
            if (local is not null)
            {
                // OnLoad reads the file fully at once, so the cached file is not kept locked and
                // can be evicted or replaced.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
            }

            bitmap.EndInit();
            image.Source = bitmap;
        }
        catch (Exception ex) when (
            ex is NotSupportedException or FileFormatException or IOException
                or InvalidOperationException or UriFormatException)
        {
            // Undecodable bytes (corrupt download, misleading extension): drop
            // any cached copy so it re-downloads next time.
            System.Diagnostics.Trace.TraceWarning(
                $"Image could not be decoded ({ex.GetType().Name}): {url}");
            if (local is not null)
            {
                // Only a cached copy is evicted; a direct URL load has nothing to drop.
                cache?.Evict(local);
            }
        }
    }
}
