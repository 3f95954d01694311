using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;

namespace Tally.Core;

// Watches the kernel's network events, counts the bytes of each app on each
// network, and writes them to the database a minute at a time.
public sealed class Recorder
{
    public const int IntervalMs = 2000;
    const string SessionName = "Tally-Net";

    // How the process was started, as shown in the live snapshot.
    readonly string _mode;

    Db _db = null!;
    Settings _cfg = new();
    CancellationToken _ct;
    long _started;
    long _baselineUntil;

    // Whatever came in on this minute; written out when the clock turns.
    readonly object _gate = new();
    Dictionary<(int App, int Net, int Scope), Bytes> _minute = new();
    Dictionary<int, Bytes> _live = new();

    readonly ConcurrentQueue<AppIdentity> _newApps = new();
    readonly ConcurrentDictionary<int, string> _appNames = new();
    readonly Dictionary<int, NetIdentity> _netById = new();
    readonly Dictionary<int, int> _appOfPid = new();
    readonly Dictionary<int, AppIdentity> _startedAs = new();
    readonly Dictionary<string, int> _appIds = new();

    // Network events arrive on their own thread, so which networks count as
    // ours is worked out somewhere they cannot be held up by it.
    volatile NetMap _nets = new NetMap();
    volatile bool _netsChanged = true;
    volatile bool _netsUnsure;
    long _netsAt;

    long _bucket;
    long _rollupAt;
    long _retryAt;
    volatile TraceEventSession? _session;
    volatile bool _tracing;
    volatile string _traceError = "";
    Thread? _traceThread;
    readonly Stopwatch _sinceTick = new();
    LicenceGate? _licence;
    int _licenceChecks;
    bool _stopped;

    public Recorder(string mode)
    {
        _mode = mode;
    }

    public void Run(CancellationToken ct)
    {
        _ct = ct;
        try
        {
            _db = new Db();
            _cfg = _db.LoadSettings();

            _started = Fmt.Now;
            // Minutes are keyed by their first second. A clock at 125 falls in bucket 120, and a
            // row is written each time that changes.
            _bucket = _started / 60 * 60;

            // A day after the recorder arrives, every app is one it has not
            // seen before. That is not worth an alert apiece.
            var baseline = _db.GetState<Baseline>("baseline");
            // The baseline is stored, so a restart keeps the first day's end instead of starting a
            // new quiet day.
            if (baseline == null) _db.SetState("baseline", baseline = new Baseline { Until = _started + 86400 });
            _baselineUntil = baseline.Until;

            NetworkChange.NetworkAddressChanged += OnAddressChanged;
            Log.Write($"Recorder started ({_mode}).");
            _sinceTick.Start();

            while (!ct.IsCancellationRequested)
            {
                var tick = Stopwatch.StartNew();
                try { Tick(); }
                catch (Exception ex) { Log.Write($"Tick: {ex}"); }

                // Wait out what is left of the interval, so a slow tick does
                // not stretch it.
                var wait = Math.Max(200, IntervalMs - (int)tick.ElapsedMilliseconds);
                // WaitOne returns true when cancellation is signalled, so shutdown doesn't wait
                // out the interval.
                if (ct.WaitHandle.WaitOne(wait)) break;
            }
        }
        catch (Exception ex) { Log.Write($"Recorder: {ex}"); }
        finally
        {
            NetworkChange.NetworkAddressChanged -= OnAddressChanged;
            // Disposing the session ends the blocking Process call on the trace thread, so the
            // Join below can finish.
            try { _session?.Dispose(); } catch { }
            _traceThread?.Join(3000);
            // This writes whatever the last partial minute collected before the database closes.
            try { Flush(); } catch (Exception ex) { Log.Write($"Final flush: {ex.Message}"); }
            Log.Write("Recorder stopped.");
            _db?.Dispose();
        }
    }

    void OnAddressChanged(object? sender, EventArgs e) => _netsChanged = true;

    // ---------------------------------------------------------------------
    // Kernel network events
    // ---------------------------------------------------------------------

    void StartTrace()
    {
        // IsElevated can return null. That is treated as not elevated.
        if (!TraceEventSession.IsElevated() ?? true)
        {
            _traceError = "Windows only gives its network events to administrators. Install Tally with its setup program so the recorder runs as a service.";
            Log.Write("Trace: not elevated.");
            // Without elevation a retry can't succeed, so Tick never restarts the trace.
            _retryAt = long.MaxValue;
            return;
        }
        // If this trace dies, Tick may start another one 30 seconds from now.
        _retryAt = Fmt.Now + 30;
        _traceThread = new Thread(Trace) { IsBackground = true, Name = "Tally network events" };
        _traceThread.Start();
    }

