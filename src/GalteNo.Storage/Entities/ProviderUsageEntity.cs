/*
 * Usage counters for one provider in one month: request count, token count and character count.
 */
namespace GalteNo.Storage.Entities;

internal sealed class ProviderUsageEntity
{
    public int Id { get; set; }
    public string ProviderId { get; set; } = string.Empty;
    public string Month { get; set; } = string.Empty;
    public int Requests { get; set; }
    public long Tokens { get; set; }
    public long Characters { get; set; }
}
