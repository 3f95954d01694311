/*
 * Holds a name, a fill brush defaulting to accent, and initially empty values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Tally.Ui;

public sealed class StackSeries
{
    public string Name = "";
    public Brush Fill = Kit.Accent;
    public double[] Values = Array.Empty<double>();
}
