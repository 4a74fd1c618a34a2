namespace GalteNo.Installation;

/// <summary>
/// Which game prerequisites this machine has: Visual C++ 2015-2022 for both architectures and
/// the DirectX end-user runtime.
/// </summary>
public sealed record PrerequisiteStatus(
    bool VcRedistX86Installed,
    bool VcRedistX64Installed,
    bool DirectXRuntimeInstalled)
{
    public bool AllInstalled => VcRedistX86Installed && VcRedistX64Installed && DirectXRuntimeInstalled;
}
