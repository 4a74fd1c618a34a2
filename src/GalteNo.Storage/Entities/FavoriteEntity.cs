/*
 * Marks one content id as a favourite, with the UTC time it was added.
 */
namespace GalteNo.Storage.Entities;

internal sealed class FavoriteEntity
{
    public int ContentId { get; set; }
    public DateTime AddedAtUtc { get; set; }
}
