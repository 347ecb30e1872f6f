/*
 * Draws each series as a polyline inside one element that has two visual children: a vertical axis
 * visual redrawn on every render, and a horizontal axis child that is measured and arranged along
 * the bottom. OnRender finds the X window from the newest point of any series back by XRange, gets
 * the Y range from GetYRange, updates both axes and then strokes each series and labels its newest
 * value. Redraws follow the Series collection through its Changed event and each series' points
 * through CollectionChanged, both resubscribed by ObservePoints.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvteTo.Horizon.Controls.Chart.AxisAlgorithms;
using EvteTo.Horizon.Controls.Chart.Elements.Axes;

namespace EvteTo.Horizon.Controls.Chart
{
   /// <summary>
   /// A line chart (ChartType.Line): each series is drawn as a line over the latest XRange of X,
   /// with a time axis along the bottom and the Y range's labels on the left. The newest value of
   /// each series is written at the end of its line.
   /// </summary>
   public class LineChart : FrameworkElement
   {
      /// <summary>
      /// Width kept left of the plot for the vertical axis's ticks and labels; the horizontal axis
      /// starts at the same offset so its ends line up with the plot.
      /// </summary>
      private const double LabelMargin = 40;
      private const double TopMargin = 6;

      public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
         "Series", typeof(FreezableCollection<DataSeries>), typeof(LineChart), new PropertyMetadata(null, OnSeriesChanged));

      /// <summary>
      /// With DataPoint X values in seconds, the default of 60 shows the last minute.
      /// </summary>
      public static readonly DependencyProperty XRangeProperty = DependencyProperty.Register(
         "XRange", typeof(double), typeof(LineChart), new FrameworkPropertyMetadata(60.0, FrameworkPropertyMetadataOptions.AffectsRender));

      public static readonly DependencyProperty YRangeModeProperty = DependencyProperty.Register(
         "YRangeMode", typeof(AxisRangeMode), typeof(LineChart), new FrameworkPropertyMetadata(AxisRangeMode.Auto, FrameworkPropertyMetadataOptions.AffectsRender));

      public static readonly DependencyProperty YMinimumProperty = DependencyProperty.Register(
         "YMinimum", typeof(double), typeof(LineChart), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

      public static readonly DependencyProperty YMaximumProperty = DependencyProperty.Register(
         "YMaximum", typeof(double), typeof(LineChart), new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsRender));

      /// <summary>
      /// This one default instance is shared by every chart that sets no algorithm of its own;
      /// RoundUpAxisAlgorithm keeps no state.
      /// </summary>
      public static readonly DependencyProperty YAxisAlgorithmProperty = DependencyProperty.Register(
         "YAxisAlgorithm", typeof(IAxisAlgorithm), typeof(LineChart), new FrameworkPropertyMetadata(new RoundUpAxisAlgorithm(), FrameworkPropertyMetadataOptions.AffectsRender));

      public static readonly DependencyProperty XFormatProperty = DependencyProperty.Register(
         "XFormat", typeof(IDataFormat), typeof(LineChart), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

      public static readonly DependencyProperty YFormatProperty = DependencyProperty.Register(
         "YFormat", typeof(IDataFormat), typeof(LineChart), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

      private readonly HorizontalAxis xAxis = new HorizontalAxis();
      private readonly ChartAxisDrawingVisual yAxis = new ChartAxisDrawingVisual(Orientation.Vertical);
      /// <summary>
      /// The point collections subscribed to now, kept so each can be unsubscribed before the set
      /// is rebuilt.
      /// </summary>
      private readonly List<INotifyCollectionChanged> observedPoints = new List<INotifyCollectionChanged>();

      public LineChart()
      {
         // The order of these calls matches GetVisualChild: index 0 is the vertical axis and index
         // 1 is the horizontal axis. Setting Series afterwards raises OnSeriesChanged, which
         // subscribes to the new collection.
         this.AddVisualChild(yAxis);
         this.AddVisualChild(xAxis);
         this.Series = new FreezableCollection<DataSeries>();
      }

      public FreezableCollection<DataSeries> Series
      {
         get { return (FreezableCollection<DataSeries>)GetValue(SeriesProperty); }
         set { SetValue(SeriesProperty, value); }
      }

      /// <summary>
      /// The width of the X range shown, in X units (seconds for <see cref="DataPoint"/>), ending
      /// at the newest point.
      /// </summary>
      public double XRange
      {
         get { return (double)GetValue(XRangeProperty); }
         set { SetValue(XRangeProperty, value); }
      }

      public AxisRangeMode YRangeMode
      {
         get { return (AxisRangeMode)GetValue(YRangeModeProperty); }
         set { SetValue(YRangeModeProperty, value); }
      }

      public double YMinimum
      {
         get { return (double)GetValue(YMinimumProperty); }
         set { SetValue(YMinimumProperty, value); }
      }

      public double YMaximum
      {
         get { return (double)GetValue(YMaximumProperty); }
         set { SetValue(YMaximumProperty, value); }
      }

      public IAxisAlgorithm YAxisAlgorithm
      {
         get { return (IAxisAlgorithm)GetValue(YAxisAlgorithmProperty); }
         set { SetValue(YAxisAlgorithmProperty, value); }
      }

      public IDataFormat XFormat
      {
         get { return (IDataFormat)GetValue(XFormatProperty); }
         set { SetValue(XFormatProperty, value); }
      }

      public IDataFormat YFormat
      {
         get { return (IDataFormat)GetValue(YFormatProperty); }
         set { SetValue(YFormatProperty, value); }
      }

      protected override int VisualChildrenCount
      {
         get { return 2; }
      }

      protected override Visual GetVisualChild(int index)
      {
         return index == 0 ? (Visual)yAxis : xAxis;
      }

      protected override Size MeasureOverride(Size availableSize)
      {
         // The chart asks for no width and only the axis's height, so its size comes from its
         // container; e.g. 500 wide available measures the axis at 460.
         xAxis.Measure(new Size(Math.Max(0, availableSize.Width - LabelMargin), availableSize.Height));
         return new Size(0, xAxis.DesiredSize.Height);
      }

      protected override Size ArrangeOverride(Size finalSize)
      {
         double axisHeight = xAxis.DesiredSize.Height;
         // Places the axis along the bottom right of the label margin; e.g. 500x200 with a 20-high
         // axis gives Rect(40, 180, 460, 20).
         xAxis.Arrange(new Rect(LabelMargin, Math.Max(0, finalSize.Height - axisHeight), Math.Max(0, finalSize.Width - LabelMargin), axisHeight));
         return finalSize;
      }

      /// <summary>
      /// The plot area is drawn above the axis, so it is drawn again when the axis's height changes.
      /// </summary>
      protected override void OnChildDesiredSizeChanged(UIElement child)
      {
         base.OnChildDesiredSizeChanged(child);
         InvalidateVisual();
      }

      /// <summary>
      /// Draws the series over the plot area: X from the newest point back by XRange, Y as the
      /// range mode says.
      /// </summary>
      protected override void OnRender(DrawingContext dc)
      {
         // A null Series draws as empty, and series whose Points is null are left out entirely.
         var series = (Series ?? new FreezableCollection<DataSeries>()).Where(s => s.Points != null).ToList();
         var points = series.SelectMany(s => s.Points).ToList();
         var plot = new Rect(LabelMargin, TopMargin, Math.Max(0, RenderSize.Width - LabelMargin), Math.Max(0, RenderSize.Height - TopMargin - xAxis.DesiredSize.Height));

         // The window ends at the newest X across all series, not per series; e.g. newest 1000 s
         // and XRange 60 show X from 940 on. With no points, xMax is 0.
         double xMax = points.Count > 0 ? points.Max(p => p.XValue) : 0;
         double xMin = xMax - XRange;
         var visible = points.Where(p => p.XValue >= xMin).ToList();
         double yMin, yMax;
         GetYRange(series, visible, out yMin, out yMax);

         // With no points the horizontal axis is given no Axis at all.
         xAxis.Axis = points.Count > 0 ? new Axis { Minimum = xMin, Maximum = xMax, Format = XFormat } : null;
         // The offset puts the axis line on the plot's left edge, so its labels fall into the
         // label margin; two intervals give three labels: minimum, middle and maximum.
         yAxis.Offset = new Vector(plot.Left, plot.Top);
         yAxis.Draw(new Axis { Minimum = yMin, Maximum = yMax, Intervals = 2, Format = YFormat }, plot.Height);
         // Both axes are updated before this return, so an empty or too small plot still gets
         // current axes.
         if (plot.Width <= 0 || plot.Height <= 0 || yMax <= yMin)
         {
            return;
         }

         var typeface = new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
         double labelTop = plot.Top;
         foreach (var s in series)
         {
            var line = s.Points.Where(p => p.XValue >= xMin).ToList();
            if (line.Count == 0)
            {
               continue;
            }

            // X is the point's fraction of XRange across the plot width, and an XRange of zero or
            // less puts every point on the right edge. Y is clamped into the range and flipped
            // because screen Y grows downward; e.g. range 0 to 100 on a plot from 6 to 106 puts 25
            // at 81.
            Func<IDataPoint, Point> toScreen = p => new Point(
               plot.Left + (XRange > 0 ? (p.XValue - xMin) / XRange : 1) * plot.Width,
               plot.Bottom - (Math.Min(Math.Max(p.YValue, yMin), yMax) - yMin) / (yMax - yMin) * plot.Height);
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
               context.BeginFigure(toScreen(line[0]), false, false);
               context.PolyLineTo(line.Skip(1).Select(toScreen).ToList(), true, true);
            }
            geometry.Freeze();
            dc.DrawGeometry(null, new Pen(s.Stroke, 1.5), geometry);

            // The last point is taken as the newest, which holds only while Points is in X order.
            var newest = line[line.Count - 1];
            string value = YFormat != null ? YFormat.Format(null, newest.YValue, yMax) : newest.YValue.ToString("0.##", CultureInfo.CurrentCulture);
            var label = new FormattedText(string.Format("{0}: {1}", s.Title, value), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 10, s.Stroke, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Labels are right-aligned to the plot and stacked down from its top, one per drawn
            // series; a label wider than the plot starts at its left edge.
            dc.DrawText(label, new Point(Math.Max(plot.Left, plot.Right - label.Width), labelTop));
            labelTop += label.Height;
         }
      }

      /// <summary>
      /// Auto takes both ends from the data, FixedMinimum and FixedMaximum take one end as given,
      /// Fixed takes both, FixedLatest follows the newest point; a data maximum is rounded by the
      /// axis algorithm.
      /// </summary>
      private void GetYRange(List<DataSeries> series, List<IDataPoint> visible, out double yMin, out double yMax)
      {
         var mode = YRangeMode;
         IEnumerable<IDataPoint> basis = visible;
         if (mode.HasFlag(AxisRangeMode.FixedLatest))
         {
            // FixedLatest uses the last point of each series whether or not it lies inside the X
            // window.
            basis = series.Select(s => s.Points.LastOrDefault()).Where(p => p != null);
         }

         // With no points, both data ends fall back to the configured YMinimum and YMaximum.
         double dataMin = basis.Any() ? basis.Min(p => p.YValue) : YMinimum;
         double dataMax = basis.Any() ? basis.Max(p => p.YValue) : YMaximum;

         // Without a fixed minimum the range never starts above zero; e.g. data from 30 to 73
         // gives yMin 0, and RoundUpAxisAlgorithm turns 73 into 100.
         yMin = mode.HasFlag(AxisRangeMode.FixedMinimum) ? YMinimum : Math.Min(0, dataMin);
         // The algorithm is kept from going below yMin; if it returns null, as for NaN data, the
         // raw maximum is used.
         yMax = mode.HasFlag(AxisRangeMode.FixedMaximum) ? YMaximum : (YAxisAlgorithm?.Calculate(dataMax, yMin, double.MaxValue) ?? dataMax);
         if (yMax <= yMin)
         {
            // Keeps the span positive for the division in OnRender; e.g. all values 0 round to 0,
            // so the range becomes 0 to 1.
            yMax = yMin + 1;
         }
      }

      private static void OnSeriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
      {
         var chart = (LineChart)d;
         if (e.OldValue is FreezableCollection<DataSeries> oldSeries)
         {
            // Unsubscribing the old collection stops it from redrawing a chart it no longer
            // belongs to.
            oldSeries.Changed -= chart.OnSeriesContentChanged;
         }
         if (e.NewValue is FreezableCollection<DataSeries> newSeries)
         {
            newSeries.Changed += chart.OnSeriesContentChanged;
         }
         chart.ObservePoints();
      }

      /// <summary>
      /// A FreezableCollection raises Changed both for added or removed series and for changes
      /// inside a series, such as a new Points value, so every point subscription is rebuilt.
      /// </summary>
      private void OnSeriesContentChanged(object sender, EventArgs e)
      {
         ObservePoints();
      }

      /// <summary>
      /// Follows the points of every series, so that a new point redraws the chart.
      /// </summary>
      private void ObservePoints()
      {
         // All handlers are removed before rebuilding, so repeated calls never stack
         // subscriptions. OfType drops point lists that raise no CollectionChanged; such lists
         // redraw only when another change triggers a render.
         observedPoints.ForEach(p => p.CollectionChanged -= OnPointsChanged);
         observedPoints.Clear();
         if (Series != null)
         {
            observedPoints.AddRange(Series.Select(s => s.Points).OfType<INotifyCollectionChanged>());
         }
         observedPoints.ForEach(p => p.CollectionChanged += OnPointsChanged);
         InvalidateVisual();
      }

      private void OnPointsChanged(object sender, NotifyCollectionChangedEventArgs e)
      {
         // A change in any observed collection redraws the whole chart.
         InvalidateVisual();
      }
   }
}
