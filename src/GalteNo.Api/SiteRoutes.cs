namespace GalteNo.Api;

/// <summary>
/// Site routes of the feed and translation-sharing clients, relative to the site's base address
/// like the account client's <c>api/...</c> paths.
/// </summary>
internal static class SiteRoutes
{
    /// <summary>Feed page; query <c>page</c>, <c>limit</c> and optional <c>modifiedSince</c> (UTC, no offset).</summary>
    public const string FeedPosts = "api/feed/posts";

    public static string FeedPost(int id) => $"{FeedPosts}/{id}";

    /// <summary>GET lists a game's shared versions (query <c>sort</c>); POST uploads one (session cookie).</summary>
    public static string SharedTranslations(int contentId) => $"api/content/{contentId}/translations";

    /// <summary>One shared version's package.</summary>
    public static string SharedTranslation(int submissionId) => $"api/translations/{submissionId}";
}
