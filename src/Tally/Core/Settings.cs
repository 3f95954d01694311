/*
 * Holds user preferences as settable properties with defaults: a theme, three alert switches and a
 * heavy-use threshold in gigabytes.
 */
#nullable disable
namespace Tally.Core;

/// <summary>User preferences.</summary>
public sealed class Settings
{
	/// <summary>system, light or dark.</summary>
	public string Theme { get; set; } = "system";

	public bool PlanAlerts { get; set; } = true;
	public bool HeavyAlerts { get; set; } = true;
	public double HeavyGb { get; set; } = 1.0;
	public bool NewAppAlerts { get; set; } = true;
}
