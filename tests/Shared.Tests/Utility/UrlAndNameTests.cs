/*
 * Table-driven checks for EvsatixUrlValidator.IsSafeUrl, for distinguished-name parsing and for
 * the name reported by ApplicationVersion.
 */
using Shared.Utility;
using Shared.Utility.Url;
using Shared.Utility.Version;
using Xunit;

namespace Shared.Tests.Utility;

public class UrlAndNameTests
{
    /// <summary>
    /// Absolute https and evsatix URLs pass. An encoded slash or space in the path, user info, a
    /// fragment, an encoded quote in the query and a relative path all fail.
    /// </summary>
    [Theory]
    [InlineData("https://a/b/", true)]
    [InlineData("evsatix://connect/abc", true)]
    [InlineData("https://a/b%2Fc", false)]
    [InlineData("https://a/x%20y", false)]
    [InlineData("https://u:p@a/", false)]
    [InlineData("https://a/b#f", false)]
    [InlineData("https://a/b?q=%22", false)]
    [InlineData("relative/path", false)]
    public void IsSafeUrl_AppliesTheRules(string url, bool safe) => Assert.Equal(safe, EvsatixUrlValidator.IsSafeUrl(url));

    [Fact]
    public void ParseDistinguishedName_KeepsEscapesOrderAndCarriesKeyOver()
    {
        // The escaped comma stays inside the value, and y, which has no key of its own, takes the
        // previous key O.
        var pairs = DistinguishedNameParsing.ParseDistinguishedName(@"CN=a\,b,O=x,y");

        Assert.Equal(new[] { ("CN", @"a\,b"), ("O", "x"), ("O", "y") }, pairs.Select(p => (p.Key, p.Value)));
        // GetCns returns every CN value in the order it appears, skipping the other keys.
        Assert.Equal(new[] { "u1", "u2" }, DistinguishedNameParsing.GetCns("CN=u1,OU=t,CN=u2"));
    }

    [Fact]
    public void ApplicationVersion_IsNamedAfterTheEntryAssemblyAlone() =>
        Assert.Equal(System.Reflection.Assembly.GetEntryAssembly()!.GetName().Name, ApplicationVersion.Current().Name);
}
