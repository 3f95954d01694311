/*
 * Plain property bags for live state. A Snapshot carries a timestamp, mode and machine strings, a
 * process id, tracing and error status, down and up figures, a lost count and a list of LiveApp
 * entries, each with an id and its own down and up values. LicenceGate holds a timestamp, a
 * valid-until time and a state string.
 */
using System.Collections.Generic;

namespace Tally.Core;

/// <summary>The app's current state.</summary>
#nullable disable
public sealed class Snapshot
{
	public long Ts { get; set; }
	public string Mode { get; set; } = "";
	public string Machine { get; set; } = "";

	public int Pid { get; set; }
	public bool Tracing { get; set; }
	public string Error { get; set; } = "";

	public double Down { get; set; }
	public double Up { get; set; }
	public int Net { get; set; }
	public long Lost { get; set; }
	public long Started { get; set; }
	public List<LiveApp> Apps { get; set; } = [];
}

public sealed class LicenceGate
{
	public long Ts { get; set; }
	public long ValidUntil { get; set; }
	public string State { get; set; } = "";
}

public sealed class LiveApp
{
	public int Id { get; set; }
	public double Down { get; set; }
	public double Up { get; set; }
}
