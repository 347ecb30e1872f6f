/*
 * Writes a fixed set of string values under HKEY_LOCAL_MACHINE when xUnit builds the shared
 * fixture, and deletes those same values when it disposes it, so every test in the collection sees
 * one registry state.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace EvteTo.Horizon.Tests
{
   /// <summary>
   /// PerformanceConfiguration reads its policies once per process, so every test that reaches it
   /// is in this collection and the policies below are in the registry before the first read.
   /// </summary>
   public sealed class PolicyFixture : IDisposable
   {
      public const string PolicyKey = @"SOFTWARE\Policies\EvteTo, Inc.\EvteTo VDM\Agent\perfTracker";
      public const string OptionKey = @"SOFTWARE\EvteTo, Inc.\EvteTo VDM\Agent\perfTracker";

      /// <summary>
      /// Each row holds key path, value name and data, all written as REG_SZ strings.
      /// </summary>
      private static readonly string[,] Policies =
      {
         { PolicyKey, "WarningBlastLatencyValue", "999" },
         { PolicyKey, "ErrorBlastLatencyValue", "80" },
         { PolicyKey, "EnableNotifications", "1" },
         { OptionKey, "WarningBlastLatencyValue", "40" },
         { OptionKey, "DataCollectionFrequency", "1" },
         { OptionKey, "WarningBlastLossValue", "not a number" },
         { OptionKey, "ErrorPCoIPLossValue", "1.5" },
      };

      public PolicyFixture()
      {
         for (int i = 0; i < Policies.GetLength(0); i++)
         {
            // CreateSubKey opens or creates the key, so a rerun overwrites earlier values.
            using (var key = Registry.LocalMachine.CreateSubKey(Policies[i, 0]))
            {
               key.SetValue(Policies[i, 1], Policies[i, 2]);
            }
         }
      }

      public void Dispose()
      {
         for (int i = 0; i < Policies.GetLength(0); i++)
         {
            using (var key = Registry.LocalMachine.OpenSubKey(Policies[i, 0], true))
            {
               // A missing key leaves key null and skips the call; false makes DeleteValue ignore
               // a missing value instead of throwing.
               key?.DeleteValue(Policies[i, 1], false);
            }
         }
      }
   }

   [CollectionDefinition("Policies")]
   public class PolicyCollection : ICollectionFixture<PolicyFixture>
   {
   }
}
