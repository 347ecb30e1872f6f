/*
 * Code-behind for a user control whose content comes only from its XAML.
 */
namespace EvteTo.Horizon.PerformanceTracker.Views
{
    using System.Windows.Controls;

    public partial class GlancePerformanceGraphView : UserControl
    {
        public GlancePerformanceGraphView()
        {
            this.InitializeComponent();
        }
    }
}
