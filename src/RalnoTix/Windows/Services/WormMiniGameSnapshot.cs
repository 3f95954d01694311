/*
 * Defines the immutable value records that make up one worm render frame: the frame record nests
 * the mini-game snapshot and a list of popping icons.
 */
using System;
using System.Collections.Generic;

namespace RalnoTix.Windows.Services;

/// <summary>
/// As a readonly record struct, each icon is copied by value and compares field by field.
/// </summary>
public readonly record struct WormPoppingIcon(
    string Id,
    WormPoint CurrentPoint,
    double Progress,
    double Scale,
    double RotationDegrees);

public sealed record WormMiniGameSnapshot(
    int Score,
    int HighScore,
    int Combo,
    int GrowthCount,
    IReadOnlyList<WormFoodItem> Foods,
    string? SuperFruitPinId,
    WormRect HudScreenFrame);

/// <summary>
/// Record equality compares the list and dictionary members by reference, not by contents.
/// </summary>
public sealed record CapsuleWormRenderFrame(
    WormPhase Phase,
    WormMood Mood,
    bool IsActive,
    bool IsSnakeGame,
    double HeadS,
    double Direction,
    CapsulePerimeterEdge HeadEdge,
    WormPoint HeadPoint,
    WormVector GazeVector,
    double MouthOpen,
    IReadOnlyList<WormSegmentPose> Segments,
    IReadOnlyList<WormPoppingIcon> PoppingIcons,
    IReadOnlyList<WormParticle> Particles,
    IReadOnlyDictionary<string, WormAppReaction> AppReactions,
    WormMiniGameSnapshot MiniGame,
    WormRect WormHitRect,
    WormRect PanelScreenFrame,
    bool NeedsHighFrameRate,
    WormPoint? SettledAnchorPoint);
