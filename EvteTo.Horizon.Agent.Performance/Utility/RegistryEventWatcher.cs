using Microsoft.Win32;
using System;
using System.Management;
using System.Security.Principal;

using EvteTo.Horizon.Common.TraceLog;

namespace EvteTo.Horizon.Agent.Performance.Utility
{
   #region RegistryKeyChangedEventArgs class/enum
   internal class RegistryKeyChangedEventArgs : EventArgs
   {
      public RegistryAction Action { get; private set; }
      public string Hive { get; private set; }
      public string KeyPath { get; private set; }
      public DateTime TimeCreated { get; private set; }

      public RegistryKeyChangedEventArgs(ManagementBaseObject e, RegistryAction action)
      {
         Action = action;
         Hive = e.Properties["Hive"].Value as string;
         KeyPath = e.Properties["KeyPath"].Value as string;
         // TIME_CREATED counts 100ns ticks since 1601, while DateTime ticks start at year 1, so
         // 1600 years are added.
         TimeCreated = new DateTime((long)(UInt64)e.Properties["TIME_CREATED"].Value, DateTimeKind.Utc).AddYears(1600);
      }

      public enum RegistryAction
      {
         Created,
         Modified,
         Deleted
      }
   }
   #endregion

   #region RegistryEventWatcher
   /// <summary>
   /// Watches one registry key through WMI RegistryKeyChangeEvent. When the key is missing, it
   /// watches the nearest existing ancestor instead and re-targets as keys appear or vanish.
   /// </summary>
   internal class RegistryEventWatcher : ManagementEventWatcher
   {

      private string currentKeyPath;
      
      public RegistryKey Hive { get; private set; }
      public string KeyPath { get; private set; }

      public RegistryKey Key { get; private set; }
      public event EventHandler<RegistryKeyChangedEventArgs> RegistryKeyChangedEvent;

      /// <summary>
      /// Creates an event watcher on a registry key.
      /// </summary>
      /// <param name="hive">The hive in which the watched key lives.</param>
      /// <param name="keyPath">The path of the key, relative to the hive.</param>
      public RegistryEventWatcher(RegistryKey hive, string keyPath)
      {
         // WMI registry events cannot watch HKEY_CURRENT_USER directly, so the key is mapped to
         // HKEY_USERS under the current user's SID.
         if (Object.ReferenceEquals(hive, Registry.CurrentUser))
         {
            this.Hive = Registry.Users;
            this.KeyPath = WindowsIdentity.GetCurrent().User.Value + "\\" + keyPath;
         }
         else
         {
            this.Hive = hive;
            this.KeyPath = keyPath;
         }

         this.EventArrived += new EventArrivedEventHandler(RegistryEventArrived);

         // Scope and Query are set when the event watcher is about to be started, since the key may not
         // exist at the time this instance is created.
      }

      /// <summary>
      /// The event carries no change type, so the key is reopened to tell whether it was created,
      /// modified or deleted.
      /// </summary>
      private void RegistryEventArrived(object sender, EventArrivedEventArgs e)
      {
         // want to make sure the key still exists, so first open it
         Boolean keyMissing = true;
         var key = Hive?.OpenSubKey(currentKeyPath);
         if (key != null)
         {
            keyMissing = false;
            key.Close();
         }

         // Handle the situations that the parent keys ere created or deleted
         if (0 != string.Compare(KeyPath, currentKeyPath, true))
         {
            if (keyMissing)
            {
               TraceLog.TraceInformation("The current registry key '{0}' was deleted or can't read.", currentKeyPath);

               // If the current key was deleted, we just restart the watcher and we shoule find the parent key
               this.Restart();
            }
            else
            {
               // If the current key exists, we restart the watcher to find KeyPath exist or not
               key = Hive.OpenSubKey(KeyPath);
               if (key != null)
               {
                  // Current parent key is not the final one, the final key was created
                  key.Close();

                  TraceLog.TraceInformation("The registry key '{0}' was created.", KeyPath);
                  this.Restart();

                  // Notify the registry was created
                  RegistryKeyChangedEvent?.Invoke(this, new RegistryKeyChangedEventArgs(e.NewEvent, RegistryKeyChangedEventArgs.RegistryAction.Created));
               }
               else
               {
                  // A key between the current one and KeyPath may have been created, so the
                  // watcher moves down to the nearest existing key.
                  this.Restart();
               }
            }

            return;
         }

         // The watched key is the target itself and it can no longer be opened, so it is reported
         // as deleted and the watcher falls back to a parent key.
         if (keyMissing)
         {
            // The final key was deleted
            TraceLog.TraceInformation("The registry key '{0}' was deleted or can't read.", KeyPath);
            this.Restart();

            // Notify the registry was deleted
            RegistryKeyChangedEvent?.Invoke(this, new RegistryKeyChangedEventArgs(e.NewEvent, RegistryKeyChangedEventArgs.RegistryAction.Deleted));
            return;
         }

         TraceLog.TraceInformation("The registry key '{0}' was modified.", KeyPath);
         // Notify the registry is modified.
         RegistryKeyChangedEvent?.Invoke(this, new RegistryKeyChangedEventArgs(e.NewEvent, RegistryKeyChangedEventArgs.RegistryAction.Modified));
      }

