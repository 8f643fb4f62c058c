using System.Net.Sockets;
using SharpPcap.LibPcap;

namespace AionDPS.Aion2.Capture;

/// <summary>The capture devices (Npcap on Windows, libpcap elsewhere) the settings pages offer.</summary>
public static class CaptureAdapters
{
    private static readonly string[] VpnMarks = ["vpn", "tap-", "tun", "wireguard", "wintun", "exitlag", "openvpn"];
    private static readonly string[] VirtualMarks = ["virtual", "vmware", "hyper-v", "vethernet", "loopback", "docker", "veth"];

    /// <summary>Devices with an IPv4 address, loopback included; a real adapter with a gateway is recommended.</summary>
    public static IReadOnlyList<CaptureAdapter> List() => LibPcapLiveDeviceList.New()
        .Where(device => Ipv4Of(device) is not null)
        .Select(device =>
        {
            var text = $"{device.Name} {device.Description} {device.Interface!.FriendlyName}".ToLowerInvariant();
            var hasGateway = device.Interface.GatewayAddresses.Any(address =>
                address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(System.Net.IPAddress.Any));
            var isVpn = VpnMarks.Any(text.Contains);
            var isVirtual = device.Loopback || VirtualMarks.Any(text.Contains);
            return new CaptureAdapter(device.Name, device.Interface.FriendlyName ?? device.Description ?? device.Name,
                device.Description ?? "", Ipv4Of(device)!, hasGateway, isVirtual, isVpn, hasGateway && !isVpn && !isVirtual);
        })
        .ToList();

    /// <summary>
    /// The devices a capture opens: the one named by the id, every device for "all", or every
    /// device with an IPv4 address (VPN and local relays included) when the id is null.
    /// </summary>
    internal static List<LibPcapLiveDevice> Select(string? adapterId) => LibPcapLiveDeviceList.New()
        .Where(device => adapterId switch
        {
            null => Ipv4Of(device) is not null,
            "all" => true,
            _ => device.Name == adapterId,
        })
        .ToList();

    /// <summary>Npcap's loopback adapter lists no address; it carries 127.0.0.1, where local relays run.</summary>
    private static string? Ipv4Of(LibPcapLiveDevice device) => device.Addresses
        .Select(address => address.Addr?.ipAddress)
        .FirstOrDefault(address => address?.AddressFamily == AddressFamily.InterNetwork)?.ToString()
        ?? (device.Loopback ? "127.0.0.1" : null);
}
