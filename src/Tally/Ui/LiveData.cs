using Tally.Core;

namespace Tally.Ui;

/// <summary>The freshest state, pushed to the page in front once a second.</summary>
public sealed class LiveData
{
    public Snapshot? Snap;
    public Settings Cfg = new();
    public Dictionary<int, AppRow> Apps = new();
    public List<NetRow> Nets = new();

    /// <summary>Set only while recording: the pause button and Settings both leave
    /// the session <i>running</i>, so this is the one field that says whether what
    /// the snapshot reports is being counted at all.</summary>
    public bool Recording;

    /// <summary>
    /// Counting needs both the recording flag and a snapshot that reports tracing.
    /// </summary>
    public bool Counting => Recording && Snap is { Tracing: true };
    public long Now;
    /// <summary>
    /// Timestamps and the down and up speed arrays are parallel, one entry each.
    /// </summary>
    public long[] SpeedTs = [];
    public double[] SpeedDown = [];
    public double[] SpeedUp = [];
}
