/*
 * Tests tracker code that runs without WPF: AsyncFileTraceLog and BandwidthDataFormat. The file
 * test clears the per-user temp folder, traces through the static TraceLog into a log capped at
 * 600 bytes, shuts the log down, and then reads the files back to check the header, the escaping,
 * the move to a "-1" file and which file is current. The bandwidth test checks how the unit is
 * chosen from the value, from a second throughput argument, or from a named unit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EvteTo.Horizon.Common.TraceLog;
using EvteTo.Horizon.PerformanceTracker.Converters;
using EvteTo.Horizon.PerformanceTracker.Log;
using Xunit;

namespace EvteTo.Horizon.Tests
{
   /// <summary>
   /// The parts of the tracker that run without WPF.
   /// </summary>
   public class TrackerTests
   {
      [Fact]
      public void FileTraceLogWritesEscapedLinesAndMovesToANumberedFileWhenFull()
      {
         // The log creates its folder; one it did not create is checked through ACLs, which Mono
         // does not offer.
         var folder = TraceLog.GetEvteToUserTempFolder();
         if (Directory.Exists(folder))
         {
            Directory.Delete(folder, true);
         }
         try
         {
            // The 600-byte cap is small enough that ten lines of about 80 characters overflow into
            // a second file; the name "Perf\Test" is expected to appear as "PerfTest" in the file
            // name.
            var log = new AsyncFileTraceLog(@"Perf\Test") { MaximumFileSize = 600 };
            TraceLog.Instance = log;
            try
            {
               TraceLog.TraceInformation("tab\there, back\\slash, new\nline");
               for (int i = 0; i < 10; i++)
               {
                  TraceLog.TraceWarning("filler line {0} {1}", i, new string('x', 60));
               }
            }
            finally
            {
               // Instance is cleared before Exit and Dispose, so no later trace call reaches a
               // disposed log.
               TraceLog.Instance = null;
               TraceLog.Exit();
               log.Dispose();
            }

            var baseName = "evteto-PerfTest-" + Process.GetCurrentProcess().Id;
            Assert.Equal(folder, log.LogDirectory);
            var first = File.ReadAllLines(Path.Combine(log.LogDirectory, baseName + ".log"));
            // Substring(24) skips the first 24 characters of the line before the header text is
            // compared.
            Assert.StartsWith("Log for PerfTest pid=", first[0].Substring(24));
            // Tab, backslash and newline are expected as two-character escapes, which keeps each
            // message on one line.
            Assert.Contains(first, l => l.EndsWith(@"[Information] tab\there, back\\slash, new\nline"));
            // The check allows up to 120 bytes past MaximumFileSize.
            Assert.True(new FileInfo(Path.Combine(log.LogDirectory, baseName + ".log")).Length <= 600 + 120);
            var second = File.ReadAllLines(Path.Combine(log.LogDirectory, baseName + "-1.log"));
            Assert.NotEmpty(second);
            // The current file is expected to be the last name in sorted order, with the last
            // filler line at its end.
            Assert.Equal(log.CurrentLogFile, Directory.GetFiles(log.LogDirectory).OrderBy(f => f).Last());
            Assert.EndsWith("filler line 9 " + new string('x', 60), File.ReadAllLines(log.CurrentLogFile).Last());
         }
         finally
         {
            Directory.Delete(folder, true);
         }
      }

      [Fact]
      public void BandwidthFormatUsesTheUnitThroughputPicks()
      {
         var format = new BandwidthDataFormat();
         // 2,500,000 is expected as 2.5 Mbps; building the text with ToString("0.#") makes the
         // decimal separator follow the current culture.
         Assert.Equal(2.5.ToString("0.#") + " Mbps", format.Format(null, 2500000));
         // 999.6 is expected as "1 Kbps" while 999 stays as "999 bps".
         Assert.Equal("1 Kbps", format.Format(null, 999.6));
         Assert.Equal("999 bps", format.Format(null, 999));
         // A throughput of 4,000,000 picks Mbps, so 500,000 is shown as 0.5 Mbps.
         Assert.Equal(0.5.ToString("0.#") + " Mbps", format.Format(null, 500000, 4000000));
         // The named unit "Kbps" overrides the throughput, giving 2,500,000 as 2500 Kbps.
         Assert.Equal("2500 Kbps", format.Format("Kbps", 2500000, 4000000));
         // "Auto" picks the unit from the value itself, so 3e9 becomes 3 Gbps.
         Assert.Equal("3 Gbps", format.Format("Auto", 3e9));
      }
   }
}
