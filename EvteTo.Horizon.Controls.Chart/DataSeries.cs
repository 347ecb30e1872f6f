using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace EvteTo.Horizon.Controls.Chart
{
   /// <summary>
   /// One line of a chart: its points, title and colour. A Freezable, so that bindings inside a
   /// chart's Series take the chart's DataContext.
   /// </summary>
   public class DataSeries : Freezable
   {
      public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
         "Title", typeof(string), typeof(DataSeries));

      public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(
         "Points", typeof(IEnumerable<IDataPoint>), typeof(DataSeries));

      public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
         "Stroke", typeof(Brush), typeof(DataSeries), new PropertyMetadata(Brushes.SteelBlue));

      public string Title
      {
         get { return (string)GetValue(TitleProperty); }
         set { SetValue(TitleProperty, value); }
      }

      /// <summary>
      /// The points in X order; a collection that raises CollectionChanged redraws the chart.
      /// </summary>
      public IEnumerable<IDataPoint> Points
      {
         get { return (IEnumerable<IDataPoint>)GetValue(PointsProperty); }
         set { SetValue(PointsProperty, value); }
      }

      public Brush Stroke
      {
         get { return (Brush)GetValue(StrokeProperty); }
         set { SetValue(StrokeProperty, value); }
      }

      protected override Freezable CreateInstanceCore()
      {
         return new DataSeries();
      }
   }
}
