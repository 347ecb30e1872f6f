/*
 * Grades one sample of raw performance data against per-level thresholds and returns a Performance
 * result that holds the sample. Evaluate builds the result, then runs each rule in detectionItems
 * in list order. Each rule reads one networking reading and tests it first against the Error
 * thresholds, then against the Warning thresholds. It records the outcome on the category it
 * names. All three rules name the Networking category, so their results build up on one
 * PerformanceCategory.
 */
using System;
using System.Collections.Generic;

namespace EvteTo.Horizon.Agent.Performance
{
    /// <summary>
    /// PerformanceThreshold is used to define base line for all the performance items
    /// Key is the performance item, value is the threshold value
    /// </summary>
    public class PerformanceThreshold : Dictionary<PerformanceItem, double>
    {
    }

    /// <summary>
    /// Evaluate performance data
    /// </summary>
    public class PerformanceEvaluation
    {
        /// <summary>
        /// Each entry pairs a measured item with a comparison: bandwidth is worse when below the
        /// threshold, packet loss and round trip when above it. A reading with no value never
        /// counts as worse.
        /// </summary>
        private List<EvaluationItem> detectionItems = new List<EvaluationItem>
        {
            new EvaluationItem
            {
                Category = PerformanceCategories.Networking,
                Item = PerformanceItem.Bandwidth,
                IsWorseThan = (d, t) => (d.Networking.EstimatedBandwidth < t) & d.Networking.EstimatedBandwidth.HasValue
            },
            new EvaluationItem
            {
                Category = PerformanceCategories.Networking,
                Item = PerformanceItem.PacketLoss,
                IsWorseThan = (d, t) => (d.Networking.PacketLoss > t) & d.Networking.PacketLoss.HasValue
            },
            new EvaluationItem
            {
                Category = PerformanceCategories.Networking,
                Item = PerformanceItem.RoundTrip,
                IsWorseThan = (d, t) => (d.Networking.RoundTrip > t) & d.Networking.RoundTrip.HasValue
            }
        };

        /// <summary>
        /// Evalute performance data.
        /// </summary>
        /// <param name="perfData">The raw data need to be evaluated</param>
        /// <param name="thresholds">Performance thresholds</param>
        public Performance Evaluate(PerformanceRawData perfData, Dictionary<PerformanceLevel, PerformanceThreshold> thresholds)
        {
            Performance perf = new Performance
            {
                Data = perfData
            };
            // All rules work on the same perf object in list order. On a shared category, an Error
            // result always sets Error, while Warning and Good results only replace a level that
            // compares lower.
            detectionItems.ForEach(i => i.Evaluate(ref perf, thresholds));
            return perf;
        }

        class EvaluationItem
        {
            public PerformanceCategories Category { get; set; }
            public PerformanceItem Item { get; set; }
            public Func<PerformanceRawData, double, bool> IsWorseThan { get; set; }

            /// <summary>
            /// Returns false when the rule has no comparison, when the level has no threshold
            /// table, or when that table has no entry for this item. A missing threshold therefore
            /// just skips the check.
            /// </summary>
            private bool IsWorseThanThreshold(PerformanceRawData data, Dictionary<PerformanceLevel, PerformanceThreshold> thresholds, PerformanceLevel level)
            {
                if (IsWorseThan == null)
                    return false;
                if (!thresholds.ContainsKey(level))
                    return false;
                var threshold = thresholds[level];
                if (!threshold.ContainsKey(Item))
                    return false;
                return IsWorseThan(data, threshold[Item]);
            }

            public void Evaluate(ref Performance perf, Dictionary<PerformanceLevel, PerformanceThreshold> thresholds)
            {
                var category = perf.GetCategory(Category);
                // Error is tested before Warning, so an item that breaches both is recorded only
                // under Error. Example with thresholds 512,000 (Error) and 1,500,000 (Warning): an
                // estimated bandwidth of 800,000 fails the Error test, reaches the Warning branch,
                // and Bandwidth is recorded as a warning.
                if (IsWorseThanThreshold(perf.Data, thresholds, PerformanceLevel.Error))
                {
                    category.Level = PerformanceLevel.Error;
                    category.AddItem(PerformanceLevel.Error, Item);
                }
                else if (IsWorseThanThreshold(perf.Data, thresholds, PerformanceLevel.Warning))
                {
                    if (category.Level < PerformanceLevel.Warning)
                        category.Level = PerformanceLevel.Warning;
                    category.AddItem(PerformanceLevel.Warning, Item);
                }
                else
                {
                    // Reached when neither threshold is breached, including when the reading is
                    // missing. It only lifts a category from a lower level, such as Unknown, to
                    // Good.
                    if (category.Level < PerformanceLevel.Good)
                        category.Level = PerformanceLevel.Good;
                }
            }
        }
    }
}
