/*
 * Checks that static TraceLog calls reach the OnWrite of whatever log is set as TraceLog.Instance,
 * and which levels the default filter lets through. The assembly attribute turns off parallel
 * tests because these tests replace the shared static Instance.
 */
using System;
using System.Collections.Generic;
using EvteTo.Horizon.Common.TraceLog;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvteTo.Horizon.Tests
{
   public class TraceLogTests
   {
      /// <summary>
      /// Keeps only the message text and drops the time, so the assertions can compare plain
      /// strings.
      /// </summary>
      private class CaptureLog : TraceLog
      {
         public readonly List<string> Lines = new List<string>();

         protected override void OnWrite(DateTime time, string message)
         {
            Lines.Add(message);
         }
      }

      [Fact]
      public void DefaultLevelsLetThroughErrorsWarningsAndInformationAsTheyAreWritten()
      {
         var log = new CaptureLog();
         TraceLog.Instance = log;
         try
         {
            TraceLog.TraceError("e {0}", 1);
            TraceLog.TraceWarning("w {0}", 2);
            TraceLog.TraceInformation("i {0}", 3);
            // Debug is not in the default LogLevels asserted below, so this call should add no
            // line.
            TraceLog.TraceDebug("d {0}", 4);
            TraceLog.Write("always {0}", 5);
            // With no arguments, the text is expected to pass through as written, with its braces
            // not read as format placeholders.
            TraceLog.TraceInformation("no args {0} {x}");
            TraceLog.TraceException(new InvalidOperationException("bad {braces}"));
         }
         finally
         {
            // Clearing Instance in finally stops later tests from writing into this capture.
            TraceLog.Instance = null;
         }

         Assert.Equal(LogLevel.Error | LogLevel.Warning | LogLevel.Information, TraceLog.LogLevels);
         Assert.Equal(new[] { "[Error] e 1", "[Warning] w 2", "[Information] i 3", "always 5", "[Information] no args {0} {x}" }, log.Lines.GetRange(0, 5));
         // The count of six is the five expected lines plus the exception line, with nothing from
         // the debug call.
         Assert.Equal(6, log.Lines.Count);
         Assert.StartsWith("[Error] System.InvalidOperationException: bad {braces}", log.Lines[5]);
      }
   }
}
