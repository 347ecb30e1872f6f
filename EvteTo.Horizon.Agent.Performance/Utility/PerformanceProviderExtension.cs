/*
 * Helpers for Windows performance counters of the Process category. CreateCounter builds a counter
 * and takes one sample right away. GetInstanceName maps a process to its counter instance name: it
 * scans instances whose names start with the process name and compares each one's ID Process value
 * with the process id. GetInstanceNameForCurrentSession first picks a process with the given name
 * in the caller's Windows session, then delegates to GetInstanceName.
 */
using System;
using System.Linq;
using System.Diagnostics;

using EvteTo.Horizon.Common.TraceLog;

namespace EvteTo.Horizon.Agent.Performance.Utility
{
   internal static class PerformanceProviderExtension
   {
      public const string ProcessCategoryName = "Process";
      public const string ProcessIdCounterName = "ID Process";
      public const string ProcessMemoryCounterName = "Working Set - Private";
      public const string ProcessCPUTimeCounterName = "% Processor Time";

      public static PerformanceCounter CreateCounter(this IPerformanceProvider provider, string category, string counter, string instance)
      {
         PerformanceCounter perfCounter = new PerformanceCounter(category, counter, instance);
         // Based on KB 3025506, to collect the data for PerformanceCounter instance, first access to a PerformanceCounter will return zero.
         perfCounter.NextValue();
         // The caller owns the returned counter and must dispose it.
         return perfCounter;
      }

      public static Boolean GetInstanceName(Process process, out string instanceName)
      {
         var processCategory = new PerformanceCounterCategory(ProcessCategoryName);
         string[] instanceNames = processCategory.GetInstanceNames();
         foreach (string name in instanceNames)
         {
            // Processes sharing a name appear as name, name#1, name#2 and so on, so the prefix
            // match collects them all, and the id check below picks the right one.
            if (name.StartsWith(process.ProcessName))
            {
               try
               {
                  // Opened read-only; the RawValue of ID Process is the id of the process behind
                  // that instance.
                  using (var idCounter = new PerformanceCounter(ProcessCategoryName, ProcessIdCounterName, name, true))
                  {
                     if (process.Id == (int)idCounter.RawValue)
                     {
                        instanceName = name;
                        TraceLog.TraceInformation("Instance name in [{0}] is [{1}]", ProcessCategoryName, instanceName);
                        return true;
                     }
                  }
               }
               catch (Exception e)
               {
                  // A failure here skips only this instance name, and the scan goes on.
                  TraceLog.TraceException(e);
               }
            }
         }
         instanceName = null;
         return false;
      }

      public static Boolean GetInstanceNameForCurrentSession(string processName, out string instanceName)
      {
         var sid = Process.GetCurrentProcess().SessionId;
         // Only the first process with that name in this session is considered; with none, the
         // result is false and the name is null.
         Process process = Process.GetProcessesByName(processName).FirstOrDefault(p => p.SessionId == sid);

         if (process != null)
         {
            return GetInstanceName(process, out instanceName);
         }

         instanceName = null;
         return false;
      }
   }
}
