namespace GalteNo.UI.ViewModels;

/// <summary>The period a chart covers.</summary>
public enum ChartRange
{
    Today,
    Week,
    Month,
    Year,
}

/// <summary>How mature a feature is.</summary>
public enum FeatureStage
{
    Stable,
    Experimental,
    Developing,
}

/// <summary>How the hardware compares with a game's requirements.</summary>
public enum HardwareStatusLevel
{
    /// <summary>
    /// Unknown is 0, so an unset level reads as Unknown.
    /// </summary>
    Unknown,
    BelowMinimum,
    MeetsMinimum,
    MeetsRecommended,
}

/// <summary>The part of the screen a help hint points to.</summary>
public enum HelpTarget
{
    /// <summary>
    /// None is 0, so an unset target points nowhere.
    /// </summary>
    None,
    FirstItem,
    TopStrip,
    Hints,
}

/// <summary>The tabs of the library.</summary>
public enum LibraryTab
{
    Games,
    Collections,
    Downloads,
}

/// <summary>What an uninstall removes.</summary>
public enum UninstallChoice
{
    /// <summary>
    /// GameOnly is 0 and is the default.
    /// </summary>
    GameOnly,
    GameAndDownloads,
}
