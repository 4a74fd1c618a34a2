/*
 * Prerequisite kinds: Visual C++ redistributable or DirectX runtime.
 */
namespace GalteNo.Installation;

internal enum PrerequisiteCategory
{
    VcRedist,
    DirectX,
}
