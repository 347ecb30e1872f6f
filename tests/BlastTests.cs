/*
 * Checks the monitor for ProtocolTypes.Blast by writing an agent status file whose path is passed
 * through the WAVE_STATUS_FILE variable. It also checks the order in which WaveEnvironment finds
 * the wave library directory. MachineValue sets an HKLM value under BlastKey for one using block
 * and puts the earlier value back on disposal. The Policies collection keeps these tests from
 * running in parallel with MonitorTests, which reads the same machine-wide state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EvteTo.Horizon.Agent.Performance;
using EvteTo.Horizon.WaveLib.Net;
using Microsoft.Win32;
using Xunit;

namespace EvteTo.Horizon.Tests
{
   /// <summary>
   /// Runs through the stand-in wavedll.dll (stubs/run.sh preloads it); its status file stands for
   /// the running Blast agent.
   /// </summary>
   [Collection("Policies")]
   public class BlastTests
   {
      private const string BlastKey = @"SOFTWARE\EvteTo, Inc.\EvteTo Blast";

      /// <summary>
      /// Sets a value under HKLM and puts back what was there when disposed.
      /// </summary>
      private sealed class MachineValue : IDisposable
      {
         private readonly string key, name;
         /// <summary>
         /// Null when the value was absent; Dispose then deletes the value instead of restoring
         /// one.
         /// </summary>
         private readonly object old;

         public MachineValue(string key, string name, string value)
         {
            this.key = key;
            this.name = name;
            using (var k = Registry.LocalMachine.CreateSubKey(key))
            {
               old = k.GetValue(name);
               // A null value removes the name, and DeleteValue with false does not throw when the
               // name is already missing.
               if (value == null) k.DeleteValue(name, false); else k.SetValue(name, value);
            }
         }

         public void Dispose()
         {
            using (var k = Registry.LocalMachine.CreateSubKey(key))
            {
               if (old == null) k.DeleteValue(name, false); else k.SetValue(name, old);
            }
         }
      }

      [Fact]
      public void BlastMonitorReadsTheAgentStatusAndRatesItByTheBlastThresholds()
      {
         // A fresh GUID in the name keeps runs from sharing a status file.
         var statusFile = Path.Combine(Path.GetTempPath(), "wave-status-" + Guid.NewGuid().ToString("N"));
         Environment.SetEnvironmentVariable("WAVE_STATUS_FILE", statusFile);
         File.WriteAllLines(statusFile, new[]
         {
            "session.bandwidthBytesPerSecond=250000", "session.rttSeconds=0.05", "session.packetLossPercent=1.5",
            "encoder.encoderName=H264", "encoder.frameInterval=0.04", "encoder.throughput=1000",
            "transport.primaryProtocol=1", "transport.secondaryProtocol=2",
         });

         var updates = new List<Performance>();
         // Points the install path at the temp directory for the monitor's lifetime.
         using (new MachineValue(BlastKey, "InstallPath", Path.GetTempPath()))
         using (var monitor = new PerformanceMonitor(new Session { Protocol = ProtocolTypes.Blast }))
         {
            monitor.PerformanceUpdated += (s, perf) => { lock (updates) updates.Add(perf); };
            try
            {
               // Start raises one update before returning, and calling Stop right after keeps
               // timer ticks from adding more, so exactly one update is expected.
               Assert.True(monitor.Start());
               monitor.Stop();
               Assert.Single(updates);
               var data = updates[0].Data;
               // Readings are converted: 250,000 bytes/s × 8 = 2,000,000 bits/s, 0.05 s becomes 50
               // ms, 1.5 % becomes 0.015, and a 0.04 s frame interval becomes 25 fps.
               Assert.Equal(2000000, data.Networking.EstimatedBandwidth);
               Assert.Equal(50, data.Networking.RoundTrip.Value, 6);
               Assert.Equal(0.015, data.Networking.PacketLoss.Value, 6);
               Assert.Equal(TransportTypes.UDP, data.Networking.SecondaryTransportType);
               Assert.Equal("H264", data.Encoder.Encoder);
               Assert.Equal(25, data.Encoder.FramesPerSecond.Value, 6);
               // Rated with the policy thresholds asserted in MonitorTests. 50 ms lies between the
               // round-trip warning (40) and error (80) levels, 2,000,000 stays above the
               // 1,500,000 bandwidth warning, and 0.015 stays below the 0.02 loss warning, so only
               // RoundTrip is named.
               Assert.Equal(PerformanceLevel.Warning, updates[0].Level);
               Assert.Equal(PerformanceItem.RoundTrip, updates[0].Item);

               File.WriteAllLines(statusFile, new[] { "session.bandwidthBytesPerSecond=250000", "session.rttSeconds=0.01", "session.packetLossPercent=1.5", "transport.primaryProtocol=1" });
               Assert.True(monitor.Start());
               monitor.Stop();
               Assert.Equal(2, updates.Count);
               Assert.Null(updates[1].Data.Networking.PacketLoss);
               // 10 ms is under the 40 ms warning and bandwidth is unchanged, so the update is
               // rated Good.
               Assert.Equal(PerformanceLevel.Good, updates[1].Level);

               File.Delete(statusFile);
               // With no status file, Start still succeeds but raises no update.
               Assert.True(monitor.Start());
               monitor.Stop();
               Assert.Equal(2, updates.Count);
            }
            finally
            {
               File.Delete(statusFile);
            }
         }
      }

      [Fact]
      public void WaveDllDirectoryComesFromTheConfigThenTheRegistryThenTheDefault()
      {
         // The test writes the assembly's own config file and deletes it in the finally block.
         var configFile = typeof(WaveEnvironment).Assembly.Location + ".config";
         var suffix = Environment.Is64BitProcess ? WaveEnvironment.X64_WAVE_PATH : WaveEnvironment.X86_WAVE_PATH;
         try
         {
            using (new MachineValue(BlastKey, "InstallPath", null))
            {
               // With no registry value, the built-in default directory is used.
               Assert.Equal(WaveEnvironment.DEFAULT_WAVEDLL_PATH, WaveEnvironment.GetWaveDllDirectory());
            }
            using (new MachineValue(BlastKey, "InstallPath", "/opt/blast"))
            {
               Assert.Equal("/opt/blast", WaveEnvironment.GetWaveDllDirectory());

               File.WriteAllText(configFile, "<configuration><appSettings><add key=\"" + suffix + "\" value=\"wave\" /></appSettings></configuration>");
               // A config entry under the key for this process's bitness wins over the registry,
               // and its relative value is resolved against the config file's directory.
               Assert.Equal(Path.Combine(Path.GetDirectoryName(configFile), "wave"), WaveEnvironment.GetWaveDllDirectory());
            }
         }
         finally
         {
            File.Delete(configFile);
         }
      }
   }
}
