/*
 * Where a cached translation came from: local, synced from server, or manual.
 */
namespace GalteNo.Domain.Translation;

public enum TranslationCacheOrigin
{
    Local = 0,
    SyncedFromServer = 1,
    Manual = 2
}
