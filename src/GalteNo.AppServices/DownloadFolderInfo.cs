using GalteNo.Storage;
using Microsoft.Extensions.Logging;

using System.IO;
namespace GalteNo.AppServices;

/// <summary>A download folder, its drive space and how many downloads it holds.</summary>
public sealed record DownloadFolderInfo(
    string Path,
    bool IsPrimary,
    bool IsBuiltIn,
    bool Exists,
    long FreeBytes,
    long TotalBytes,
    int DownloadCount);
