using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GalteNo.Domain.Translation;

namespace GalteNo.TranslationAgent.Capture;

/// <summary>
/// The area editor over a still frame of the game: each layout holds areas to read (drag) and
/// areas to ignore (Shift+drag). Keys: Enter keeps the layouts, Esc cancels, R fetches a fresh
/// frame, N starts a new layout, Tab moves to the next one, D turns the last area off or on,
/// Delete removes it, S adds the subtitle band found on the frame. Modal.
/// </summary>
internal sealed class AreaEditorWindow : Window
{
    private readonly Func<Task<CapturedFrame?>> _refresh;
    private readonly Func<CapturedFrame, Task<IReadOnlyList<(NormalizedCaptureRegion Box, string Text, double? Confidence)>>>? _analyze;
    private readonly Image _image = new() { Stretch = Stretch.None };
    private readonly Canvas _canvas = new() { Background = Brushes.Transparent };
    private readonly Grid _surface = new();
    private readonly TextBlock _header = new() { Foreground = Brushes.White, FontSize = 16, Margin = new Thickness(12, 6, 12, 6), FlowDirection = FlowDirection.RightToLeft };
    private readonly List<(string Name, List<NormalizedCaptureRegion> Includes, List<NormalizedCaptureRegion> Excludes)> _layouts;
    private readonly List<NormalizedCaptureRegion> _order = new();
    private int _active;
    private CapturedFrame _frame;
    private Point? _dragStart;
    private bool _excluding;
    private Rectangle? _marquee;

    public AreaEditorWindow(
        CapturedFrame first,
        AreaProfiles layouts,
        Func<Task<CapturedFrame?>> refresh,
        Func<CapturedFrame, Task<IReadOnlyList<(NormalizedCaptureRegion Box, string Text, double? Confidence)>>>? analyze)
    {
        _frame = first;
        _refresh = refresh;
        _analyze = analyze;
        _layouts = layouts.Items.Select(p => (p.Name, p.Areas.Includes.ToList(), p.Areas.Excludes.ToList())).ToList();
        _active = layouts.ActiveIndex;
        Title = "ویرایشگر ناحیه‌ها";
        WindowState = WindowState.Maximized;
        Topmost = true;
        Background = Brushes.Black;
        _surface.Children.Add(_image);
        _surface.Children.Add(_canvas);
        var root = new DockPanel();
        var bar = new Border { Background = new SolidColorBrush(Color.FromRgb(14, 20, 36)), Child = _header };
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(new Viewbox { Child = _surface, Stretch = Stretch.Uniform });
        Content = root;
        ShowFrame(first);

        _canvas.MouseLeftButtonDown += (_, e) =>
        {
            _dragStart = e.GetPosition(_canvas);
            _excluding = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            _marquee = new Rectangle { Stroke = _excluding ? Brushes.OrangeRed : Brushes.LimeGreen, StrokeThickness = 3 };
            _canvas.Children.Add(_marquee);
            _canvas.CaptureMouse();
        };
        _canvas.MouseMove += (_, e) =>
        {
            if (_dragStart is { } start && _marquee is not null)
            {
                var r = new Rect(start, e.GetPosition(_canvas));
                Canvas.SetLeft(_marquee, r.X);
                Canvas.SetTop(_marquee, r.Y);
                _marquee.Width = r.Width;
                _marquee.Height = r.Height;
            }
        };
        _canvas.MouseLeftButtonUp += (_, e) =>
        {
            if (_dragStart is { } start)
            {
                var dragged = new Rect(start, e.GetPosition(_canvas));
                dragged.Intersect(new Rect(0, 0, _frame.Width, _frame.Height));
                var region = RegionSelectorWindow.ToRegion(dragged, _frame);
                if (!region.IsFull)
                {
                    Add(region, _excluding);
                }
            }

            _dragStart = null;
            _canvas.ReleaseMouseCapture();
            Redraw();
        };
        // Preview, so Tab reaches the editor rather than moving the focus.
        PreviewKeyDown += async (_, e) =>
        {
            e.Handled = true;
            await OnKeyAsync(e.Key);
        };
    }

    /// <summary>The edited layouts, or null when the editor was not confirmed.</summary>
    public AreaProfiles? Chosen { get; private set; }

    /// <summary>Whether the editor was closed by <see cref="Replace"/> rather than by the player.</summary>
    public bool Replaced { get; private set; }

