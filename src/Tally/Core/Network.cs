using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Tally.Core;

/// <summary>
/// Identity for a network: a stable key, the kind, a display name, and the adapters that make
/// it up. The key never leaves the machine and is never shown; the name is what the UI uses.
/// </summary>
#nullable disable
public sealed class NetIdentity(string key, string kind, string name, string adapter)
{
	public int Id;
	public readonly string Key = key;
	public readonly string Kind = kind;
	public readonly string Name = name;
	public readonly string Adapter = adapter;

	public static NetIdentity Unknown() => new("unknown", NetKind.Unknown, "Unknown network", "");
}

/// <summary>
/// Which connection a local address belongs to, and what each one is called.
/// </summary>
#nullable disable
public sealed class NetMap
{
	private readonly Dictionary<IPAddress, NetIdentity> _byAddress = [];

	public NetMap() { Primary = NetIdentity.Unknown(); }

	/// <summary>The network carrying ordinary internet traffic.</summary>
	public NetIdentity Primary { get; private set; }

	/// <summary>Whether a local address belongs to any of this machine's networks.</summary>
	public bool IsMine(IPAddress address) => _byAddress.ContainsKey(address);

	/// <summary>The network a local address sits on.</summary>
	public NetIdentity NetFor(IPAddress local) =>
		_byAddress.TryGetValue(local, out var n) ? n : Primary;

	/// <summary>What counts as a local gateway, which is how a hotspot announces itself.</summary>
	private static readonly string[] HotspotGateways = ["192.168.43.1", "172.20.10.1", "192.168.137.1"];

	/// <summary>Adapter descriptions that mean a phone is tethered, not plugged into a LAN.</summary>
	private static readonly string[] TetherWords = ["remote ndis", "rndis", "apple mobile device", "usb tether", "bluetooth"];

	/// <summary>Adapters that exist on the machine but are not a real connection to the internet.</summary>
	private static readonly string[] VirtualWords = ["virtual", "vpn", "tap-", "tunnel", "wireguard", "tailscale", "hyper-v", "vmware", "loopback", "wintun", "zerotier", "docker"];

