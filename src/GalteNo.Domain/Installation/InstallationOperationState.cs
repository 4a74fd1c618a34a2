namespace GalteNo.Domain.Installation;

/// <summary>
/// The steps an <see cref="InstallationOperation"/> passes through, as stored in its State.
/// </summary>
public static class InstallationOperationState
{
    public const string Pending = "Pending";
    public const string ValidatingArchive = "ValidatingArchive";
    public const string PreparingPrerequisites = "PreparingPrerequisites";
    public const string Extracting = "Extracting";
    public const string DetectingInstaller = "DetectingInstaller";
    public const string MountingImage = "MountingImage";
    public const string Installing = "Installing";
    public const string VerifyingInstallation = "VerifyingInstallation";
    public const string DetectingExecutable = "DetectingExecutable";
    public const string ManualInstallationPending = "ManualInstallationPending";
}
