/*
 * Checks the QWS embedding rules as pure functions, with no window or server: which URLs may load
 * at top level, how far from now a bootstrap expiry may lie, and which bootstrap responses match a
 * request for the legal module.
 */
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Mac.Tests;

public sealed class QwsRulesTests
{
    /// <summary>
    /// Only a URL with the same scheme, host and port as the public origin, and with no user info,
    /// may load. A host that merely begins with the origin's host is refused.
    /// </summary>
    [Theory]
    [InlineData("https://qws.example:8443/qws/treasury/launch", true)]
    [InlineData("https://qws.example.evil:8443/qws/treasury/launch", false)]
    [InlineData("https://qws.example/qws/treasury/launch", false)]
    [InlineData("http://qws.example:8443/qws/treasury/launch", false)]
    [InlineData("https://user@qws.example:8443/", false)]
    public void Only_pages_of_the_public_origin_may_be_loaded(string uri, bool allowed) =>
        Assert.Equal(allowed, QwsWebViewPolicy.IsAllowedTopLevelUri(new Uri("https://qws.example:8443/"), uri));

    /// <summary>
    /// Offsets are in seconds from now. For example, 60 is acceptable and strict, −10 and 140 are
    /// acceptable but not strict, and −40 and 160 are refused both ways.
    /// </summary>
    [Theory]
    [InlineData(60, true, true)]
    [InlineData(-10, true, false)]
    [InlineData(-40, false, false)]
    [InlineData(140, true, false)]
    [InlineData(160, false, false)]
    public void Bootstrap_expiry_is_accepted_within_the_lifetime_and_tolerated_within_the_skew(int secondsFromNow, bool acceptable, bool strict)
    {
        var now = DateTimeOffset.UtcNow;
        Assert.Equal(acceptable, QwsContract.IsBootstrapExpiryAcceptable(now.AddSeconds(secondsFromNow), now));
        Assert.Equal(strict, QwsContract.IsBootstrapExpiryWithinStrictWindow(now.AddSeconds(secondsFromNow), now));
    }

    /// <summary>
    /// Each failing case changes exactly one thing from the passing one: the contract version, the
    /// role, an empty session id, or a code one character short of 32.
    /// </summary>
    [Theory]
    [InlineData("qws-native-sso/1", "legal", true, 32, true)]
    [InlineData("qws-native-sso/2", "legal", true, 32, false)]
    [InlineData("qws-native-sso/1", "treasury", true, 32, false)]
    [InlineData("qws-native-sso/1", "legal", false, 32, false)]
    [InlineData("qws-native-sso/1", "legal", true, 31, false)]
    public void A_bootstrap_response_must_match_the_request(string contract, string role, bool hasSession, int codeLength, bool acceptable)
    {
        var response = new CreateQwsBootstrapResponse(contract, hasSession ? Guid.NewGuid() : Guid.Empty, "legal", role,
            "https://qws.example:8443/qws/legal/launch", new string('c', codeLength), DateTimeOffset.UtcNow.AddMinutes(1), 1);
        Assert.Equal(acceptable, QwsContract.IsAcceptableBootstrap(response, "legal"));
    }
}
