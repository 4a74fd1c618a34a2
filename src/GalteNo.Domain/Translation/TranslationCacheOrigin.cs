/*
 * Where a cached translation came from: Local, SyncedFromServer or Manual; Local is the default.
 */
namespace GalteNo.Domain.Translation;

public enum TranslationCacheOrigin
{
    Local,
    SyncedFromServer,
    Manual
}
