/*
 * Empty user control that only loads its XAML, an empty grid.
 */
using System.Windows.Controls;
namespace RalnoTix.Windows.UI.Controls
{
    public partial class PrismBrandMark : UserControl
    {
        public PrismBrandMark()
        {
            InitializeComponent();
        }
    }
}
