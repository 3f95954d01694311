/*
 * One chart line: a name, its values, a stroke brush and whether the area under it is filled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace Tally.Ui;

public sealed class ChartSeries
{
    public string Name = "";
    public double[] Values = [];
    public SolidColorBrush Stroke = Kit.Accent;
    public bool Fill;
}
