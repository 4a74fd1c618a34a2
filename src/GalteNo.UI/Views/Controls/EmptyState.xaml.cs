/*
 * Placeholder content built from an icon, a title, an optional description and an optional action
 * button. ActionButton comes from the XAML markup. It is shown only when ActionText holds visible
 * text; ActionCommand does not affect this.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace GalteNo.UI.Views.Controls;

public partial class EmptyState : UserControl
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(SymbolRegular), typeof(EmptyState),
            new PropertyMetadata(SymbolRegular.BoxMultiple24));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(EmptyState));

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(EmptyState));

    public static readonly DependencyProperty ActionTextProperty =
        DependencyProperty.Register(nameof(ActionText), typeof(string), typeof(EmptyState),
            new PropertyMetadata(null, (d, e) => ((EmptyState)d).UpdateActionVisibility()));

    public static readonly DependencyProperty ActionCommandProperty =
        DependencyProperty.Register(nameof(ActionCommand), typeof(ICommand), typeof(EmptyState));

    public EmptyState()
    {
        InitializeComponent();
        // Needed because the ActionText callback fires only on a change away from its null
        // default. It must follow InitializeComponent, which creates ActionButton.
        UpdateActionVisibility();
    }

    public SymbolRegular Icon
    {
        get => (SymbolRegular)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Description
    {
        get => (string?)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public string? ActionText
    {
        get => (string?)GetValue(ActionTextProperty);
        set => SetValue(ActionTextProperty, value);
    }

    public ICommand? ActionCommand
    {
        get => (ICommand?)GetValue(ActionCommandProperty);
        set => SetValue(ActionCommandProperty, value);
    }

    private void UpdateActionVisibility()
    {
        // Null, empty or whitespace-only text all collapse the button, so it takes no layout
        // space.
        ActionButton.Visibility = string.IsNullOrWhiteSpace(ActionText)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }
}
