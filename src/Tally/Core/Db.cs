/*
 * Keeps network usage history, application and network identities, JSON state and alerts in one
 * SQLite connection opened by the constructor. Every statement on that connection runs under one
 * lock, so only one thread uses it at a time. Usage arrives at the minute tier through AddUsage,
 * which adds onto existing rows. Rollup later folds minute rows older than MinuteDays into hour
 * rows and deletes them in the same transaction. Totals, ByApp, Series and ReadUsage read both
 * tiers together through a shared filter. Alerts are limited to one per key within a cooldown and
 * handed out once.
 */
using Microsoft.Data.Sqlite;

namespace Tally.Core;

/// <summary>
/// The history, in SQLite. A database survives a crash; numbers banked only in
/// memory would not — the whole difference between a service and a toy.
/// </summary>
public sealed class Db : IDisposable
{
    /// <summary>Kept at minute resolution for a month, then folded into hours.</summary>
    public const int Minute = 0;
    /// <summary>
    /// Tier value of the rows that Rollup writes; queries read tiers 0 and 1 side by side.
    /// </summary>
    public const int Hour = 1;
    /// <summary>
    /// Age in days past which Rollup folds minute rows into hours.
    /// </summary>
    public const int MinuteDays = 30;

    /// <summary>
    /// The one connection every method shares; commands on it are only built and run while _gate is
    /// held.
    /// </summary>
    private readonly SqliteConnection _c;

    private const string Where =
        "tier IN (0, 1) AND ts >= @from AND ts < @to AND (@net = 0 OR net = @net) AND (@scope < 0 OR scope = @scope)";

    /// <summary>
    /// Guards _c for every command, reads included, not only writes.
    /// </summary>
    private readonly object _gate = new();

