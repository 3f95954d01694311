/*
 * Defines an element whose render pass draws nothing, so it occupies layout space without
 * painting.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RalnoTix.Windows.UI.Controls;

public sealed class BrushedGrain : FrameworkElement
{
    protected override void OnRender(DrawingContext dc)
    {
    }
}
