namespace EvteTo.Horizon.PerformanceTracker.Views
{
    using System.Windows;
    using System.Windows.Input;

    public partial class FloatingBarWindow : Window
    {
        public FloatingBarWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The bar has no title bar, so it is moved by dragging it anywhere.
        /// </summary>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
