/*
 * Tests DeviceNetworkLogic against a FakeSystemInformation whose interfaces and DNS suffixes are
 * swapped between Process calls. One test checks that a changed address raises OnIpAddressChange
 * once. The other checks that seeing the trusted DNS suffix raises OnSuspend and that losing it
 * raises OnResume.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Provider;
using Xunit;

namespace Shared.Tests.Vpn;

public class DeviceNetworkTests
{
    private readonly FakeSystemInformation _system = new();

    [Fact]
    public void AnAddressChangeRaisesOnIpAddressChange()
    {
        _system.Interfaces = new() { new FakeNetworkInterface("eth0", "192.0.2.10", "127.0.0.1") };
        using var logic = CreateLogic(null);
        var changes = 0;
        logic.OnIpAddressChange += () => changes++;
        // Handlers are attached before Initialize, and the first pass with unchanged addresses
        // must raise nothing.
        logic.Initialize();

        logic.Process(new Time(100));
        Assert.Equal(0, changes);

        // Only the eth0 address changes, from .10 to .11, which gives exactly one event.
        _system.Interfaces = new() { new FakeNetworkInterface("eth0", "192.0.2.11", "127.0.0.1") };
        logic.Process(new Time(200));
        Assert.Equal(1, changes);
    }

    [Fact]
    public void TheTrustedDnsSuffixSuspendsAndItsAbsenceResumes()
    {
        _system.Interfaces = new() { new FakeNetworkInterface("eth0", "192.0.2.10") };
        using var logic = CreateLogic("corp.example");
        var events = new List<string>();
        logic.OnSuspend += () => events.Add("suspend");
        logic.OnResume += () => events.Add("resume");
        logic.Initialize();

        // The trusted suffix appears at 100 and disappears at 200, giving one suspend followed by
        // one resume.
        _system.DnsSuffixes = new() { "corp.example" };
        logic.Process(new Time(100));
        _system.DnsSuffixes = new() { "home.example" };
        logic.Process(new Time(200));

        Assert.Equal(new[] { "suspend", "resume" }, events);
    }

    private DeviceNetworkLogic CreateLogic(string trustedDnsSuffix)
    {
        // The trusted DNS suffix reaches the logic through the test token provider, and the
        // address test passes null.
        var tokens = TestTokens.CreateProvider(trustedDnsSuffix);
        return new DeviceNetworkLogic(tokens, new SiteStatusProvider(tokens, new FakeCertificateProvider()), _system);
    }
}
