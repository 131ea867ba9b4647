/*
 * Checks the events of SessionDetailsHandler: updates and unreachable-site reports fire only when
 * the site list changes, and the five calls from suspend to clean-up give five web status updates.
 */
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Xunit;

namespace Shared.Tests.Session;

public class SessionDetailsHandlerTests
{
    /// <summary>
    /// Builds a site list from name and state pairs; Sites(("a", SiteState.Connected)) gives one
    /// connected site, a.
    /// </summary>
    private static List<SiteDetails> Sites(params (string Name, SiteState State)[] sites) =>
        sites.Select(site => new SiteDetails(site.Name, site.State)).ToList();

    [Fact]
    public void Sites_RaiseOnlyOnChange_AndReportTheDownSitesToTheConnectedOnes()
    {
        var handler = new SessionDetailsHandler();
        var updates = 0;
        var reports = new List<(List<string> Fallback, List<string> Unreachable)>();
        handler.OnSessionDetailsUpdated += () => updates++;
        handler.OnSitesUnreachableUpdated += (fallback, unreachable) => reports.Add((fallback, unreachable));

        handler.UpdateSites(Sites(("a", SiteState.Connected), ("b", SiteState.Disconnected)));
        // The same list again, which raises no event.
        handler.UpdateSites(Sites(("a", SiteState.Connected), ("b", SiteState.Disconnected)));
        // b moves from Disconnected to Connecting; this counts as a change, and the asserts show b
        // is no longer unreachable.
        handler.UpdateSites(Sites(("a", SiteState.Connected), ("b", SiteState.Connecting)));

        Assert.Equal(2, updates);
        Assert.Equal(2, reports.Count);
        // In the first report, the connected site a is the fallback and the down site b is
        // unreachable.
        Assert.Equal(new[] { "a" }, reports[0].Fallback);
        Assert.Equal(new[] { "b" }, reports[0].Unreachable);
        Assert.Empty(reports[1].Unreachable);
        Assert.Empty(handler.SessionDetails.UnreachableSites);
    }

    [Fact]
    public void SuspendByPolicy_BannerAndCleanUp()
    {
        var handler = new SessionDetailsHandler();
        var webUpdates = 0;
        handler.OnWebStatusUpdated += () => webUpdates++;

        handler.Suspend(true);
        Assert.True(handler.SessionDetails is { Suspended: true, SuspendedByPolicy: true });
        handler.Resume();
        handler.OnPortalBannerShown();
        handler.UpdateSites(Sites(("a", SiteState.Connected)));
        handler.CleanUp();

        Assert.False(handler.SessionDetails.Suspended);
        Assert.True(handler.SessionDetails.PortalBannerShown);
        Assert.Empty(handler.SessionDetails.Sites);
        Assert.Equal(5, webUpdates);
    }
}
