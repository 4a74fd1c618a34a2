/*
 * Shell states: loading, online, offline, and several distinct failure conditions.
 */
namespace GalteNo.AppServices;

public enum ShellState
{
    Loading,
    Online,
    Offline,
    ServerError,
    Failed,
    RuntimeMissing,
    Crashed,
}
