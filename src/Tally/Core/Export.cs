using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Tally.Core;

/// <summary>CSV writers for the two tables people ask for: per app, and per app per network.</summary>
public static class Export
{
	private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	private static StreamWriter Open(string file) =>
		// UTF-8 BOM, so Excel does not mangle accents or names.
		new(file, append: false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

	private static string Time(long ts) => Fmt.Local(ts).ToString("yyyy-MM-dd HH:mm");

	private static string Text(string s) =>
		s.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

	private static string Mb(double bytes) => (bytes / 1048576.0).ToString("0.###", Inv);

	/// <summary>One row per app over the period. Returns the number of rows written.</summary>
	public static int Apps(Db db, long from, long to, int net, int scope, string file)
	{
		var apps = db.Apps();
		var rows = db.ByApp(from, to, net, scope);
		double total = rows.Sum(r => r.Total);

		using var w = Open(file);
		w.Write("App,Publisher,Program,Downloaded MB,Uploaded MB,Total MB,Share %\r\n");
		foreach (var r in rows)
		{
			apps.TryGetValue(r.App, out var a);
			w.Write(string.Join(",",
				Text(a?.Name ?? "?"), Text(a?.Publisher ?? ""), Text(a?.Path ?? ""),
				Mb(r.Down), Mb(r.Up), Mb(r.Total),
				(total > 0 ? r.Total / total * 100 : 0).ToString("0.##", Inv)) + "\r\n");
		}
		return rows.Count;
	}

	/// <summary>One row per app, network and time bucket over the period.</summary>
	public static int Detail(Db db, long from, long to, int net, int scope, string file)
	{
		var apps = db.Apps();
		var nets = db.Networks().ToDictionary(n => n.Id);

		using var w = Open(file);
		w.Write("Time,Covers,App,Network,Network type,Destination,Downloaded bytes,Uploaded bytes\r\n");
		return db.ReadUsage(from, to, net, scope,
			(ts, tier, app, netId, where, down, up) =>
			{
				nets.TryGetValue(netId, out var n);
				w.Write(string.Join(",",
					Time(ts), tier == 1 ? "1 hour" : "1 minute",
					Text(apps.TryGetValue(app, out var a) ? a.Name : "?"),
					Text(n?.Name ?? "?"), n?.KindName ?? "",
					where == 1 ? "Local network" : "Internet",
					down.ToString(Inv), up.ToString(Inv)) + "\r\n");
			});
	}
}
