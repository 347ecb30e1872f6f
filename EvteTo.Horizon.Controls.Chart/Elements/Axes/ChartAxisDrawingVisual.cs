using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvteTo.Horizon.Controls.Chart.Elements.Axes
{
   /// <summary>
   /// Draws one axis: its line, its ticks as the axis's tick type says and its labels formatted by
   /// the axis's format. ActualWidth and ActualHeight give the size it drew.
   /// </summary>
   internal class ChartAxisDrawingVisual : DrawingVisual
   {
      private const double TickLength = 4;
      private const double LabelGap = 2;
      private const double FontSize = 10;
      private static readonly Pen AxisPen = CreatePen();

      public ChartAxisDrawingVisual(Orientation orientation)
      {
         this.Orientation = orientation;
      }

      public Orientation Orientation { get; private set; }

      public double ActualWidth { get; private set; }

      public double ActualHeight { get; private set; }

      /// <summary>
      /// Draws the axis over the given length: left to right when horizontal, bottom to top when
      /// vertical.
      /// </summary>
      public void Draw(Axis axis, double length)
      {
         using (var dc = this.RenderOpen())
         {
            if (axis == null || length <= 0 || double.IsInfinity(length))
            {
               ActualWidth = ActualHeight = 0;
               return;
            }

            bool horizontal = this.Orientation == Orientation.Horizontal;
            double outside = axis.TickType == AxisTickType.Outside || axis.TickType == AxisTickType.Cross ? TickLength : 0;
            double inside = axis.TickType == AxisTickType.Inside || axis.TickType == AxisTickType.Cross ? TickLength : 0;
            double labelExtent = 0;
            int intervals = axis.Intervals > 0 ? axis.Intervals : 1;
            var typeface = new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            // The line runs at 0 along the edge that faces the plot: the top of a horizontal axis,
            // the right of a vertical one, whose ticks and labels lie at negative X.
            dc.DrawLine(AxisPen, new Point(0, 0), horizontal ? new Point(length, 0) : new Point(0, length));

            for (int i = 0; i <= intervals; i++)
            {
               double offset = length * i / intervals;
               double value = axis.Minimum + (axis.Maximum - axis.Minimum) * i / intervals;
               if (horizontal)
               {
                  dc.DrawLine(AxisPen, new Point(offset, -inside), new Point(offset, outside));
               }
               else
               {
                  dc.DrawLine(AxisPen, new Point(-outside, length - offset), new Point(inside, length - offset));
               }

               string label = axis.Format != null ? axis.Format.Format(null, value, axis.Maximum) : value.ToString("0.##", CultureInfo.CurrentCulture);
               var text = new FormattedText(label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, FontSize, Brushes.Black, pixelsPerDip);
               if (horizontal)
               {
                  // The first and last labels are kept within the axis's length.
                  double x = System.Math.Max(0, System.Math.Min(length - text.Width, offset - text.Width / 2));
                  dc.DrawText(text, new Point(x, outside + LabelGap));
                  labelExtent = System.Math.Max(labelExtent, text.Height);
               }
               else
               {
                  double y = System.Math.Max(0, System.Math.Min(length - text.Height, length - offset - text.Height / 2));
                  dc.DrawText(text, new Point(-outside - LabelGap - text.Width, y));
                  labelExtent = System.Math.Max(labelExtent, text.Width);
               }
            }

            ActualWidth = horizontal ? length : outside + LabelGap + labelExtent;
            ActualHeight = horizontal ? outside + LabelGap + labelExtent : length;
         }
      }

      private static Pen CreatePen()
      {
         var pen = new Pen(Brushes.Gray, 1);
         pen.Freeze();
         return pen;
      }
   }
}
