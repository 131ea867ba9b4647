namespace Shared.Client.Logic.Components.AutoUpdate.Types;

/// <summary>
/// Where a client update stands: the link to it and whether it is downloading.
/// </summary>
public class UpdateClientResult
{
    public string? UpdateLink { get; init; }

    public bool IsDownloading { get; init; }

    public bool IsUpgradableGnomeSoftware { get; init; }
}
