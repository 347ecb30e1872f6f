/*
 * Lays out a horizontal chart axis whose desired height comes from its drawing visual.
 */
using System.Windows;
using System.Windows.Controls;

namespace EvteTo.Horizon.Controls.Chart.Elements.Axes
{
   internal class HorizontalAxis : ChartAxis
   {
      public HorizontalAxis() : base(new ChartAxisDrawingVisual(Orientation.Horizontal))
      {
      }

      protected override Size MeasureOverride(Size availableSize)
      {
         Size size = base.MeasureOverride(availableSize);
         // Without an Axis the base size stands; otherwise zero width is requested, leaving only
         // the visual's height.
         if (Axis == null)
         {
            return size;
         }

         return new Size(0, this.visual.ActualHeight);
      }
   }
}
