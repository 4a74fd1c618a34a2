namespace GalteNo.Storage.Entities;

/// <summary>
/// One string setting, keyed by its name.
/// </summary>
internal sealed class KeyValueEntity
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}
