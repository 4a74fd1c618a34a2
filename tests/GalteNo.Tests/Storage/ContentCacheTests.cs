using GalteNo.Domain.Content;
using GalteNo.Storage;

namespace GalteNo.Tests.Storage;

[Collection(StorageCollection.Name)]
public sealed class ContentCacheTests
{
    private static ContentSummary Summary(int id, string title, string? persianTitle) =>
        new() { Id = id, Title = title, PersianTitle = persianTitle, Type = "game" };

    [Fact]
    public async Task Filter_matches_either_title_ignoring_case_and_an_empty_query_gives_all()
    {
        await using var host = await StorageHost.StartAsync();
        var cache = host.Get<IContentCacheRepository>();
        await cache.UpsertRangeAsync([Summary(1, "The Witcher 3", "ویچر ۳"), Summary(2, "Hollow Knight", null)]);

        Assert.Equal([1], (await cache.FilterAsync("WITCHER")).Select(s => s.Id));
        Assert.Equal([1], (await cache.FilterAsync("ویچر")).Select(s => s.Id));
        Assert.Empty(await cache.FilterAsync("zelda"));
        Assert.Equal([1, 2], (await cache.FilterAsync("")).Select(s => s.Id).Order());
    }

    [Fact]
    public async Task Detail_json_comes_from_the_detail_cache()
    {
        await using var host = await StorageHost.StartAsync();
        var cache = host.Get<IContentCacheRepository>();
        Assert.Null(await cache.GetDetailJsonAsync(1));

        await host.Get<IContentDetailCacheRepository>().UpsertAsync(new ContentDetail { Id = 1, Title = "The Witcher 3", Type = "game" });

        Assert.Contains("The Witcher 3", await cache.GetDetailJsonAsync(1));
    }
}