    void Trace()
    {
        try
        {
            using var session = new TraceEventSession(SessionName, TraceEventSessionOptions.Create)
            {
                // "If this program dies, stop watching" — so a crash never
                // leaves the system listening.
                StopOnDispose = true,
            };
            // Kept so Tick and Run can dispose the session from another thread.
            _session = session;
            _ = session.EnableKernelProvider(
                KernelTraceEventParser.Keywords.NetworkTCPIP | KernelTraceEventParser.Keywords.Process);

            var kernel = session.Source.Kernel;
            kernel.TcpIpSend += d => OnPacket(d.ProcessID, d.size, true, d.saddr, d.daddr);
            kernel.TcpIpRecv += d => OnPacket(d.ProcessID, d.size, false, d.saddr, d.daddr);
            kernel.TcpIpSendIPV6 += d => OnPacket(d.ProcessID, d.size, true, d.saddr, d.daddr);
            kernel.TcpIpRecvIPV6 += d => OnPacket(d.ProcessID, d.size, false, d.saddr, d.daddr);
            kernel.UdpIpSend += d => OnPacket(d.ProcessID, d.size, true, d.saddr, d.daddr);
            kernel.UdpIpRecv += d => OnPacket(d.ProcessID, d.size, false, d.saddr, d.daddr);
            kernel.UdpIpSendIPV6 += d => OnPacket(d.ProcessID, d.size, true, d.saddr, d.daddr);
            kernel.UdpIpRecvIPV6 += d => OnPacket(d.ProcessID, d.size, false, d.saddr, d.daddr);
            kernel.ProcessStart += d => OnProcessStart(d.ProcessID, d.ImageFileName, d.CommandLine);
            kernel.ProcessStop += d => OnProcessStop(d.ProcessID);

            _traceError = "";
            _tracing = true;
            Log.Write("Trace: listening.");
            session.Source.Process(); // Blocks until the session is disposed.
        }
        catch (Exception ex)
        {
            _traceError = ex.Message;
            Log.Write($"Trace: {ex}");
        }
        finally
        {
            _tracing = false;
            _session = null;
        }
    }

    void OnProcessStart(int pid, string image, string commandLine)
    {
        // Process ids are reused, so anything cached under this pid belongs to an earlier process.
        _appOfPid.Remove(pid);
        Processes.Forget(pid);

        // svchost hosts many services under one name, so it is left to be
        // identified when it first uses the network.
        if (image.Equals("svchost.exe", StringComparison.OrdinalIgnoreCase))
        {
            _startedAs.Remove(pid);
            return;
        }

        var id = Processes.Identify(pid);
        // If the live lookup fails, the app is named from the start event's image and command
        // line.
        _startedAs[pid] = id != AppIdentity.Unknown ? id : Processes.FromStart(image, commandLine);
    }

    void OnProcessStop(int pid)
    {
        _appOfPid.Remove(pid);
        _startedAs.Remove(pid);
    }

    void OnPacket(int pid, int size, bool sent, IPAddress source, IPAddress destination)
    {
        // Empty or negative sizes add nothing and would only create zero rows.
        if (size <= 0) return;
        var nets = _nets;
        bool mineS = nets.IsMine(source);
        bool mineD = nets.IsMine(destination);

        // Both named us: traffic between one of this machine's own addresses
        // and another. Nothing crossed a wire, so it is neither in nor out.
        if (mineS && mineD) return;

        // The address that is ours is the local end. If neither is ours, the source is taken as
        // local.
        var (local, them) = mineD ? (destination, source) : (source, destination);
        if (IPAddress.IsLoopback(local) || IPAddress.IsLoopback(them)) return;

        // LAN traffic is counted apart, as the Scope part of the minute key.
        bool lan = NetMap.IsLocal(them);

        // Neither address is one of ours, so the map may be out of date:
        // read it again soon.
        if (!mineS && !mineD && !lan) _netsUnsure = true;

        int net = NetId(nets.NetFor(local));
        int app = AppOf(pid);

        lock (_gate)
        {
            // The refs point into the dictionaries, so both must be updated before anything else
            // changes them. The lock guarantees that.
            ref var minute = ref CollectionsMarshal.GetValueRefOrAddDefault(
                _minute, (app, net, lan ? 1 : 0), out _);
            ref var live = ref CollectionsMarshal.GetValueRefOrAddDefault(_live, app, out _);

            if (sent) { minute.Up += size; live.Up += size; }
            else { minute.Down += size; live.Down += size; }
        }
    }

