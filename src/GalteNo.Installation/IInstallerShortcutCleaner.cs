namespace GalteNo.Installation;

/// <summary>
/// Removes shortcuts an installer leaves behind.
/// </summary>
public interface IInstallerShortcutCleaner
{
    /// <summary>
    /// Snapshots the existing shortcuts before the installer runs. Call <see cref="RemoveCreatedSince"/>
    /// with this snapshot once the installer exits.
    /// </summary>
    ShortcutSnapshot Take();

    /// <summary>
    /// Deletes shortcuts that are new since <paramref name="before"/> and whose target points
    /// into <paramref name="installDirectory"/>. Returns how many shortcuts were deleted.
    /// </summary>
    int RemoveCreatedSince(ShortcutSnapshot before, string installDirectory);
}
