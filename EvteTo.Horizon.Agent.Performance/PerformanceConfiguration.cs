/*
 * Loads performance-tracking settings from two registry keys under HKEY_LOCAL_MACHINE and exposes
 * them as typed values with built-in defaults. The static constructor creates a single instance,
 * which reads the policy key and then the option key into the policies table. Each known value
 * name found there overwrites the stored value. Getters convert stored values on demand and fall
 * back to each entry's default when a value is absent or does not parse. The threshold tables for
 * the two protocols are built from these values on first access and then cached. Percentages
 * become fractions and the Kb figures are multiplied by 1000.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;
using EvteTo.Horizon.Common.TraceLog;

namespace EvteTo.Horizon.Agent.Performance
{
    /// <summary>
    /// PerformanceConfiguration is a singleton to load and maintain GPO configurations,
    /// including the following:
    /// 1-Collection Frequency
    /// 2-Notification Options
    /// 3-Thresholds for PCoIP and Blast
    /// </summary>
    public class PerformanceConfiguration
    {
        /// <summary>
        /// The one shared instance, assigned once in the static constructor and returned by
        /// Current.
        /// </summary>
        private static PerformanceConfiguration current;

        #region registry policies for perfTracker
        private const string GPO_DataCollectionFrequency = "DataCollectionFrequency"; // In Seconds
        private const string GPO_EnableNotifications = "EnableNotifications";
        private const string GPO_NotificationAutoHideTime = "NotificationsAutoHideTime"; // In Seconds
        private const string GPO_NotificationInterval = "NotificationsInterval"; // coefficient of the DataCollectionFrequency
        private const string GPO_PCoIPLatencyWarningValue = "WarningPCoIPLatencyValue"; // In ms
        private const string GPO_PCoIPLatencyErrorValue = "ErrorPCoIPLatencyValue"; // In ms
        private const string GPO_PCoIPLossWarningValue = "WarningPCoIPLossValue"; // In %
        private const string GPO_PCoIPLossErrorValue = "ErrorPCoIPLossValue"; // In %
        private const string GPO_PCoIPBandwidthKbErrorValue = "ErrorPCoIPBandwidthKbValue"; // In Kb
        private const string GPO_PCoIPBandwidthKbWarningValue = "WarningPCoIPBandwidthKbValue"; // In Kb

        private const string GPO_BlastLatencyWarningValue = "WarningBlastLatencyValue";  // In ms
        private const string GPO_BlastLatencyErrorValue = "ErrorBlastLatencyValue"; // In ms
        private const string GPO_BlastLossWarningValue = "WarningBlastLossValue"; // In %
        private const string GPO_BlastLossErrorValue = "ErrorBlastLossValue"; // In %
        private const string GPO_BlastBandwidthKbErrorValue = "ErrorBlastBandwidthKbValue"; // In Kb
        private const string GPO_BlastBandwidthKbWarningValue = "WarningBlastBandwidthKbValue"; // In Kb
        #endregion

        /// <summary>
        /// Every known setting starts with a null Value and a default; Load fills in Value. Names
        /// not in this table are logged and ignored. The loss defaults are decimal strings,
        /// converted with the invariant culture when no registry value parses.
        /// </summary>
        private Dictionary<string, GPO> policies = new Dictionary<string, GPO>(){
            {GPO_DataCollectionFrequency,   new GPO(null, 5) },
            {GPO_EnableNotifications,       new GPO(null, 0) },
            {GPO_NotificationAutoHideTime,  new GPO(null, 10) },
            {GPO_NotificationInterval,      new GPO(null, 30) },

            {GPO_PCoIPLatencyWarningValue,  new GPO(null, 100) },
            {GPO_PCoIPLatencyErrorValue,    new GPO(null, 250) },
            {GPO_PCoIPLossWarningValue,     new GPO(null, "0.5") },
            {GPO_PCoIPLossErrorValue,       new GPO(null, "2") },
            {GPO_PCoIPBandwidthKbErrorValue,       new GPO(null, 512) },
            {GPO_PCoIPBandwidthKbWarningValue,       new GPO(null, 1500) },

            {GPO_BlastLatencyWarningValue,  new GPO(null, 100) },
            {GPO_BlastLatencyErrorValue,    new GPO(null, 300) },
            {GPO_BlastLossWarningValue,     new GPO(null, "2") },
            {GPO_BlastLossErrorValue,       new GPO(null, "10") },
            {GPO_BlastBandwidthKbErrorValue,        new GPO(null, 512) },
            {GPO_BlastBandwidthKbWarningValue,     new GPO(null, 1500) }
        };

        readonly string policyRegistryKey = "SOFTWARE\\Policies\\EvteTo, Inc.\\EvteTo VDM\\Agent\\perfTracker";
        readonly string optionRegistryKey = "SOFTWARE\\EvteTo, Inc.\\EvteTo VDM\\Agent\\perfTracker";
        private Dictionary<PerformanceLevel, PerformanceThreshold> pcoipThresholdValues = null;
        private Dictionary<PerformanceLevel, PerformanceThreshold> blastThresholdValues = null;

        /// <summary>
        /// Runs once, before the class is first used, so Current is ready on first access.
        /// </summary>
        static PerformanceConfiguration()
        {
            if (current == null)
            {
                current = new PerformanceConfiguration();
            }
        }

        /// <summary>
        /// The option key is read after the policy key, so when both hold a value of the same name,
        /// the option key's value is the one kept.
        /// </summary>
        private PerformanceConfiguration()
        {
            Load(policyRegistryKey);
            Load(optionRegistryKey);
        }

        /// <summary>
        /// Load GPO from GPO registry entry
        /// </summary>
        public void Load(string subKeyPath)
        {
            // Any exception while reading is logged and swallowed. Settings read before the
            // failure keep their new values; the rest keep what they had.
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKeyPath))
                {
                    if (key != null)
                    {
                        foreach (var name in key.GetValueNames())
                        {
                            var value = key.GetValue(name);
                            if (policies.ContainsKey(name))
                            {
                                // Stored as whatever object the registry returns, for example an
                                // int for a DWORD value or a string for a string value. Conversion
                                // happens later, in ConvertToInt or ConvertToDouble.
                                policies[name].Value = value;
                                TraceLog.TraceInformation("GPO: {0} {1}", name, value);
                            }
                            else
                            {
                                TraceLog.TraceInformation("Ignoring unknown GPO: {0} {1}", name, value);
                            }
                        }
                    }
                    else
                    {
                        TraceLog.TraceInformation("Unable to open registry: {0}", subKeyPath);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceLog.TraceException(ex);
            }
        }

        public static PerformanceConfiguration Current
        {
            get { return current; }
        }

        /// <summary>
        /// Notifications are enabled by a non-zero EnableNotifications policy.
        /// </summary>
        public bool IsNotificationEnabled
        {
            get
            {
                return ConvertToInt(GPO_EnableNotifications) != 0;
            }
        }

        public bool IsLevelGaugeEnabled
        {
            // Fixed to false; no setting controls it.
            get { return false; }
        }

        public int DataCollectionFrequency
        {
            // In seconds; the monitor multiplies this by 1000 to set its timer interval.
            get { return ConvertToInt(GPO_DataCollectionFrequency);  }
            private set {
                policies[GPO_DataCollectionFrequency].Value = value;
            }
        }

        public int NotificationsAutoHideTime
        {
            // Stored in seconds and returned in milliseconds: the default 10 becomes 10000.
            get { return ConvertToInt(GPO_NotificationAutoHideTime) * 1000; }
        }

        public int NotificationInterval
        {
            // The stored value is a multiplier of the collection frequency, so the result is in
            // seconds. With the defaults 30 and 5 it is 150.
            get { return ConvertToInt(GPO_NotificationInterval) * DataCollectionFrequency; }
        }

        public Dictionary<PerformanceLevel, PerformanceThreshold> PCoIPThresholdValues
        {
            get
            {
                // Built once and cached, so a Load call made after the first read does not change
                // these thresholds. Loss percentages become fractions (0.5 becomes 0.005), and Kb
                // bandwidth is multiplied by 1000 (1500 becomes 1,500,000).
                if (pcoipThresholdValues == null)
                {
                    pcoipThresholdValues = new Dictionary<PerformanceLevel, PerformanceThreshold>();                    
                    pcoipThresholdValues.Add(PerformanceLevel.Warning, new PerformanceThreshold
                    {
                        {PerformanceItem.RoundTrip,  ConvertToInt(GPO_PCoIPLatencyWarningValue)},
                        {PerformanceItem.PacketLoss, ConvertToDouble(GPO_PCoIPLossWarningValue)* 0.01},
                        {PerformanceItem.Bandwidth, ConvertToInt(GPO_PCoIPBandwidthKbWarningValue) * 1000 }
                    });
                    pcoipThresholdValues.Add(PerformanceLevel.Error, new PerformanceThreshold
                    {
                        {PerformanceItem.RoundTrip,  ConvertToInt(GPO_PCoIPLatencyErrorValue)},
                        {PerformanceItem.PacketLoss, ConvertToDouble(GPO_PCoIPLossErrorValue) * 0.01},
                        {PerformanceItem.Bandwidth, ConvertToInt(GPO_PCoIPBandwidthKbErrorValue) * 1000 }
                    });
                }
                return pcoipThresholdValues;
            }
        }

        public Dictionary<PerformanceLevel, PerformanceThreshold> BlastThresholdValues
        {
            get
            {
                // Built and cached the same way as the PCoIP table, from the Blast settings. With
                // the defaults, the Error round trip is 300 and the Error loss fraction is 0.1.
                if (blastThresholdValues == null)
                {
                    blastThresholdValues = new Dictionary<PerformanceLevel, PerformanceThreshold>();
                    blastThresholdValues.Add(PerformanceLevel.Warning, new PerformanceThreshold
                    {
                        {PerformanceItem.RoundTrip, ConvertToInt(GPO_BlastLatencyWarningValue)},
                        {PerformanceItem.PacketLoss, ConvertToDouble(GPO_BlastLossWarningValue) * 0.01},
                        {PerformanceItem.Bandwidth, ConvertToInt(GPO_BlastBandwidthKbWarningValue) * 1000 }
                    });
                    blastThresholdValues.Add(PerformanceLevel.Error, new PerformanceThreshold
                    {
                        {PerformanceItem.RoundTrip, ConvertToInt(GPO_BlastLatencyErrorValue)},
                        {PerformanceItem.PacketLoss, ConvertToDouble(GPO_BlastLossErrorValue) * 0.01},
                        {PerformanceItem.Bandwidth, ConvertToInt(GPO_BlastBandwidthKbErrorValue) * 1000 }
                    });
                }
                return blastThresholdValues;
            }
        }

        /// <summary>
        /// Parses the value's text as an int. A missing value, or text that is not a whole number
        /// such as 2.5, falls back to the default, so a bad setting does not throw here.
        /// </summary>
        private int ConvertToInt(string key)
        {
            var gpo = policies[key];
            int v = 0; // Default value
            if (gpo.Value != null && int.TryParse(gpo.Value.ToString(), out v))
                return v;
            return Convert.ToInt32(gpo.DefaultValue);
        }

        private double ConvertToDouble(string key)
        {
            var gpo = policies[key];
            double v = 0; // Default value
            // Policy text is read with the invariant culture, so "0.5" means one half whatever
            // the locale's decimal separator.
            if (gpo.Value != null && double.TryParse(gpo.Value.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out v))
                return v;
            // Fallback for a missing or unparsable value; defaults given as strings such as 0.5
            // are also read with the invariant culture.
            return Convert.ToDouble(gpo.DefaultValue, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Pairs the value read from the registry, which stays null until one is found, with the
        /// value used when it is absent or unparsable.
        /// </summary>
        private class GPO
        {
            public object Value { get; set; }
            public object DefaultValue { get; set; }

            public GPO(object value, object defValue)
            {
                Value = value;
                DefaultValue = defValue;
            }
        }
    }
}
