namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// Which claim a gateway remedy asks for (ClaimSuffix), through which identity provider (ProviderId; empty for
/// none) and the name shown for it.
/// </summary>
public class RemedyProperties
{
    public RemedyProperties(string claimSuffix, Guid providerId, string name)
    {
        ClaimSuffix = claimSuffix;
        ProviderId = providerId;
        Name = name;
    }

    /// <summary>
    /// A provider id that is missing or not a GUID counts as no provider.
    /// </summary>
    public RemedyProperties(string claimSuffix, string providerId, string name)
        : this(claimSuffix, Guid.TryParse(providerId, out var id) ? id : Guid.Empty, name)
    {
    }

    public string ClaimSuffix { get; }
    public Guid ProviderId { get; }
    public string Name { get; }

    public override string ToString()
    {
        return $"ClaimSuffix: {ClaimSuffix}, ProviderId: {ProviderId}, Name: {Name}";
    }
}
