using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using EvteTo.Horizon.Common.TraceLog;

namespace EvteTo.Horizon.WaveLib.Net {
   /// <summary>
   /// Provides functions for main configuration.
   /// </summary>
   internal static class AppConfig {

      /// <summary>
      /// Gets the configuration file from the specific assembly. 
      /// </summary>
      /// <param name="assembly">The assembly is used to get the config file.</param>
      /// <param name="userLevel">The configuration user level.</param>
      /// <returns>Returns the configuration object, if the config file doesnt exist, returns null.</returns>
      public static Configuration GetConfiguration(Assembly assembly, ConfigurationUserLevel userLevel = ConfigurationUserLevel.None) {
         // The config file is looked up beside the assembly as "<assembly path>.config", e.g.
         // "C:\app\Tool.exe" gives "C:\app\Tool.exe.config".
         string configFileName = assembly.Location + ".config";
         if (!File.Exists(configFileName)) {
            TraceLog.TraceInformation("Config file of assembly {0} does not exist.", assembly.ToString());
            return null;
         }

         try {
            ExeConfigurationFileMap configFile = new ExeConfigurationFileMap {
               ExeConfigFilename = configFileName
            };

            // Opening a mapped file reads that exact path instead of the running process's own
            // config, so a library assembly can carry its own settings.
            return ConfigurationManager.OpenMappedExeConfiguration(configFile, userLevel);
         }
         catch(Exception e) {
            // A malformed config file is logged and treated the same as a missing one, so callers
            // only ever see null.
            TraceLog.TraceException(e);
         }

         return null;
      }

      /// <summary>
      /// Returns an empty string, never null, when the configuration is null, the key is absent or
      /// the value is empty, so callers need only an IsNullOrEmpty check.
      /// </summary>
      public static string GetAppSetting(Configuration config, string key) {
         if (config == null) {
            return string.Empty;
         }

         KeyValueConfigurationElement appSetting = config.AppSettings.Settings[key];
         if (appSetting != null) {
            string value = appSetting.Value;
            if(!string.IsNullOrEmpty(value)) {
               return value;
            }
         }

         return string.Empty;
      }

      public static string GetAppSetting(string key) {
         // GetCallingAssembly picks the config of whoever called this overload, so calling it
         // through another helper changes which config file is read.
         return GetAppSetting(GetConfiguration(Assembly.GetCallingAssembly(), ConfigurationUserLevel.None), key);
      }
   }
}
