/*
 * Download variants with explicit values; Unknown is zero, so it is the default.
 */
namespace GalteNo.Domain.Enums;

public enum DownloadBoxType
{
    Unknown = 0,
    Default = 1,
    Subtitle = 2,
    Dubbed = 3
}
