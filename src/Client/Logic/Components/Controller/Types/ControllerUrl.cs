using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// The address of a controller, with the single packet authorisation it may require.
/// </summary>
public class ControllerUrl
{
    public ControllerUrl(Uri url, SpaConfig spa)
    {
        Url = url;
        Spa = spa;
    }

    public Uri Url { get; }

    public SpaConfig Spa { get; }

    public override string ToString() => Url?.ToString() ?? "";
}