    public Db()
    {
        // SQLite creates a missing database file but not a missing folder, so the directory has to
        // exist before Open.
        Paths.EnsureDataDir();
        var csb = new SqliteConnectionStringBuilder { DataSource = Paths.DbFile };
        _c = new SqliteConnection(csb.ToString());
        _c.Open();
        // WAL journalling is why FileSize also counts the -wal file; busy_timeout makes a locked
        // database wait up to 5000 ms before failing.
        Exec(@"PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        // IF NOT EXISTS lets this run on every start without touching existing data. The usage key
        // (tier, ts, app, net, scope) is the conflict target that the AddUsage and Rollup upserts
        // accumulate on.
        Exec(@"
CREATE TABLE IF NOT EXISTS apps (id INTEGER PRIMARY KEY AUTOINCREMENT, key TEXT NOT NULL UNIQUE, name TEXT NOT NULL, path TEXT NOT NULL,
    publisher TEXT NOT NULL, first_seen INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS networks (id INTEGER PRIMARY KEY AUTOINCREMENT, key TEXT NOT NULL UNIQUE, kind TEXT NOT NULL, name TEXT NOT NULL,
    adapter TEXT NOT NULL, first_seen INTEGER NOT NULL, last_seen INTEGER NOT NULL, plan_gb REAL NOT NULL DEFAULT 0, bill_day INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS usage (tier INTEGER NOT NULL, ts INTEGER NOT NULL, app INTEGER NOT NULL, net INTEGER NOT NULL, scope INTEGER NOT NULL,
    down INTEGER NOT NULL, up INTEGER NOT NULL, PRIMARY KEY (tier, ts, app, net, scope)) WITHOUT ROWID;
CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS alerts (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, key TEXT NOT NULL, severity INTEGER NOT NULL, title TEXT NOT NULL, message TEXT NOT NULL, shown INTEGER NOT NULL DEFAULT 0);");
    }

    public void Dispose() => _c.Dispose();

    /// <summary>
    /// Takes no lock itself, so callers must already hold _gate; a null argument is bound as
    /// DBNull.
    /// </summary>
    private SqliteCommand Cmd(string sql, params (string n, object? v)[] args)
    {
        var cmd = _c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in args)
        {
            cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        }

        return cmd;
    }

    /// <summary>One writer at a time: the tracker thread and the service thread both
    /// bank, and an interleaved pair of statements is corruption.</summary>
    private void Exec(string sql, params (string n, object? v)[] args)
    {
        lock (_gate)
        {
            using var cmd = Cmd(sql, args);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// An upsert, so saving an existing key replaces its JSON rather than adding a second row.
    /// </summary>
    public void SetState<T>(string key, T value) =>
        Exec("INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("@k", key), ("@v", System.Text.Json.JsonSerializer.Serialize(value)));

    /// <summary>
    /// Returns null both for a missing key and for JSON that no longer deserializes into T, so
    /// callers fall back to their defaults in either case.
    /// </summary>
    public T? GetState<T>(string key) where T : class
    {
        string? json;
        lock (_gate)
        {
            using var cmd = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key));
            // With no matching row ExecuteScalar yields null, and the as-cast turns that into a
            // null json.
            json = cmd.ExecuteScalar() as string;
        }

        if (json is null)
        {
            return null;
        }

        // Deserialization runs after the lock is released, because it touches no database state.
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(json);
        }
        catch
        {
            // A settings blob from an older build: the defaults are right.
            return null;
        }
    }

    /// <summary>
    /// A fresh Settings stands in whenever the stored blob is absent or unreadable.
    /// </summary>
    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();
    public void SaveSettings(Settings s) => SetState("settings", s);

    /// <returns>The id for an application, allocated the first time it is seen.</returns>
    public (int id, bool added) AppId(string key, string name, string path, string publisher, long now)
    {
        // The lookup and the insert share one lock hold, so two threads seeing the same new key
        // cannot both insert it.
        lock (_gate)
        {
            using (var get = Cmd("SELECT id FROM apps WHERE key = @k", ("@k", key)))
            {
                // SQLite hands integers back as long, which is narrowed to int here.
                if (get.ExecuteScalar() is long id)
                {
                    return ((int)id, false);
                }
            }

            // last_insert_rowid in the same command returns the id that this insert just
            // allocated.
            using var ins = Cmd(
                "INSERT INTO apps (key, name, path, publisher, first_seen) VALUES (@k, @n, @p, @pub, @ts); SELECT last_insert_rowid();",
                ("@k", key), ("@n", name), ("@p", path), ("@pub", publisher), ("@ts", now));
            return ((int)(long)ins.ExecuteScalar()!, true);
        }
    }

    public Dictionary<int, AppRow> Apps()
    {
        var d = new Dictionary<int, AppRow>();
        lock (_gate)
        {
            using var cmd = Cmd("SELECT id, key, name, path, publisher, first_seen FROM apps");
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                d[r.GetInt32(0)] = new AppRow
                {
                    Id = r.GetInt32(0),
                    Key = r.GetString(1),
                    Name = r.GetString(2),
                    Path = r.GetString(3),
                    Publisher = r.GetString(4),
                    FirstSeen = r.GetInt64(5),
                };
            }
        }

        return d;
    }

    public int NetId(string key, string kind, string name, string adapter, long now)
    {
        lock (_gate)
        {
            // An upsert: a new key gets first_seen equal to last_seen equal to now. An existing
            // key has its kind, name, adapter and last_seen refreshed, while first_seen, plan_gb
            // and bill_day are kept. The id is then selected by key, which works for both the
            // insert and the update path.
            using var cmd = Cmd(
                @"INSERT INTO networks (key, kind, name, adapter, first_seen, last_seen) VALUES (@k, @kind, @n, @a, @ts, @ts)
ON CONFLICT(key) DO UPDATE SET kind = excluded.kind, name = excluded.name, adapter = excluded.adapter, last_seen = excluded.last_seen;
SELECT id FROM networks WHERE key = @k;",
                ("@k", key), ("@kind", kind), ("@n", name), ("@a", adapter), ("@ts", now));
            return (int)(long)cmd.ExecuteScalar()!;
        }
    }

    public List<NetRow> Networks()
    {
        var rows = new List<NetRow>();
        lock (_gate)
        {
            // Most recently seen networks come first, with id as the tiebreak for equal times.
            using var cmd = Cmd("SELECT id, key, kind, name, adapter, first_seen, last_seen, plan_gb, bill_day FROM networks ORDER BY last_seen DESC, id");
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                rows.Add(new NetRow
                {
                    Id = r.GetInt32(0),
                    Key = r.GetString(1),
                    Kind = r.GetString(2),
                    Name = r.GetString(3),
                    Adapter = r.GetString(4),
                    FirstSeen = r.GetInt64(5),
                    LastSeen = r.GetInt64(6),
                    PlanGb = r.GetDouble(7),
                    BillDay = r.GetInt32(8),
                });
            }
        }

        return rows;
    }

    /// <summary>
    /// An id with no row updates nothing and raises no error.
    /// </summary>
    public void SavePlan(int net, double planGb, int billDay) =>
        Exec("UPDATE networks SET plan_gb = @gb, bill_day = @d WHERE id = @id",
            ("@gb", planGb), ("@d", billDay), ("@id", net));

    /// <summary>Adds a batch of attributions at the minute resolution.</summary>
    public void AddUsage(long minute, IReadOnlyCollection<(int app, int net, int scope, long down, long up)> rows)
    {
        // An empty batch returns before any lock or transaction is taken.
        if (rows.Count == 0)
        {
            return;
        }

        lock (_gate)
        {
            // The whole batch commits at once; if an exception occurs before Commit, disposing tx
            // rolls every row back.
            using var tx = _c.BeginTransaction();
            // One command is reused, with its parameters rebound per row. A key that already
            // exists has its counts added: a stored down of 100 plus an incoming 50 becomes 150.
            // Duplicate keys within a single batch accumulate the same way.
            using var cmd = Cmd(@"INSERT INTO usage (tier, ts, app, net, scope, down, up) VALUES (0, @ts, @app, @net, @scope, @down, @up)
ON CONFLICT(tier, ts, app, net, scope) DO UPDATE SET down = down + excluded.down, up = up + excluded.up");
            cmd.Transaction = tx;
            var ts = cmd.Parameters.Add("@ts", SqliteType.Integer);
            var app = cmd.Parameters.Add("@app", SqliteType.Integer);
            var net = cmd.Parameters.Add("@net", SqliteType.Integer);
            var scope = cmd.Parameters.Add("@scope", SqliteType.Integer);
            var down = cmd.Parameters.Add("@down", SqliteType.Integer);
            var up = cmd.Parameters.Add("@up", SqliteType.Integer);
            foreach (var (a, n, s, d, u) in rows)
            {
                // Every row in the batch lands in the same minute.
                ts.Value = minute;
                app.Value = a;
                net.Value = n;
                scope.Value = s;
                down.Value = d;
                up.Value = u;
                cmd.ExecuteNonQuery();
            }

            tx.Commit();
        }
    }

    /// <summary>Folds minute rows older than a month into hour rows, then drops them.</summary>
    public int Rollup(long now)
    {
        var offset = Fmt.Offset;
        // The boundary is a whole hour in the Fmt.Offset frame, so no hour is split between tiers.
        // With MinuteDays 30 (2,592,000 s), offset 7200 and now 10,000,000: 7,408,000 + 7200 =
        // 7,415,200, floored to 7,412,400, minus 7200 gives a cutoff of 7,405,200.
        var cutoff = (now - MinuteDays * 86400L + offset) / 3600L * 3600L - offset;
        lock (_gate)
        {
            using var tx = _c.BeginTransaction();
            // Each hour row's ts is the start of its hour, computed with the same offset as the
            // cutoff. If an hour row already exists for that key, the folded sums are added to it.
            using (var fold = Cmd(
                @"INSERT INTO usage (tier, ts, app, net, scope, down, up)
SELECT 1, (ts + @off) / 3600 * 3600 - @off AS hour, app, net, scope, sum(down), sum(up) FROM usage
WHERE tier = 0 AND ts < @cut GROUP BY hour, app, net, scope
ON CONFLICT(tier, ts, app, net, scope) DO UPDATE SET down = down + excluded.down, up = up + excluded.up",
                ("@off", offset), ("@cut", cutoff)))
            {
                fold.Transaction = tx;
                fold.ExecuteNonQuery();
            }

            // The delete uses the same cutoff inside the same transaction, so a minute row is
            // never both folded and kept, nor dropped unfolded. The count returned is the number
            // of minute rows removed.
            using var del = Cmd("DELETE FROM usage WHERE tier = 0 AND ts < @cut", ("@cut", cutoff));
            del.Transaction = tx;
            var n = del.ExecuteNonQuery();
            tx.Commit();
            return n;
        }
    }

    /// <summary>
    /// The four filter parameters come first and any extras follow, matching the named placeholders
    /// in the query text.
    /// </summary>
    private static (string n, object? v)[] Args(long from, long to, int net, int scope, params (string n, object? v)[] more)
    {
        var l = new List<(string, object?)> { ("@from", from), ("@to", to), ("@net", net), ("@scope", scope) };
        l.AddRange(more);
        return l.ToArray();
    }

    /// <summary>Totals over a window; net 0, a negative scope and app 0 mean "all".</summary>
    public (double Down, double Up) Totals(long from, long to, int net, int scope, int app = 0)
    {
        lock (_gate)
        {
            // coalesce turns an empty window into zeros. The aggregate always yields exactly one
            // row, so the single Read call is enough.
            using var cmd = Cmd(
                @"SELECT coalesce(sum(down), 0), coalesce(sum(up), 0) FROM usage WHERE tier IN (0, 1) AND ts >= @from AND ts < @to AND (@net = 0 OR net = @net) AND (@scope < 0 OR scope = @scope) AND (@app = 0 OR app = @app)",
                Args(from, to, net, scope, ("@app", app)));
            using var r = cmd.ExecuteReader();
            r.Read();
            return (r.GetDouble(0), r.GetDouble(1));
        }
    }

    /// <summary>Per-application totals in a window.</summary>
    public List<UsageRow> ByApp(long from, long to, int net, int scope)
    {
        var rows = new List<UsageRow>();
        lock (_gate)
        {
            // Applications come out busiest first, ranked by combined down and up.
            using var cmd = Cmd(
                @"SELECT app, sum(down), sum(up) FROM usage WHERE tier IN (0, 1) AND ts >= @from AND ts < @to AND (@net = 0 OR net = @net) AND (@scope < 0 OR scope = @scope) GROUP BY app ORDER BY sum(down) + sum(up) DESC",
                Args(from, to, net, scope));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                rows.Add(new UsageRow { App = r.GetInt32(0), Down = r.GetDouble(1), Up = r.GetDouble(2) });
            }
        }

        return rows;
    }

    /// <summary>Buckets a window; <paramref name="bucketSec"/> is 3600 for days, 60 for hours.</summary>
    public List<UsageRow> Series(long from, long to, int bucketSec, int net, int scope, int app = 0)
    {
        var rows = new List<UsageRow>();
        lock (_gate)
        {
            // Buckets are floored in the same offset frame as Rollup. An hour row's ts plus offset
            // is divisible by 3600, so at bucketSec 60 the whole hour lands in that hour's first
            // minute bucket.
            using var cmd = Cmd(
                @"SELECT (ts + @off) / @b * @b - @off AS bucket, app, sum(down), sum(up) FROM usage
WHERE tier IN (0, 1) AND ts >= @from AND ts < @to AND (@net = 0 OR net = @net) AND (@scope < 0 OR scope = @scope) AND (@app = 0 OR app = @app) GROUP BY bucket, app ORDER BY bucket",
                Args(from, to, net, scope, ("@off", Fmt.Offset), ("@b", bucketSec), ("@app", app)));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                rows.Add(new UsageRow { Ts = r.GetInt64(0), App = r.GetInt32(1), Down = r.GetDouble(2), Up = r.GetDouble(3) });
            }
        }

        return rows;
    }

