/*
 * Holds the module identifier string used for the corporate VPN.
 */
namespace VALLALIO.CyleRa.Contracts;

public static class VpnContract
{
    public const string Module = "corporate-vpn";
}
