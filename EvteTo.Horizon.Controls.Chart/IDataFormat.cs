namespace EvteTo.Horizon.Controls.Chart
{
   /// <summary>
   /// Provides functionality to format the value representation of a data point.
   /// </summary>
   public interface IDataFormat
   {
      #region Methods

      /// <summary>
      /// Formats the value.
      /// </summary>
      /// <param name="parameter">The parameter.</param>
      /// <param name="value">The value.</param>
      /// <param name="refValue">The current value.</param>
      /// <returns>A string representation of given data point parameters.</returns>
      string Format(string parameter, double value, double refValue);

      /// <summary>
      /// Formats the value.
      /// </summary>
      /// <param name="parameter">The parameter.</param>
      /// <param name="value">The value.</param>
      /// <returns>A string representation of given data point parameters.</returns>
      string Format(string parameter, double value);

      #endregion
   }
}
