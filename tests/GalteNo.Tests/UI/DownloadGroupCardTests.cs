/*
 * Checks how a download group card folds its parts' statuses and sizes into one summary.
 */
using GalteNo.AppServices;
using GalteNo.UI.ViewModels;

namespace GalteNo.Tests.UI;

public sealed class DownloadGroupCardTests
{
    private static DownloadTaskView Part(string status) => new(Guid.NewGuid(), 42, "Game", "Main", "p1", "game.zip", status,
        100, status == "Complete" ? 100 : 0, 0, null, 0, null, null, null, "Site");

    [Fact]
    public void A_group_with_a_part_still_queued_is_not_complete()
    {
        var card = new DownloadGroupCardViewModel("42/Main", [Part("Complete"), Part("Queued")]);

        // One complete part plus one queued 100-byte part with nothing downloaded: the group
        // reports Queued, is not tucked, and 100 bytes remain.
        Assert.Equal(("Queued", false, 100L), (card.Status, card.IsTucked, card.RemainingBytes));
    }
}
