/*
 * Holds the worm's settings: track shape, patrol pace defaulting to Calm, two switches that start
 * enabled, and counters for the mini-game high score and lifetime eaten total.
 */
using System.Text.Json;

namespace RalnoTix.Windows.Services;

public sealed class CapsuleWormConfig
{
    public CapsuleWormTrackMode TrackMode { get; set; }
    public CapsuleWormPatrolPace PatrolPace { get; set; } = CapsuleWormPatrolPace.Calm;
    public bool EatWatchedAppsEnabled { get; set; } = true;
    public bool AlertDashEnabled { get; set; } = true;
    public int MiniGameHighScore { get; set; }
    public int LifetimeEatenCount { get; set; }
}
