/*
 * Immutable records carry per-frame motion data: a link's reaction to the creature, the links it
 * can target, each body segment's pose, and particles and food items. The reaction record reuses
 * two fields whose meaning depends on its kind.
 */
namespace RalnoTix.Windows.Services;

/// <summary>
/// IntensityOrProgress holds intensity for Approaching and progress for BeingEaten and PoppingOut.
/// MouthOrFromPoint is the mouth when being eaten and the start point when popping out. Only
/// PoppingOut sets TargetPoint.
/// </summary>
public readonly record struct WormAppReaction(
    WormAppReactionKind Kind,
    double IntensityOrProgress = 0,
    WormPoint MouthOrFromPoint = default,
    WormPoint TargetPoint = default)
{
    /// <summary>
    /// None and InsideBelly leave every other field at zero or default.
    /// </summary>
    public static WormAppReaction None => new(WormAppReactionKind.None);

    public static WormAppReaction Approaching(double intensity) =>
        new(WormAppReactionKind.Approaching, intensity);

    public static WormAppReaction BeingEaten(double progress, WormPoint mouth) =>
        new(WormAppReactionKind.BeingEaten, progress, mouth);

    public static WormAppReaction InsideBelly => new(WormAppReactionKind.InsideBelly);

    public static WormAppReaction PoppingOut(double progress, WormPoint from, WormPoint to) =>
        new(WormAppReactionKind.PoppingOut, progress, from, to);
}

public sealed record WormAppTarget(
    string Id,
    string Title,
    WormRect ScreenRect,
    bool HasUnreadAlert = false,
    bool IsAnalyzing = false);

public readonly record struct WormSegmentPose(
    int Index,
    WormPoint Center,
    double Radius,
    WormVector Tangent,
    WormVector InwardNormal,
    CapsulePerimeterEdge Edge,
    double LegPhase,
    string BellyPinId,
    double BellyBulge);

public readonly record struct WormParticle(
    ulong Id,
    WormParticleKind Kind,
    WormPoint Position,
    double Size,
    double Opacity,
    double Rotation);

public readonly record struct WormFoodItem(
    ulong Id,
    WormFoodKind Kind,
    double TrackS,
    WormPoint ScreenPoint,
    WormVector InwardNormal,
    double PulsePhase);