    /// <summary>Closes the editor without a result, for a newer request.</summary>
    public void Replace()
    {
        Replaced = true;
        Close();
    }

    private (string Name, List<NormalizedCaptureRegion> Includes, List<NormalizedCaptureRegion> Excludes) Active => _layouts[_active];

    private void Add(NormalizedCaptureRegion region, bool exclude)
    {
        var list = exclude ? Active.Excludes : Active.Includes;
        if (list.Count < (exclude ? CaptureAreas.MaxExcludes : CaptureAreas.MaxIncludes))
        {
            list.Add(region);
            _order.Add(region);
        }
    }

    private async Task OnKeyAsync(Key key)
    {
        switch (key)
        {
            case Key.Enter:
                Chosen = AreaProfiles.Create(_layouts.Select(l => new AreaProfile(l.Name, CaptureAreas.Create(l.Includes, l.Excludes))), _active);
                Close();
                return;
            case Key.Escape:
                Close();
                return;
            case Key.R:
                if (await _refresh() is { } fresh)
                {
                    ShowFrame(fresh);
                }

                return;
            case Key.N when _layouts.Count < AreaProfiles.MaxProfiles:
                _layouts.Add(($"مجموعه‌ی {_layouts.Count + 1}", new List<NormalizedCaptureRegion>(), new List<NormalizedCaptureRegion>()));
                _active = _layouts.Count - 1;
                _order.Clear();
                break;
            case Key.Tab:
                _active = (_active + 1) % _layouts.Count;
                _order.Clear();
                break;
            case Key.D or Key.Delete when LastArea() is { } last:
                var list = Active.Includes.Contains(last) ? Active.Includes : Active.Excludes;
                var index = list.IndexOf(last);
                _order.Remove(last);
                if (key == Key.Delete)
                {
                    list.RemoveAt(index);
                }
                else
                {
                    list[index] = last with { Disabled = !last.Disabled };
                    _order.Add(list[index]);
                }

                break;
            case Key.S when _analyze is not null:
                var found = await _analyze(_frame);
                if (SubtitleAreaSuggester.Suggest(found.Select(f => new FoundText(f.Box, f.Text.Length, f.Confidence))) is { } band)
                {
                    Add(band, false);
                }

                break;
        }

        Redraw();
    }

    /// <summary>The area added or changed last in this layout, else the layout's last include.</summary>
    private NormalizedCaptureRegion? LastArea() =>
        _order.LastOrDefault(r => Active.Includes.Contains(r) || Active.Excludes.Contains(r)) ?? Active.Includes.LastOrDefault() ?? Active.Excludes.LastOrDefault();

    private void ShowFrame(CapturedFrame frame)
    {
        _frame = frame;
        _image.Source = RegionSelectorWindow.ToBitmap(frame);
        _surface.Width = _canvas.Width = frame.Width;
        _surface.Height = _canvas.Height = frame.Height;
        Redraw();
    }

    private void Redraw()
    {
        _canvas.Children.Clear();
        foreach (var (region, exclude) in Active.Includes.Select(r => (r, false)).Concat(Active.Excludes.Select(r => (r, true))))
        {
            var (x, y, w, h) = region.ToPixels(_frame.Width, _frame.Height);
            var box = new Rectangle
            {
                Width = w,
                Height = h,
                Stroke = exclude ? Brushes.OrangeRed : Brushes.LimeGreen,
                StrokeThickness = 3,
                StrokeDashArray = region.Disabled ? new DoubleCollection { 4, 4 } : null,
                Fill = new SolidColorBrush(exclude ? Color.FromArgb(60, 255, 69, 0) : Color.FromArgb(40, 50, 205, 50)),
            };
            Canvas.SetLeft(box, x);
            Canvas.SetTop(box, y);
            _canvas.Children.Add(box);
        }

        _header.Text = $"مجموعه‌ی «{Active.Name}» ({_active + 1} از {_layouts.Count}) — {Active.Includes.Count} ناحیه‌ی خواندن، {Active.Excludes.Count} ناحیه‌ی حذفی" +
            "   ·   کشیدن: ناحیه · Shift+کشیدن: حذفی · D: خاموش/روشن · Delete: حذف · N: مجموعه‌ی جدید · Tab: مجموعه‌ی بعد" +
            (_analyze is null ? string.Empty : " · S: پیشنهاد زیرنویس") + " · R: فریم تازه · Enter: تأیید · Esc: لغو";
    }
}
