/*
 * Runs Program.Main in-process with each command-line mode and checks its exit code and the data
 * it writes. Each test calls TestData.Fresh first for a new data folder and licence state. Seeding
 * needs TALLY_DATA_DIR set explicitly. The recorder service is started and stopped through its
 * hosting lifecycle, then read back from the database.
 */
using Microsoft.Extensions.Hosting;
using Tally.Core;
using Xunit;

namespace Tally;

/// <summary>Each command-line mode of Program.Main, as its users start it.</summary>
public class ProgramTests
{
    [Fact]
    public void Seed_refuses_without_a_data_folder_and_fills_one_when_set()
    {
        var dir = TestData.Fresh();
        Environment.SetEnvironmentVariable("TALLY_DATA_DIR", null);
        // With TALLY_DATA_DIR cleared, --seed refuses with exit code 1.
        Assert.Equal(1, Program.Main(["--seed"]));

        Environment.SetEnvironmentVariable("TALLY_DATA_DIR", dir);
        Assert.Equal(0, Program.Main(["--seed"]));
        using var db = new Db();
        Assert.Contains(db.Apps().Values, a => a.Name == "Steam");
        // Seeding creates three networks and download traffic within the last 30 days.
        Assert.Equal(3, db.Networks().Count);
        var month = Period.Of(Period.Last30);
        Assert.True(db.Totals(month.From, month.To, 0, -1).Down > 0);
    }

    [Fact]
    public void Licence_modes_are_refused_by_the_licence_server()
    {
        TestData.Fresh();
        Assert.Equal(2, Program.Main(["--licence"]));
        // The activate and deactivate modes fail with 1, while the status mode returns 2.
        Assert.Equal(1, Program.Main(["--activate", "ABCD-EFGH-IJKL"]));
        Assert.Equal(1, Program.Main(["--deactivate"]));
        Assert.False(Licensing.Full);
    }

    [Fact]
    public async Task Service_recorder_reports_itself_and_stops_counting_without_a_licence()
    {
        TestData.Fresh();
        // Reload rereads licence state from the fresh folder before the worker starts.
        Licensing.Reload();
        var worker = new RecorderWorker();
        await worker.StartAsync(CancellationToken.None);
        // Three seconds let the worker write its "live" snapshot before it is stopped.
        await Task.Delay(3000);
        await worker.StopAsync(CancellationToken.None);

        using var db = new Db();
        var snap = db.GetState<Snapshot>("live");
        Assert.NotNull(snap);
        Assert.Equal("service", snap.Mode);
        Assert.False(snap.Tracing);
        Assert.Equal("Tally has stopped counting because it needs a licence.", snap.Error);
        Assert.Equal(0, db.GetState<LicenceGate>("licence_gate")!.ValidUntil);
    }
}
