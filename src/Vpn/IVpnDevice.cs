namespace Shared.Vpn;

/// <summary>
/// A device that carries the sites' traffic: it deploys a VpnDeployment (JSON) with the client
/// certificate (base64 PKCS#12) and the CA (PEM), and reports each site's status.
/// </summary>
public interface IVpnDevice
{
    void Connect();

    Task Deploy(string deploymentJson, string p12, string ca);

    void Logout(bool undeploy = true);

    void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode);
}
