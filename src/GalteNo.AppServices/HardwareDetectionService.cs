/*
 * Builds one DetectedHardware snapshot by running several blocking WMI queries and a registry scan
 * on a thread-pool thread. DetectAsync stores the first successful snapshot in _cached and returns
 * it on every later call without querying again. Detect gathers the values in sequence, and any
 * exception from one query aborts the whole snapshot. QueryGpu picks an adapter, then tries the
 * registry's 64-bit memory size and falls back to WMI's 32-bit AdapterRAM. Values that cannot be
 * read become a fixed placeholder text, null or 0 rather than errors.
 */
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using GalteNo.Common.Results;

namespace GalteNo.AppServices;

// Detects the local PC's hardware specs (CPU, GPU, RAM, OS, DirectX, drive free space) via WMI and the registry
[SupportedOSPlatform("windows")]
internal sealed class HardwareDetectionService : IHardwareDetectionService
{
    // Known discrete GPU vendor/brand markers
    private static readonly string[] DiscreteGpuMarkers = ["NVIDIA", "GeForce", "Quadro", "RTX", "GTX", "Radeon", "AMD", "FirePro"];

    /// <summary>
    /// Device-class key whose numbered subkeys each describe one display adapter;
    /// QueryAccurateVramGbFromRegistry reads its memory size and adapter string values.
    /// </summary>
    private const string DisplayAdapterRegistryClassPath = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
    private readonly ILogger<HardwareDetectionService> _logger;

    /// <summary>
    /// Assigned only after a successful detection, so a failed call leaves it null and the next
    /// call tries again.
    /// </summary>
    private DetectedHardware? _cached;

