using System;

namespace Tally.Core;

/// <summary>Where a network's billing period stands.</summary>
#nullable disable
public sealed class PlanStatus
{
	public DateTime Start;
	public DateTime End;
	public double Allowance;    // bytes
	public double Used;         // bytes
	public double Projected;    // bytes if the rate holds to the end of the cycle

	public double Remaining => Math.Max(0, Allowance - Used);
	public double Pct => Allowance > 0 ? Used / Allowance * 100 : 0;
	public int DaysLeft => Math.Max(0, (int)Math.Ceiling((End - DateTime.Now).TotalDays));

	/// <summary>
	/// The current cycle for a plan that renews on billDay. The day is clamped to the length of
	/// each month, so day 31 in February means 28 and, in 2028, 29.
	/// </summary>
	public static (DateTime Start, DateTime End) Cycle(int billDay, DateTime at)
	{
		static DateTime On(int year, int month, int day) =>
			new(year, month, Math.Min(Math.Clamp(day, 1, 31), DateTime.DaysInMonth(year, month)));

		var start = On(at.Year, at.Month, billDay);
		if (start > at.Date) { var prev = at.AddMonths(-1); start = On(prev.Year, prev.Month, billDay); }
		var next = new DateTime(start.Year, start.Month, 1).AddMonths(1);
		return (start, On(next.Year, next.Month, billDay));
	}

	public static PlanStatus For(NetRow net, Db db, DateTime at)
	{
		var (start, end) = Cycle(net.BillDay, at);
		var (down, up) = db.Totals(Fmt.Unix(start), Fmt.Unix(end), net.Id, 0, 0);
		var used = down + up;

		// An hour in, the rate over a near-empty hour would project nonsense, so treat very
		// early cycles as having at least an hour of history rather than a few seconds.
		var elapsedSec = Math.Max(3600.0, (at - start).TotalSeconds);
		var cycleSec = (end - start).TotalSeconds;

		return new PlanStatus
		{
			Start = start, End = end,
			Allowance = net.PlanGb * Fmt.Gb, Used = used,
			Projected = used / elapsedSec * cycleSec,
		};
	}
}
