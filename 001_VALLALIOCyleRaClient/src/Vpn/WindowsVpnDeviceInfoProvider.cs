/*
 * Describes this Windows machine as device info, giving its host name, OS details, client version,
 * user name, active adapter names and IPv4 addresses.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.Vpn;

public sealed class WindowsVpnDeviceInfoProvider(string clientVersion) : IVpnDeviceInfoProvider
{
    public VpnDeviceInfo Get()
    {
        // Only adapters that are up and are neither loopback nor tunnel count; names are
        // deduplicated case-insensitively and capped at 32.
        var adapters = NetworkInterface.GetAllNetworkInterfaces()
            .Where(static adapter => adapter.OperationalStatus == OperationalStatus.Up
                && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
            .Select(static adapter => adapter.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(32)
            .ToArray();
        // Addresses come from resolving the host name, keeping the non-loopback IPv4 ones,
        // deduplicated and capped at 32.
        var addresses = Dns.GetHostAddresses(Dns.GetHostName())
            .Where(static address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
            .Select(static address => address.ToString())
            .Distinct(StringComparer.Ordinal)
            .Take(32)
            .ToArray();
        // The platform label is fixed to Windows.
        return new VpnDeviceInfo(
            Dns.GetHostName(),
            "Windows",
            RuntimeInformation.OSDescription,
            RuntimeInformation.OSArchitecture.ToString(),
            clientVersion,
            Environment.UserName,
            adapters,
            addresses);
    }
}
