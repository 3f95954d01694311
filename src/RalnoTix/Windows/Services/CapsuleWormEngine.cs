/*
 * Moves a worm along a perimeter track measured in arc length (HeadS) and produces one render
 * frame per Step call. A phase state machine drives the movement, and the host feeds each Step the
 * track, the current app targets and pointer input. The public triggers (patrol or eat round,
 * alert dash, snake game start and stop) reset shared fields and set the Phase, which Step then
 * advances. Eaten apps move through the belly by time and distance travelled, then fly back along
 * a curve to their home rectangle. When the worm settles, its rest point goes out once through the
 * frame's settled point. The engine also writes the high score and eaten count straight into
 * Config.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoTix.Windows.Services;

// Core state machine for the capsule worm. Owns all gameplay-simulation state (the worm's position on
// the perimeter track, the patrol/eat/snake-game logic, swallowed apps and popping-out flights, food items,
// decorative particles, etc.) and the per-tick RNG. Each Step emits a CapsuleWormRenderFrame.
public sealed class CapsuleWormEngine
{
    /// <summary>
    /// Time left per target id before that app can be hunted again. CompleteChomp sets an entry to
    /// 14, each Step subtracts dt, and the entry is removed once it reaches zero or below.
    /// ChooseHuntTarget and NearbyUneatenTarget skip any id present here.
    /// </summary>
    private readonly Dictionary<string, double> _cooldowns = new(StringComparer.Ordinal);
    /// <summary>
    /// Apps currently inside the belly, in the order they were eaten. The count adds segments to
    /// the body, and normal eating stops at 3. The snake game's super fruit adds entries without
    /// checking that cap.
    /// </summary>
    private readonly List<SwallowedApp> _swallowed = new();
    /// <summary>
    /// Apps flying from the tail back to their home rectangle. Their ids are excluded from hunting
    /// and from super fruit choice until the flight lands.
    /// </summary>
    private readonly List<PoppingFlight> _popping = new();
    /// <summary>
    /// Short-lived decorative particles. Each Step ages them and drifts them, and they are removed
    /// once Age reaches Lifetime.
    /// </summary>
    private readonly List<ParticleState> _particles = new();
    /// <summary>
    /// Snake-game food on the track. It is filled by EnsureFoodCount and cleared on game start,
    /// game stop and alert dash.
    /// </summary>
    private readonly List<FoodState> _foods = new();
    /// <summary>
    /// Every random choice in the engine draws from this generator, which is seeded from the
    /// constructor's seed argument.
    /// </summary>
    private SplitMix64Random _rng;
    /// <summary>
    /// Both counters start at 1 and only grow, so particle and food ids stay distinct for the life
    /// of the engine.
    /// </summary>
    private ulong _nextParticleId = 1UL, _nextFoodId = 1UL;

    /// <summary>
    /// _gaitPhase is an ever-growing angle that drives the body's wave; each phase adds dt times
    /// its own rate. _phaseElapsed goes back to 0 on every phase change and is compared against
    /// _phaseDuration, whose meaning depends on the phase.
    /// </summary>
    private double _gaitPhase, _phaseElapsed, _phaseDuration;
    /// <summary>
    /// Arc-length goal of the current crawl leg. When it is null, Crawling ends by time
    /// (_phaseDuration) instead of by arrival.
    /// </summary>
    private double? _patrolTargetS;
    /// <summary>
    /// Extra stops left before a patrol may end. Each stop starts a new leg after a short peek.
    /// </summary>
    private int _patrolStopsRemaining;
    /// <summary>
    /// Id of the app being stalked. Peeking uses it to choose Stalking, and BuildRenderFrame uses
    /// it to aim the mouth.
    /// </summary>
    private string? _huntTargetId;
    /// <summary>
    /// Set only between BeginChomp and CompleteChomp. EjectAllSwallowedAppsImmediately clears it.
    /// </summary>
    private ChompState? _chomp;
    /// <summary>
    /// Extra body segments earned in the snake game, kept between 0 and 8. It is set to 1 when a
    /// game starts and reset to 0 when the game ends or an alert dash begins.
    /// </summary>
    private int _gameGrowthCount;
    private string? _superFruitPinId;
    /// <summary>
    /// The super fruit timer counts down to the next random choice of super fruit. The manual
    /// reverse cooldown blocks pointer steering for a moment after ReverseDirection.
    /// </summary>
    private double _superFruitRotateTimer, _manualReverseCooldown;
    /// <summary>
    /// Goal arc length of a running alert dash. It is null when no dash is active, and the
    /// AlertDash branch falls back to Resting if it finds it null.
    /// </summary>
    private double? _alertDashTargetS, _pendingPostEatGoalS;
    /// <summary>
    /// The happy-wiggle flag is set by CompleteChomp and read when the belly empties. The
    /// settled-publish flag is one-shot: Step reports _restAnchorPoint in the next frame and then
    /// clears it.
    /// </summary>
    private bool _wantsHappyWiggleAfterRound, _needsSettledPublish;
    /// <summary>
    /// Screen point the worm returns to when it settles. Each time a walk starts, HeadS is
    /// re-derived from this point's projection onto the track.
    /// </summary>
    private WormPoint? _restAnchorPoint;

    public CapsuleWormConfig Config { get; private set; }
    public WormPhase Phase { get; private set; } = WormPhase.Resting;
    public double HeadS { get; private set; }
    /// <summary>
    /// Either 1 or -1: the sign of travel along increasing arc length. The body trails behind the
    /// head in the opposite sense.
    /// </summary>
    public double Direction { get; private set; } = 1;
    public int Score { get; private set; }
    /// <summary>
    /// Score multiplier, kept between 1 and 5. Eating raises it by one, and a hazard or
    /// StopSnakeGame resets it to 1.
    /// </summary>
    public int Combo { get; private set; } = 1;
    /// <summary>
    /// The game counts as active during a hazard stun as long as food remains. That stops patrol
    /// triggers from breaking into a stunned game.
    /// </summary>
    public bool IsSnakeGameActive => Phase == WormPhase.SnakeGame || (Phase == WormPhase.Stunned && _foods.Count > 0);
    public int SwallowedAppCount => _swallowed.Count;
    public int ActivePoppingCount => _popping.Count;

    public CapsuleWormEngine(CapsuleWormConfig? config = null, ulong? seed = null)
    {
        Config = config ?? new CapsuleWormConfig();
        _rng = new SplitMix64Random(seed);
    }

    /// <summary>
    /// Replaces the config and reacts to pace changes. Switching to Off immediately ejects
    /// everything and rests the worm, unless a game or an alert dash is running. Switching from Off
    /// to Continuous while resting starts a 0.35 peek, so the worm begins moving without waiting
    /// for an idle wake.
    /// </summary>
    public void UpdateConfig(CapsuleWormConfig config)
    {
        // Read before Config is replaced, because the Off-to-Continuous check needs the old pace.
        var wasOff = Config.PatrolPace == CapsuleWormPatrolPace.Off;
        Config = config;
        if (config.PatrolPace == CapsuleWormPatrolPace.Off && !IsSnakeGameActive && Phase != WormPhase.AlertDash)
        {
            EjectAllSwallowedAppsImmediately();
            Phase = WormPhase.Resting; _phaseElapsed = 0;
            return;
        }
        if (wasOff && config.PatrolPace == CapsuleWormPatrolPace.Continuous && Phase == WormPhase.Resting)
        {
            Phase = WormPhase.Peeking; _phaseElapsed = 0; _phaseDuration = 0.35;
        }
    }

    // The engine keeps a local copy of the rest anchor so it knows where to return after a walk.
    public void SyncRestAnchorPoint(WormPoint? anchorPoint, CapsulePerimeterTrack track)
    {
        _restAnchorPoint = anchorPoint;
        if (Phase == WormPhase.Resting)
            HeadS = anchorPoint is { } a ? track.Project(a).S : track.TopCenterDistance();
    }

    /// <summary>
    /// Draws a random delay from the current pace's range (for example 22 to 44 for Calm) and
    /// returns null for Off or any unlisted pace. Each non-null call uses one RNG draw.
    /// </summary>
    public double? NextRandomIdleWakeDelay() => Config.PatrolPace switch
    {
        CapsuleWormPatrolPace.Off => null,
        CapsuleWormPatrolPace.Calm => _rng.NextDouble(22, 44),
        CapsuleWormPatrolPace.Playful => _rng.NextDouble(8, 17),
        CapsuleWormPatrolPace.Continuous => _rng.NextDouble(1.8, 4.2),
        _ => null,
    };

    /// <summary>
    /// Starts a 0.42 peek that leads into either a hunt or a patrol. This does nothing while the
    /// snake game is active. When eating is preferred and allowed, the nearest eligible app becomes
    /// both the hunt id and the leg goal, and Peeking then switches to Stalking. Otherwise
    /// ChooseNextPatrolLeg picks the leg.
    /// </summary>
    public void TriggerPatrolOrEatRound(CapsulePerimeterTrack track, IReadOnlyList<WormAppTarget> targets, bool preferEating)
    {
        if (IsSnakeGameActive) return;
        bool justWokeFromSettled = Phase == WormPhase.Resting;
        // A resting worm is re-placed at the rest anchor's projection, or at the track's top
        // center when there is no anchor, so the walk starts from the settled spot on the current
        // track.
        if (justWokeFromSettled)
            HeadS = _restAnchorPoint is { } a ? track.Project(a).S : track.TopCenterDistance();

        // Clears state left over from earlier rounds, so that an old settle publish, dash goal or
        // wiggle request can't fire during this round.
        _needsSettledPublish = false;
        _alertDashTargetS = null;
        _pendingPostEatGoalS = null;
        _wantsHappyWiggleAfterRound = false;
        _phaseElapsed = 0;
        _phaseDuration = 0.42;
        Phase = WormPhase.Peeking;

        if (preferEating && Config.EatWatchedAppsEnabled && targets.Count > 0)
        {
            var target = ChooseHuntTarget(track, targets);
            _huntTargetId = target?.Id;
            _patrolTargetS = target is null ? null : track.Project(new WormPoint(target.ScreenRect.MidX, target.ScreenRect.MidY)).S;
            _patrolStopsRemaining = 0;
        }
        else
        {
            ChooseNextPatrolLeg(track, targets);
        }
    }

    /// <summary>
    /// Sends the worm quickly to a spot beside an alerted pin, or to its rest spot when the pin
    /// isn't found. Belly, flights and game food are dropped first, and that happens even when
    /// alert dashes are disabled, in which case the worm just rests.
    /// </summary>
    public void TriggerAlertDash(string? targetPinId, CapsulePerimeterTrack track, IReadOnlyList<WormAppTarget> targets)
    {
        EjectAllSwallowedAppsImmediately();
        _foods.Clear();
        _gameGrowthCount = 0;
        _superFruitPinId = null;
        if (!Config.AlertDashEnabled)
        {
            Phase = WormPhase.Resting; _phaseElapsed = 0;
            return;
        }
        if (Phase == WormPhase.Resting)
            HeadS = _restAnchorPoint is { } a ? track.Project(a).S : track.TopCenterDistance();

        var target = targetPinId is not null ? targets.FirstOrDefault(t => t.Id == targetPinId) : null;
        // The goal sits 34 units to one side of the pin's projection along the track: before it
        // when the projection is above 48, otherwise after it. Example: a projection of 200 gives
        // a goal of 166, and a projection of 30 gives a goal of 64, normalized onto the track.
        double goalS = target is not null
            ? track.NormalizeDistance(track.Project(new WormPoint(target.ScreenRect.MidX, target.ScreenRect.MidY)).S + (track.Project(new WormPoint(target.ScreenRect.MidX, target.ScreenRect.MidY)).S > 48 ? -34 : 34))
            : (_restAnchorPoint is { } anchor ? track.Project(anchor).S : track.TopCenterDistance());
        double delta = track.ShortestSignedDelta(HeadS, goalS);
        Direction = delta >= 0 ? 1 : -1;
        _alertDashTargetS = goalS;
        _huntTargetId = null;
        _patrolTargetS = null;
        // The duration of 2.0 caps the dash. The AlertDash branch snaps to the goal when the time
        // runs out, even if the worm hasn't arrived.
        Phase = WormPhase.AlertDash; _phaseElapsed = 0; _phaseDuration = 2.0;
    }

    /// <summary>
    /// Resets score and combo and sets growth to 1, which gives a 5-segment body. The first target
    /// becomes the super fruit, with 9 units on the clock before it can rotate. Two foods are
    /// placed right away with no hazards. The stored high score in Config is kept.
    /// </summary>
    public void StartSnakeGame(CapsulePerimeterTrack track, IReadOnlyList<WormAppTarget> targets)
    {
        EjectAllSwallowedAppsImmediately();
        _alertDashTargetS = null; _huntTargetId = null; _patrolTargetS = null; _pendingPostEatGoalS = null;
        if (Phase == WormPhase.Resting)
            HeadS = _restAnchorPoint is { } a ? track.Project(a).S : track.TopCenterDistance();

        Score = 0; Combo = 1; _gameGrowthCount = 1;
        _foods.Clear();
        _superFruitPinId = targets.Count > 0 ? targets[0].Id : null;
        _superFruitRotateTimer = 9.0; _manualReverseCooldown = 0;
        Phase = WormPhase.SnakeGame; _phaseElapsed = 0; _phaseDuration = 0;
        EnsureFoodCount(track, desiredFoods: 2, allowHazards: false);
    }

    /// <summary>
    /// Ends a game at the worm's current position: belly, food and growth are cleared, and that
    /// spot becomes the rest anchor. The settle flag lets the next Step report that point. Score
    /// keeps its final value until StartSnakeGame resets it.
    /// </summary>
    public void StopSnakeGame(CapsulePerimeterTrack track)
    {
        if (!IsSnakeGameActive) return;
        EjectAllSwallowedAppsImmediately();
        _foods.Clear();
        _gameGrowthCount = 0;
        _superFruitPinId = null;
        Combo = 1;
        Phase = WormPhase.Resting; _phaseElapsed = 0;
        _restAnchorPoint = track.Sample(HeadS).Point;
        _needsSettledPublish = true;
    }

    /// <summary>
    /// The 0.35 cooldown keeps StepSnakeGame's pointer steering from flipping the direction
    /// straight back on the next ticks.
    /// </summary>
    public void ReverseDirection() { Direction = -Direction; _manualReverseCooldown = 0.35; }

    /// <summary>
    /// Drops the belly, flights, chomp and hunt target with no pop animation. Only the eating
    /// phases fall back to Resting, and other phases keep running. This does not move the rest
    /// anchor or request a settle publish.
    /// </summary>
    public void EjectAllSwallowedAppsImmediately()
    {
        _chomp = null;
        _swallowed.Clear();
        _popping.Clear();
        _huntTargetId = null;
        if (Phase is WormPhase.Stalking or WormPhase.Chomping or WormPhase.Digesting or WormPhase.Pooping)
        {
            Phase = WormPhase.Resting; _phaseElapsed = 0;
        }
    }

    /// <summary>
    /// One simulation tick. It ticks cooldowns, ejects apps while the rack is hovered, and advances
    /// flights and particles. It then runs the current phase's branch, unless the worm is resting
    /// or hover-paused, and returns the frame. The settled point is included only on the tick after
    /// the worm came to rest.
    /// </summary>
    public CapsuleWormRenderFrame Step(double rawDt, CapsulePerimeterTrack track, IReadOnlyList<WormAppTarget> targets, WormStepInput input)
    {
        // Large hitches are clamped so one tick moves at most 0.05 of dt; for example, a raw 0.2
        // advances only 0.05. A negative raw value acts as zero.
        double dt = Math.Clamp(rawDt, 0, 0.05);

        // Cooldown ticking
        foreach (var key in _cooldowns.Keys.ToList())
        {
            double v = _cooldowns[key] - dt;
            if (v <= 0) _cooldowns.Remove(key); else _cooldowns[key] = v;
        }
        if (_manualReverseCooldown > 0) _manualReverseCooldown = Math.Max(0, _manualReverseCooldown - dt);

        // Eject while the pointer hovers the rack
        if (input.IsPointerHoveringRack && (_swallowed.Count > 0 || _chomp is not null || _popping.Count > 0))
            EjectAllSwallowedAppsImmediately();

        // Flights and particles advance before the resting and hover early returns, so their
        // animations still finish while the worm stands still.
        StepPoppingFlights(dt);
        StepParticles(dt);

        // A resting worm simulates nothing further. The settle point is handed out at most once,
        // and the flag is cleared even when no publish was pending.
        if (Phase == WormPhase.Resting)
        {
            WormPoint? settled = _needsSettledPublish ? _restAnchorPoint : null;
            _needsSettledPublish = false;
            return BuildRenderFrame(track, targets, input, settledPoint: settled);
        }

        _phaseElapsed += dt;

        // Hovering pauses movement in every phase except AlertDash, and the belly keeps digesting
        // at 45% speed with no travel. _phaseElapsed has already grown, so a timed phase may
        // switch on the first tick after the hover ends.
        if (input.IsPointerHoveringWorm && Phase != WormPhase.AlertDash)
        {
            StepSwallowedApps(dt * 0.45, traveledDistance: 0);
            return BuildRenderFrame(track, targets, input, settledPoint: null);
        }

        switch (Phase)
        {
        case WormPhase.Peeking:
            _gaitPhase += dt * 4.5;
            // Peeking becomes Stalking only while a hunt id is set, eating is enabled and targets
            // exist. The random 2.2 to 5.0 duration set here is what a Crawling leg with no patrol
            // goal uses as its time limit.
            if (_phaseElapsed >= _phaseDuration)
            {
                Phase = _huntTargetId is not null && Config.EatWatchedAppsEnabled && targets.Count > 0
                    ? WormPhase.Stalking : WormPhase.Crawling;
                _phaseElapsed = 0; _phaseDuration = _rng.NextDouble(2.2, 5.0);
            }
            break;

        case WormPhase.Crawling:
            {
                double prevS = HeadS;
                AdvanceAlongTrack(78 * dt, track);
                // Distance travelled is measured as a shortest signed delta, so a step across the
                // track's wrap point counts as its small real length and not as nearly the whole
                // loop.
                double traveled = Math.Abs(track.ShortestSignedDelta(prevS, HeadS));
                _gaitPhase += dt * 7.2;
                StepSwallowedApps(dt, traveled);
                SpawnReadyPopIfNeeded(track);

                // Any app within 86 along the track that isn't on cooldown, in the belly or flying
                // diverts the crawl into Stalking, as long as fewer than 3 apps are swallowed and
                // the rack isn't hovered.
                if (Config.EatWatchedAppsEnabled && _swallowed.Count < 3 && !input.IsPointerHoveringRack)
                {
                    var near = NearbyUneatenTarget(track, targets, 86);
                    if (near is not null)
                    {
                        _huntTargetId = near.Id;
                        Phase = WormPhase.Stalking; _phaseElapsed = 0;
                    }
                }
                if (_patrolTargetS is { } patrolT)
                {
                    double delta = track.ShortestSignedDelta(HeadS, patrolT);
                    // Arrival means being within 14 of the goal. On an open track, reaching either
                    // end (within 1) also counts, since the worm bounces there and might never
                    // reach a goal beyond it.
                    if (Math.Abs(delta) <= 14 || (!track.IsClosedLoop && (HeadS <= 1 || HeadS >= track.TotalLength - 1)))
                    {
                        if (_patrolStopsRemaining > 0)
                        {
                            _patrolStopsRemaining--;
                            ChooseNextPatrolLeg(track, targets);
                            Phase = WormPhase.Peeking; _phaseElapsed = 0; _phaseDuration = _rng.NextDouble(0.4, 0.9);
                        }
                        else if (_swallowed.Count == 0 && _popping.Count == 0)
                        {
                            FinishPatrolToRest(track);
                        }
                        else
                        {
                            _patrolTargetS = track.NormalizeDistance(HeadS + Direction * 64);
                        }
                    }
                    else
                    {
                        Direction = delta >= 0 ? 1 : -1;
                    }
                }
                else if (_phaseElapsed >= _phaseDuration && _swallowed.Count == 0 && _popping.Count == 0)
                {
                    FinishPatrolToRest(track);
                }
                break;
            }

        case WormPhase.Stalking:
            {
                // The stalk is abandoned, and a fresh crawl leg chosen, when eating is turned off,
                // the rack is hovered, there is no hunt id, or the target is no longer in the
                // list.
                var target = Config.EatWatchedAppsEnabled && !input.IsPointerHoveringRack && _huntTargetId is not null
                    ? targets.FirstOrDefault(t => t.Id == _huntTargetId) : null;
                if (target is null)
                {
                    _huntTargetId = null;
                    ChooseNextPatrolLeg(track, targets);
                    Phase = WormPhase.Crawling; _phaseElapsed = 0;
                    break;
                }
                double targetS = track.Project(new WormPoint(target.ScreenRect.MidX, target.ScreenRect.MidY)).S;
                double delta = track.ShortestSignedDelta(HeadS, targetS);
                Direction = delta >= 0 ? 1 : -1;
                // Within 60 of the target the worm speeds up from 86 to 96. The chomp test below
                // uses the distance measured before this tick's move.
                double speed = Math.Abs(delta) < 60 ? 96 : 86;
                double prevS = HeadS;
                AdvanceAlongTrack(speed * dt, track);
                double traveled = Math.Abs(track.ShortestSignedDelta(prevS, HeadS));
                _gaitPhase += dt * 8.6;
                StepSwallowedApps(dt, traveled);
                if (Math.Abs(delta) <= 18)
                    BeginChomp(target, targetS, track);
                break;
            }

        case WormPhase.Chomping:
            _gaitPhase += dt * 3.0;
            // Chewing moves the belly at half rate with no travel. If the chomp state is gone, the
            // phase falls back to Crawling or Digesting depending on whether anything is
            // swallowed.
            StepSwallowedApps(dt * 0.5, traveledDistance: 0);
            if (_chomp is not null)
            {
                _chomp.Elapsed += dt;
                if (_chomp.Elapsed >= _chomp.Duration)
                    CompleteChomp(_chomp, track);
            }
            else
            {
                Phase = _swallowed.Count == 0 ? WormPhase.Crawling : WormPhase.Digesting; _phaseElapsed = 0;
            }
            break;

        case WormPhase.Digesting:
            {
                double prevS = HeadS;
                AdvanceAlongTrack(86 * dt, track);
                double traveled = Math.Abs(track.ShortestSignedDelta(prevS, HeadS));
                _gaitPhase += dt * 7.8;
                StepSwallowedApps(dt, traveled);

                // While digesting, the nearby check uses a tighter 64 radius. A target already
                // within 18 is chomped on the spot, and otherwise it is stalked. Either way the
                // break skips this tick's pop check.
                if (Config.EatWatchedAppsEnabled && _swallowed.Count < 3 && !input.IsPointerHoveringRack)
                {
                    var near = NearbyUneatenTarget(track, targets, 64);
                    if (near is not null)
                    {
                        var nearS = track.Project(new WormPoint(near.ScreenRect.MidX, near.ScreenRect.MidY)).S;
                        if (Math.Abs(track.ShortestSignedDelta(HeadS, nearS)) <= 18)
                            BeginChomp(near, nearS, track);
                        else
                        {
                            _huntTargetId = near.Id;
                            Phase = WormPhase.Stalking; _phaseElapsed = 0;
                        }
                        break;
                    }
                }
                // A ready pop starts a 0.24 Pooping phase. With an empty belly, the worm wiggles
                // for 0.55 if a chomp completed this round and otherwise goes back to crawling.
                if (SpawnReadyPopIfNeeded(track))
                {
                    Phase = WormPhase.Pooping; _phaseElapsed = 0; _phaseDuration = 0.24;
                }
                else if (_swallowed.Count == 0)
                {
                    if (_wantsHappyWiggleAfterRound)
                    {
                        _wantsHappyWiggleAfterRound = false;
                        Phase = WormPhase.HappyWiggle; _phaseElapsed = 0; _phaseDuration = 0.55;
                    }
                    else
                    {
                        Phase = WormPhase.Crawling; _phaseElapsed = 0;
                    }
                }
                break;
            }

        case WormPhase.Pooping:
            {
                _gaitPhase += dt * 6.0;
                double prevS = HeadS;
                // Pooping crawls more slowly (62 against 86). After 0.24 the worm goes back to
                // Digesting if apps remain, or finishes with a 0.58 wiggle and a burst of
                // celebration particles at the head.
                AdvanceAlongTrack(62 * dt, track);
                double traveled = Math.Abs(track.ShortestSignedDelta(prevS, HeadS));
                StepSwallowedApps(dt, traveled);
                if (_phaseElapsed >= _phaseDuration)
                {
                    if (_swallowed.Count > 0)
                    {
                        Phase = WormPhase.Digesting; _phaseElapsed = 0;
                    }
                    else
                    {
                        Phase = WormPhase.HappyWiggle; _phaseElapsed = 0; _phaseDuration = 0.58;
                        var here = track.Sample(HeadS);
                        SpawnCelebrationParticles(here.Point, here.InwardNormal);
                    }
                }
                break;
            }

        case WormPhase.HappyWiggle:
            _gaitPhase += dt * 11.5;
            if (_phaseElapsed >= _phaseDuration)
            {
                // After a wiggle, Continuous pace always starts a new leg. Other paces walk to a
                // clear rest spot with no extra stops when a pending goal exists or NextDouble
                // draws below 0.55, and otherwise settle right where they are.
                if (Config.PatrolPace == CapsuleWormPatrolPace.Continuous)
                {
                    ChooseNextPatrolLeg(track, targets);
                    Phase = WormPhase.Crawling; _phaseElapsed = 0;
                }
                else if (_pendingPostEatGoalS is not null || _rng.NextDouble() < 0.55)
                {
                    double goal = _pendingPostEatGoalS ?? ClearRestTrackS(track, targets);
                    _pendingPostEatGoalS = null;
                    _patrolTargetS = goal;
                    _patrolStopsRemaining = 0;
                    Direction = track.ShortestSignedDelta(HeadS, goal) >= 0 ? 1 : -1;
                    Phase = WormPhase.Crawling; _phaseElapsed = 0;
                }
                else
                {
                    FinishPatrolToRest(track);
                }
            }
            break;

        case WormPhase.AlertDash:
            {
                if (_alertDashTargetS is not { } goalS) { Phase = WormPhase.Resting; _phaseElapsed = 0; break; }
                double delta = track.ShortestSignedDelta(HeadS, goalS);
                Direction = delta >= 0 ? 1 : -1;
                // Each step is at most the remaining distance, so short gaps are not overshot.
                // Example: a remaining 5 with dt 0.05 moves min(5, 13) = 5. The end test uses the
                // delta from before the move, and then HeadS is snapped exactly onto the goal.
                AdvanceAlongTrack(Math.Min(Math.Abs(delta), 260 * dt), track);
                _gaitPhase += dt * 15.0;
                if (Math.Abs(delta) <= 8 || _phaseElapsed >= _phaseDuration)
                {
                    HeadS = goalS;
                    var dashDone = track.Sample(HeadS);
                    SpawnAlertParticles(dashDone.Point);
                    _alertDashTargetS = null;
                    Phase = WormPhase.Resting; _phaseElapsed = 0;
                    // A finished dash rests where it arrived. That point becomes the new anchor
                    // and is published through the settle flag in this same Step's frame.
                    _restAnchorPoint = dashDone.Point;
                    _needsSettledPublish = true;
                }
                break;
            }

        case WormPhase.SnakeGame:
            StepSnakeGame(dt, track, targets, input);
            break;

        case WormPhase.Stunned:
            _gaitPhase += dt * 14.0;
            // After the stun time (0.6 when set by a hazard) the game resumes if food remains.
            // Otherwise the worm crawls on.
            if (_phaseElapsed >= _phaseDuration)
            {
                Phase = _foods.Count > 0 ? WormPhase.SnakeGame : WormPhase.Crawling;
                _phaseElapsed = 0;
            }
            break;
        }

        // Handles phases that came to rest during this tick, such as FinishPatrolToRest or the end
        // of a dash, so the settle point appears in this frame and not the next one.
        WormPoint? settledPoint = null;
        if (_needsSettledPublish) { _needsSettledPublish = false; settledPoint = _restAnchorPoint; }
        return BuildRenderFrame(track, targets, input, settledPoint: settledPoint);
    }

    /// <summary>
    /// One tick of the mini-game. It steers from the pointer and moves at a speed that grows with
    /// score, then checks food and the super fruit against the head within 20 along the track, and
    /// finally tops the food back up. Eating a hazard switches Phase to Stunned, and Step stops
    /// calling this method until the stun ends.
    /// </summary>
    private void StepSnakeGame(double dt, CapsulePerimeterTrack track, IReadOnlyList<WormAppTarget> targets, WormStepInput input)
    {
        // The pointer steers only when it is within 76 of the track and more than 28 ahead of or
        // behind the head along it, and never during the cooldown after ReverseDirection.
        if (_manualReverseCooldown <= 0 && input.PointerScreenPoint is { } ptr)
        {
            var proj = track.Project(ptr);
            if (proj.Error <= 76)
            {
                double delta = track.ShortestSignedDelta(HeadS, proj.S);
                if (Math.Abs(delta) > 28) Direction = delta >= 0 ? 1 : -1;
            }
        }

        // Speed grows by a quarter unit per point and is capped at +75 from a score of 300.
        // Example: score 100 gives 187, and turbo multiplies that by 1.72.
        double cruiseSpeed = 162 + Math.Min(75, Score * 0.25);
        double speed = input.IsTurboPressed ? cruiseSpeed * 1.72 : cruiseSpeed;
        double prevS = HeadS;
        AdvanceAlongTrack(speed * dt, track);
        double traveled = Math.Abs(track.ShortestSignedDelta(prevS, HeadS));
        _gaitPhase += dt * (input.IsTurboPressed ? 15.5 : 10.5);
        StepSwallowedApps(dt, traveled);
        SpawnReadyPopIfNeeded(track);

        foreach (var food in _foods)
            food.PulsePhase += dt * 5.0;

        _superFruitRotateTimer -= dt;
        // Every 10 units of time the super fruit moves to a random app that isn't swallowed or
        // flying. If none qualifies, the old id stays and the timer still restarts.
        if (_superFruitRotateTimer <= 0 && targets.Count > 0)
        {
            _superFruitRotateTimer = 10;
            var filtered = targets.Where(t => _swallowed.All(s => s.Id != t.Id) && _popping.All(p => p.Id != t.Id)).ToList();
            if (filtered.Count > 0)
                _superFruitPinId = filtered[_rng.NextInt(0, filtered.Count - 1)].Id;
        }

        // Iterates backwards so that RemoveAt doesn't shift unvisited items. Several foods within
        // 20 can all be eaten in the same tick.
        for (int i = _foods.Count - 1; i >= 0; i--)
        {
            var food = _foods[i];
            if (Math.Abs(track.ShortestSignedDelta(HeadS, food.TrackS)) > 20) continue;

            _foods.RemoveAt(i);
            var pt = track.Sample(food.TrackS);
            switch (food.Kind)
            {
            case WormFoodKind.Star:
                // Points use the combo before it rises. Example: a star at combo 3 gives 30
                // points, and the combo becomes 4.
                Score += 10 * Combo;
                Combo = Math.Min(5, Combo + 1);
                _gameGrowthCount = Math.Min(8, _gameGrowthCount + 1);
                Config.MiniGameHighScore = Math.Max(Config.MiniGameHighScore, Score);
                SpawnFoodBurstParticles(pt.Point, WormParticleKind.Sparkle, 6);
                break;
            case WormFoodKind.Treat:
                Score += 20 * Combo;
                Combo = Math.Min(5, Combo + 1);
                _gameGrowthCount = Math.Min(8, _gameGrowthCount + 1);
                Config.MiniGameHighScore = Math.Max(Config.MiniGameHighScore, Score);
                SpawnFoodBurstParticles(pt.Point, WormParticleKind.Heart, 5);
                break;
            case WormFoodKind.Hazard:
                Combo = 1;
                // A hazard resets the combo, removes one growth segment (never below 0) and stuns
                // for 0.6. The loop still checks the remaining foods in this tick.
                _gameGrowthCount = Math.Max(0, _gameGrowthCount - 1);
                SpawnFoodBurstParticles(pt.Point, WormParticleKind.Puff, 6);
                Phase = WormPhase.Stunned; _phaseElapsed = 0; _phaseDuration = 0.6;
                break;
            }
        }

        // The super fruit is a real app icon. Eating it scores 30 times the combo and swallows the
        // app at belly progress 0.05, so it pops back out later like a chomped app. No cooldown is
        // set and growth is unchanged, and the next fruit is chosen after 6.
        if (!input.IsPointerHoveringRack && _superFruitPinId is { } sfId)
        {
            var sfTarget = targets.FirstOrDefault(t => t.Id == sfId);
            if (sfTarget is not null
                && _swallowed.All(s => s.Id != sfTarget.Id)
                && _popping.All(p => p.Id != sfTarget.Id))
            {
                double tS = track.Project(new WormPoint(sfTarget.ScreenRect.MidX, sfTarget.ScreenRect.MidY)).S;
                if (Math.Abs(track.ShortestSignedDelta(HeadS, tS)) <= 20)
                {
                    Score += 30 * Combo;
                    Combo = Math.Min(5, Combo + 1);
                    Config.MiniGameHighScore = Math.Max(Config.MiniGameHighScore, Score);
                    Config.LifetimeEatenCount++;
                    _swallowed.Add(new SwallowedApp { Id = sfTarget.Id, HomeRect = sfTarget.ScreenRect, OriginS = tS, BellyProgress = 0.05 });
                    _superFruitPinId = null;
                    _superFruitRotateTimer = 6;
                    SpawnFoodBurstParticles(track.Sample(tS).Point, WormParticleKind.Sparkle, 7);
                }
            }
        }

        // Called on every game tick, so eaten food is replaced right away. Hazards become possible
        // once the score reaches 40.
        EnsureFoodCount(track, desiredFoods: 2, allowHazards: Score >= 40);
    }

    /// <summary>
    /// Adds stars or treats (a treat when NextDouble draws below 0.25) until desiredFoods
    /// non-hazard items exist, each placed away from the head. At most one hazard exists at a time:
    /// when none is present, each call adds one if NextDouble draws below 0.35. Hazards keep the
    /// default PulsePhase of 0.
    /// </summary>
    private void EnsureFoodCount(CapsulePerimeterTrack track, int desiredFoods, bool allowHazards)
    {
        int count = _foods.Count(f => f.Kind != WormFoodKind.Hazard);
        for (; count < desiredFoods; count++)
        {
            double s = RandomClearTrackS(track, 90);
            var kind = _rng.NextDouble() < 0.25 ? WormFoodKind.Treat : WormFoodKind.Star;
            _foods.Add(new FoodState { Id = _nextFoodId++, Kind = kind, TrackS = s, PulsePhase = _rng.NextDouble(0, 6.28) });
        }
        if (allowHazards && _foods.All(f => f.Kind != WormFoodKind.Hazard) && _rng.NextDouble() < 0.35)
            _foods.Add(new FoodState { Id = _nextFoodId++, Kind = WormFoodKind.Hazard, TrackS = RandomClearTrackS(track, 120) });
    }

    /// <summary>
    /// Tries up to 8 random spots between 5% and 95% of the track length, looking for one at least
    /// minDist from the head along the track. Otherwise it falls back to 40% of the length ahead;
    /// for example, a length of 1000 with the head at 100 gives 500.
    /// </summary>
    private double RandomClearTrackS(CapsulePerimeterTrack track, double minDist)
    {
        for (int attempt = 0; attempt < 8; attempt++)
        {
            double c = _rng.NextDouble(0.05, 0.95) * track.TotalLength;
            if (Math.Abs(track.ShortestSignedDelta(HeadS, c)) >= minDist) return c;
        }
        return track.NormalizeDistance(HeadS + track.TotalLength * 0.4);
    }

    /// <summary>
    /// On a closed loop the position wraps around. On an open track it clamps at each end and
    /// reverses direction. Example: a length of 800, head at 795, moving forward with a step of 10
    /// ends at 800 with Direction -1.
    /// </summary>
    private void AdvanceAlongTrack(double step, CapsulePerimeterTrack track)
    {
        double next = HeadS + Direction * step;
        if (track.IsClosedLoop)
        {
            HeadS = track.NormalizeDistance(next);
            return;
        }
        if (next <= 0) { HeadS = 0; Direction = 1; return; }
        if (next >= track.TotalLength) { HeadS = track.TotalLength; Direction = -1; return; }
        HeadS = next;
    }

    private void BeginChomp(WormAppTarget target, double targetS, CapsulePerimeterTrack track)
    {
        // The hunt id is cleared because mouth aiming now follows the chomp's stored rectangle.
        _huntTargetId = null;
        _chomp = new ChompState { TargetId = target.Id, HomeRect = target.ScreenRect, TargetS = targetS };
        Phase = WormPhase.Chomping; _phaseElapsed = 0;
        SpawnFoodBurstParticles(track.Sample(HeadS).Point, WormParticleKind.Crumb, 4);
    }

    /// <summary>
    /// Moves the chomped app into the belly at progress 0.04 and switches to Digesting. The 14-unit
    /// cooldown keeps the worm from hunting the same app again right after it pops back out.
    /// </summary>
    private void CompleteChomp(ChompState chomp, CapsulePerimeterTrack track)
    {
        _chomp = null;
        Config.LifetimeEatenCount++;
        _cooldowns[chomp.TargetId] = 14.0;
        _swallowed.Add(new SwallowedApp { Id = chomp.TargetId, HomeRect = chomp.HomeRect, OriginS = chomp.TargetS, BellyProgress = 0.04 });
        _wantsHappyWiggleAfterRound = true;
        Phase = WormPhase.Digesting; _phaseElapsed = 0;
        SpawnFoodBurstParticles(track.Sample(HeadS).Point, WormParticleKind.Sparkle, 4);
    }

    /// <summary>
    /// Belly progress per item is dt times 0.65 plus 0.7 times the fraction of the body length
    /// travelled, capped at 1. Example: a 5-segment body uses 72 (the minimum over 5 × 14 = 70), so
    /// dt 0.05 with 4.3 travelled adds 0.0325 + 0.0418 ≈ 0.074.
    /// </summary>
    private void StepSwallowedApps(double dt, double traveledDistance)
    {
        if (_swallowed.Count == 0) return;
        double bodyLength = Math.Max(72, CurrentSegmentCount() * 14.0);
        foreach (var item in _swallowed)
        {
            item.Age += dt;
            double advance = dt * 0.65 + (traveledDistance / bodyLength) * 0.7;
            item.BellyProgress = Math.Min(1, item.BellyProgress + advance);
        }
    }

    /// <summary>
    /// Pops at most one app per call: the first whose progress has reached 1 and that is either 34
    /// or more along the track from where it was eaten, or has aged 1.8. The flight starts at the
    /// tail pose, computed with radius 11.5, and curves toward the home rectangle through a control
    /// point pushed 22 along the tail's inward normal.
    /// </summary>
    private bool SpawnReadyPopIfNeeded(CapsulePerimeterTrack track)
    {
        int index = _swallowed.FindIndex(item => item.BellyProgress >= 1 &&
            (Math.Abs(track.ShortestSignedDelta(item.OriginS, HeadS)) >= 34 || item.Age >= 1.8));
        if (index < 0) return false;

        var app = _swallowed[index];
        _swallowed.RemoveAt(index);

        var poses = ComputeSegmentPoses(track, 11.5);
        var tail = poses[^1];
        var start = tail.Center;
        var inward = tail.InwardNormal;
        var target = new WormPoint(app.HomeRect.MidX, app.HomeRect.MidY);
        var control = new WormPoint((start.X + target.X) / 2 + inward.Dx * 22, (start.Y + target.Y) / 2 + inward.Dy * 22);

        _popping.Add(new PoppingFlight { Id = app.Id, StartPoint = start, ControlPoint = control, TargetPoint = target });
        SpawnPopParticles(start, inward);
        return true;
    }

    /// <summary>
    /// Walks backwards because landed flights are removed during the loop. Each landing leaves a
    /// sparkle burst at the app's home point.
    /// </summary>
    private void StepPoppingFlights(double dt)
    {
        for (int i = _popping.Count - 1; i >= 0; i--)
        {
            _popping[i].Elapsed += dt;
            if (_popping[i].Elapsed >= _popping[i].Duration)
            {
                var pf = _popping[i];
                _popping.RemoveAt(i);
                SpawnFoodBurstParticles(pf.TargetPoint, WormParticleKind.Sparkle, 4);
            }
        }
    }

    /// <summary>
    /// Positions follow velocity, and velocity is scaled by 0.94 on every call. Damping is applied
    /// per tick, so how fast particles slow down depends on the tick rate.
    /// </summary>
    private void StepParticles(double dt)
    {
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            var p = _particles[i];
            p.Age += dt;
            if (p.Age >= p.Lifetime) { _particles.RemoveAt(i); continue; }
            p.Position = new WormPoint(p.Position.X + p.Velocity.Dx * dt, p.Position.Y + p.Velocity.Dy * dt);
            p.Velocity = new WormVector(p.Velocity.Dx * 0.94, p.Velocity.Dy * 0.94);
            p.Rotation += dt * 3.4;
        }
    }

    /// <summary>
    /// Settles at the current head position. That point becomes the anchor, and the flag makes Step
    /// report it in the frame.
    /// </summary>
    private void FinishPatrolToRest(CapsulePerimeterTrack track)
    {
        Phase = WormPhase.Resting; _phaseElapsed = 0;
        _huntTargetId = null;
        _patrolTargetS = null;
        _restAnchorPoint = track.Sample(HeadS).Point;
        _needsSettledPublish = true;
    }

    /// <summary>
    /// When eating is enabled, targets exist and NextDouble draws below 0.62, the leg heads for the
    /// nearest eligible app and sets it as the hunt id with no extra stops. Otherwise the worm
    /// wanders to a clear spot, with a random stop count from NextInt(0, 1).
    /// </summary>
    private void ChooseNextPatrolLeg(CapsulePerimeterTrack track, IReadOnlyList<WormAppTarget> targets)
    {
        if (Config.EatWatchedAppsEnabled && targets.Count > 0 && _rng.NextDouble() < 0.62)
        {
            var target = ChooseHuntTarget(track, targets);
            if (target is not null)
            {
                _huntTargetId = target.Id;
                _patrolTargetS = track.Project(new WormPoint(target.ScreenRect.MidX, target.ScreenRect.MidY)).S;
                Direction = track.ShortestSignedDelta(HeadS, _patrolTargetS!.Value) >= 0 ? 1 : -1;
                _patrolStopsRemaining = 0;
                return;
            }
        }
        _huntTargetId = null;
        double goal = ClearRestTrackS(track, targets);
        _patrolTargetS = goal;
        Direction = track.ShortestSignedDelta(HeadS, goal) >= 0 ? 1 : -1;
        _patrolStopsRemaining = _rng.NextInt(0, 1);
    }

    /// <summary>
    /// Up to 10 tries between 8% and 92% of the track length. A candidate must not fall within 24
    /// of any target's rectangle and must be at least 90 along the track from the head. If no try
    /// succeeds, the track's top center is used.
    /// </summary>
    private double ClearRestTrackS(CapsulePerimeterTrack track, IReadOnlyList<WormAppTarget> targets)
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            double candidate = _rng.NextDouble(0.08, 0.92) * track.TotalLength;
            var pt = track.Sample(candidate).Point;
            bool overlapsTarget = targets.Any(t => t.ScreenRect.Inflate(24, 24).Contains(pt));
            if (!overlapsTarget && track.ShortestSignedDelta(HeadS, candidate) is var delta && Math.Abs(delta) >= 90)
                return candidate;
        }
        return track.TopCenterDistance();
    }

    /// <summary>
    /// Picks the app nearest the head along the track, skipping cooldown, swallowed and flying
    /// apps. When every app is excluded, the whole list is used instead, so a cooling-down app can
    /// still be picked. The result is null only for an empty list. OrderBy is stable, so ties go to
    /// the earlier app.
    /// </summary>
    private WormAppTarget? ChooseHuntTarget(CapsulePerimeterTrack track, IReadOnlyList<WormAppTarget> targets)
    {
        var candidates = targets.Where(t => !_cooldowns.ContainsKey(t.Id) && _swallowed.All(s => s.Id != t.Id) && _popping.All(p => p.Id != t.Id)).ToList();
        var pool = candidates.Count > 0 ? candidates : targets;
        return pool.OrderBy(t =>
            {
                double s = track.Project(new WormPoint(t.ScreenRect.MidX, t.ScreenRect.MidY)).S;
                return Math.Abs(track.ShortestSignedDelta(HeadS, s));
            })
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns the first eligible app in list order that lies within maxDist, not the closest one.
    /// </summary>
    private WormAppTarget? NearbyUneatenTarget(CapsulePerimeterTrack track, IReadOnlyList<WormAppTarget> targets, double maxDist)
        => targets.FirstOrDefault(t =>
        {
            if (_cooldowns.ContainsKey(t.Id) || _swallowed.Any(s => s.Id == t.Id) || _popping.Any(p => p.Id == t.Id)) return false;
            double s = track.Project(new WormPoint(t.ScreenRect.MidX, t.ScreenRect.MidY)).S;
            return Math.Abs(track.ShortestSignedDelta(HeadS, s)) <= maxDist;
        });

    /// <summary>
    /// Six particles spaced about 60 degrees apart, with up to 0.35 radians of jitter and
    /// alternating sparkle and crumb. Each gets an extra push of 22 along the inward normal.
    /// </summary>
    private void SpawnPopParticles(WormPoint pt, WormVector inward)
    {
        for (int i = 0; i < 6; i++)
        {
            double angle = i * (Math.PI / 3) + _rng.NextDouble(-0.35, 0.35);
            double m = _rng.NextDouble(24, 54);
            _particles.Add(new ParticleState
            {
                Id = _nextParticleId++,
                Kind = i % 2 == 0 ? WormParticleKind.Sparkle : WormParticleKind.Crumb,
                Position = pt,
                Velocity = new WormVector(Math.Cos(angle) * m + inward.Dx * 22, Math.Sin(angle) * m + inward.Dy * 22),
                Size = _rng.NextDouble(4.5, 8.0),
                Lifetime = _rng.NextDouble(0.36, 0.56),
                Rotation = _rng.NextDouble(0, 3.14),
            });
        }
    }

    /// <summary>
    /// Four particles just inside the track: a heart, then three sparkles. Horizontal spread steps
    /// through -14, 0, 14 and 28 times 0.4, with a fixed -18 on Y.
    /// </summary>
    private void SpawnCelebrationParticles(WormPoint pt, WormVector inward)
    {
        for (int i = 0; i < 4; i++)
        {
            double spread = (i - 1) * 14.0;
            _particles.Add(new ParticleState
            {
                Id = _nextParticleId++,
                Kind = i == 0 ? WormParticleKind.Heart : WormParticleKind.Sparkle,
                Position = new WormPoint(pt.X + inward.Dx * 10, pt.Y + inward.Dy * 10),
                Velocity = new WormVector(inward.Dx * 32 + spread * 0.4, inward.Dy * 32 - 18),
                Size = i == 0 ? 9.0 : 6.0,
                Lifetime = 0.62,
            });
        }
    }

    /// <summary>
    /// An exclamation mark of size 18 plus three small sparkles, sent out in four directions 90
    /// degrees apart at speed 20.
    /// </summary>
    private void SpawnAlertParticles(WormPoint pt)
    {
        for (int i = 0; i < 4; i++)
        {
            double angle = i * (Math.PI / 2);
            _particles.Add(new ParticleState
            {
                Id = _nextParticleId++,
                Kind = i == 0 ? WormParticleKind.Exclamation : WormParticleKind.Sparkle,
                Position = pt,
                Velocity = new WormVector(Math.Cos(angle) * 20, Math.Sin(angle) * 20),
                Size = i == 0 ? 18.0 : 5.0,
                Lifetime = 0.45,
            });
        }
    }

    /// <summary>
    /// Spreads count particles evenly around a circle with small angle jitter, and each particle's
    /// rotation matches its launch angle. Example: a count of 4 aims near 0, 90, 180 and 270
    /// degrees.
    /// </summary>
    private void SpawnFoodBurstParticles(WormPoint pt, WormParticleKind kind, int count)
    {
        for (int i = 0; i < count; i++)
        {
            double angle = (double)i / Math.Max(1, count) * Math.PI * 2 + _rng.NextDouble(-0.2, 0.2);
            double m = _rng.NextDouble(22, 52);
            _particles.Add(new ParticleState
            {
                Id = _nextParticleId++,
                Kind = kind,
                Position = pt,
                Velocity = new WormVector(Math.Cos(angle) * m, Math.Sin(angle) * m),
                Size = _rng.NextDouble(4.5, 7.5),
                Lifetime = _rng.NextDouble(0.34, 0.52),
                Rotation = angle,
            });
        }
    }

    // MARK: Derived values

    private int CurrentSegmentCount() => Math.Clamp(4 + _swallowed.Count + _gameGrowthCount, 4, 12);

    /// <summary>
    /// Places the head at HeadS and each later segment behind it (against Direction) at 1.18 radii,
    /// stretched or squeezed by up to 28% by the gait wave. Each swallowed app bulges the segment
    /// matching its belly progress. Example: 6 segments at progress 0.5 map to 1 + 0.5 × 4 = 3, so
    /// segment 3 bulges at full intensity, while progress 0.6 gives 3.4, still segment 3 at
    /// intensity 0.76.
    /// </summary>
    private List<WormSegmentPose> ComputeSegmentPoses(CapsulePerimeterTrack track, double baseRadius)
    {
        int count = CurrentSegmentCount();
        double spacing = baseRadius * 1.18;
        var arcLengths = new double[count];
        arcLengths[0] = HeadS;
        for (int i = 1; i < count; i++)
        {
            double wave = Math.Sin(_gaitPhase - i * 0.85);
            double s = spacing * (1 - 0.28 * wave);
            arcLengths[i] = track.NormalizeDistance(arcLengths[i - 1] - Direction * s);
        }

        var bulgeMap = new Dictionary<int, (SwallowedApp app, double intensity)>();
        if (count > 1)
        {
            foreach (var item in _swallowed)
            {
                double bellyIndex = 1 + item.BellyProgress * Math.Max(1, count - 2);
                int target = Math.Clamp((int)Math.Round(bellyIndex), 1, count - 1);
                double intensity = Math.Max(0.35, 1 - Math.Abs(bellyIndex - target) * 0.6);
                // When two apps map to the same segment, only the first one listed bulges it.
                if (!bulgeMap.ContainsKey(target))
                    bulgeMap[target] = (item, intensity);
            }
        }

        var poses = new List<WormSegmentPose>(count);
        for (int index = 0; index < count; index++)
        {
            var sample = track.Sample(arcLengths[index]);
            double gaitWave = Math.Max(0, Math.Sin(_gaitPhase - index * 0.85));
            // The head and tail sway at only 15% of the body's inward wave.
            double outwardMultiplier = (index == 0 || index == count - 1) ? 0.15 : 1.0;
            double outward = gaitWave * 5.2 * outwardMultiplier;
            double radiusMul = index == 0 ? 1.1 : (index == count - 1 ? 0.8 : 0.96);
            double bulge = bulgeMap.TryGetValue(index, out var bp) ? bp.intensity : 0;
            // A bulge widens the segment by up to 42% and pushes it up to 2 further inward.
            double r = baseRadius * radiusMul * (1 + bulge * 0.42);

            var center = new WormPoint(sample.Point.X + sample.InwardNormal.Dx * (outward + bulge * 2),
                                        sample.Point.Y + sample.InwardNormal.Dy * (outward + bulge * 2));

            poses.Add(new WormSegmentPose(
                index, center, r,
                new WormVector(sample.Tangent.Dx * Direction, sample.Tangent.Dy * Direction),
                sample.InwardNormal, sample.Edge,
                Math.Sin(_gaitPhase - index * 1.15),
                bp.app?.Id, bulge));
        }
        return poses;
    }

    /// <summary>
    /// Turns the current state into a drawable snapshot. It computes poses, mouth direction,
    /// per-app reactions, flight positions, particles and the mini-game box, plus bounds clipped to
    /// the work area. It also sets a repaint hint that stays on while anything is animating or a
    /// game runs.
    /// </summary>
    private CapsuleWormRenderFrame BuildRenderFrame(
        CapsulePerimeterTrack track, IReadOnlyList<WormAppTarget> targets, WormStepInput input,
        WormPoint? settledPoint)
    {
        bool isAwake = Phase != WormPhase.Resting || _popping.Count > 0 || _particles.Count > 0;
        var poses = ComputeSegmentPoses(track, input.BaseBodyRadius);
        var headSample = track.Sample(HeadS);
        var head = poses.Count > 0 ? poses[0].Center : headSample.Point;
        // Goes 0 to 1 and back to 0 across the chomp, peaking halfway through.
        double chompPhase = _chomp is not null ? Math.Sin(Math.Clamp(_chomp.Elapsed / Math.Max(0.01, _chomp.Duration), 0, 1) * Math.PI) : 0;

        // Mouth direction
        WormVector mouthDir;
        // The mouth aims at the chomp rectangle first, then the hunt target, then a pointer within
        // 180 of the head. Otherwise it follows the travel direction at 0.75 length.
        if (_chomp is not null)
        {
            double dx = _chomp.HomeRect.MidX - head.X, dy = _chomp.HomeRect.MidY - head.Y;
            double mag = Math.Max(1, Hypot(dx, dy));
            mouthDir = new WormVector(dx / mag, dy / mag);
        }
        else if (_huntTargetId is not null && targets.FirstOrDefault(t => t.Id == _huntTargetId) is { } huntT)
        {
            double dx = huntT.ScreenRect.MidX - head.X, dy = huntT.ScreenRect.MidY - head.Y;
            double mag = Math.Max(1, Hypot(dx, dy));
            mouthDir = new WormVector(dx / mag, dy / mag);
        }
        else if (input.PointerScreenPoint is { } pp && Hypot(pp.X - head.X, pp.Y - head.Y) <= 180)
        {
            double dx = pp.X - head.X, dy = pp.Y - head.Y;
            double mag = Math.Max(1, Hypot(dx, dy));
            mouthDir = new WormVector(dx / mag, dy / mag);
        }
        else
        {
            var tang = headSample.Tangent;
            mouthDir = new WormVector(tang.Dx * Direction * 0.75, tang.Dy * Direction * 0.75);
        }

        // App reactions
        var reactions = new Dictionary<string, WormAppReaction>(StringComparer.Ordinal);
        // Later writes win. A chomp overrides the belly state, a flight overrides both, and
        // Approaching only fills apps that have no reaction yet.
        foreach (var app in _swallowed)
            reactions[app.Id] = WormAppReaction.InsideBelly;
        if (_chomp is not null)
            reactions[_chomp.TargetId] = WormAppReaction.BeingEaten(
                Math.Clamp(_chomp.Elapsed / Math.Max(0.01, _chomp.Duration), 0, 1), head);

        var poppingIcons = new List<WormPoppingIcon>(_popping.Count);
        foreach (var flight in _popping)
        {
            double t = Math.Clamp(flight.Elapsed / Math.Max(0.01, flight.Duration), 0, 1);
            double inv = 1 - t;
            // This is a quadratic Bezier through the flight's start, control and target points.
            var cur = new WormPoint(
                inv * inv * flight.StartPoint.X + 2 * inv * t * flight.ControlPoint.X + t * t * flight.TargetPoint.X,
                inv * inv * flight.StartPoint.Y + 2 * inv * t * flight.ControlPoint.Y + t * t * flight.TargetPoint.Y);
            // The icon grows from 0.55 to 1.15 by t = 0.72, then eases back to 1.0 at landing. Its
            // tilt starts at 18 in the travel direction and falls to 0.
            double scale = t < 0.72 ? 0.55 + (t / 0.72) * 0.6 : 1.15 - 0.15 * Math.Sin((t - 0.72) / 0.28 * Math.PI * 0.5);
            poppingIcons.Add(new WormPoppingIcon(flight.Id, cur, t, scale, (1 - t) * 18.0 * Direction));
            reactions[flight.Id] = WormAppReaction.PoppingOut(t, flight.StartPoint, flight.TargetPoint);
        }

        // Apps react while the worm is crawling, stalking or digesting with eating enabled and the
        // rack not hovered. Strength is (64 − distance) / 64 in straight screen distance; for
        // example, 16 away gives 0.75.
        if (!input.IsPointerHoveringRack && Phase is WormPhase.Crawling or WormPhase.Stalking or WormPhase.Digesting && Config.EatWatchedAppsEnabled)
        {
            foreach (var t in targets)
            {
                if (!reactions.ContainsKey(t.Id))
                {
                    double dist = Hypot(t.ScreenRect.MidX - head.X, t.ScreenRect.MidY - head.Y);
                    if (dist < 64)
                        reactions[t.Id] = WormAppReaction.Approaching(Math.Clamp((64 - dist) / 64, 0, 1));
                }
            }
        }

        // Particles snapshot
        var particles = _particles.Select(p =>
        {
            double prog = Math.Clamp(p.Age / Math.Max(0.01, p.Lifetime), 0, 1);
            // Over its lifetime a particle shrinks to 65% of its size and fades linearly to fully
            // transparent.
            return new WormParticle(p.Id, p.Kind, p.Position, p.Size * (1 - prog * 0.35), Math.Max(0, 1 - prog), p.Rotation);
        }).ToList();

        // renderBounds
        var bodyBounds = new WormRect(0, 0, 0, 0);
        // Each segment contributes its radius plus 6. If the union stays empty, a 32×32 box around
        // the head is used instead.
        foreach (var pose in poses)
        {
            double rr = pose.Radius + 6;
            bodyBounds = bodyBounds.Union(new WormRect(pose.Center.X - rr, pose.Center.Y - rr, rr * 2, rr * 2));
        }
        if (bodyBounds.IsEmpty)
        {
            bodyBounds = new WormRect(head.X - 16, head.Y - 16, 32, 32);
        }
        // The padded box also takes in 40×40 around each flying icon and 28×28 around each
        // particle, so effects outside the body get repainted.
        var paddedBounds = bodyBounds.Inflate(24, 24);
        foreach (var icon in poppingIcons)
            paddedBounds = paddedBounds.Union(new WormRect(icon.CurrentPoint.X - 20, icon.CurrentPoint.Y - 20, 40, 40));
        foreach (var particle in particles)
            paddedBounds = paddedBounds.Union(new WormRect(particle.Position.X - 14, particle.Position.Y - 14, 28, 28));

        // Mini-game snapshot & bounds
        WormMiniGameSnapshot? miniGame = null;
        if (IsSnakeGameActive)
        {
            var foodItems = _foods.Select(f =>
            {
                var pt = track.Sample(f.TrackS);
                return new WormFoodItem(f.Id, f.Kind, f.TrackS, pt.Point, pt.InwardNormal, f.PulsePhase);
            }).ToList();

            // The score box (96×26) sits inside the track from the head, at 34 on X and 26 on Y,
            // and is clamped to stay 6 inside the work area.
            var boxCenter = new WormPoint(head.X + headSample.InwardNormal.Dx * 34, head.Y + headSample.InwardNormal.Dy * 26);
            var box = new WormRect(
                Math.Clamp(boxCenter.X - 48, track.WorkArea.Left + 6, track.WorkArea.Right - 96 - 6),
                Math.Clamp(boxCenter.Y - 13, track.WorkArea.Top + 6, track.WorkArea.Bottom - 26 - 6),
                96, 26);
            paddedBounds = paddedBounds.Union(box.Inflate(6, 6));
            miniGame = new WormMiniGameSnapshot(Score, Config.MiniGameHighScore, Combo, _gameGrowthCount, foodItems, _superFruitPinId, box);
        }

        var clipped = paddedBounds.Intersect(track.WorkArea);
        // Everything is clipped to the work area. If that clip is empty, the unclipped body bounds
        // are used.
        var renderBounds = clipped.IsEmpty ? bodyBounds : clipped;

        // Mood
        WormMood mood = input.IsPointerHoveringWorm && Phase != WormPhase.AlertDash
            ? WormMood.PausedHover
            : Phase switch
            {
                WormPhase.Resting => WormMood.Idle,
                WormPhase.Peeking => WormMood.Peeking,
                WormPhase.Crawling => WormMood.Crawling,
                WormPhase.Stalking => WormMood.Stalking,
                WormPhase.Chomping => WormMood.Chomping,
                WormPhase.Digesting => WormMood.Digesting,
                WormPhase.Pooping or WormPhase.HappyWiggle => WormMood.Happy,
                WormPhase.AlertDash => WormMood.AlertDash,
                WormPhase.SnakeGame => WormMood.Crawling,
                WormPhase.Stunned => WormMood.Stunned,
                _ => WormMood.Idle,
            };

        // Chomps, flights, particles and the short timed phases need drawing every frame. A
        // running game also keeps repaints coming.
        bool needsPerFrame = _chomp is not null || _popping.Count > 0 || _particles.Count > 0 ||
                             Phase is WormPhase.Pooping or WormPhase.HappyWiggle or WormPhase.AlertDash;
        bool needsRepaintLater = needsPerFrame || IsSnakeGameActive;

        return new CapsuleWormRenderFrame(
            Phase, mood, isAwake,
            IsSnakeGameActive,
            HeadS, Direction, headSample.Edge,
            head, mouthDir,
            chompPhase,
            poses,
            poppingIcons,
            particles,
            reactions,
            miniGame,
            bodyBounds,
            renderBounds,
            needsRepaintLater,
            settledPoint);
    }

    private static double Hypot(double dx, double dy) => Math.Sqrt(dx * dx + dy * dy);

    // MARK: Nested State Classes

    private sealed class ChompState
    {
        /// <summary>
        /// Chomp target captured at BeginChomp, so CompleteChomp can swallow it even if the target
        /// list changes during the 0.22 bite.
        /// </summary>
        public required string TargetId;
        public required WormRect HomeRect;
        public required double TargetS;
        public double Elapsed;
        public double Duration = 0.22;
    }

    private sealed class SwallowedApp
    {
        public required string Id;
        public required WormRect HomeRect;
        /// <summary>
        /// Arc length where the app was eaten. The app can pop only 34 or more along the track from
        /// here, unless it has aged 1.8.
        /// </summary>
        public required double OriginS;
        /// <summary>
        /// Runs from near 0 up to 1. It sets which segment bulges, and reaching 1 makes the app
        /// ready to pop.
        /// </summary>
        public double BellyProgress;
        public double Age;
    }

    private sealed class PoppingFlight
    {
        /// <summary>
        /// Id of the app in flight. While it is here, hunting and super fruit choice exclude the
        /// app, and the frame reports it as popping out.
        /// </summary>
        public required string Id;
        public required WormPoint StartPoint;
        public required WormPoint ControlPoint;
        public required WormPoint TargetPoint;
        public double Elapsed;
        public double Duration = 0.38;
    }

    private sealed class ParticleState
    {
        /// <summary>
        /// Id from _nextParticleId, carried into the frame's particle snapshot.
        /// </summary>
        public required ulong Id;
        public required WormParticleKind Kind;
        /// <summary>
        /// Moved by velocity each tick, with velocity damped by 0.94 per tick.
        /// </summary>
        public WormPoint Position;
        public WormVector Velocity;
        public double Size;
        public double Age;
        /// <summary>
        /// Lifetime in the same units as Age. The particle is removed and fully faded once Age
        /// reaches it.
        /// </summary>
        public double Lifetime;
        public double Rotation;
    }

    private sealed class FoodState
    {
        public required ulong Id;
        public required WormFoodKind Kind;
        /// <summary>
        /// Arc length on the track. It is re-sampled each frame, so the food's screen point follows
        /// any change in track geometry.
        /// </summary>
        public double TrackS;
        /// <summary>
        /// Advanced by dt × 5 each game tick and passed to the renderer for pulsing. New stars and
        /// treats start at a random phase between 0 and 6.28.
        /// </summary>
        public double PulsePhase;
    }
}