    /// <summary>The busiest applications since a moment, for the live speed line.</summary>
    public List<UsageRow> Recent(long from) => ByApp(from, long.MaxValue, 0, 0);

    /// <summary>The oldest minute with data, for the export range picker.</summary>
    public long? FirstUsage()
    {
        lock (_gate)
        {
            // On an empty table min returns NULL, which is not a long, so the result is null.
            using var cmd = Cmd("SELECT min(ts) FROM usage");
            return cmd.ExecuteScalar() is long l ? l : null;
        }
    }

    /// <summary>Every row in a window, handed to the exporter one at a time so a
    /// full year never has to fit in memory.</summary>
    public int ReadUsage(long from, long to, int net, int scope,
        Action<long, int, int, int, int, long, long> row)
    {
        var n = 0;
        lock (_gate)
        {
            // The lock is held for the whole walk, so database calls from other threads wait until
            // the callback has seen every row. The return value is the number of rows delivered.
            using var cmd = Cmd(
                @"SELECT ts, tier, app, net, scope, down, up FROM usage WHERE tier IN (0, 1) AND ts >= @from AND ts < @to AND (@net = 0 OR net = @net) AND (@scope < 0 OR scope = @scope) ORDER BY ts, app",
                Args(from, to, net, scope));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                row(r.GetInt64(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3), r.GetInt32(4), r.GetInt64(5), r.GetInt64(6));
                n++;
            }
        }

