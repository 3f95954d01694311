/*
 * Writes about 45 days of made-up per-minute usage for seven apps and Windows Update across three
 * networks, in waking hours only, through the same AppId, NetId and AddUsage calls the recorder
 * uses, then folds the minutes into hourly rows. The fixed seed makes the random draws repeat from
 * run to run.
 */
namespace Tally.Core;

// Fills the database with believable usage so the interface can be seen and
// checked without leaving it running.
public static class Seed
{
    public static void Fill(Db db)
    {
        var rng = new Random(51);
        long now = Fmt.Now;
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        // name, path, publisher, daily use in MB, and the share of it sent
        var apps = new (string Name, string Path, string Publisher, double Mb, double SentShare)[]
        {
            ("Google Chrome",   $"{pf}\\Google\\Chrome\\Application\\chrome.exe", "Google LLC", 220, 0.06),
            ("Microsoft Edge",  $"{pf} (x86)\\Microsoft\\Edge\\Application\\msedge.exe", "Microsoft Corporation", 90, 0.07),
            ("Steam",           $"{pf} (x86)\\Steam\\steam.exe", "Valve Corporation", 400, 0.02),
            ("Microsoft OneDrive", $"{pf}\\Microsoft OneDrive\\OneDrive.exe", "Microsoft Corporation", 40, 0.70),
            ("Zoom Meetings",   @"C:\Users\Public\Zoom\Zoom.exe", "Zoom Video Communications, Inc.", 120, 0.45),
            ("Windows Explorer", $"{win}\\explorer.exe", "Microsoft Corporation", 6, 0.30),
            ("Git for Windows", $"{pf}\\Git\\mingw64\\bin\\git.exe", "The Git Development Community", 25, 0.20),
        };

        // The app key is the lower-cased path, and each app is dated as first seen 44 days ago.
        var ids = apps.Select(a => db.AppId(a.Path.ToLowerInvariant(), a.Name, a.Path, a.Publisher, now - 44 * 86400).id).ToArray();
        int update = db.AppId("svc:wuauserv", "Windows Update", $"{win}\\System32\\svchost.exe", "Microsoft Corporation", now - 44 * 86400).id;

        int wifi = db.NetId("wifi:Home 5G", NetKind.Wifi, "Home 5G", "Intel(R) Wi-Fi 6 AX201", now - 3 * 86400);
        int lan = db.NetId("eth:Ethernet", NetKind.Ethernet, "Ethernet", "Realtek PCIe GbE Family Controller", now);
        int mobile = db.NetId("wifi:Pixel 8", NetKind.Hotspot, "Pixel 8", "Intel(R) Wi-Fi 6 AX201", now - 86400);

        db.SavePlan(lan, 500, 5);
        db.SavePlan(mobile, 30, 1);

        // Starts on a minute boundary 45 days back and writes one batch of rows per minute.
        for (long ts = (now - 45 * 86400) / 60 * 60; ts < now; ts += 60)
        {
            var local = Fmt.Local(ts);
            if (local.Hour is < 8 or > 23) continue;

            // Saturday 14:00 to 17:59 goes on the hotspot, the 9th, 18th and 27th of the month on
            // the Wi-Fi, and every other minute on the Ethernet.
            int net = (local.DayOfWeek == DayOfWeek.Saturday && local.Hour is >= 14 and < 18) ? mobile
                    : local.Day % 9 == 0 ? wifi : lan;

            var rows = new List<(int, int, int, long, long)>();
            for (int i = 0; i < apps.Length; i++)
            {
                // App i is busy in two hours out of five, when (hour + 3i + day) % 5 is 0 or 1,
                // and Steam is also busy every evening from 20:00; about 35% of those minutes then
                // get traffic.
                if ((local.Hour + i * 3 + local.Day) % 5 >= 2 && !(i == 2 && local.Hour >= 20)) continue;
                if (rng.NextDouble() > 0.35) continue;

                // Steam is kept off the metered hotspot.
                if (net == mobile && i == 2) continue;

                // Dividing by 0.35, the share of minutes kept, makes up for the skipped ones, and
                // the factor from 0.2 to 1.8 averages 1, so Chrome's 220 gives about 11 million
                // bytes in an average active minute.
                double mb = apps[i].Mb * 1048576 / 60 / 0.35 * (0.2 + rng.NextDouble() * 1.6);
                // SentShare is the share sent: it is the upload part, and the rest is download.
                long down = (long)(mb * (1 - apps[i].SentShare));

                rows.Add((ids[i], net, 0, down, (long)(mb * apps[i].SentShare)));
            }

            if (local.Hour == 11 && local.Day % 4 == 0 && net != mobile)
                rows.Add((update, net, 0, (long)(rng.NextDouble() * 60_000_000), 200_000));

            // A little talk between machines on the local network.
            if (local.Minute % 7 == 0)
                rows.Add((ids[5], net, 1, (long)(rng.NextDouble() * 4_000_000), (long)(rng.NextDouble() * 9_000_000)));

            db.AddUsage(ts, rows);
        }

        db.Rollup(now);
    }
}
