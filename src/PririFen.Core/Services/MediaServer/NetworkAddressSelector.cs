/*
 * Picks one IPv4 address of this machine to bind to and advertise, drawn only from interfaces that
 * are up and are neither loopback nor tunnel. Every unicast address on those interfaces becomes a
 * candidate, and candidates are ranked by a chain of sorts. The first address after ranking is
 * returned, or null when nothing qualifies.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PririFen.Services.MediaServer;

public static class NetworkAddressSelector
{
    public static IPAddress? SelectLocalIpv4Address(string? preferredInterfaceId = null)
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up)
            .Where(networkInterface => networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Where(networkInterface => networkInterface.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
            .SelectMany(networkInterface =>
                networkInterface.GetIPProperties().UnicastAddresses
                    .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Where(address => !IPAddress.IsLoopback(address.Address))
                    .Where(address => !address.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                    .Select(address => new
                    {
                        Interface = networkInterface,
                        address.Address,
                        HasGateway = networkInterface.GetIPProperties().GatewayAddresses
                            .Any(gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork &&
                                            !gateway.Address.Equals(IPAddress.Any))
                    }))
            .OrderByDescending(candidate => !string.IsNullOrWhiteSpace(preferredInterfaceId) &&
                                            candidate.Interface.Id.Equals(preferredInterfaceId, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(candidate => candidate.HasGateway)
            .ThenByDescending(candidate => candidate.Interface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
            .ThenByDescending(candidate => candidate.Interface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
            .Select(candidate => candidate.Address)
            .FirstOrDefault();
    }
}
