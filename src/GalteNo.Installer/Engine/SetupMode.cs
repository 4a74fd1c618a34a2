namespace GalteNo.Installer.Engine
{
    /// <summary>The job this run does, chosen by switch or by the exe's own file name.</summary>
    internal enum SetupMode
    {
        Install,
        Uninstall,
        Update,
    }
}