      /// <summary>
      /// Starts the registry event watcher. Can fail if the given hive/key combination cannot be opened (e.g.
      /// if it does not exist).
      /// </summary>
      public new void Start()
      {
         Start(this.KeyPath);
      }

      public new void Stop()
      {
         if (this.Key != null)
         {
            this.Key.Close();
            this.Key = null;
         }
         base.Stop();
      }

      /// <summary>
      /// Errors are logged and swallowed because this runs on the WMI event thread. If the start
      /// fails, the watcher stays stopped.
      /// </summary>
      void Restart()
      {
         try
         {
            this.Stop();
            this.Start();
         }
         catch (Exception ex)
         {
            // Catch the exception when starting a registry event watcher
            TraceLog.TraceException(ex);
         }
      }

      /// <summary>
      /// Throws ArgumentException when neither the key nor any ancestor can be opened.
      /// </summary>
      private void Start(string keyPath)
      {
         // Find an existing parent key by given keypath, also update the KeyPath to be the parent key path
         this.Key = TryOpenParentKey(keyPath, out currentKeyPath);

         if (this.Key != null)
         {
            TraceLog.TraceInformation("Starting: {0}", currentKeyPath);
            // WQL string literals need backslashes doubled and single quotes escaped. For example,
            // "A\B" becomes "A\\B".
            string query = "SELECT * FROM RegistryKeyChangeEvent WHERE Hive='" + this.Hive.Name + "' AND KeyPath='" + currentKeyPath.Replace("\\", "\\\\").Replace("'", "\\'") + "'";

            this.Scope = new ManagementScope("\\\\.\\root\\default");
            this.Query = new WqlEventQuery(query);
            base.Start();
         }
         else
         {
            var e = new ArgumentException(string.Format("Failed to open registry key {0}\\{1} or its parent.", this.Hive.Name, this.KeyPath));
            TraceLog.TraceError("Failed to start registry watcher for {0}: {1}", KeyPath, e.ToString());
            throw e;
         }
      }

      /// <summary>
      /// Walks up one path segment at a time. For example, "A\B\C" tries "A\B\C", then "A\B", then
      /// "A", and returns null with an empty path if all of them fail.
      /// </summary>
      private RegistryKey TryOpenParentKey(string keyPath, out string keyPathToMonitor)
      {
         keyPathToMonitor = keyPath;
         if (Hive == null)
         {
            throw new ArgumentException("Invalid argument 'Hive'");
         }

         RegistryKey openedKey = null;
         while (!string.IsNullOrEmpty(keyPathToMonitor))
         {
            openedKey = this.Hive.OpenSubKey(keyPathToMonitor);
            if (openedKey != null)
            {
               break;
            }
            // in case of failure, get keypath for parent key
            int separatorIndex = keyPathToMonitor.LastIndexOf('\\');
            keyPathToMonitor = separatorIndex < 0 ? string.Empty : keyPathToMonitor.Substring(0, separatorIndex);
         }

         return openedKey;
      }

      /// <summary>
      /// Overrides the base Dispose, so the opened key is released however the watcher is disposed.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         base.Dispose(disposing);
         
         if (this.Key != null)
         {
            this.Key.Dispose();
            this.Key = null;
         }
      }
   }
   #endregion
}
