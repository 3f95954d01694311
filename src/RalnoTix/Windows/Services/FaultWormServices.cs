/*
 * Immutable value-equal pairs of doubles for positions, movement deltas and sizes.
 */
namespace RalnoTix.Windows.Services;

public readonly record struct WormPoint(double X, double Y);

public readonly record struct WormVector(double Dx, double Dy);

public readonly record struct WormSize(double Width, double Height);
