namespace GalteNo.Installation;

/// <summary>
/// The prerequisite installers shipped beside the launcher, in its <c>Prerequisites</c> folder.
/// </summary>
internal static class PrerequisiteInstallerPaths
{
    private static string Root { get; } = Path.Combine(AppContext.BaseDirectory, "Prerequisites");

    public static string VcRedistX86Path { get; } = Path.Combine(Root, "vc_redist.x86.exe");

    public static string VcRedistX64Path { get; } = Path.Combine(Root, "vc_redist.x64.exe");

    public static string DirectXBundledInstallerPath { get; } = Path.Combine(Root, "DirectX", "DXSETUP.exe");
}
