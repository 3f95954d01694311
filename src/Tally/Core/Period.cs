using System;

namespace Tally.Core;

/// <summary>A date range and the range it is usually compared against. All in local time.</summary>
#nullable disable
public sealed class Period
{
	public const int Today = 0, Yesterday = 1, Week = 2, Month = 3, Last30 = 4;

	public string Name = "";
	public long From;        // inclusive
	public long To;          // exclusive
	public string PrevName = "";
	public long PrevFrom;
	public long PrevTo;
	public int BucketSec;    // how the timeline is grouped: 3600 or 86400

	public bool Hourly => BucketSec == 3600;

	public static Period Of(int kind, DateTime? at = null)
	{
		var now = at ?? DateTime.Now;
		var today = now.Date;

		(DateTime from, DateTime to, DateTime pFrom, string name, string pName) =
			kind switch
			{
				Yesterday => (today.AddDays(-1), today, today.AddDays(-2), "Yesterday", "the day before"),
				Week => WeekRange(today),
				Month => MonthRange(today),
				Last30 => (today.AddDays(-29), today.AddDays(1), today.AddDays(-59), "Last 30 days", "the 30 days before"),
				_ => (today, today.AddDays(1), today.AddDays(-1), "Today", "this time yesterday"),
			};

		// The comparison covers the same length of time, so it never draws a partial day against
		// a whole one (comparing Tuesday so far against all of Monday, say), but it never runs
		// past the start of this range: late in March, all of February is the comparison.
		var mark = now < to ? now : to;
		var span = mark - from;
		var pTo = pFrom + span < from ? pFrom + span : from;

		return new Period
		{
			Name = name,
			PrevName = pName,
			From = Fmt.Unix(from),
			To = Fmt.Unix(to),
			PrevFrom = Fmt.Unix(pFrom),
			PrevTo = Fmt.Unix(pTo),
			BucketSec = kind is Today or Yesterday ? 3600 : 86400,
		};
	}

	private static (DateTime, DateTime, DateTime, string, string) WeekRange(DateTime today)
	{
		var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
		return (monday, monday.AddDays(7), monday.AddDays(-7),
			"This week", "this point last week");
	}

	private static (DateTime, DateTime, DateTime, string, string) MonthRange(DateTime today)
	{
		var first = new DateTime(today.Year, today.Month, 1);
		var prev = first.AddMonths(-1);
		return (first, first.AddMonths(1), prev, "This month", "this point last month");
	}
}
