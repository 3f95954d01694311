/*
 * Tests settings persistence, link-diagnosis grading and speech segmentation. SettingsStore
 * round-trips values through disk. LinkDiagnosticsService.Evaluate grades a LinkDiagReport, and
 * SpeechSegmenter splits fed audio into segments. All settings and data go to a temporary folder
 * set up before any test.
 */
using RalnoTix.Windows.Bridge;
using RalnoTix.Windows.Services;
using RalnoTix.Windows.Services.Diagnostics;
using Xunit;

namespace RalnoTix.Tests;

// Settings and the transport's data live under the user's local data folder, pointed at a
// temporary one here.
public class PlatformTests
{
    /// <summary>
    /// A static constructor runs once, before the class is first used, so every test here shares
    /// one temp folder. XDG_DATA_HOME must be set before any SettingsStore is created.
    /// TransportTests forces this constructor to run for the same reason.
    /// </summary>
    static PlatformTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);

    [Fact]
    public void SettingsAreWrittenOnFlushAndOnlyConnectionModesReload()
    {
        using var store = new SettingsStore();
        store.Current.AllowTailscale = false;
        store.Current.SavedAccessPin = "123456";
        store.Save();
        store.Flush();

        // A second store reads from disk, so it sees the values only because Flush ran.
        using var other = new SettingsStore();
        Assert.False(other.Current.AllowTailscale);
        Assert.Equal("123456", other.ReadStoredAccessPin());
        store.Current.AllowTailscale = true;
        store.Current.KeepAwake = true;
        // Only connection settings are reread. AllowTailscale returns to the stored false, while
        // the unsaved in-memory KeepAwake change survives.
        store.ReloadConnectionModes();
        Assert.False(store.Current.AllowTailscale);
        Assert.True(store.Current.KeepAwake);
    }

    [Fact]
    public void LinkDiagnosisFailsCriticallyAndGradesALanPathGood()
    {
        var failed = LinkDiagnosticsService.Evaluate(new LinkDiagReport { Ok = false, Error = "timeout" });
        Assert.Equal(DiagHealthLevel.Critical, failed.OverallLevel);
        Assert.True(failed.ShowProxyConfigCard);
        Assert.Empty(failed.Items);
        // The hero summary starts with the report's error text followed by " — ".
        Assert.StartsWith("timeout — ", failed.HeroSummary);

        var lan = LinkDiagnosticsService.Evaluate(new LinkDiagReport { Ok = true, LinkMode = "LAN", RttAvgMs = 3 });
        Assert.Contains(lan.Items, i => i.CategoryKey == "path" && i.Level == DiagHealthLevel.Good);
    }

    // Listening cuts the audio stream into utterances: speech followed by silence gives one final
    // segment from the speaker.
    [Fact]
    public void SpeechThenSilenceGivesOneFinalSegment()
    {
        var segments = new List<SpeechSegment>();
        var segmenter = new SpeechSegmenter("Remote", false, segments.Add);
        // One second of sine samples (Rate of them), amplitude 8000 within the 16-bit range and a
        // period of about 31 samples.
        var tone = Enumerable.Range(0, SpeechSegmenter.Rate).Select(i => (short)(Math.Sin(i * 0.2) * 8000)).ToArray();
        segmenter.Feed(tone, 1.0);
        // A second of all-zero samples follows the tone; this silence closes the utterance.
        segmenter.Feed(new short[SpeechSegmenter.Rate], 2.0);
        var final = Assert.Single(segments, s => s.IsFinal);
        Assert.Equal("Remote", final.Speaker);
        // The final segment carries at least half of the one-second tone.
        Assert.True(final.Samples.Length >= SpeechSegmenter.Rate / 2);
    }
}
