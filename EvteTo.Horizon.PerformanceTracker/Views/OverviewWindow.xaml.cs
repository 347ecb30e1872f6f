/*
 * Code-behind for a window whose content comes entirely from its XAML.
 */
namespace EvteTo.Horizon.PerformanceTracker.Views
{
    using System.Windows;

    public partial class OverviewWindow : Window
    {
        public OverviewWindow()
        {
            this.InitializeComponent();
        }
    }
}
