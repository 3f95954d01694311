/*
 * Builds a pill-shaped path inside a work area as an ordered list of line and arc segments, each
 * tagged with the arc-length at which it starts, then maps between distance along that path and
 * screen points. The constructor fixes the geometry once and nothing changes it afterwards. The
 * path is either an open arch (up the left side, over the top, down the right) or a closed loop
 * that adds the bottom. Sample turns a distance into a point, heading, inward normal and edge, and
 * Project goes the other way. NormalizeDistance wraps distances on the loop and clamps them on the
 * arch, and the other queries route their distances through it.
 */
namespace RalnoTix.Windows.Services;

/// <summary>
/// Polyline of the pill: straight edges joined by quarter-circle arcs at the corners.
/// The three-edge arch runs up the left edge, across the top and down the right edge as an
/// open path; the four-edge loop also goes around the bottom and closes.
/// </summary>
public sealed class CapsulePerimeterTrack
{
    /// <summary>
    /// Segments in travel order, where each StartS is the sum of the lengths before it; Sample's
    /// front-to-back search depends on this ordering.
    /// </summary>
    private readonly List<Segment> _segments = [];
    /// <summary>
    /// Bounds of the inset rectangle the path runs on; _maxY uses the bottom inset, which on the
    /// arch can be larger than the side inset.
    /// </summary>
    private readonly double _minX, _maxX, _minY, _maxY;

    public WormRect WorkArea { get; }
    public CapsuleWormTrackMode Mode { get; }
    public double EdgeInset { get; }
    public double CornerRadius { get; }
    public double TotalLength { get; }
    public bool IsClosedLoop => Mode == CapsuleWormTrackMode.FourEdgeLoop;

    public CapsulePerimeterTrack(
        WormRect workArea,
        CapsuleWormTrackMode mode = CapsuleWormTrackMode.ThreeEdgeArch,
        double edgeInset = 14,
        double cornerRadius = 14,
        double verticalEndMargin = 24)
    {
        // A 120 minimum per side keeps the clamp ranges below valid: the inset cap 0.2·120 = 24
        // stays above its floor of 6, and the arch range from the inset up to 0.25·height stays
        // non-empty.
        var width = Math.Max(120, workArea.Width);
        var height = Math.Max(120, workArea.Height);
        WorkArea = new WormRect(workArea.X, workArea.Y, width, height);
        Mode = mode;
        var inset = Math.Clamp(edgeInset, 6, Math.Min(width, height) * 0.2);
        EdgeInset = inset;

        // The open arch ends above the bottom edge by the requested vertical margin,
        // kept between the edge inset and a quarter of the pill height.
        var bottomInset = mode == CapsuleWormTrackMode.FourEdgeLoop
            ? inset
            : Math.Clamp(verticalEndMargin, inset, height * 0.25);
        _minX = WorkArea.Left + inset;
        _maxX = WorkArea.Right - inset;
        _minY = WorkArea.Top + inset;
        _maxY = WorkArea.Bottom - bottomInset;
        // The radius is capped at a quarter of the shorter inner span, so each straight keeps at
        // least half its span. Example: a 400×200 area with defaults gives inset 14, arch bottom
        // inset 24, spans 372 and 162, a cap of 40.5 and radius 14.
        var radius = Math.Max(1, Math.Min(cornerRadius, Math.Min(_maxX - _minX, _maxY - _minY) * 0.25));
        CornerRadius = radius;

        // Running arc-length; each added segment starts where the previous one ended.
        var cursor = 0.0;
        void AddLine(WormPoint a, WormPoint b, WormVector tangent, WormVector inward, CapsulePerimeterEdge edge)
        {
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // Near-zero pieces are dropped, so no stored segment has a length that Sample would
            // have to divide by.
            if (length <= 0.001)
            {
                return;
            }

            _segments.Add(new LineSegment(cursor, length, a, b, tangent, inward, edge));
            cursor += length;
        }
        void AddArc(WormPoint center, double startAngle, double endAngle, CapsulePerimeterEdge firstEdge, CapsulePerimeterEdge secondEdge)
        {
            var length = Math.Abs(endAngle - startAngle) * radius;
            if (length <= 0.001)
            {
                return;
            }

            _segments.Add(new ArcSegment(cursor, length, center, radius, startAngle, endAngle, firstEdge, secondEdge));
            cursor += length;
        }

        // On the loop, the side straights stop one radius short of the bottom to leave room for
        // the bottom arcs. On the arch they run all the way to _maxY.
        var leftEdgeStart = mode == CapsuleWormTrackMode.FourEdgeLoop ? _maxY - radius : _maxY;
        var rightReturnStart = mode == CapsuleWormTrackMode.FourEdgeLoop ? _maxY - radius : _maxY;

        // PATROL: up the LEFT edge → top-left arc → along the TOP → top-right arc →
        // down the RIGHT edge.
        AddLine(new WormPoint(_minX, leftEdgeStart), new WormPoint(_minX, _minY + radius), new WormVector(0, -1), new WormVector(1, 0), CapsulePerimeterEdge.Left);
        // Angles are in screen coordinates with y pointing down, so π is the left of the circle
        // and 1.5π is its top. Every arc runs from the smaller angle to the larger one, which
        // matches the direction of travel.
        AddArc(new WormPoint(_minX + radius, _minY + radius), Math.PI, Math.PI * 1.5, CapsulePerimeterEdge.Left, CapsulePerimeterEdge.Top);
        AddLine(new WormPoint(_minX + radius, _minY), new WormPoint(_maxX - radius, _minY), new WormVector(1, 0), new WormVector(0, 1), CapsulePerimeterEdge.Top);
        AddArc(new WormPoint(_maxX - radius, _minY + radius), Math.PI * 1.5, Math.PI * 2, CapsulePerimeterEdge.Top, CapsulePerimeterEdge.Right);
        AddLine(new WormPoint(_maxX, _minY + radius), new WormPoint(_maxX, rightReturnStart), new WormVector(0, 1), new WormVector(-1, 0), CapsulePerimeterEdge.Right);

        // LOOP continues around the bottom and closes the loop.
        if (mode == CapsuleWormTrackMode.FourEdgeLoop)
        {
            // The bottom pieces end where the left straight begins, so on the loop the distance
            // TotalLength lands on the same point as zero.
            AddArc(new WormPoint(_maxX - radius, _maxY - radius), 0, Math.PI * 0.5, CapsulePerimeterEdge.Right, CapsulePerimeterEdge.Bottom);
            AddLine(new WormPoint(_maxX - radius, _maxY), new WormPoint(_minX + radius, _maxY), new WormVector(-1, 0), new WormVector(0, -1), CapsulePerimeterEdge.Bottom);
            AddArc(new WormPoint(_minX + radius, _maxY - radius), Math.PI * 0.5, Math.PI, CapsulePerimeterEdge.Bottom, CapsulePerimeterEdge.Left);
        }

        // The floor of 1 keeps the later modulo away from zero. In the 400×200 arch example, the
        // total is about 148+22+344+22+148 = 684.
        TotalLength = Math.Max(1, cursor);
    }

