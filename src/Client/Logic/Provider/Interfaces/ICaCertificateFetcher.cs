using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Provider.Interfaces;

public interface ICaCertificateFetcher
{
    /// <summary>
    /// The controller's CA certificate (PEM), fetched before any CA is trusted.
    /// </summary>
    string GetCaCertificate(ControllerUrl controllerUrl);

    /// <summary>
    /// The controller's next CA certificate (PEM); throws HttpNotFoundException when there is none.
    /// </summary>
    string GetNextCaCertificate();
}