    public HardwareDetectionService(ILogger<HardwareDetectionService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The token is passed only to Task.Run, so it can stop the work from starting but Detect
    /// itself never observes it. A token already cancelled makes Task.Run throw
    /// TaskCanceledException, which the catch filter does not match, so it propagates to the
    /// caller.
    /// </summary>
    public async Task<Result<DetectedHardware>> DetectAsync(CancellationToken cancellationToken = default)
    {
        if (_cached is not null)
        {
            return Result.Success(_cached);
        }

        try
        {
            DetectedHardware hardware = await Task.Run(Detect, cancellationToken).ConfigureAwait(false);
            _cached = hardware;
            return Result.Success(hardware);
        }
        catch (Exception exception) when (exception is ManagementException or UnauthorizedAccessException or COMException)
        {
            // The failure is logged and returned as a Result carrying the exception message, and
            // _cached stays unset.
            _logger.LogError(exception, "Hardware detection failed.");
            return Result.Failure<DetectedHardware>(new Error("Hardware.DetectionFailed", $"تشخیص سخت‌افزار سیستم با خطا مواجه شد: {exception.Message}"));
        }
    }

    /// <summary>
    /// All queries run synchronously on the worker thread that DetectAsync started, and the GPU is
    /// queried first because it yields two fields at once.
    /// </summary>
    private DetectedHardware Detect()
    {
        (string gpuModel, double? gpuVramGb) = QueryGpu();

        return new DetectedHardware
        {
            CpuModel = QueryFirstStringProperty("SELECT Name FROM Win32_Processor", "Name") ?? "نامشخص",
            GpuModel = gpuModel,
            GpuVramGb = gpuVramGb,
            TotalRamGb = QueryTotalRamGb(),
            OperatingSystemCaption = QueryFirstStringProperty("SELECT Caption FROM Win32_OperatingSystem", "Caption") ?? "نامشخص",
            EstimatedDirectXVersion = EstimateDirectXVersion(),
            Drives = QueryDrives(),
        };
    }

    /// <summary>
    /// Walks the result rows in order and returns the first value that is not blank, trimmed. It
    /// returns null when there are no rows or every value is blank, and callers then substitute
    /// their own placeholder.
    /// </summary>
    private static string? QueryFirstStringProperty(string query, string propertyName)
    {
        using ManagementObjectSearcher searcher = new(query);
        foreach (ManagementBaseObject item in searcher.Get())
        {
            string? value = item[propertyName]?.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }

    // Win32_VideoController.AdapterRAM is a 32-bit value, so it cannot report 4GB or more. The registry's 64-bit
    // "HardwareInformation.qwMemorySize" is preferred: the entry whose adapter string matches the chosen GPU name,
    // otherwise the largest one found. The WMI value is only used as a fallback when it is below 4GB.
    private static (string Model, double? VramGb) QueryGpu()
    {
        using ManagementObjectSearcher searcher = new("SELECT Name, AdapterRAM FROM Win32_VideoController");
        List<(string Name, uint? AdapterRam)> adapters = [];
        foreach (ManagementBaseObject item in searcher.Get())
        {
            string? name = item["Name"]?.ToString();
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            // The pattern gives null when AdapterRAM is missing or is not boxed as a uint, so that
            // adapter is kept but has no WMI size.
            uint? adapterRam = item["AdapterRAM"] as uint?;
            adapters.Add((name.Trim(), adapterRam));
        }

        if (adapters.Count == 0)
        {
            return ("نامشخص", null);
        }

        (string Name, uint? AdapterRam) chosen = adapters[0];
        // The first adapter is the default, but the first one whose name contains any marker,
        // ignoring case, replaces it. For example, with "Intel UHD Graphics" followed by "NVIDIA
        // GeForce RTX 3060", the second is chosen.
        foreach ((string Name, uint? AdapterRam) candidate in adapters)
        {
            if (DiscreteGpuMarkers.Any(marker => candidate.Name.Contains(marker, StringComparison.OrdinalIgnoreCase)))
            {
                chosen = candidate;
                break;
            }
        }

        double? accurateVramGb = QueryAccurateVramGbFromRegistry(chosen.Name);
        // The registry size wins whenever it is found; only when it is null is the WMI value
        // checked for plausibility.
        double? vramGb = accurateVramGb ?? ToPlausibleVramGb(chosen.AdapterRam);
        return (chosen.Name, vramGb);
    }

    /// <summary>
    /// Scans every adapter subkey and tracks two results: the largest positive size seen and the
    /// size of a subkey whose adapter string matches the GPU name. A later match overwrites an
    /// earlier one. It returns null when the class key is missing or no subkey has a usable size.
    /// </summary>
    private static double? QueryAccurateVramGbFromRegistry(string gpuModelName)
    {
        using RegistryKey? displayClassKey = Registry.LocalMachine.OpenSubKey(DisplayAdapterRegistryClassPath);
        if (displayClassKey is null)
        {
            return null;
        }

        double? descriptionMatchedVramGb = null;
        double? largestVramGb = null;
        foreach (string subKeyName in displayClassKey.GetSubKeyNames())
        {
            // Only all-digit subkey names such as "0000" are adapter entries, so other subkeys are
            // skipped.
            if (subKeyName.Length == 0 || !subKeyName.All(char.IsAsciiDigit))
            {
                continue;
            }

            using RegistryKey? adapterKey = displayClassKey.OpenSubKey(subKeyName);
            if (adapterKey is null)
            {
                continue;
            }

            // A QWORD value arrives as a long; missing, differently typed or non-positive sizes
            // are skipped.
            if (adapterKey.GetValue("HardwareInformation.qwMemorySize") is not long memoryBytes || memoryBytes <= 0)
            {
                continue;
            }

            // Binary gigabytes, not rounded; for example, 8589934592 bytes gives exactly 8.0.
            double vramGb = memoryBytes / 1024d / 1024d / 1024d;
            if (largestVramGb is null || vramGb > largestVramGb)
            {
                largestVramGb = vramGb;
            }

            string? adapterString = DecodeAdapterString(adapterKey.GetValue("HardwareInformation.AdapterString"));
            if (!string.IsNullOrWhiteSpace(adapterString))
            {
                // The containment check runs in both directions, so a registry string that is a
                // shorter or longer form of the WMI name still matches.
                if (gpuModelName.Contains(adapterString, StringComparison.OrdinalIgnoreCase) || adapterString.Contains(gpuModelName, StringComparison.OrdinalIgnoreCase))
                {
                    descriptionMatchedVramGb = vramGb;
                }
            }
        }

        return descriptionMatchedVramGb ?? largestVramGb;
    }

    /// <summary>
    /// Trailing NUL characters are trimmed from both forms, and any other value type gives null.
    /// </summary>
    private static string? DecodeAdapterString(object? value)
    {
        // The adapter string may be stored as text or as raw UTF-16 bytes, so both forms are handled.
        return value switch
        {
            string text => text.TrimEnd('\0'),
            byte[] bytes => System.Text.Encoding.Unicode.GetString(bytes).TrimEnd('\0'),
            _ => null,
        };
    }

    /// <summary>
    /// AdapterRAM cannot exceed 4294967295 bytes, which is about 3.99999 GB, so a reading at or
    /// above 3.99 GB may be saturated and is dropped. For example, 2147483648 bytes is kept as 2.0,
    /// while 4294967295 bytes gives null. Zero or a missing value also gives null.
    /// </summary>
    private static double? ToPlausibleVramGb(uint? bytes)
    {
        if (bytes is null or 0)
        {
            return null;
        }

        double gb = bytes.Value / 1024d / 1024d / 1024d;
        return gb < 3.99d ? gb : null;
    }

    /// <summary>
    /// Returns the first row's TotalPhysicalMemory rounded to one decimal, for example 17179869184
    /// bytes gives 16.0. It returns 0 when no row carries a ulong value.
    /// </summary>
    private static double QueryTotalRamGb()
    {
        using ManagementObjectSearcher searcher = new("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
        foreach (ManagementBaseObject item in searcher.Get())
        {
            if (item["TotalPhysicalMemory"] is ulong totalBytes)
            {
                return Math.Round(totalBytes / 1024d / 1024d / 1024d, 1);
            }
        }

        return 0d;
    }

    /// <summary>
    /// DriveType=3 limits the query to local fixed disks. Rows without a DeviceID, or whose
    /// FreeSpace is neither a ulong nor a string, are left out.
    /// </summary>
    private static List<DriveSpaceInfo> QueryDrives()
    {
        List<DriveSpaceInfo> drives = [];
        using ManagementObjectSearcher searcher = new("SELECT DeviceID, FreeSpace FROM Win32_LogicalDisk WHERE DriveType=3");
        foreach (ManagementBaseObject item in searcher.Get())
        {
            string? deviceId = item["DeviceID"]?.ToString();
            if (string.IsNullOrWhiteSpace(deviceId) || item["FreeSpace"] is not (string or ulong))
            {
                continue;
            }

            // A string that does not parse as ulong still produces an entry, with 0 free bytes.
            ulong freeBytes = item["FreeSpace"] switch
            {
                ulong u => u,
                string s when ulong.TryParse(s, out ulong parsed) => parsed,
                _ => 0,
            };

            // Free space is converted to binary gigabytes and rounded to one decimal.
            drives.Add(new DriveSpaceInfo
            {
                RootPath = deviceId,
                FreeSpaceGb = Math.Round(freeBytes / 1024d / 1024d / 1024d, 1),
            });
        }

        return drives;
    }

    // Estimates the DirectX version from the Windows NT version
    private static string EstimateDirectXVersion()
    {
        // Only the first two dot-separated parts of the NT version are used; for example,
        // "6.1.<build>" yields major 6 and minor 1, which maps to "11".
        string? version = QueryFirstStringProperty("SELECT Version FROM Win32_OperatingSystem", "Version");
        if (version is null)
        {
            return "نامشخص";
        }

        string[] parts = version.Split('.').Take(2).ToArray();
        // A version with fewer than two parts, or with parts that are not integers, gives the
        // placeholder.
        if (parts.Length < 2 ||
            !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int major) ||
            !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int minor))
        {
            return "نامشخص";
        }

        // Win10 and Win11 both report NT 10.0 and can't be told apart by the version string
        return major switch
        {
            >= 10 => "12",
            6 when minor == 3 => "11.2",
            6 when minor == 2 => "11.1",
            6 when minor == 1 => "11",
            _ => "10 یا پایین‌تر",
        };
    }
}
