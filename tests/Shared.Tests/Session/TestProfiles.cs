using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Tests.Session;

/// <summary>
/// Profiles for session tests: a name (also the controller host), and a group with a weight (0 marks
/// a fallback).
/// </summary>
internal static class TestProfiles
{
    public static Profile Create(string name, string group, int weight) =>
        new(name, new ControllerUrl(new Uri($"https://{name}.example"), null), "fingerprint", new CredentialProvider("local"),
            new Grouping { Name = group, Weight = weight });
}
