/*
 * Declares the network-monitoring contract; its methods have empty default bodies, so an
 * implementer needs only the events and Dispose.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public interface IDeviceNetworkLogic : IDisposable {
    public event Suspend? OnSuspend;
    public event Resume? OnResume;
    public event IpAddressChange? OnIpAddressChange;

    public void Initialize() { }

    public void Process(Time currentTime) { }
    
    public void ResetTimeout(int? addSeconds = null) {}
}
