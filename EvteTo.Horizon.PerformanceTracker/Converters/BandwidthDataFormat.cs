using System;
using System.Globalization;
using EvteTo.Horizon.Controls.Chart;

namespace EvteTo.Horizon.PerformanceTracker.Converters
{
    /// <summary>
    /// Formats bits per second for the bandwidth chart in the unit Throughput picks, e.g. 2,500,000
    /// as "2.5 Mbps". The parameter names a fixed unit (Kbps, ...); none or Auto picks the unit that
    /// fits the reference value when one is given, so that the labels of an axis share a unit.
    /// </summary>
    public class BandwidthDataFormat : IDataFormat
    {
        public string Format(string parameter, double value, double refValue)
        {
            return FormatIn(value, GetUnit(parameter, refValue));
        }

        public string Format(string parameter, double value)
        {
            return FormatIn(value, GetUnit(parameter, value));
        }

        private static string FormatIn(double value, Throughput.Unit unit)
        {
            return string.Format(CultureInfo.CurrentCulture, "{0:0.#} {1}", Throughput.Convert(value, unit), unit);
        }

        private static Throughput.Unit GetUnit(string parameter, double value)
        {
            Throughput.Unit unit;
            if (string.IsNullOrEmpty(parameter) || !Enum.TryParse(parameter, true, out unit) || unit == Throughput.Unit.Auto)
            {
                unit = Throughput.GetBestUnit(value);
            }
            return unit;
        }
    }
}
