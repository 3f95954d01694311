/*
 * Tests the core rules of Tally: usage storage and queries in Db, packet counting in Recorder,
 * plan cycles, periods, CSV export and address classification. Each Db test calls FreshDb, which
 * points TALLY_DATA_DIR at a new folder before opening the database, so no rows leak between
 * tests. Usage rows are tuples of (app, network, scope, down, up). Scope 0 is internet and 1 is
 * local. Totals takes from, an exclusive to, a network (0 for all), a scope (-1 for both) and an
 * optional app, and returns (down, up).
 */
using System.Net;
using System.Reflection;
using Tally.Core;
using Xunit;

namespace Tally;

/// <summary>The rules the recorder, the pages and the export rest on.</summary>
public class CoreTests
{
    /// <summary>
    /// Fresh must run before new Db so the database opens in the new folder.
    /// </summary>
    static Db FreshDb() { TestData.Fresh(); return new Db(); }

    [Fact]
    public void Recorder_counts_internet_and_local_traffic_apart_and_skips_loopback()
    {
        using var db = FreshDb();
        var rec = new Recorder("test");
        // Recorder's private database field, packet handler and flush are reached by reflection.
        // This feeds packets without live capture.
        typeof(Recorder).GetField("_db", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(rec, db);
        var packet = typeof(Recorder).GetMethod("OnPacket", BindingFlags.NonPublic | BindingFlags.Instance)!;
        void Send(int size, bool sent, string from, string to) => packet.Invoke(rec, [4, size, sent, IPAddress.Parse(from), IPAddress.Parse(to)]);

        Send(1000, true, "10.0.0.5", "93.184.216.34");
        Send(500, false, "10.0.0.5", "93.184.216.34");
        Send(700, false, "10.0.0.5", "192.168.1.9");
        // Both ends on loopback, so these 9999 bytes are never counted.
        Send(9999, true, "127.0.0.1", "127.0.0.2");
        // A zero-byte packet adds nothing to any total.
        Send(0, true, "10.0.0.5", "93.184.216.34");
        typeof(Recorder).GetMethod("Flush", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(rec, null);

        // Sent bytes count as up and received as down. The 700-byte packet to a 192.168 address
        // falls in the local scope instead.
        Assert.Equal((500.0, 1000.0), db.Totals(0, long.MaxValue, 0, 0));
        Assert.Equal((700.0, 0.0), db.Totals(0, long.MaxValue, 0, 1));
        // Every counted packet is attributed to one app row.
        Assert.Equal("Windows (system)", Assert.Single(db.Apps().Values).Name);
    }

    [Fact]
    public void Usage_adds_up_within_a_minute_and_filters_by_network_scope_and_app()
    {
        using var db = FreshDb();
        db.AddUsage(600, [(1, 1, 0, 100L, 10L), (2, 2, 1, 50L, 5L)]);
        db.AddUsage(600, [(1, 1, 0, 100L, 10L)]);
        db.AddUsage(1200, [(1, 2, 0, 1L, 1L)]);

        // Internet scope only: down 100+100+1=201 and up 10+10+1=21. The scope-1 row adds 50/5
        // when scope is -1.
        Assert.Equal((201.0, 21.0), db.Totals(0, 2000, 0, 0));
        Assert.Equal((251.0, 26.0), db.Totals(0, 2000, 0, -1));
        Assert.Equal((51.0, 6.0), db.Totals(0, 2000, 2, -1));
        // To is exclusive: the row at 1200 is left out, leaving app 1's two rows at 600.
        Assert.Equal((200.0, 20.0), db.Totals(0, 1200, 0, -1, 1));
        Assert.Equal([1, 2], db.ByApp(0, 2000, 0, -1).Select(r => r.App));
        // The earliest stored minute is 600.
        Assert.Equal(600, db.FirstUsage());
    }

    [Fact]
    public void Rollup_folds_minutes_older_than_a_month_into_hours_without_losing_bytes()
    {
        using var db = FreshDb();
        long now = Fmt.Now, old = now - 40 * 86400;
        // Adds Fmt.Offset, floors to a multiple of 3600 and subtracts it again. So hour is the
        // start of the hour containing old, in that offset.
        long hour = (old + Fmt.Offset) / 3600 * 3600 - Fmt.Offset;
        db.AddUsage(hour + 60, [(1, 1, 0, 10L, 1L)]);
        db.AddUsage(hour + 120, [(1, 1, 0, 20L, 2L)]);
        db.AddUsage(now / 60 * 60, [(1, 1, 0, 5L, 0L)]);

        // Both 40-day-old minute rows fold into one hourly row (tier 1), and Rollup reports 2. The
        // current minute stays at tier 0. Totals still sum 10+20+5=35 down and 1+2+0=3 up.
        Assert.Equal(2, db.Rollup(now));
        var tiers = new List<(long ts, int tier)>();
        db.ReadUsage(0, long.MaxValue, 0, -1, (ts, tier, _, _, _, _, _) => tiers.Add((ts, tier)));
        Assert.Equal([(hour, 1), (now / 60 * 60, 0)], tiers);
        Assert.Equal((35.0, 3.0), db.Totals(0, long.MaxValue, 0, -1));
    }

    [Fact]
    public void Alerts_keep_their_cooldown_and_silent_ones_are_never_shown()
    {
        using var db = FreshDb();
        Assert.True(db.AddAlert("plan:1:80", 1, "80%", "m", 3600));
        // The same key within its 3600-second cooldown is refused.
        Assert.False(db.AddAlert("plan:1:80", 1, "80%", "again", 3600));
        Assert.True(db.AddAlert("plan:1:50", 1, "50%", "m", 3600, silent: true));
        // The silent alert was stored but is not returned. Taking marks the visible one as shown,
        // so the next call is empty.
        Assert.Equal("80%", Assert.Single(db.TakeUnshownAlerts()).Title);
        Assert.Empty(db.TakeUnshownAlerts());
    }

    [Fact]
    public void Settings_fall_back_to_defaults_when_the_stored_blob_is_unreadable()
    {
        using var db = FreshDb();
        db.SaveSettings(new Settings { Theme = "dark", HeavyGb = 2.5 });
        Assert.Equal(("dark", 2.5), (db.LoadSettings().Theme, db.LoadSettings().HeavyGb));
        db.SetState("settings", "not an object");
        // An unreadable stored blob gives the default theme, "system".
        Assert.Equal("system", db.LoadSettings().Theme);
    }

    [Fact]
    public void Plan_cycle_clamps_the_bill_day_and_projects_the_rate_so_far()
    {
        // Bill day 31 clamps to February 28 in 2027. Each cycle runs from one bill day to the
        // next.
        Assert.Equal((new DateTime(2027, 2, 28), new DateTime(2027, 3, 31)), PlanStatus.Cycle(31, new DateTime(2027, 3, 10)));
        Assert.Equal((new DateTime(2027, 2, 15), new DateTime(2027, 3, 15)), PlanStatus.Cycle(15, new DateTime(2027, 3, 14, 23, 0, 0)));
        // On the bill day itself a new cycle begins. At 23:00 on the 14th the old cycle still
        // holds.
        Assert.Equal((new DateTime(2027, 3, 15), new DateTime(2027, 4, 15)), PlanStatus.Cycle(15, new DateTime(2027, 3, 15)));

        using var db = FreshDb();
        int net = db.NetId("eth:x", NetKind.Ethernet, "Ethernet", "", 0);
        db.SavePlan(net, 10, 1);
        var at = new DateTime(2027, 4, 11);
        // One GB internet and one GB local on the same network. Only the internet GB counts as
        // Used.
        db.AddUsage(Fmt.Unix(new DateTime(2027, 4, 5)), [(1, net, 0, (long)Fmt.Gb, 0L), (1, net, 1, (long)Fmt.Gb, 0L)]);
        var s = PlanStatus.For(db.Networks().Single(), db, at);
        Assert.Equal(Fmt.Gb, s.Used);
        Assert.Equal(10, s.Pct, 6);
        // With the 10 and 1 passed to SavePlan, 1 GB of 10 is 10%. One GB over April 1–11 (10
        // days), spread across the 30-day cycle, projects 3 GB.
        Assert.Equal(3 * Fmt.Gb, s.Projected, 0);
    }

    [Fact]
    public void Periods_compare_against_the_same_length_before_them()
    {
        var at = new DateTime(2027, 3, 10, 15, 30, 0); // a Wednesday
        var week = Period.Of(Period.Week, at);
        Assert.Equal(new DateTime(2027, 3, 8), Fmt.Local(week.From));
        Assert.Equal(new DateTime(2027, 3, 1), Fmt.Local(week.PrevFrom));
        // The previous week covers as many seconds as have passed since Monday, so partial weeks
        // compare like for like.
        Assert.Equal(week.PrevTo - week.PrevFrom, Fmt.Unix(at) - week.From);
        Assert.Equal(86400, week.BucketSec);

        var yesterday = Period.Of(Period.Yesterday, at);
        Assert.Equal(86400, yesterday.PrevTo - yesterday.PrevFrom);
        // A one-day period is bucketed hourly.
        Assert.True(yesterday.Hourly);
        Assert.Equal(new DateTime(2027, 2, 1), Fmt.Local(Period.Of(Period.Month, at).PrevFrom));
        // Late in a month longer than the one before, the comparison ends where this month starts.
        var lateMarch = Period.Of(Period.Month, new DateTime(2027, 3, 30, 12, 0, 0));
        Assert.Equal(lateMarch.From, lateMarch.PrevTo);
    }

    [Fact]
    public void Export_quotes_names_and_shares_the_total()
    {
        using var db = FreshDb();
        var (a, _) = db.AppId("k1", "Mail, \"Pro\"", "C:\\m.exe", "Acme", 0);
        var (b, _) = db.AppId("k2", "Chat", "C:\\c.exe", "", 0);
        db.AddUsage(600, [(a, 1, 0, 3 * 1048576L, 0L), (b, 1, 0, 1048576L, 0L), (b, 1, 1, 1048576L, 0L)]);
        var file = Path.Combine(Paths.DataDir, "apps.csv");

        Assert.Equal(2, Export.Apps(db, 0, 1000, 0, 0, file));
        var lines = File.ReadAllLines(file);
        // A name holding a comma and quotes is wrapped in quotes with inner quotes doubled. Sizes
        // are in MiB. The last field is a share of the internet total: 3 MiB of 4 MiB gives 75.
        Assert.Equal("\"Mail, \"\"Pro\"\"\",Acme,C:\\m.exe,3,0,3,75", lines[1]);
        Assert.Equal(3, Export.Detail(db, 0, 1000, 0, -1, file));
        // With scope -1, Detail writes all three rows, and the local-scope row is labelled "Local
        // network".
        Assert.Contains(File.ReadAllLines(file), l => l.Contains(",Local network,"));
    }

    [Fact]
    public void Addresses_and_names_are_classified_for_people()
    {
        Assert.True(NetMap.IsLocal(IPAddress.Parse("172.20.1.1")));
        Assert.False(NetMap.IsLocal(IPAddress.Parse("172.32.1.1")));
        // An IPv4-mapped IPv6 address is judged by its IPv4 part.
        Assert.True(NetMap.IsLocal(IPAddress.Parse("::ffff:192.168.0.4")));
        Assert.True(NetMap.IsLocal(IPAddress.Parse("fe80::1")));
        Assert.False(NetMap.IsLocal(IPAddress.Parse("2606:4700::1111")));
        // Plain drops the scope id ("%7") from an IPv6 address.
        Assert.Equal(IPAddress.Parse("fe80::1"), NetMap.Plain(IPAddress.Parse("fe80::1%7")));

        Assert.Equal("Pixel  (Mobile hotspot)", new NetRow { Kind = NetKind.Hotspot, Name = "Pixel" }.Label);
        Assert.Equal("Ethernet", new NetRow { Kind = NetKind.Ethernet, Name = "Ethernet" }.Label);
        // Sizes are 1024-based: 1536 bytes is 1.50 KB.
        Assert.Equal("1.50 KB", Fmt.Size(1536));
        Assert.Equal("0.5%", Fmt.Pct(0.5));
    }
}
