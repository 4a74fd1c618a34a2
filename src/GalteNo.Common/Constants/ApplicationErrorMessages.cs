namespace GalteNo.Common.Constants;

public static class ApplicationErrorMessages
{
    /// <summary>Shown when a download link points at a repack group's page, which is not supported.</summary>
    public const string RepackSourceNotSupported = "لینک‌های گروه‌های ریپک پشتیبانی نمی‌شوند.";
}
