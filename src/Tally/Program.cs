/*
 * Main chooses a mode from the arguments. --service runs the recorder inside a Windows service
 * host, and --seed fills the database. --activate KEY, --licence and --deactivate perform licence
 * operations, log the result and return an exit code. With none of these, the WPF app opens.
 * Options are checked in a fixed order, so --service wins over any other option.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Tally.Core;
using Tally.Ui;

namespace Tally;

/// <summary>
/// With --service the same assembly runs as the Windows service that does the counting.
/// Otherwise it runs one of the command-line tools or opens the window.
/// </summary>
public static class Program
{
    /// <summary>
    /// WPF requires the main thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Contains("--service"))
        {
            // Writes the licence gate, so counting stops with the licence even when no window opens.
            Licensing.Reload();
            var builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddWindowsService(o => o.ServiceName = "Tally");
            builder.Services.AddHostedService<RecorderWorker>();
            builder.Build().Run();
            return 0;
        }

        if (args.Contains("--seed"))
        {
            var dir = Environment.GetEnvironmentVariable("TALLY_DATA_DIR");
            // Returns 1 when TALLY_DATA_DIR is unset or empty.
            if (string.IsNullOrEmpty(dir)) return 1;
            using var db = new Db();
            Seed.Fill(db);
            return 0;
        }

        var i = Array.IndexOf(args, "--activate");
        // Without a key after --activate, this branch is skipped and the later checks apply.
        if (i >= 0 && i + 1 < args.Length)
        {
            var result = Licensing.Client.ActivateAsync(args[i + 1]).GetAwaiter().GetResult();
            Log.Write("Activate: " + (result.Success ? "ok" : result.Error) + " - " + result.Message);
            return result.Success ? 0 : 1;
        }

        if (args.Contains("--licence"))
        {
            var s = Licensing.Status;
            Log.Write($"Licence: {Licensing.ShortLabel(s)} | full features: {s.CanRun} | {s.Message}");
            // Exit code 2 means the licence status was read but does not allow use.
            return s.CanRun ? 0 : 2;
        }
        if (args.Contains("--deactivate"))
        {
            var ok = Licensing.Client.DeactivateAsync().GetAwaiter().GetResult();
            Log.Write("Deactivate: " + (ok ? "ok" : "the licence server could not be reached"));
            return ok ? 0 : 1;
        }

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}

internal sealed class RecorderWorker : BackgroundService
{
    /// <summary>
    /// Recorder.Run blocks, so it gets its own long-running thread; the task completes when Run
    /// returns after stoppingToken is cancelled.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
        => Task.Factory.StartNew(() => new Recorder("service").Run(stoppingToken), stoppingToken,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
}
