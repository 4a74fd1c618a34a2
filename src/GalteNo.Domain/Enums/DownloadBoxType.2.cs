/*
 * Kinds of download box; Unknown, value zero, is the default value.
 */
namespace GalteNo.Domain.Enums;

public enum DownloadBoxType
{
    Unknown = 0,
    Default = 1,
    Subtitle = 2,
    Dubbed = 3
}
