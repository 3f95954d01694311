using RalnoTix.Windows.Services;
using Xunit;

namespace RalnoTix.Tests;

public class RemoteAndWormTests
{
    [Fact]
    public void EncodeSizeKeepsAspectAndEvenSides()
    {
        Assert.Equal((1280, 720), RemoteVideoPolicy.EncodeSize(1920, 1080, 1280));
        Assert.Equal((1920, 1080), RemoteVideoPolicy.EncodeSize(1921, 1081, 0));
        Assert.Equal(4096, RemoteVideoPolicy.Limit(5000, 100, 1, 4096));
        Assert.Equal(0.5f, RemoteVideoPolicy.InputFraction(null, 800, true));
        Assert.Equal(0.25f, RemoteVideoPolicy.InputFraction(200, 800, true));
    }

    [Fact]
    public void ScalerHalvesAFrame()
    {
        var frame = Enumerable.Repeat((byte)200, 4 * 4 * 4).ToArray();
        var scaled = new RemoteFrameScaler().Scale(frame, 4, 4, 2, 2);
        Assert.All(scaled.Take(16), b => Assert.Equal(200, b));
    }

    // The worm walks the perimeter track: a point sampled at a distance projects back to it.
    [Fact]
    public void TrackProjectsSampledPointsBackToTheirDistance()
    {
        var track = new CapsulePerimeterTrack(new WormRect(0, 0, 800, 600));
        foreach (var distance in new[] { 10.0, track.TotalLength / 3, track.TotalLength / 2 })
        {
            var sample = track.Sample(distance);
            Assert.Equal(distance, track.Project(sample.Point).S, 0);
        }
        Assert.Equal(track.Project(new WormPoint(400, 0)).S, track.TopCenterDistance(), 3);
    }

    // An alert sends the resting worm dashing along the track toward the pin's window.
    [Fact]
    public void AlertDashMovesTheWormAlongTheTrack()
    {
        var track = new CapsulePerimeterTrack(new WormRect(0, 0, 800, 600));
        var worm = new CapsuleWormEngine(seed: 7);
        worm.SyncRestAnchorPoint(null, track);
        var start = worm.HeadS;
        var targets = new[] { new WormAppTarget("pin", "App", new WormRect(600, 0, 150, 100)) };
        worm.TriggerAlertDash("pin", track, targets);
        Assert.NotEqual(WormPhase.Resting, worm.Phase);
        for (var i = 0; i < 30; i++) worm.Step(1 / 30.0, track, targets, new WormStepInput());
        Assert.NotEqual(start, worm.HeadS);
    }

    // In the snake game the pointer steers only near the track: far inside the screen it does
    // nothing, on the track behind the head it turns the worm round.
    [Fact]
    public void SnakeGamePointerSteersOnlyNearTheTrack()
    {
        var track = new CapsulePerimeterTrack(new WormRect(0, 0, 800, 600));
        var worm = new CapsuleWormEngine(seed: 7);
        worm.SyncRestAnchorPoint(null, track);
        worm.StartSnakeGame(track, []);
        var behind = track.Sample(worm.HeadS - 200 * worm.Direction).Point;
        var direction = worm.Direction;
        worm.Step(1 / 30.0, track, [], new WormStepInput(new WormPoint(400, 300)));
        Assert.Equal(direction, worm.Direction);
        worm.Step(1 / 30.0, track, [], new WormStepInput(behind));
        Assert.Equal(-direction, worm.Direction);
    }

    // The four-edge setting is the closed loop along all four sides; the arch leaves the bottom.
    [Fact]
    public void FourEdgeTrackRunsAlongTheBottom()
    {
        var area = new WormRect(0, 0, 800, 600);
        var bottom = new WormPoint(400, 590);
        Assert.True(new CapsulePerimeterTrack(area, CapsuleWormTrackMode.FourEdgeLoop).Project(bottom).Error < 10);
        Assert.True(new CapsulePerimeterTrack(area).Project(bottom).Error > 76);
    }

    [Fact]
    public void LocalisedTemplatesFillTokensInOrder()
    {
        var text = L10nService.Instance.Format("%s · %d · %.2f · %s", "Ann", 7.6, 3.14159);
        Assert.Equal("Ann · 8 · 3.14 · %s", text);
    }
}