        return n;
    }

    /// <param name="cooldownSec">One alert per condition per window.</param>
    public bool AddAlert(string key, int severity, string title, string message, long cooldownSec, bool silent = false)
    {
        // The alert's time is taken once and used for both the cooldown check and the insert.
        var ts = Fmt.Now;
        lock (_gate)
        {
            // Any earlier alert with this key strictly newer than ts minus the cooldown suppresses
            // the new one. With a cooldown of 3600, an alert at ts - 1000 blocks it, while one at
            // exactly ts - 3600 does not. The check and the insert share one lock hold.
            using (var cmd = Cmd(
                "SELECT count(*) FROM alerts WHERE key = @k AND ts > @since",
                ("@k", key), ("@since", ts - cooldownSec)))
            {
                if (cmd.ExecuteScalar() is long n && n > 0)
                {
                    return false;
                }
            }

            using var ins = Cmd(
                "INSERT INTO alerts (ts, key, severity, title, message, shown) VALUES (@ts, @k, @s, @t, @m, @shown)",
                ("@ts", ts), ("@k", key), ("@s", severity), ("@t", title), ("@m", message),
                ("@shown", silent ? 1 : 0));
            ins.ExecuteNonQuery();
            return true;
        }
    }

    public List<AlertRow> TakeUnshownAlerts()
    {
        var rows = new List<AlertRow>();
        lock (_gate)
        {
            // Unshown alerts are read in id order, so the last row holds the highest id read.
            using (var cmd = Cmd("SELECT id, ts, key, severity, title, message FROM alerts WHERE shown = 0 ORDER BY id"))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    rows.Add(new AlertRow { Id = r.GetInt64(0), Ts = r.GetInt64(1), Key = r.GetString(2), Severity = r.GetInt32(3), Title = r.GetString(4), Message = r.GetString(5) });
                }
            }

            if (rows.Count > 0)
            {
                // The read and this update share one lock hold, so no alert can be inserted in
                // between. Marking every id up to the last one read covers exactly the rows
                // returned.
                using var upd = Cmd("UPDATE alerts SET shown = 1 WHERE id <= @id", ("@id", rows[^1].Id));
                upd.ExecuteNonQuery();
            }
        }

        return rows;
    }

    /// <summary>
    /// Drops alerts older than 400 days; usage rows are left alone.
    /// </summary>
    public void Purge() => Exec("DELETE FROM alerts WHERE ts < @a", ("@a", Fmt.Now - 400L * 86400));

    /// <summary>
    /// Adds the main file and its WAL file; a file that does not exist adds nothing. It works on
    /// the file system only, so it needs no connection and no lock.
    /// </summary>
    public static long FileSize()
    {
        long n = 0;
        foreach (var suffix in new[] { "", "-wal" })
        {
            var f = new FileInfo(Paths.DbFile + suffix);
            if (f.Exists)
            {
                n += f.Length;
            }
        }

        return n;
    }
}
