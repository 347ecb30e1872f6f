/*
 * Turns a Session into the rows of the session details view, each a localized title and a display
 * string for one broker or client property. SessionViewModel keeps a reference to the session and
 * builds a fresh list through Row on every read of Rows. Row maps booleans, enums and missing
 * values to display text, and Protocol passes the session's protocol straight through. Nothing is
 * cached, so a read after the session changes shows its current details.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using EvteTo.Horizon.Agent.Performance;
using EvteTo.Horizon.PerformanceTracker.Properties;

namespace EvteTo.Horizon.PerformanceTracker.ViewModels
{
    /// <summary>
    /// One row of the session details: a property's title and its value.
    /// </summary>
    public class SessionDetail
    {
        /// <summary>
        /// The localized title, taken from the resources.
        /// </summary>
        public string Property { get; set; }
        /// <summary>
        /// When built by Row this is never null or empty, because a missing value becomes the
        /// NotAvailable text.
        /// </summary>
        public string Detail { get; set; }
    }

    /// <summary>
    /// View model of the session details. The rows are read from the session each time they are
    /// shown, since a session change replaces its client and broker details.
    /// </summary>
    public class SessionViewModel
    {
        /// <summary>
        /// Kept by reference, so Protocol and Rows read the session as it is at each call.
        /// </summary>
        private readonly Session session;

        public SessionViewModel(Session session)
        {
            this.session = session;
        }

        public ProtocolTypes Protocol
        {
            // Read on each get; the class raises no change notification, so a view sees a new
            // protocol only when it reads this again.
            get { return session.Protocol; }
        }

        /// <summary>
        /// Each get allocates a new list of 35 rows in a fixed order: the 8 broker rows first, then
        /// the 27 client rows.
        /// </summary>
        public IList<SessionDetail> Rows
        {
            get
            {
                // A session without broker or client details still yields every row. A freshly
                // constructed info object is used instead, so each row shows that object's default
                // value, and Row turns a null or empty default into N/A.
                var broker = session.Broker ?? new Session.BrokerInfo();
                var client = session.Client ?? new Session.ClientInfo();
                return new List<SessionDetail>
                {
                    Row(Resources.Session_Broker_DNS, broker.DNS),
                    Row(Resources.Session_Broker_Domain, broker.Domain),
                    Row(Resources.Session_Broker_GatewayType, broker.Gateway),
                    Row(Resources.Session_Broker_GatewayLocation, broker.GatewayLocation),
                    Row(Resources.Session_Broker_RemoteIPAddress, broker.RemoteIPAddress),
                    Row(Resources.Session_Broker_Tunneled, broker.Tunneled),
                    Row(Resources.Session_Broker_URL, broker.URL),
                    Row(Resources.Session_Broker_User, broker.User),
                    Row(Resources.Session_Client_Type, client.Type),
                    Row(Resources.Session_Client_SessionType, client.SessionType),
                    Row(Resources.Session_Client_Machine, client.Machine),
                    Row(Resources.Session_Client_MachineDomain, client.MachineDomain),
                    Row(Resources.Session_Client_MachineFQDN, client.MachineFQDN),
                    Row(Resources.Session_Client_IPAddress, client.IPAddress),
                    Row(Resources.Session_Client_MACAddress, client.MACAddress),
                    Row(Resources.Session_Client_LoggedOnDomainName, client.LoggedOnDomainName),
                    Row(Resources.Session_Client_LoggedOnFQDN, client.LoggedOnFQDN),
                    Row(Resources.Session_Client_Language, client.Language),
                    Row(Resources.Session_Client_TZID, client.TZID),
                    Row(Resources.Session_Client_WindowsTimezone, client.WindowsTimezone),
                    Row(Resources.Session_Client_DisplayNumber, client.DisplaysNumberToString),
                    Row(Resources.Session_Client_DisplaysSystemDpi, client.DisplaysSystemDpi),
                    Row(Resources.Session_Client_KeyboardLayout, client.KeyboardLayout),
                    Row(Resources.Session_Client_KeyboardLanguage, client.KeyboardLanguage),
                    Row(Resources.Session_Client_KeyboardType, client.KeyboardType),
                    Row(Resources.Session_Client_KeyboardSubType, client.KeyboardSubType),
                    Row(Resources.Session_Client_KeyboardNumberKeys, client.KeyboardNumberKeys),
                    Row(Resources.Session_Client_KeyboardNumberFunctionKeys, client.KeyboardNumberFunctionKeys),
                    Row(Resources.Session_Client_KeyboardNumberIndicators, client.KeyboardNumberIndicators),
                    Row(Resources.Session_Client_KeyboardScanCodeMode, client.KeyboardScanCodeMode),
                    Row(Resources.Session_Client_KeyDelayToRepeat, client.KeyDelayToRepeat),
                    Row(Resources.Session_Client_KeyboardKeyRepeatRate, client.KeyboardKeyRepeatRate),
                    Row(Resources.Session_Client_MouseIdentifier, client.MouseIdentifier),
                    Row(Resources.Session_Client_MouseNumberButtons, client.MouseNumberButtons),
                    Row(Resources.Session_Client_MouseSampleRate, client.MouseSampleRate),
                };
            }
        }

        /// <summary>
        /// Booleans show as the localized True/False, enums as their Description, a missing value
        /// as N/A.
        /// </summary>
        private static SessionDetail Row(string property, object value)
        {
            string detail;
            // A nullable bool that has a value is boxed as a plain bool, so it is caught here too;
            // a null one falls through to the last branch and becomes N/A.
            if (value is bool)
            {
                detail = (bool)value ? Resources.Boolean_True : Resources.Boolean_False;
            }
            else if (value is Enum)
            {
                // The field is looked up by the name ToString gives. A value that is not a single
                // named member, such as an undefined number like 7 or a flags combination like "A,
                // B", has no such field, so GetField returns null and the ToString text is shown.
                var field = value.GetType().GetField(value.ToString());
                var description = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
                // A member without a Description attribute also shows its plain name.
                detail = description?.Description ?? value.ToString();
            }
            else
            {
                // A null value stays null here, and both null and empty text are replaced by
                // NotAvailable below.
                detail = value?.ToString();
            }

            return new SessionDetail { Property = property, Detail = string.IsNullOrEmpty(detail) ? Resources.NotAvailable : detail };
        }
    }
}