    // ---------------------------------------------------------------------
    // Attribution
    // ---------------------------------------------------------------------

    int AppOf(int pid)
    {
        if (_appOfPid.TryGetValue(pid, out var id)) return id;

        var app = Processes.Identify(pid);
        if (app == AppIdentity.Unknown && _startedAs.TryGetValue(pid, out var started)) app = started;

        if (!_appIds.TryGetValue(app.Key, out id))
        {
            (id, bool isNew) = _db.AppId(app.Key, app.Name, app.Path, app.Publisher, Fmt.Now);
            _appIds[app.Key] = id;
            _appNames[id] = app.Name;
            if (isNew) _newApps.Enqueue(app);
        }
        // The pid is cached only after the app has an id, so the database lookup runs once per
        // process.
        return _appOfPid[pid] = id;
    }

    int NetId(NetIdentity net)
    {
        // An Id of 0 means this network hasn't been stored yet. Once assigned, the id is kept on
        // the object itself.
        if (net.Id != 0) return net.Id;

        // Flush reads _netById under the same lock.
        lock (_netById)
        {
            net.Id = _db.NetId(net.Key, net.Kind, net.Name, net.Adapter, Fmt.Now);
            _netById[net.Id] = net;
            return net.Id;
        }
    }

    // ---------------------------------------------------------------------
    // The tick
    // ---------------------------------------------------------------------

    void Tick()
    {
        long now = Fmt.Now;
        bool allowed = Allowed(now);

        if (!allowed)
        {
            try { _session?.Dispose(); }
            catch { }
        }
        else if (!_tracing && now >= _retryAt)
        {
            var thread = _traceThread;
            if (thread == null || !thread.IsAlive) StartTrace();
        }
        // The map is read again when an address changes, every 30 seconds, or after 10 seconds if
        // a packet fit no known network.
        if (_netsChanged || now - _netsAt >= 30 || (_netsUnsure && now - _netsAt >= 10))
        {
            _netsChanged = _netsUnsure = false;
            _netsAt = now;
            _nets = NetMap.Read();
        }

        Dictionary<int, Bytes> live;
        lock (_gate)
        {
            // The dictionaries are swapped rather than copied, so the packet thread holds the lock
            // only briefly.
            live = _live;
            _live = new Dictionary<int, Bytes>();
        }

        // The rate uses the real time since the last snapshot. The floor of 0.5 s keeps a
        // near-zero gap from inflating it: 3,000,000 bytes over 2 s gives 1,500,000 per second.
        double seconds = Math.Max(0.5, _sinceTick.Elapsed.TotalSeconds);
        _sinceTick.Restart();

        _db.SetState("live", new Snapshot
        {
            Ts = now,
            Mode = _mode,
            Pid = Environment.ProcessId,
            Machine = Environment.MachineName,
            Started = _started,
            Tracing = _tracing && allowed,
            Error = allowed ? _traceError : "Tally has stopped counting because it needs a licence.",
            Lost = _session?.EventsLost ?? 0,
            Net = NetId(_nets.Primary),
            Down = live.Values.Sum(b => b.Down) / seconds,
            Up = live.Values.Sum(b => b.Up) / seconds,
            Apps = live.OrderByDescending(p => p.Value.Down + p.Value.Up).Take(40)
                       .Select(p => new LiveApp { Id = p.Key, Down = p.Value.Down / seconds, Up = p.Value.Up / seconds })
                       .ToList(),
        });

        long slice = now / 60 * 60;
        if (slice == _bucket) return;

        // Flush runs before _bucket moves on, so the rows are filed under the minute their bytes
        // came in.
        Flush();
        _bucket = slice;
        // Settings are reloaded once a minute, so changes made in the interface take effect
        // without a restart.
        _cfg = _db.LoadSettings();
        CheckAlerts(now);

        // _rollupAt starts at 0, so the first minute boundary always rolls up. After that it runs
        // once an hour.
        if (now - _rollupAt >= 3600)
        {
            _rollupAt = now;
            int folded = _db.Rollup(now);
            if (folded > 0) Log.Write($"Folded {folded} minute rows into hourly rows.");
            _db.Purge();
        }
    }

