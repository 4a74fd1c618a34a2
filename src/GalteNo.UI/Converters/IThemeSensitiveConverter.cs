namespace GalteNo.UI.Converters;

/// <summary>Marks a converter whose brushes come from the theme, so its bindings are read again after a theme change.</summary>
public interface IThemeSensitiveConverter
{
}
