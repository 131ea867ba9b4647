/*
 * Holds an override source IP address and raises OnOverrideSrcUpdated only when a newly assigned
 * value differs from the current one, compared as strings.
 */
namespace Shared.Client.Logic.Provider;

public class OverrideSrcIpProvider
{
    public event Action OnOverrideSrcUpdated;
    private string _overrideSrcIp;
    public string OverrideSrcIp
    {
        get => _overrideSrcIp;
        set
        {
            var oldIp = _overrideSrcIp;
            _overrideSrcIp = value;

            if (_overrideSrcIp != oldIp)
            {
                OnOverrideSrcUpdated?.Invoke();
            }
        }
    }
}