    public double NormalizeDistance(double distance)
    {
        // NaN or infinity falls back to the path midpoint instead of spreading through later
        // maths.
        if (!double.IsFinite(distance))
        {
            return TotalLength * 0.5;
        }
        if (IsClosedLoop)
        {
            // C# % keeps the dividend's sign, so negative results are shifted up. With TotalLength
            // 684, −10 becomes 674 and 700 becomes 16.
            var wrapped = distance % TotalLength;
            return wrapped < 0 ? wrapped + TotalLength : wrapped;
        }

        return Math.Clamp(distance, 0, TotalLength);
    }

    /// <summary>
    /// On the loop this takes the shorter way round: from 670 to 10 on a 684 loop, the raw −660
    /// becomes +24. On the arch it is the plain difference of the clamped values.
    /// </summary>
    public double ShortestSignedDelta(double from, double to)
    {
        var normalizedFrom = NormalizeDistance(from);
        var delta = NormalizeDistance(to) - normalizedFrom;
        if (IsClosedLoop)
        {
            if (delta > TotalLength * 0.5)
            {
                delta -= TotalLength;
            }
            if (delta < -TotalLength * 0.5)
            {
                delta += TotalLength;
            }
        }

        return delta;
    }

    public PerimeterSample Sample(double rawDistance)
    {
        var distance = NormalizeDistance(rawDistance);
        Segment? segment = null;
        foreach (var candidate in _segments)
        {
            // The test uses <=, so a distance exactly on a boundary belongs to the earlier
            // segment.
            if (distance <= candidate.EndS)
            {
                segment = candidate;
                break;
            }
        }
        // Falls back to the last segment if no end reaches the distance. With no segments at all,
        // the top-centre default below is returned.
        segment ??= _segments.Count > 0 ? _segments[^1] : null;
        if (segment is null)
        {
            return new PerimeterSample(distance, new WormPoint(WorkArea.MidX, _minY), new WormVector(1, 0), new WormVector(0, 1), CapsulePerimeterEdge.Top);
        }
        // Fraction through the segment, clamped to [0,1], with a tiny length floor to avoid
        // division by zero.
        var t = Math.Clamp((distance - segment.StartS) / Math.Max(0.0001, segment.Length), 0, 1);
        switch (segment)
        {
            case LineSegment line:
                return new PerimeterSample(
                    distance,
                    new WormPoint(line.Start.X + (line.End.X - line.Start.X) * t, line.Start.Y + (line.End.Y - line.Start.Y) * t),
                    line.Tangent,
                    line.InwardNormal,
                    line.Edge);
            case ArcSegment arc:
                var angle = arc.StartAngle + (arc.EndAngle - arc.StartAngle) * t;
                // Tangent (−sin, cos) points toward increasing angle, which is the travel
                // direction. The inward normal points at the arc centre, and the edge label
                // switches at the arc's midpoint.
                return new PerimeterSample(
                    distance,
                    new WormPoint(arc.Center.X + arc.Radius * Math.Cos(angle), arc.Center.Y + arc.Radius * Math.Sin(angle)),
                    new WormVector(-Math.Sin(angle), Math.Cos(angle)),
                    new WormVector(-Math.Cos(angle), -Math.Sin(angle)),
                    t < 0.5 ? arc.FirstEdge : arc.SecondEdge,
                    IsArc: true);
            default:
                return new PerimeterSample(distance, new WormPoint(WorkArea.MidX, _minY), new WormVector(1, 0), new WormVector(0, 1), CapsulePerimeterEdge.Top);
        }
    }

