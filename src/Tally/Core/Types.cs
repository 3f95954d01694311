/*
 * Row types for apps, networks, usage and alerts, plus the network kind strings. AppRow and NetRow
 * derive display values from their stored fields, and NetKind maps each kind constant to a
 * readable name, with any unrecognised kind reading as Unknown.
 */
namespace Tally.Core;

#nullable disable

public sealed class AppRow
{
	public int Id;
	public string Key = "";       // "svc:..." for services
	public string Name = "";
	public string Path = "";
	public string Publisher = "";
	public long FirstSeen;
	/// <summary>
	/// Services are told apart only by the "svc:" prefix, and StartsWith with a string argument
	/// compares by the current culture, so a key like "SVC:x" does not match.
	/// </summary>
	public bool IsService => Key.StartsWith("svc:");
}

public sealed class NetRow
{
	public int Id;
	public string Key = "";       // stable identity, never shown
	public string Kind = "";
	public string Name = "";      // safe to display
	public string Adapter = "";
	public long FirstSeen;
	public long LastSeen;
	public int BillDay = 1;       // day of month the plan cycle restarts
	public double PlanGb;         // monthly allowance, 0 for none

	/// <summary>The kind as people read it.</summary>
	public string KindName => NetKind.Name(Kind);
	/// <summary>
	/// Only Wi-Fi and hotspot rows get the kind appended. For example, Name "Home" with kind wifi
	/// reads "Home  (Wi-Fi)", while other kinds show the bare name.
	/// </summary>
	public string Label => Kind is NetKind.Wifi or NetKind.Hotspot ? $"{Name}  ({KindName})" : Name;
}

public static class NetKind
{
	public const string Wifi = "wifi";
	public const string Ethernet = "ethernet";
	public const string Hotspot = "hotspot";
	public const string Mobile = "mobile";
	public const string Virtual = "virtual";
	public const string Unknown = "unknown";

	public static string Name(string kind) => kind switch
	{
		Wifi => "Wi-Fi",
		Ethernet => "Ethernet",
		Hotspot => "Mobile hotspot",
		Mobile => "Mobile broadband",
		Virtual => "VPN or virtual adapter",
		_ => "Unknown",
	};
}

public sealed class UsageRow
{
	public int App;
	public long Ts;
	public double Down;
	public double Up;
	public double Total => Down + Up;
}

public sealed class AlertRow
{
	public long Id;
	public long Ts;
	public int Severity;
	public string Key = "";
	public string Title = "";
	public string Message = "";
}

#nullable restore
