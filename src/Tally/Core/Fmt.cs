using System;

namespace Tally.Core;

/// <summary>
/// How numbers read on screen. Binary units with the abbreviation people actually use
/// (KB/MB/GB rather than KiB/MiB/GiB, the latter being what everyone recognises poorly).
/// </summary>
#nullable disable
public static class Fmt
{
	public const double Gb = 1024.0 * 1024 * 1024;

	public static string Size(double bytes)
	{
		if (double.IsNaN(bytes)) return "–";
		string[] units = ["B", "KB", "MB", "GB", "TB"];
		int u = 0;
		while (bytes >= 1024 && u < units.Length - 1) { bytes /= 1024; u++; }
		return bytes.ToString(u == 0 || bytes >= 100 ? "0" : bytes >= 10 ? "0.0" : "0.00") + " " + units[u];
	}

	public static string Rate(double bytesPerSec) => Size(bytesPerSec) + "/s";

	public static string Pct(double v) => double.IsNaN(v) ? "–" : v.ToString(v < 10 && v > 0 ? "0.0" : "0") + "%";

	public static string Span(long seconds)
	{
		var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
		if (t.TotalDays >= 1) return $"{(int)t.TotalDays}d {t.Hours}h";
		if (t.TotalHours >= 1) return $"{t.Hours}h {t.Minutes}m";
		if (t.TotalMinutes >= 1) return $"{t.Minutes}m {t.Seconds}s";
		return $"{t.Seconds}s";
	}

	public static DateTime Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
	public static long Unix(DateTime local) => new DateTimeOffset(local).ToUnixTimeSeconds();
	public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

	/// <summary>Local UTC offset in seconds.</summary>
	public static long Offset => (long)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalSeconds;
}
