/*
 * Checks UrlFormatter.ValidateControllerUrl, which turns a provisioning link into the controller's
 * HTTPS base URI and fills an out config with fingerprints, provider, profile name, SPA
 * credentials and grouping. The second argument lists the CA fingerprints of collectives whose
 * profiles are admin-controlled. Every refusal is a UrlException carrying a user-facing message.
 */
using Shared.Client.Resources;
using Shared.Client.Url;
using Xunit;

namespace Shared.Tests.Setup;

public class UrlFormatterTests
{
    /// <summary>
    /// Upper case on purpose: the first test expects this fingerprint back in lower case, and the
    /// refusal test lists it in lower case to show that matching ignores case.
    /// </summary>
    private static readonly string Ca = new('A', 64);
    private static readonly string NextCa = new('b', 64);

    [Fact]
    public void AProvisioningLink_GivesTheControllerAndEverythingItCarries()
    {
        // The evsatix scheme comes back as https with host, port and path kept, and the %20 in the
        // provider name is decoded to a space.
        var uri = UrlFormatter.ValidateControllerUrl(
            $"evsatix://ctl.example:8443/base/?caFingerprint={Ca}&nextCaFingerprint={NextCa}&identityProvider=Corp%20SSO" +
            "&profileName=Office&spaName=spa1&spaKey=s3cret&group=eu&weight=0",
            new List<string>(), out var config);

        Assert.Equal(new Uri("https://ctl.example:8443/base/"), uri);
        Assert.Equal(new string('a', 64), config.CaFingerprint);
        Assert.Equal(NextCa, config.NextCaFingerprint);
        Assert.Equal("Corp SSO", config.IdentityProviderName);
        Assert.Equal("Office", config.ProfileName);
        Assert.Equal(("spa1", "s3cret"), (config.Spa?.Name, config.Spa?.Key));
        Assert.Equal(("eu", 0), (config.Grouping?.Name, config.Grouping?.Weight));
    }

    [Fact]
    public void APlainUrl_HasNoOptionalParts()
    {
        var uri = UrlFormatter.ValidateControllerUrl($"https://ctl.example/?caFingerprint={Ca}&identityProvider=local", Array.Empty<string>(), out var config);

        Assert.Equal(new Uri("https://ctl.example/"), uri);
        Assert.Null(config.NextCaFingerprint);
        Assert.Null(config.ProfileName);
        Assert.Null(config.Spa);
        Assert.Null(config.Grouping);
    }

    [Theory]
    [InlineData("http://ctl.example/?caFingerprint={0}&identityProvider=local")]
    [InlineData("https://ctl.example/?identityProvider=local")]
    [InlineData("https://ctl.example/?caFingerprint=abc&identityProvider=local")]
    [InlineData("https://ctl.example/?caFingerprint={0}")]
    [InlineData("https://ctl.example/?caFingerprint={0}&identityProvider=local&weight=x")]
    [InlineData("not a url")]
    public void AMalformedUrl_IsRefused(string url)
    {
        // {0} is replaced by Ca. The cases cover plain http, a missing or short fingerprint, a
        // missing provider, a non-numeric weight and a string that is not a URL, and each one maps
        // to InvalidControllerUrl.
        var e = Assert.Throws<UrlException>(() => UrlFormatter.ValidateControllerUrl(string.Format(url, Ca), Array.Empty<string>(), out _));
        Assert.Equal(DisplayMessages.InvalidControllerUrl, e.UserFriendlyError);
    }

    [Fact]
    public void AUrlOfACollectiveThatControlsProfiles_IsRefused()
    {
        var e = Assert.Throws<UrlException>(() => UrlFormatter.ValidateControllerUrl(
            $"https://ctl.example/?caFingerprint={Ca}&identityProvider=local", new[] { Ca.ToLowerInvariant() }, out _));
        Assert.Equal(DisplayMessages.ProfilesControlledByAdmin, e.UserFriendlyError);
    }
}
