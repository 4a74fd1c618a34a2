/*
 * Disk-usage cases: download only, keep archive and extraction, or delete the RAR.
 */
namespace GalteNo.Installation;

public enum DiskSpaceScenario
{
    DownloadOnly,

    DownloadThenExtractKeepBoth,

    DownloadExtractThenDeleteRar,
}
