using System;
using System.Threading;
using EvteTo.Horizon.Agent.Performance;

namespace EvteTo.Horizon.Agent.Performance.Example
{
   /// <summary>
   /// Joins the session and the monitor as the tracker's main view model does, without windows, and
   /// prints every rated update until the given number of seconds has passed.
   /// </summary>
   public static class Program
   {
      public static int Main(string[] args)
      {
         int seconds;
         if (args.Length != 1 || !int.TryParse(args[0], out seconds))
         {
            Console.Error.WriteLine("usage: EvteTo.Horizon.Agent.Performance.Example.exe <seconds>");
            return 2;
         }

         var session = new Session();
         session.Load();
         session.StartWatcher();

         var monitor = new PerformanceMonitor(session);
         monitor.PerformanceUpdated += (sender, perf) =>
            Console.WriteLine("{0:HH:mm:ss} {1} {2} {3} {4}", DateTime.Now, session.Protocol, perf.Level, perf.Item, perf.Data);

         Console.WriteLine("Protocol {0}, collecting every {1} s", session.Protocol, monitor.Configuration.DataCollectionFrequency);
         if (!monitor.Start())
         {
            Console.WriteLine("No performance provider for protocol {0}", session.Protocol);
         }

         Thread.Sleep(TimeSpan.FromSeconds(seconds));
         monitor.Stop();
         monitor.Dispose();
         return 0;
      }
   }
}
