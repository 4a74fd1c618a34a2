/*
 * Checks the connectivity state machine: how many failed probes it takes to go offline, that a 503
 * still counts as reachable, and that a reported page failure leads to offline without a further
 * probe call.
 */
using GalteNo.AppServices;

namespace GalteNo.Tests.AppServices;

[Collection(Storage.StorageCollection.Name)]
public sealed class ConnectivityTests
{
    [Fact]
    public async Task Online_at_once_offline_after_a_second_failed_probe_or_a_failed_page()
    {
        await using var app = await AppHost.StartAsync();
        var connectivity = app.Get<IConnectivityService>();
        var changes = new List<ConnectivityState>();
        connectivity.StateChanged += (_, s) => { lock (changes) changes.Add(s); };

        // The first probe succeeds, one refused probe keeps Online, and a second refused probe
        // switches to Offline. A 503 reply means the site answered, so the state returns to
        // Online.
        var first = await connectivity.ProbeNowAsync();
        app.Site = _ => throw new HttpRequestException("refused");
        var oneFailure = await connectivity.ProbeNowAsync();
        var twoFailures = await connectivity.ProbeNowAsync();
        app.Site = _ => AppHost.Reply(503, "");
        var back = await connectivity.ProbeNowAsync();
        app.Site = _ => throw new HttpRequestException("refused");
        // No ProbeNowAsync follows: the state must reach Offline in the background.
        connectivity.ReportNavigationFailure();
        await AppHost.WaitUntilAsync(() => connectivity.State == ConnectivityState.Offline);

        Assert.Equal((ConnectivityState.Online, ConnectivityState.Online, ConnectivityState.Offline, ConnectivityState.Online),
            (first, oneFailure, twoFailures, back));
        // StateChanged fires only on real changes, so the repeated Online from the single failure
        // adds no event.
        Assert.Equal([ConnectivityState.Online, ConnectivityState.Offline, ConnectivityState.Online, ConnectivityState.Offline], changes);
        // The probe is a HEAD to the site root, so the path after the site prefix is empty.
        Assert.Equal("HEAD ", app.Requests.First().Line);
    }
}
