/*
 * Defines the numeric codes for each message kind, in two ranges: 1 to 8 and 100 to 108.
 */
namespace GalteNo.TranslationIpc;

public enum IpcMessageType
{
    /// <summary>
    /// Zero is the default value of an unset enum field, so None stands for no assigned kind.
    /// </summary>
    None = 0,
    StartSession = 1,
    StopSession = 2,
    GetState = 3,
    BeginCapture = 4,
    WarmUpCache = 5,
    WarmUpGlossary = 6,
    StyleBrief = 7,
    Notice = 8,
    Ack = 100,
    StateChanged = 101,
    Error = 102,
    RegionSelected = 103,
    CacheFlush = 104,
    AreaProfilesSelected = 105,
    AppearanceSaved = 106,
    GlossaryFlush = 107,
    UsageReport = 108
}
