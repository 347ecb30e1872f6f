/*
 * Hosts one ChartAxisDrawingVisual as its only visual child and redraws it with the axis and the
 * element's length along its orientation: width when horizontal, height when vertical. Redrawing
 * happens on measure, on a size change and when Axis changes, and measure reports whatever size
 * the visual stored while drawing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvteTo.Horizon.Controls.Chart.Elements.Axes
{
   /// <summary>
   /// The element that hosts an axis's drawing visual and redraws it when the axis or the
   /// element's size changes.
   /// </summary>
   internal abstract class ChartAxis : FrameworkElement
   {
      /// <summary>
      /// AffectsMeasure re-runs MeasureOverride for a new Axis, so layout takes in the new label
      /// extent.
      /// </summary>
      public static readonly DependencyProperty AxisProperty = DependencyProperty.Register(
         "Axis", typeof(Axis), typeof(ChartAxis), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure, OnAxisChanged));

      protected readonly ChartAxisDrawingVisual visual;

      protected ChartAxis(ChartAxisDrawingVisual visual)
      {
         this.visual = visual;
         // Registering the visual as a child, with the two overrides below, lets it be rendered.
         this.AddVisualChild(visual);
      }

      public Axis Axis
      {
         get { return (Axis)GetValue(AxisProperty); }
         set { SetValue(AxisProperty, value); }
      }

      protected override int VisualChildrenCount
      {
         get { return 1; }
      }

      protected override Visual GetVisualChild(int index)
      {
         return visual;
      }

      /// <summary>
      /// Draws at the length offered, so that the visual's size is known to the subclass.
      /// </summary>
      protected override Size MeasureOverride(Size availableSize)
      {
         Redraw(visual.Orientation == Orientation.Horizontal ? availableSize.Width : availableSize.Height);
         // Draw sets this size, so it must run first; an infinite offered length, as in an
         // unconstrained panel, gives a 0 by 0 size.
         return new Size(visual.ActualWidth, visual.ActualHeight);
      }

      protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
      {
         base.OnRenderSizeChanged(sizeInfo);
         Redraw(visual.Orientation == Orientation.Horizontal ? sizeInfo.NewSize.Width : sizeInfo.NewSize.Height);
      }

      private static void OnAxisChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
      {
         var axis = (ChartAxis)d;
         // Before the first layout ActualWidth and ActualHeight are 0, so this draws nothing until
         // measure runs.
         axis.Redraw(axis.visual.Orientation == Orientation.Horizontal ? axis.ActualWidth : axis.ActualHeight);
      }

      private void Redraw(double length)
      {
         visual.Draw(Axis, length);
      }
   }
}
