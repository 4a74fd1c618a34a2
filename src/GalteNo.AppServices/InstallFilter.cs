/*
 * Filter choices for installs: all of them, or only those in progress, failed or succeeded.
 */
namespace GalteNo.AppServices;

public enum InstallFilter
{
    All,
    InProgress,
    Failed,
    Succeeded,
}
