using Shared.Client.Logic.Factory;

namespace Shared.Client.Service;

/// <summary>
/// Makes TCP listeners for the StatusProvider the logic factory has made by then.
/// </summary>
public class ServiceListenerFactory : IServiceListenerFactory
{
    private readonly LogicFactory _logicFactory;
    private readonly int _port;

    public ServiceListenerFactory(LogicFactory logicFactory, int port)
    {
        _logicFactory = logicFactory;
        _port = port;
    }

    public IServiceListener CreateServiceListener() => new ServiceListener(_logicFactory.StatusProvider, _port);
}
