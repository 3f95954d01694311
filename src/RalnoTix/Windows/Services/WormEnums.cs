namespace RalnoTix.Windows.Services;

// Plain states and choices named by the worm engine and its perimeter track.
public enum AgentInstallStatus { NotDetected, Available, Installed, NeedsUpdate }
public enum WormPhase { Crawling, Resting, Peeking, Stalking, AlertDash, Chomping, Digesting, Pooping, HappyWiggle, Stunned, SnakeGame }
public enum WormMood { Idle, Crawling, Peeking, Stalking, AlertDash, Chomping, Digesting, Happy, Stunned, PausedHover }
public enum WormParticleKind { Crumb, Puff, Heart, Sparkle, Exclamation }
public enum WormFoodKind { Treat, Star, Hazard }
public enum WormAppReactionKind { None, Approaching, BeingEaten, InsideBelly, PoppingOut }
public enum CapsuleWormTrackMode { BottomRope, ThreeEdgeArch, FourEdgeLoop }
public enum CapsuleWormPatrolPace { Off, Calm, Playful, Continuous }
public enum CapsulePerimeterEdge { Bottom, Right, Top, Left }
