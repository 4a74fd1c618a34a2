/*
 * An on-screen keyboard that types into the TextBox given to Open and is driven by the actions
 * passed to Handle. Build turns the active layout (Persian or English) into rows of Border cells
 * kept in _cells, and Highlight colours the cell at _row/_column. Press edits the target's Text,
 * moves the caret to the end, pushes the value to the binding source and refreshes the preview
 * line. Keys do nothing until Open sets a target. Close commits the text, hides the keyboard,
 * drops the target and raises Closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalteNo.UI.Services;

namespace GalteNo.UI.Views;

/// <summary>
/// On-screen keyboard, driven by the remote's D-pad. Keys are built in code.
/// </summary>
public sealed class BigPictureKeyboard : UserControl
{
    private const string Backspace = "⌫";
    private const string Space = "فاصله";
    private const string Clear = "پاک‌کردن";
    private const string Done = "تأیید";
    private const string LanguageKey = "FA/EN";

    /// <summary>
    /// Row widths differ (Persian 10, 12, 11, 11, 5; English 10, 10, 10, 9, 5), so column indices
    /// are clamped to the row's last index wherever they are read.
    /// </summary>
    private static readonly string[][] Persian =
    [
        ["1", "2", "3", "4", "5", "6", "7", "8", "9", "0"],
        ["ض", "ص", "ث", "ق", "ف", "غ", "ع", "ه", "خ", "ح", "ج", "چ"],
        ["ش", "س", "ی", "ب", "ل", "ا", "ت", "ن", "م", "ک", "گ"],
        ["ظ", "ط", "ز", "ر", "ذ", "د", "پ", "و", "ئ", "ژ", "ؤ"],
        [LanguageKey, Space, Backspace, Clear, Done]
    ];

    private static readonly string[][] English =
    [
        ["1", "2", "3", "4", "5", "6", "7", "8", "9", "0"],
        ["q", "w", "e", "r", "t", "y", "u", "i", "o", "p"],
        ["a", "s", "d", "f", "g", "h", "j", "k", "l", "-"],
        ["z", "x", "c", "v", "b", "n", "m", ".", "'"],
        [LanguageKey, Space, Backspace, Clear, Done]
    ];

    private readonly StackPanel _rows = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center
    };

    private readonly TextBlock _preview = new()
    {
        FontSize = 22,
        FlowDirection = FlowDirection.RightToLeft,
        TextTrimming = TextTrimming.CharacterEllipsis
    };

    private TextBox? _target;
    private bool _persian = true;
    /// <summary>
    /// The cursor starts on the sixth key of row 1 and keeps its position between openings, since
    /// Open does not reset it.
    /// </summary>
    private int _row = 1;
    private int _column = 5;
    private readonly List<List<Border>> _cells = [];

    public BigPictureKeyboard()
    {
        FlowDirection = FlowDirection.LeftToRight;
        Visibility = Visibility.Collapsed;
        VerticalAlignment = VerticalAlignment.Bottom;
        HorizontalAlignment = HorizontalAlignment.Center;
        Margin = new Thickness(0, 0, 0, 70);
        Focusable = false;
        _preview.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");

        var panel = new StackPanel
        {
            Margin = new Thickness(26, 20, 26, 22),
            Children =
            {
                new Border
                {
                    Padding = new Thickness(16, 10, 16, 10),
                    Margin = new Thickness(0, 0, 0, 16),
                    CornerRadius = new CornerRadius(10),
                    Child = _preview,
                    Tag = "preview"
                },
                _rows
            }
        };

        Content = new Border
        {
            CornerRadius = new CornerRadius(18),
            Child = panel,
            BorderThickness = new Thickness(1)
        };
        ((Border)Content).SetResourceReference(Border.BackgroundProperty, "EpicDarkBrush");
        ((Border)Content).SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");
        // Children[0] is the preview Border added above; it is fetched back only to give it a
        // resource-based background.
        if (panel.Children[0] is Border previewBorder)
        {
            previewBorder.SetResourceReference(Border.BackgroundProperty, "EpicHoverBrush");
        }
    }

    public bool IsOpen => Visibility == Visibility.Visible;
    public event EventHandler? Closed;

    public void Open(TextBox target)
    {
        _target = target;
        // Keys are rebuilt on every open, so the grid and highlight match the current language and
        // position.
        Build();
        Visibility = Visibility.Visible;
        ShowText();
    }

    public void Close()
    {
        // Closing an already hidden keyboard does nothing, so Closed is raised once per open.
        if (!IsOpen)
        {
            return;
        }

        Commit();
        Visibility = Visibility.Collapsed;
        _target = null;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns the sound to play for a handled action, or null for any action not listed here.
    /// </summary>
    public BpSound? Handle(BpAction action)
    {
        switch (action)
        {
            case BpAction.Up:
                Move(-1, 0);
                return BpSound.Move;
            case BpAction.Down:
                Move(1, 0);
                return BpSound.Move;
            case BpAction.Left:
                Move(0, -1);
                return BpSound.Move;
            case BpAction.Right:
                Move(0, 1);
                return BpSound.Move;
            case BpAction.Accept:
                Press(Current());
                return BpSound.Choose;
            case BpAction.Help:
                // Help and Search act as Backspace and Space shortcuts and do not move the
                // highlight.
                Press(Backspace);
                return BpSound.Choose;
            case BpAction.Search:
                Press(Space);
                return BpSound.Choose;
            case BpAction.Menu:
                Close();
                return BpSound.Choose;
            case BpAction.Back:
                Close();
                return BpSound.Back;
            default:
                return null;
        }
    }

    private string[][] Layout => _persian ? Persian : English;

    /// <summary>
    /// The column is clamped to the row: a stored column of 11 in a 10-key row reads index 9.
    /// </summary>
    private string Current() => Layout[_row][Math.Min(_column, Layout[_row].Length - 1)];

    private void Move(int dRow, int dColumn)
    {
        var layout = Layout;
        if (dRow != 0)
        {
            // Vertical moves wrap around. Up from row 0 gives (0 - 1 + 5) % 5 = 4, the command
            // row.
            int row = (_row + dRow + layout.Length) % layout.Length;
            // Keep the finger's horizontal place across rows of different width.
            double frac = layout[_row].Length <= 1 ? 0 : (double)_column / (layout[_row].Length - 1);
            // Example: Persian row 1 (12 keys), column 11 gives frac 11/11 = 1, and Down to row 2
            // (11 keys) lands on round(1 × 10) = 10. From the command row at column 2 (frac 0.5)
            // up to the 10-key row 0, Math.Round rounds 4.5 to even, giving column 4.
            _column = (int)Math.Round(frac * (layout[row].Length - 1));
            _row = row;
        }

        if (dColumn != 0)
        {
            int width = layout[_row].Length;
            // Horizontal moves clamp first and then wrap. Left from column 0 in a 5-key row gives
            // (0 - 1 + 5) % 5 = 4.
            _column = (Math.Min(_column, width - 1) + dColumn + width) % width;
        }

        Highlight();
    }

    private void Press(string key)
    {
        if (_target is null)
        {
            return;
        }

        switch (key)
        {
            case LanguageKey:
                _persian = !_persian;
                // Both layouts have five rows, so the row is kept and only the column is clamped.
                // For example, Persian row 1 column 11 becomes English column 9. Build must follow
                // because the existing cells belong to the old layout.
                _row = Math.Min(_row, Layout.Length - 1);
                _column = Math.Min(_column, Layout[_row].Length - 1);
                Build();
                return;
            case Done:
                // Close sets _target to null, so this returns instead of falling through to the
                // caret and commit steps below.
                Close();
                return;
            case Backspace:
                if (_target.Text.Length > 0)
                {
                    // Removes the last UTF-16 char of the text. An empty text is left as is.
                    _target.Text = _target.Text[..^1];
                }

                break;
            case Clear:
                _target.Text = string.Empty;
                break;
            case Space:
                _target.Text += " ";
                break;
            default:
                _target.Text += key;
                break;
        }

        // Keeps the caret after the text the keyboard appends.
        _target.CaretIndex = _target.Text.Length;
        Commit();
        ShowText();
    }

    private void Commit()
    {
        // Push the text straight to the binding source.
        _target?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    }

    private void ShowText()
    {
        // Shows an ellipsis when there is no target or its text is empty.
        _preview.Text = string.IsNullOrEmpty(_target?.Text) ? "…" : _target!.Text;
    }

    private void Build()
    {
        // All cells are discarded and recreated. _cells mirrors the layout row for row and key for
        // key, so Highlight can index it with _row/_column directly.
        _rows.Children.Clear();
        _cells.Clear();
        foreach (var line in Layout)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 4)
            };
            var cells = new List<Border>();
            foreach (var key in line)
            {
                // Backspace is not counted as wide, so its cell is 62 wide like a letter. Space
                // gets 190 and the other command keys get 110. Multi-character labels use the
                // smaller 15 font.
                bool wide = key is Space or Clear or Done or LanguageKey;
                var text = new TextBlock
                {
                    Text = key,
                    FontSize = key.Length > 1 ? 15 : 24,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    FlowDirection = FlowDirection.RightToLeft
                };
                text.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                var cell = new Border
                {
                    Width = key == Space ? 190 : wide ? 110 : 62,
                    Height = 58,
                    Margin = new Thickness(4, 0, 4, 0),
                    CornerRadius = new CornerRadius(10),
                    Child = text
                };
                cell.SetResourceReference(Border.BackgroundProperty, "EpicHoverBrush");
                cells.Add(cell);
                row.Children.Add(cell);
            }

            _cells.Add(cells);
            _rows.Children.Add(row);
        }

        Highlight();
    }

    private void Highlight()
    {
        for (int i = 0; i < _cells.Count; i++)
        {
            for (int j = 0; j < _cells[i].Count; j++)
            {
                // The same clamp as Current, so the highlighted cell is always the key Accept
                // presses.
                bool active = i == _row && j == Math.Min(_column, _cells[i].Count - 1);
                var cell = _cells[i][j];
                if (active)
                {
                    cell.SetResourceReference(Border.BackgroundProperty, "AccentBlueBrush");
                    if (cell.Child is TextBlock t)
                    {
                        // The active cell gets a fixed white foreground. Inactive cells go back to
                        // the resource reference, which replaces that local value when the
                        // highlight moves on.
                        t.Foreground = System.Windows.Media.Brushes.White;
                    }
                }
                else
                {
                    cell.SetResourceReference(Border.BackgroundProperty, "EpicHoverBrush");
                    if (cell.Child is TextBlock t)
                    {
                        t.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                    }
                }
            }
        }
    }
}
