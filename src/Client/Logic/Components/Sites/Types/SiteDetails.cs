namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// A site as the session shows it. SessionLogic fills in the description and entitlement count.
/// </summary>
public class SiteDetails
{
    public SiteDetails(string name, SiteState state)
    {
        Name = name;
        State = state;
    }

    public string Name { get; }
    public SiteState State { get; }
    public string Description { get; set; }
    public int EntitlementCount { get; set; }
}
