/*
 * Drives an instant game search overlay for the big-picture view. Open stores the library list and
 * the open callback, then clears the query; each change to the query rebuilds up to seven result
 * rows in Refresh. Handle turns pad or keyboard actions into selection moves, an accepted pick or
 * a close, and returns the sound to play. _shown keeps each displayed entry next to its row, so
 * Highlight and Accept share one index order with _selected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalteNo.UI.Services;

namespace GalteNo.UI.Views;

public sealed record BigPictureSearchEntry(int ContentId, string Title, string Aliases, string Cover);

/// <summary>
/// An instant game search over the player's library. Opening a result is the caller's normal
/// route, so search changes how a game is FOUND, never what happens once it is.
/// </summary>
/// <remarks>
/// Normalising maps Arabic yeh, kaf and teh marbuta to their Persian forms and drops whitespace
/// and zero-width non-joiners, so a player typing either keyboard still matches.
/// </remarks>
public sealed class BigPictureSearch : UserControl
{
    /// <summary>
    /// A blank query also stops at this many, so it shows the first seven games in the order given
    /// to Open.
    /// </summary>
    private const int MaxResults = 7;

    private readonly TextBox _query = new();
    private readonly StackPanel _results = new();
    private readonly TextBlock _empty = new();

    /// <summary>
    /// Entries paired with their rows, in display order; _selected indexes into this list.
    /// </summary>
    private readonly List<(BigPictureSearchEntry Entry, Border Panel)> _shown = [];
    private IReadOnlyList<BigPictureSearchEntry> _all = [];
    private int _selected;
    /// <summary>
    /// Receives the chosen game's ContentId; it is set by Open and stays null until then.
    /// </summary>
    private Action<int>? _open;

    public event EventHandler? Closed;

    public BigPictureSearch()
    {
        Visibility = Visibility.Collapsed;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Top;
        Margin = new Thickness(0, 90, 0, 0);
        Width = 760;
        FlowDirection = FlowDirection.RightToLeft;
        // Never a focus target of its own — typing goes straight into the box.
        Focusable = false;

        _query.FontSize = 22;
        _query.Padding = new Thickness(14, 10, 14, 10);
        _query.Tag = "bp-search";
        _query.TextChanged += (_, _) => Refresh();
        _query.SetResourceReference(Control.BackgroundProperty, "EpicHoverBrush");
        _query.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");

        _empty.FontSize = 16;
        _empty.Margin = new Thickness(6, 16, 6, 6);
        _empty.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

        var title = new TextBlock
        {
            Text = "جستجو در بازی‌های شما",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(2, 0, 0, 12),
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");

        var stack = new StackPanel { Margin = new Thickness(24, 20, 24, 22) };
        stack.Children.Add(title);
        stack.Children.Add(_query);
        stack.Children.Add(_results);
        stack.Children.Add(_empty);

        var frame = new Border
        {
            Child = stack,
            CornerRadius = new CornerRadius(18),
            BorderThickness = new Thickness(1),
        };
        frame.SetResourceReference(Border.BackgroundProperty, "EpicDarkBrush");
        frame.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");
        Content = frame;
    }

    public TextBox QueryBox => _query;

    public bool IsOpen => Visibility == Visibility.Visible;

    public void Open(IReadOnlyList<BigPictureSearchEntry> games, Action<int> open)
    {
        // The list is stored before the text is cleared, so any Refresh that the text change
        // triggers already searches the new library.
        _all = games;
        _open = open;
        _query.Text = string.Empty;
        Visibility = Visibility.Visible;
        // Called explicitly so that results are still built when the box was already empty.
        Refresh();
    }

    public void Close()
    {
        // Closed is raised only when the overlay really goes from visible to hidden.
        if (!IsOpen)
        {
            return;
        }

        Visibility = Visibility.Collapsed;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Handles a pad/keyboard action; the sound to play, or null when it is ignored.</summary>
    public BpSound? Handle(BpAction action)
    {
        switch (action)
        {
            case BpAction.Up:
                Select(_selected - 1);
                return BpSound.Move;

            case BpAction.Down:
                Select(_selected + 1);
                return BpSound.Move;

            case BpAction.Accept:
                if (_shown.Count == 0)
                {
                    return null;
                }

                // The id is read before Close, and Close runs before the callback, so the overlay
                // is hidden and Closed has fired before the caller's open route starts.
                var id = _shown[_selected].Entry.ContentId;
                Close();
                _open?.Invoke(id);
                return BpSound.Choose;

            case BpAction.Back:
            case BpAction.Search:
                Close();
                return BpSound.Back;
        }

        return null;
    }

    private void Refresh()
    {
        var needle = Normalize(_query.Text);
        _results.Children.Clear();
        _shown.Clear();

        // Games are matched on their normalised Aliases, not on Title, by ordinal substring. For
        // example, the query "Half Life" becomes "halflife" and matches any alias list that
        // contains it.
        var matches = needle.Length == 0
            ? _all.Take(MaxResults)
            : _all.Where(g => Normalize(g.Aliases).Contains(needle, StringComparison.Ordinal)).Take(MaxResults);

        foreach (var game in matches)
        {
            var panel = Row(game);
            _shown.Add((game, panel));
            _results.Children.Add(panel);
        }

        _empty.Text = _shown.Count == 0 ? "بازی‌ای با این نام در کتابخانه‌ی شما نیست." : string.Empty;
        // A rebuilt list always starts with its first row selected.
        _selected = 0;
        Highlight();
    }

    private void Select(int index)
    {
        // With no rows, the index stays unchanged and nothing is highlighted.
        if (_shown.Count == 0)
        {
            return;
        }

        // The index wraps in both directions. With 3 rows, Up from 0 gives (-1+3)%3 = 2, and Down
        // from 2 gives (3+3)%3 = 0.
        _selected = (index + _shown.Count) % _shown.Count;
        Highlight();
    }

    private void Highlight()
    {
        for (int i = 0; i < _shown.Count; i++)
        {
            var panel = _shown[i].Panel;
            var active = i == _selected;
            // The background is bound as a resource reference, so a row that loses the highlight
            // follows theme changes again.
            panel.SetResourceReference(Border.BackgroundProperty, active ? "AccentBlueBrush" : "EpicHoverBrush");

            // The row's own title.
            if (panel.Child is Grid { Children.Count: > 1 } grid && grid.Children[1] is TextBlock title)
            {
                if (active)
                {
                    // The active title gets a fixed white brush, and the other titles are bound
                    // back to the theme brush. This lookup depends on Row adding the cover first
                    // and the title second.
                    title.Foreground = Brushes.White;
                }
                else
                {
                    title.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                }
            }
        }
    }

    private static Border Row(BigPictureSearchEntry game)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var cover = new Border
        {
            Width = 46,
            Height = 62,
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0),
            ClipToBounds = true,
        };
        cover.SetResourceReference(Border.BackgroundProperty, "EpicCardBrush");

        // Only absolute URIs are tried. Anything else keeps the plain tile.
        if (!string.IsNullOrWhiteSpace(game.Cover) && Uri.TryCreate(game.Cover, UriKind.Absolute, out var uri))
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = uri;
                // Decoding at 92 pixels, twice the 46-pixel tile width, keeps memory small while
                // staying sharp on dense displays.
                image.DecodePixelWidth = 92;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                cover.Child = new System.Windows.Controls.Image { Source = image, Stretch = Stretch.UniformToFill };
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or InvalidOperationException or UriFormatException)
            {
                // Decorative — an unreadable cover leaves the tinted tile, which is still in place.
            }
        }

        var title = new TextBlock
        {
            Text = game.Title,
            FontSize = 19,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 16, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        Grid.SetColumn(title, 1);

        grid.Children.Add(cover);
        grid.Children.Add(title);

        return new Border
        {
            Child = grid,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 6, 0, 0),
        };
    }

    /// <summary>
    /// Lowercasing comes first, so Latin text compares without regard to case; then the character
    /// swaps are applied and whitespace and zero-width non-joiners are removed.
    /// </summary>
    internal static string Normalize(string text) =>
        new(text.ToLowerInvariant()
            .Replace('ي', 'ی')
            .Replace('ك', 'ک')
            .Replace('ة', 'ه')
            .Where(c => !char.IsWhiteSpace(c) && c != '\u200C')
            .ToArray());
}
