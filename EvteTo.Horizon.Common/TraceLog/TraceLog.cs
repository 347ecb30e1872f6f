using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace EvteTo.Horizon.Common.TraceLog
{
   /// <summary>
   /// The levels a trace log lets through; values are single bits so several combine into one mask.
   /// </summary>
   [Flags]
   public enum LogLevel
   {
      None = 0x00,
      Error = 0x01,
      Warning = 0x02,
      Information = 0x04,
      Debug = 0x08,
   }

   /// <summary>
   /// Base of every trace sink. The static calls write through <see cref="Instance"/>; with no
   /// instance set, messages go nowhere.
   /// </summary>
   public abstract class TraceLog
   {
      /// <summary>
      /// The tracker's option key under HKLM; the log levels are read from the value named by
      /// <see cref="logLevelSubKey"/> below it.
      /// </summary>
      public const string perfTrackerKey = @"SOFTWARE\EvteTo, Inc.\EvteTo VDM\Agent\perfTracker";
      public const string logLevelSubKey = "LogLevel";

      private static readonly Lazy<LogLevel> logLevels = new Lazy<LogLevel>(ReadLogLevels);

      /// <summary>
      /// Gets or sets the sink all static calls write through.
      /// </summary>
      public static TraceLog Instance { get; set; }

      /// <summary>
      /// The levels let through, read once from the registry; errors, warnings and information when
      /// nothing (or nothing readable) is set there.
      /// </summary>
      public static LogLevel LogLevels
      {
         get { return logLevels.Value; }
      }

      public static void TraceError(string format, params object[] args)
      {
         WriteLevel(LogLevel.Error, format, args);
      }

      public static void TraceWarning(string format, params object[] args)
      {
         WriteLevel(LogLevel.Warning, format, args);
      }

      public static void TraceInformation(string format, params object[] args)
      {
         WriteLevel(LogLevel.Information, format, args);
      }

      public static void TraceDebug(string format, params object[] args)
      {
         WriteLevel(LogLevel.Debug, format, args);
      }

      /// <summary>
      /// Writes the exception, with its stack, as an error.
      /// </summary>
      public static void TraceException(Exception e)
      {
         TraceError(e?.ToString());
      }

      /// <summary>
      /// Writes whatever the log levels are.
      /// </summary>
      public static void Write(string format, params object[] args)
      {
         Instance?.OnWrite(DateTime.Now, Format(format, args));
      }

      /// <summary>
      /// Ends the sink.
      /// </summary>
      public static void Exit()
      {
         Instance?.OnExit();
      }

      /// <summary>
      /// The current user's folder for log files, under the user's temporary folder.
      /// </summary>
      public static string GetEvteToUserTempFolder()
      {
         return Path.Combine(Path.GetTempPath(), "EvteTo");
      }

      /// <summary>
      /// Writes a minidump of the process to the given file; a failure is logged.
      /// </summary>
      public static void WriteDumpFile(Process process, string path)
      {
         try
         {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
               if (!MiniDumpWriteDump(process.Handle, (uint)process.Id, file.SafeFileHandle.DangerousGetHandle(), MiniDumpWithFullMemory, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero))
               {
                  TraceError("Failed to write dump file {0}: Last error {1}", path, Marshal.GetLastWin32Error());
               }
            }
         }
         catch (Exception e)
         {
            TraceException(e);
         }
      }

      protected abstract void OnWrite(DateTime time, string message);

      protected virtual void OnExit()
      {
      }

      private static void WriteLevel(LogLevel level, string format, params object[] args)
      {
         var instance = Instance;
         if (instance != null && (LogLevels & level) == level)
         {
            instance.OnWrite(DateTime.Now, string.Format("[{0}] {1}", level, Format(format, args)));
         }
      }

      /// <summary>
      /// Text given without arguments is written as it is, since it may hold braces.
      /// </summary>
      private static string Format(string format, object[] args)
      {
         return args == null || args.Length == 0 ? format : string.Format(format, args);
      }

      private static LogLevel ReadLogLevels()
      {
         try
         {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(perfTrackerKey))
            {
               LogLevel levels;
               var value = key?.GetValue(logLevelSubKey);
               if (value != null && Enum.TryParse(value.ToString(), true, out levels))
               {
                  return levels;
               }
            }
         }
         catch (Exception e)
         {
            Trace.WriteLine(e.Message);
         }
         return LogLevel.Error | LogLevel.Warning | LogLevel.Information;
      }

      private const uint MiniDumpWithFullMemory = 0x00000002;

      [DllImport("dbghelp.dll", SetLastError = true)]
      private static extern bool MiniDumpWriteDump(IntPtr hProcess, uint processId, IntPtr hFile, uint dumpType, IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);
   }
}