	/// <summary>Reads the adapters and their addresses.</summary>
	public static NetMap Read()
	{
		var map = new NetMap();
		NetIdentity fallback = null;

		foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
		{
			try
			{
				if (nic.OperationalStatus != OperationalStatus.Up ||
					nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

				var props = nic.GetIPProperties();
				var addresses = props.UnicastAddresses.Select(a => a.Address)
					.Where(a => !IPAddress.IsLoopback(a)).ToList();
				if (addresses.Count == 0) continue;

				var gateways = props.GatewayAddresses.Select(g => g.Address)
					.Where(g => !g.Equals(IPAddress.Any) && !g.Equals(IPAddress.IPv6Any)).ToList();

				var (key, kind, name) = Classify(nic, gateways);
				var id = new NetIdentity(key, kind, name, nic.Description);

				foreach (var a in addresses) map._byAddress[Plain(a)] = id;

				if (fallback is null && gateways.Count > 0 && kind != NetKind.Virtual) fallback = id;
			}
			catch (Exception ex) { Log.Write($"Adapter {nic.Name}: {ex.Message}"); }
		}

		// The internet address is found by asking the OS rather than trusting adapter
		// ordering, because a VPN often lists first and carries none of the internet traffic.
		var global = InternetAddress();
		map.Primary = global is not null && map._byAddress.TryGetValue(global, out var primary)
			? primary
			: fallback ?? map._byAddress.Values.FirstOrDefault() ?? map.Primary;

		return map;
	}

	/// <summary>
	/// The local address the OS would use to reach the internet. Connecting a UDP socket sends
	/// nothing; it only makes the OS pick a route and an interface.
	/// </summary>
	private static IPAddress InternetAddress()
	{
		try
		{
			using var socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
			socket.Connect(new IPEndPoint(IPAddress.Parse(Environment.GetEnvironmentVariable("TALLY_ROUTE_PROBE") is { Length: > 0 } probe ? probe : "1.1.1.1"), 53));
			return (socket.LocalEndPoint as IPEndPoint)?.Address;
		}
		catch { return null; }
	}

	/// <summary>Drops the scope id of an IPv6 address, so it matches however it was reported.</summary>
	public static IPAddress Plain(IPAddress a)
	{
		if (a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6 || a.ScopeId == 0)
			return a;
		// A link-local address carries its interface index as its scope; only the bytes are kept.
		return new IPAddress(a.GetAddressBytes());
	}

	private static (string Key, string Kind, string Name) Classify(NetworkInterface nic, List<IPAddress> gateways)
	{
		var words = nic.Description.ToLowerInvariant();
		var hotspot = gateways.Any(g => HotspotGateways.Contains(g.ToString()));

		switch (nic.NetworkInterfaceType)
		{
			case NetworkInterfaceType.Wireless80211:
				// A Wi-Fi adapter that is actually sharing a connection reports as Wi-Fi, so
				// the gateway is what tells it apart from one connected to a router. VPN and
				// virtual adapters report as Wi-Fi too and must not be labelled so.
				if (VirtualWords.Any(words.Contains))
					break;

				var ssid = Wifi.Ssid(nic.Id) ?? "";
				if (ssid != "")
				{
					// Keyed by the network name, not the adapter, so one network seen over
					// several adapters, or after an adapter restart, stays a single comparable
					// row.
					var kind = hotspot ? NetKind.Hotspot : NetKind.Wifi;
					return ("wifi:" + ssid, kind, ssid);
				}
				return ("wifi:?" + nic.Name, NetKind.Wifi, nic.Name);

			case NetworkInterfaceType.Wwanpp:    // GSM
			case NetworkInterfaceType.Wwanpp2:   // CDMA
				return ("wwan:" + nic.Name, NetKind.Mobile, nic.Name);

			case NetworkInterfaceType.Ethernet:
			case NetworkInterfaceType.Ethernet3Megabit:
			case NetworkInterfaceType.FastEthernetT:
			case NetworkInterfaceType.FastEthernetFx:
			case NetworkInterfaceType.GigabitEthernet:
				// A phone tethered by cable reports as Ethernet, but its adapter tells on
				// itself, which a Wi-Fi hotspot does not, so the gateway is consulted too.
				if (TetherWords.Any(words.Contains) || hotspot)
					return ("tether:" + nic.Name, NetKind.Hotspot, nic.Name);
				if (!VirtualWords.Any(words.Contains))
					return ("eth:" + nic.Name, NetKind.Ethernet, nic.Name);
				break;
		}

		return ("other:" + nic.Name, NetKind.Virtual, nic.Name);
	}

	/// <summary>
	/// Whether an address is on a network rather than off across the internet. Only compares
	/// the numeric form, so a zone id on a link-local v6 address printed by ETW parses fine.
	/// </summary>
	public static bool IsLocal(IPAddress a)
	{
		Span<byte> b = stackalloc byte[16];
		if (!a.TryWriteBytes(b, out var n)) return false;

		if (n == 4)
			return b[0] == 10 ||
				(b[0] == 172 && (b[1] & 0xF0) == 16) ||
				(b[0] == 192 && b[1] == 168) ||
				(b[0] == 169 && b[1] == 254) ||
				(b[0] == 100 && (b[1] & 0xC0) == 64) ||
				b[0] >= 224;                      // multicast, broadcast and class E

		// ETW shows an IPv4 peer over IPv6 as ::ffff:a.b.c.d, so judge it by the IPv4 part.
		if (a.IsIPv4MappedToIPv6) return IsLocal(a.MapToIPv4());
		// fe80::/10 is link-local, fc00::/7 is unique-local, ff00::/8 is multicast.
		return (b[0] == 0xFE && (b[1] & 0xC0) == 0x80) ||
			(b[0] & 0xFE) == 0xFC ||
			b[0] == 0xFF;
	}
}

/// <summary>The SSID an adapter is joined to, read from the WLAN service.</summary>
#nullable disable
internal static class Wifi
{
	[System.Runtime.InteropServices.DllImport("wlanapi.dll")]
	private static extern int WlanOpenHandle(uint version, nint reserved, out uint negotiated, out nint handle);

	[System.Runtime.InteropServices.DllImport("wlanapi.dll")]
	private static extern int WlanCloseHandle(nint handle, nint reserved);

	[System.Runtime.InteropServices.DllImport("wlanapi.dll")]
	private static extern int WlanQueryInterface(nint handle, ref Guid adapter, int opCode, nint reserved, out int size, out nint data, nint valueType);

	[System.Runtime.InteropServices.DllImport("wlanapi.dll")]
	private static extern void WlanFreeMemory(nint memory);

	/// <summary>
	/// The SSID, or null when it cannot be read. Best effort by design: a missing name costs a
	/// display nicety, so every failure path returns rather than throwing.
	/// </summary>
	public static string Ssid(string adapterId)
	{
		nint handle = 0, data = 0;
		try
		{
			if (!Guid.TryParse(adapterId, out var guid)) return null;
			if (WlanOpenHandle(2, 0, out _, out handle) != 0) return null;

			// wlan_connection_attributes: isState(0), wlanConnectionMode(4), strProfileName(8, 256 wide chars),
			// wlanAssociationAttributes(520), which opens with dot11Ssid { uint32 SSIDLength, byte SSID[32] }.
			if (WlanQueryInterface(handle, ref guid, 7 /*current connection*/, 0, out var size, out data, 0) != 0 || size < 556) return null;

			var length = Math.Clamp(System.Runtime.InteropServices.Marshal.ReadInt32(data, 520), 0, 32);
			var bytes = new byte[length];
			System.Runtime.InteropServices.Marshal.Copy(data + 524, bytes, 0, length);
			return System.Text.Encoding.UTF8.GetString(bytes).Trim();
		}
		catch { return null; }
		finally
		{
			if (data != 0) WlanFreeMemory(data);
			if (handle != 0) WlanCloseHandle(handle, 0);
		}
	}
}
