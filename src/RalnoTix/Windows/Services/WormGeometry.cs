/*
 * Immutable value-equal pairs of doubles for positions, movement deltas and sizes.
 */
namespace RalnoTix.Windows.Services;

public readonly record struct WormPoint(double X, double Y);

public readonly record struct WormVector(double Dx, double Dy);

public readonly record struct WormSize(double Width, double Height);

public readonly record struct WormRect(double X, double Y, double Width, double Height)
{
    public double Left => X;
    public double Top => Y;
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;
    public bool IsEmpty => Width <= 0 || Height <= 0;

    public bool Contains(WormPoint p) => p.X >= Left && p.X <= Right && p.Y >= Top && p.Y <= Bottom;

    public WormRect Inflate(double dx, double dy) => new(X - dx, Y - dy, Width + dx * 2, Height + dy * 2);

    /// <summary>The smallest box holding both; an empty side gives way to the other.</summary>
    public WormRect Union(WormRect other)
    {
        if (IsEmpty) return other;
        if (other.IsEmpty) return this;
        double left = Math.Min(Left, other.Left), top = Math.Min(Top, other.Top);
        return new(left, top, Math.Max(Right, other.Right) - left, Math.Max(Bottom, other.Bottom) - top);
    }

    public WormRect Intersect(WormRect other)
    {
        double left = Math.Max(Left, other.Left), top = Math.Max(Top, other.Top);
        return new(left, top, Math.Max(0, Math.Min(Right, other.Right) - left), Math.Max(0, Math.Min(Bottom, other.Bottom) - top));
    }
}

/// <summary>What the pointer and keys do during one engine step.</summary>
public readonly record struct WormStepInput(
    WormPoint? PointerScreenPoint = null,
    bool IsPointerHoveringWorm = false,
    bool IsPointerHoveringRack = false,
    bool IsTurboPressed = false,
    double BaseBodyRadius = 9);

/// <summary>A point on the perimeter track with its direction of travel and the normal into the work area.</summary>
public readonly record struct PerimeterSample(double S, WormPoint Point, WormVector Tangent, WormVector InwardNormal, CapsulePerimeterEdge Edge, bool IsArc = false);

/// <summary>Small seeded generator (SplitMix64) so the engine's choices repeat for a given seed.</summary>
public sealed class SplitMix64Random(ulong? seed)
{
    private ulong _state = seed ?? (ulong)Random.Shared.NextInt64();

    private ulong Next()
    {
        ulong z = _state += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    public double NextDouble() => (Next() >> 11) * (1.0 / (1UL << 53));

    public double NextDouble(double min, double max) => min + NextDouble() * (max - min);

    /// <summary>Uniform in [min, max], both ends included.</summary>
    public int NextInt(int min, int max) => min + (int)(Next() % (ulong)(max - min + 1));
}