    // A lapsed trial or licence stops counting here, in the process that
    // writes the rows, so it holds with no window open.
    bool Allowed(long now)
    {
        // The gate is read on every fifth call, about every 10 seconds at a 2000 ms interval.
        if (_licenceChecks++ % 5 == 0) _licence = _db.GetState<LicenceGate>("licence_gate");
        // If no gate has been stored, counting is allowed.
        bool ok = _licence == null || now < _licence.ValidUntil;
        // _stopped starts false, so this branch runs only when the state flips, and only then is a
        // line logged.
        if (ok == _stopped)
        {
            _stopped = !ok;
            Log.Write(ok ? "Licence in order: counting." : "No licence or trial: counting stopped.");
            // Once counting may resume, the trace is started again at once.
            if (ok && _retryAt != long.MaxValue) _retryAt = 0;
        }
        return ok;
    }

    void Flush()
    {
        Dictionary<(int App, int Net, int Scope), Bytes> m;
        lock (_gate)
        {
            // Returning early avoids writing an empty minute.
            if (_minute.Count == 0) return;
            m = _minute;
            _minute = new Dictionary<(int, int, int), Bytes>();
        }

        _db.AddUsage(_bucket, m.Select(p => (p.Key.App, p.Key.Net, p.Key.Scope, p.Value.Down, p.Value.Up)).ToList());

        // Mark each network used in this minute as seen, with the names it
        // has now.
        lock (_netById)
            foreach (int net in m.Keys.Select(k => k.Net).Distinct())
                if (_netById.TryGetValue(net, out var identity))
                    _db.NetId(identity.Key, identity.Kind, identity.Name, identity.Adapter, _bucket);
    }

    // ---------------------------------------------------------------------
    // Alerts, decided in the recorder so they cannot be missed while the
    // interface is closed.
    // ---------------------------------------------------------------------

    void CheckAlerts(long now)
    {
        // The queue is always drained, even when alerts are off, so apps found during the baseline
        // never alert later.
        while (_newApps.TryDequeue(out var app))
        {
            if (!_cfg.NewAppAlerts || now < _baselineUntil || app == AppIdentity.Unknown) continue;
            _db.AddAlert($"new:{app.Key}", 1,
                         "New app on the network", $"{app.Name} used the network for the first time.", 0, false);
        }

        // Over the last hour, from the minutes already written.
        if (_cfg is { HeavyAlerts: true, HeavyGb: > 0 })
            foreach (var row in _db.Recent(now - 3600).Where(r => r.Total >= _cfg.HeavyGb * Fmt.Gb))
                _db.AddAlert($"heavy:{row.App}", 1,
                             $"{AppName(row.App)} used {Fmt.Size(row.Total)} in the last hour",
                             $"That is over the {_cfg.HeavyGb:0.##} GB an hour set in Tally.", 3600, false);

        if (!_cfg.PlanAlerts) return;
        foreach (var net in _db.Networks().Where(n => n.PlanGb > 0))
        {
            var plan = PlanStatus.For(net, _db, Fmt.Local(now));
            // The marks run from high to low, so FindIndex returns the highest one reached. At Pct
            // 85 it finds 80 (index 1), and 50 is then marked as already seen.
            int[] marks = [100, 80, 50];
            int worst = Array.FindIndex(marks, m => plan.Pct >= m);
            if (worst < 0) continue;

            // Only the highest level reached is alerted.
            string title = marks[worst] == 100 ? $"Data plan used up on {net.Name}"
                                                : $"{marks[worst]}% of the data plan used on {net.Name}";
            string detail =
                $"{Fmt.Size(plan.Used)} of {Fmt.Size(plan.Allowance)} used, " +
                $"with {plan.DaysLeft} day{(plan.DaysLeft == 1 ? "" : "s")} left until it renews.";
            // The plan start is part of the key, so each new plan period can alert again.
            string token(int mark) => $"plan:{net.Id}:{plan.Start:yyyyMMdd}:{mark}";

            // The lower levels are written at the same time, as already seen,
            // so one crossing sends one alert instead of a run of them.
            if (_db.AddAlert(token(marks[worst]), marks[worst] == 100 ? 2 : 1,
                             title, detail, 40 * 24 * 3600, false))
                foreach (int mark in marks.Skip(worst + 1))
                    _db.AddAlert(token(mark), 1, title, detail, 40 * 24 * 3600, true);
        }
    }

    /// <summary>
    /// Names not seen by this process are looked up in the database. "An app" is the last fallback.
    /// </summary>
    string AppName(int id) => _appNames.TryGetValue(id, out string? n)
        ? n
        : _db.Apps().TryGetValue(id, out AppRow? row) ? row.Name : "An app";

    sealed class Baseline { public long Until { get; set; } }

    struct Bytes
    {
        public long Down;
        public long Up;
    }
}
