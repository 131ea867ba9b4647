using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Controller;

public static class ControllerCertificate
{
    /// <summary>
    /// The secure-storage name of the VPN client certificate of one user at one controller.
    /// </summary>
    public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName) =>
        $"{controllerUrl.Url.Host}:{controllerUrl.Url.Port}/{distinguishedName}";
}
