/*
 * Checks CPU support and VC++ redistributable presence for translation.
 */
namespace GalteNo.Installation;

public interface ITranslationEnvironmentCheckService
{
    bool IsCpuSupported();

    bool IsVcRedistInstalled();
}
