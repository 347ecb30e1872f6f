/*
 * Holds the display protocol and the client and broker details of the current Windows session,
 * read from the registry into properties tagged with SessionData attributes. Registry paths are
 * built from the process's session ID. Each load tries the per-user volatile key first and falls
 * back to the machine-wide key. Load reads the protocol, then replaces Client and Broker with
 * fresh objects. StartWatcher watches the per-user key, and on each change the session reloads
 * everything and raises SessionChanged; Dispose releases the watcher.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using EvteTo.Horizon.Agent.Performance.Utility;
using EvteTo.Horizon.Common.TraceLog;

namespace EvteTo.Horizon.Agent.Performance
{
    public class Session : IDisposable
    {
        /// <summary>
        /// Null until StartWatcher creates it; Dispose handles the null case.
        /// </summary>
        RegistryEventWatcher sessionDataWatcher = null;
        bool disposed = false;

        /// <summary>
        /// The only attributed property on Session itself, so loading this object reads just this
        /// value.
        /// </summary>
        [SessionData("ViewClient_Protocol")]
        public ProtocolTypes Protocol { get; set; }

        /// <summary>
        /// Read from the current process on each access; the constructor uses it to build both
        /// registry paths.
        /// </summary>
        public int SessionId
        {
            get
            {
                return Process.GetCurrentProcess().SessionId;
            }
        }

        public ClientInfo Client { get; set; }
        public BrokerInfo Broker { get; set; }
        public string LocalMachineKey { get; set; }
        public string CurrentUserKey { get; set; }

        /// <summary>
        /// Each property maps to the registry value named in its attribute; values absent from the
        /// key keep the property's default.
        /// </summary>
        public class BrokerInfo
        {
            [SessionData("ViewClient_Broker_DNS_Name")]
            public string DNS { get; set; }

            [SessionData("ViewClient_Broker_DomainName")]
            public string Domain { get; set; }

            [SessionData("ViewClient_Broker_GatewayType")]
            public string Gateway { get; set; }

            [SessionData("ViewClient_Broker_GatewayLocation")]
            public GatewayLocationTypes GatewayLocation { get; set; }

            [SessionData("ViewClient_Broker_Remote_IP_Address")]
            public string RemoteIPAddress { get; set; }

            [SessionData("ViewClient_Broker_Tunneled")]
            public bool Tunneled { get; set; }

            [SessionData("ViewClient_Broker_URL")]
            public string URL { get; set; }

            [SessionData("ViewClient_Broker_UserName")]
            public string User { get; set; }
        }

        public class ClientInfo
        {
            [SessionData("ViewClient_Client_ID")]
            public string ID { get; set; }

            [SessionData("ViewClient_Displays.Number")]
            public int DisplaysNumber { get; set; }

            /// <summary>
            /// Shows "-" when no display count was loaded or the count is 0.
            /// </summary>
            public string DisplaysNumberToString
            {
                get { return DisplaysNumber == 0 ? "-" : DisplaysNumber.ToString(); }
            }

            [SessionData("ViewClient_Displays.Topology")]
            public string DisplaysTopology { get; set; }

            [SessionData("ViewClient_Displays.TopologyV2")]
            public string DisplaysTopologyV2 { get; set; }

            [SessionData("ViewClient_IP_Address")]
            public string IPAddress { get; set; }

            [SessionData("ViewClient_Language")]
            public string Language { get; set; }

            [SessionData("ViewClient_MAC_Address")]
            public string MACAddress { get; set; }

            [SessionData("ViewClient_Machine_Name")]
            public string Machine { get; set; }

            [SessionData("ViewClient_Type")]
            public ClientTypes Type { get; set; }

            [SessionData("ViewClient_LoggedOn_Username")]
            public string User { get; set; }

            [SessionData("ViewClient_Launch_SessionType")]
            public SessionTypes SessionType { get; set; }

            [SessionData("ViewClient_TZID")]
            public string TZID { get; set; }

            [SessionData("ViewClient_Mouse.NumButtons")]
            public string MouseNumberButtons { get; set; }

            [SessionData("ViewClient_Keyboard.ScanCodeMode")]
            public string KeyboardScanCodeMode { get; set; }

            [SessionData("ViewClient_Mouse.SampleRate")]
            public string MouseSampleRate { get; set; }

            [SessionData("ViewClient_Keyboard.Layout")]
            public string KeyboardLayout { get; set; }

            [SessionData("ViewClient_Mouse.Identifier")]
            public string MouseIdentifier { get; set; }

            [SessionData("ViewClient_Keyboard.NumKeys")]
            public string KeyboardNumberKeys { get; set; }

            [SessionData("ViewClient_LoggedOn_Domainname")]
            public string LoggedOnDomainName { get; set; }

            [SessionData("ViewClient_Keyboard.NumFuncKeys")]
            public string KeyboardNumberFunctionKeys { get; set; }

            [SessionData("ViewClient_Keyboard.KeyDelayToRepeat")]
            public string KeyDelayToRepeat { get; set; }

            [SessionData("ViewClient_Machine_Domain")]
            public string MachineDomain { get; set; }

            [SessionData("ViewClient_Keyboard.SubType")]
            public string KeyboardSubType { get; set; }

            [SessionData("ViewClient_Machine_FQDN")]
            public string MachineFQDN { get; set; }

            [SessionData("ViewClient_Keyboard.Type")]
            public string KeyboardType { get; set; }

            [SessionData("ViewClient_Windows_Timezone")]
            public string WindowsTimezone { get; set; }

            [SessionData("ViewClient_Keyboard.KeyRepeatRate")]
            public string KeyboardKeyRepeatRate { get; set; }

            [SessionData("ViewClient_Keyboard.Language")]
            public string KeyboardLanguage { get; set; }

            [SessionData("ViewClient_Keyboard.NumIndicators")]
            public string KeyboardNumberIndicators { get; set; }

            [SessionData("ViewClient_LoggedOn_FQDN")]
            public string LoggedOnFQDN { get; set; }

            [SessionData("ViewClient_Displays.SystemDpi")]
            public string DisplaysSystemDpi { get; set; }

            /// <summary>
            /// Keeps "N/A" when the key has no launch ID, because LoadClientProperties starts from
            /// a new ClientInfo.
            /// </summary>
            [SessionData("ViewClient_Launch_ID")]
            public string LaunchID { get; set; } = "N/A";
        }

        public Session()
        {
            // For session 2, the paths end in SessionData\2 under the local machine hive and
            // Volatile Environment\2 under the current user hive.
            LocalMachineKey = string.Format(@"SOFTWARE\EvteTo, Inc.\EvteTo VDM\SessionData\{0}", SessionId);
            CurrentUserKey = string.Format(@"Volatile Environment\{0}", SessionId);
        }

        /// <summary>
        /// Client and Broker are replaced with new objects, so references taken earlier keep the
        /// old data.
        /// </summary>
        public void Load()
        {
            LoadProtocolType();
            LoadClientProperties();
            LoadBrokerProperties();
        }

        public void StartWatcher()
        {
            //monitor SessionData changed(Volatile Environment - CurrentUser) 
            try
            {
                // Only the per-user key is watched, so changes under the machine-wide key trigger
                // no reload. If creating or starting the watcher fails, the error is logged and
                // the session gets no change notifications.
                sessionDataWatcher = new RegistryEventWatcher(Registry.CurrentUser, CurrentUserKey);
                sessionDataWatcher.RegistryKeyChangedEvent += SessionDataRegistryChanged;

                sessionDataWatcher.Start();
            }
            catch (Exception ex)
            {
                TraceLog.TraceException(ex);
            }
        }

        ~Session()
        {
            // Runs only when Dispose was not called, and it leaves the watcher alone because other
            // managed objects may already be finalized.
            Dispose(false);
        }

        void SessionDataRegistryChanged(object sender, RegistryKeyChangedEventArgs e)
        {
            TraceLog.TraceInformation("SessionDataRegistryChanged: {0} was {1}", e.KeyPath, e.Action.ToString());

            // Reloading before raising the event lets handlers read the new values.
            Load();

            SessionChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler SessionChanged;

        void LoadProtocolType()
        {
            lock (this)
            {
                // LoadSessionData returns true only when at least one attributed value was found,
                // so a key that exists but lacks the protocol value also falls back to the machine
                // key. None is set explicitly when both miss, because otherwise the old value
                // would remain.
                if (!LoadSessionData(Registry.CurrentUser, CurrentUserKey, this) &&
                    !LoadSessionData(Registry.LocalMachine, LocalMachineKey, this))
                {
                    Protocol = ProtocolTypes.None;
                }

                TraceLog.TraceInformation("Session protocol is {0}", Protocol.ToString());
            }
        }

        void LoadBrokerProperties()
        {
            // The fallback is all-or-nothing: if the per-user key supplies any broker value, the
            // machine key is not read for the rest.
            Broker = new BrokerInfo();
            // Try to read the Cur based session data, if not jump the Machine based session data.
            if (!LoadSessionData(Registry.CurrentUser, CurrentUserKey, Broker))
            {
                LoadSessionData(Registry.LocalMachine, LocalMachineKey, Broker);
            }
        }

        void LoadClientProperties()
        {
            // Uses the same all-or-nothing fallback as the broker data; a fresh object means
            // values missing from the chosen key keep their defaults.
            Client = new ClientInfo();

            // Try to read the Cur based session data, if not jump the Machine based session data.
            if (!LoadSessionData(Registry.CurrentUser, CurrentUserKey, Client))
            {
                LoadSessionData(Registry.LocalMachine, LocalMachineKey, Client);
            }
        }

        public bool LoadSessionData(RegistryKey hiveKey, string subkey, Object obj)
        {
            // OpenSubKey opens the key read-only, and the using block closes it after reading; a
            // missing key returns false without touching obj.
            using (RegistryKey sessionKey = hiveKey.OpenSubKey(subkey))
            {
                if (sessionKey == null)
                {
                    return false;
                }
                return LoadSessionData(sessionKey, obj);
            }
        }

        bool LoadSessionData(RegistryKey sessionKey, Object obj)
        {
            // Only public instance properties are scanned, and nested objects are not followed, so
            // loading the Session itself does not fill Client or Broker.
            PropertyInfo[] propertyInfos = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            bool isGetValue = false;

            // Set the SessionData to corresponding attribute, which defined in SessionDataAttribute.Key
            foreach (PropertyInfo propertyInfo in propertyInfos)
            {
                var attrs = propertyInfo.GetCustomAttributes(typeof(SessionDataAttribute), false) as SessionDataAttribute[];
                if (attrs.Any())
                {
                    // The first attribute's Key names the registry value; if the value is missing,
                    // the property is left unchanged.
                    object val = sessionKey.GetValue(attrs[0].Key);
                    if (val != null)
                    {
                        try
                        {
                            // Convert the value type to what we need.
                            if (propertyInfo.PropertyType.IsEnum)
                            {
                                // ToEnumValue matches EnumKey attributes first and then enum names
                                // ignoring case; an unknown name throws and is caught below.
                                val = val.ToString().ToEnumValue(propertyInfo.PropertyType);
                            }
                            else if (propertyInfo.PropertyType == typeof(bool))
                            {
                                // Only "true" or "1", ignoring case, give true; any other text
                                // gives false.
                                val = string.Compare(val.ToString(), "true", true) == 0 || string.Compare(val.ToString(), "1", true) == 0;
                            }
                            else if (propertyInfo.PropertyType == typeof(int))
                            {
                                // A numeric value goes through its text form and back; non-numeric
                                // text throws and is caught below.
                                val = int.Parse(val.ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            TraceLog.TraceException(ex);
                            // Null is stored on a failed conversion; reflection turns that into
                            // the default value for enum, bool and int properties, and the value
                            // still counts as found.
                            val = null;
                        }

                        propertyInfo.SetValue(obj, val, null);
                        isGetValue = true;
                    }
                }
            }

            return isGetValue;
        }

        void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // The watcher is released only on explicit Dispose, and the disposed flag
                    // prevents a second release.
                    sessionDataWatcher?.Dispose();
                }

                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppresses finalization, since an explicit Dispose leaves the finalizer nothing to
            // do.
            GC.SuppressFinalize(this);
        }
    }
}
