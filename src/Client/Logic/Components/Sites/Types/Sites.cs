namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// The driver's statuses of the sites, by site id.
/// </summary>
public class Sites
{
    public Sites() : this(new Dictionary<string, SiteStatus>())
    {
    }

    public Sites(Dictionary<string, SiteStatus> statuses)
    {
        Statuses = statuses ?? new Dictionary<string, SiteStatus>();
    }

    public Dictionary<string, SiteStatus> Statuses { get; }
}