    /// <summary>
    /// Straights use an exact clamped projection, but arcs test only five evenly spaced points, so
    /// a nearest match on a corner snaps to a quarter of the arc. Error is the distance to the
    /// chosen point. With no segments, the result is distance 0 and a huge error.
    /// </summary>
    public (double S, double Error) Project(WormPoint screenPoint)
    {
        var best = 0.0;
        var bestError = double.MaxValue;
        foreach (var segment in _segments)
        {
            switch (segment)
            {
                case LineSegment line:
                {
                    var dx = line.End.X - line.Start.X;
                    var dy = line.End.Y - line.Start.Y;
                    var lengthSquared = Math.Max(0.0001, dx * dx + dy * dy);
                    // The dot product of the offset with the segment direction, divided by the
                    // squared length, gives the foot of the perpendicular as a fraction, clamped
                    // to the segment ends.
                    var t = Math.Clamp(((screenPoint.X - line.Start.X) * dx + (screenPoint.Y - line.Start.Y) * dy) / lengthSquared, 0, 1);
                    var x = line.Start.X + dx * t;
                    var y = line.Start.Y + dy * t;
                    var error = (screenPoint.X - x) * (screenPoint.X - x) + (screenPoint.Y - y) * (screenPoint.Y - y);
                    // Squared distances are compared so no square root is needed per candidate;
                    // the strict < keeps the earlier segment on ties.
                    if (error < bestError)
                    {
                        bestError = error;
                        best = line.StartS + line.Length * t;
                    }
                    break;
                }
                case ArcSegment arc:
                    for (var sample = 0; sample <= 4; sample++)
                    {
                        var t = sample / 4.0;
                        var angle = arc.StartAngle + (arc.EndAngle - arc.StartAngle) * t;
                        var x = arc.Center.X + arc.Radius * Math.Cos(angle);
                        var y = arc.Center.Y + arc.Radius * Math.Sin(angle);
                        var error = (screenPoint.X - x) * (screenPoint.X - x) + (screenPoint.Y - y) * (screenPoint.Y - y);
                        if (error < bestError)
                        {
                            bestError = error;
                            best = arc.StartS + arc.Length * t;
                        }
                    }
                    break;
            }
        }
        return (NormalizeDistance(best), Math.Sqrt(bestError));
    }

    /// <summary>
    /// The top-centre point projects onto the middle of the top straight. In the 400×200 arch
    /// example that is 148+22+172 = 342.
    /// </summary>
    public double TopCenterDistance() => Project(new WormPoint(WorkArea.MidX, _minY)).S;

    private abstract record Segment(double StartS, double Length)
    {
        /// <summary>
        /// End of this segment's span along the path; Sample's lookup compares against it.
        /// </summary>
        public double EndS => StartS + Length;
    }
    private sealed record LineSegment(double StartS, double Length, WormPoint Start, WormPoint End, WormVector Tangent, WormVector InwardNormal, CapsulePerimeterEdge Edge) : Segment(StartS, Length);
    private sealed record ArcSegment(double StartS, double Length, WormPoint Center, double Radius, double StartAngle, double EndAngle, CapsulePerimeterEdge FirstEdge, CapsulePerimeterEdge SecondEdge) : Segment(StartS, Length);
}
