/*
 * Client update notice with a fixed id and no message. Its link, downloading, informed and
 * IsUpgradableGnomeSoftware values are set by callers after construction.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class NewClientUpdateAction : UserAction
{
    private const string FixedId = "new-client-update";
    public string? UpdateLink { get; set; }

    public bool IsDownloading { get; set; }

    public bool IsInformed { get; set; }
    public bool IsUpgradableGnomeSoftware { get; set; }

    public override string Type => "clientNewUpdate";

    public NewClientUpdateAction() : base(FixedId, null, null, null, false)
    {
    }
}
