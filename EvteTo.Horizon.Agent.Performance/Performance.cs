/*
 * Holds the result of one evaluation: a severity level for each category, the items flagged at
 * each level, and the raw sample that was graded. Evaluation gets or creates categories through
 * GetCategory and records flagged items with AddItem. The overall Level and Item are not stored;
 * they are computed on each read from the current categories.
 */
using System.Collections.Generic;

namespace EvteTo.Horizon.Agent.Performance
{
    public class PerformanceCategory
    {
        /// <summary>
        /// One entry per level; its value combines, by bitwise OR, every item flagged at that
        /// level.
        /// </summary>
        private Dictionary<PerformanceLevel, PerformanceItem> items = new Dictionary<PerformanceLevel, PerformanceItem>();

        public PerformanceLevel Level { get; set; }

        public Dictionary<PerformanceLevel, PerformanceItem> Items
        {
            get { return items; }
        }

        public void AddItem(PerformanceLevel level, PerformanceItem item)
        {
            // Adding the same item twice leaves the flags unchanged. Adding RoundTrip after
            // Bandwidth at Warning stores Bandwidth | RoundTrip.
            if (Items.ContainsKey(level))
                Items[level] |= item;
            else
                Items.Add(level, item);
        }

        /// <summary>
        /// Returns PerformanceItem.None for a level with no flagged items.
        /// </summary>
        public PerformanceItem GetItem(PerformanceLevel level)
        {
            if (Items.ContainsKey(level))
                return Items[level];
            else return PerformanceItem.None;
        }

        public void ClearItem(PerformanceLevel level)
        {
            if(Items.ContainsKey(level))
                Items.Remove(level);
        }
    }

    /// <summary>
    /// An aggregation object for describing performance information.
    /// Contains information about performance items and experience score.
    /// Also contains raw performance data which was used to do performance evaluation.
    /// See <see cref="PerformanceRawData"/> for more details.
    /// </summary>
    public class Performance
    {
        private Dictionary<PerformanceCategories, PerformanceCategory> categories = new Dictionary<PerformanceCategories, PerformanceCategory>();
        private PerformanceRawData data = new PerformanceRawData();

        public Dictionary<PerformanceCategories, PerformanceCategory> Categories
        {
            get { return categories; }
        }

        public PerformanceLevel Level
        {
            get
            {
                // Takes the highest level across all categories; with no categories the result
                // stays Unknown.
                PerformanceLevel level = PerformanceLevel.Unknown;
                foreach (var category in Categories.Values)
                {
                    if (category.Level > level)
                        level = category.Level;
                }
                return level;
            }
        }

        /// <summary>
        /// A missing category is created with level Unknown on first request, so callers always get
        /// an entry they can update in place.
        /// </summary>
        public PerformanceCategory GetCategory(PerformanceCategories category)
        {
            if (!Categories.ContainsKey(category))
            {
                Categories.Add(category, new PerformanceCategory
                {
                    Level = PerformanceLevel.Unknown
                });
            }
            return Categories[category];
        }

        /// <summary>
        /// Performance Items
        /// </summary>
        public PerformanceItem Item
        {
            // Only items recorded at the overall worst level are reported. Example: Networking at
            // Error, with Bandwidth flagged at Error and RoundTrip at Warning, gives Level Error
            // and Item Bandwidth alone.
            get
            {
                PerformanceItem item = PerformanceItem.None;
                foreach (var category in Categories.Values)
                {
                    item |= category.GetItem(this.Level);
                }
                return item;
            }
        }

        /// <summary>
        /// <para>Raw data in which evaluation was based on</para>
        /// </summary>
        public PerformanceRawData Data { get { return data; } set { data = value; } }
    }
}
