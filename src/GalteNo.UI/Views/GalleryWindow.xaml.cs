using System.Windows;
using System.Windows.Input;
using GalteNo.Common.Formatting;
using GalteNo.UI.Behaviors;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Views;

/// <summary>
/// نمایشگر مودال تصاویر یک بازی با پیمایش در همان پنجره.
/// </summary>
public partial class GalleryWindow : ModalWindow
{
    #region Fields

    /// <summary>مسیر تصاویر نمایش داده‌شده.</summary>
    private readonly IReadOnlyList<string> _images;

    /// <summary>شماره تصویر روشن.</summary>
    private int _index;

    #endregion

    #region Constructors

    /// <summary>سازنده نمایشگر تصاویر با تصویر آغازین.</summary>
    public GalleryWindow(string title, IReadOnlyList<string> images, int index)
    {
        InitializeComponent();
        _images = images;
        HeaderTitle = title;
        HeaderSubtitle = "تصاویر بازی";
        // Clamps the starting index into range; an empty list yields 0, which Show would index out
        // of range, so Open refuses empty lists.
        Show(Math.Clamp(index, 0, Math.Max(0, images.Count - 1)));

        PreviewKeyDown += (_, e) =>
        {
            // Right and Left are swapped on purpose for the right-to-left layout: Right goes back,
            // Left goes forward.
            if (e.Key == Key.Right)
            {
                Step(-1);
                e.Handled = true;
            }
            else if (e.Key == Key.Left)
            {
                Step(1);
                e.Handled = true;
            }
        };
    }

    #endregion

    #region Methods

    /// <summary>باز کردن نمایشگر در همان پنجره؛ فهرست خالی چیزی نمی‌سازد.</summary>
    public static void Open(string title, IReadOnlyList<string> images, int index)
    {
        if (images.Count > 0)
        {
            PlaceOver(new GalleryWindow(title, images, index));
        }
    }

    /// <summary>نمایش تصویر شماره index همراه شماره صفحه از کل.</summary>
    private void Show(int index)
    {
        _index = index;
        CachedImage.SetSource(Picture, _images[index]);
        Counter.Text = $"{PersianFormat.Number(index + 1)} از {PersianFormat.Number(_images.Count)}";
    }

    /// <summary>حرکت به دور در جهت داده شده.</summary>
    private void Step(int delta)
    {
        if (_images.Count > 0)
        {
            // Adding Count before the modulo keeps the result non-negative and wraps both ways;
            // with 5 images, index 0 minus 1 gives (0-1+5)%5 = 4.
            Show((_index + delta + _images.Count) % _images.Count);
        }
    }

    /// <summary>رفتن به تصویر قبل.</summary>
    private void OnPreviousClick(object sender, RoutedEventArgs e) => Step(-1);

    /// <summary>رفتن به تصویر بعد.</summary>
    private void OnNextClick(object sender, RoutedEventArgs e) => Step(1);

    #endregion
}
