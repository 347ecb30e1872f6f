/*
 * Chooses the directory the native wave DLL is loaded from and registers it with the Windows
 * loader through SetDllDirectory. The first source giving a non-empty value wins: an app setting
 * keyed by process bitness, then an install path under HKEY_LOCAL_MACHINE, then a fixed default.
 */
using System;
using System.Security.Permissions;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;
using EvteTo.Horizon.Common.TraceLog;
using Microsoft.Win32;

namespace EvteTo.Horizon.WaveLib.Net {
    public class WaveEnvironment {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool SetDllDirectory(String lpPathName);

        /// <summary>
        /// These fields are public and writable, and the lookup runs once from the WaveDll static
        /// constructor, so any change must happen before WaveDll is first used.
        /// </summary>
        public static string DEFAULT_WAVEDLL_PATH       = @"C:\Program Files\EvteTo\EvteTo Blast\";
        public static string X64_WAVE_PATH              = "wavex64";
        public static string X86_WAVE_PATH              = "wavex86";

        public static string BLAST_REGISTRY             = @"SOFTWARE\EvteTo, Inc.\EvteTo Blast";
        public static string BLAST_REGISTRY_INSTALL_KEY = "InstallPath";

        public static string GetWaveDllDirectory() {
            string waveDllPath  = GetWaveDllDirectoryFromConfig();
            if (!String.IsNullOrEmpty(waveDllPath)) {
                return waveDllPath;
            }
            waveDllPath         = GetWaveDllDirectoryFromRegistry();
            if (!String.IsNullOrEmpty(waveDllPath)) {
                return waveDllPath;
            }
            return DEFAULT_WAVEDLL_PATH;
        }

        private static string GetWaveDllDirectoryFromRegistry() {
            string waveDllPath              = "";
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BLAST_REGISTRY)) {
                if (key != null) {
                    waveDllPath             = (string)key.GetValue(BLAST_REGISTRY_INSTALL_KEY);
                    if (!String.IsNullOrEmpty(waveDllPath)) {
                        TraceLog.TraceInformation("{0}: App config was defined, wave dll path {1} was used.",
                                           MethodBase.GetCurrentMethod().Name, waveDllPath);
                        return waveDllPath;
                    }
                }
            }
            return waveDllPath;
        }

        /// <summary>
        /// Both the config file and the base directory come from this assembly. The setting is a
        /// path relative to that directory: a 64-bit process with wavex64 set to bin gets the
        /// assembly directory combined with bin.
        /// </summary>
        private static string GetWaveDllDirectoryFromConfig() {
            string waveDllPath = "";
            // Load the wave dll directory suffix from main configuration
            string exeDirSuffix = AppConfig.GetAppSetting(Environment.Is64BitProcess ? X64_WAVE_PATH : X86_WAVE_PATH);
            if (!String.IsNullOrEmpty(exeDirSuffix)) {
                waveDllPath            = Path.Combine(Path.GetDirectoryName(Assembly.GetCallingAssembly().Location),
                                                              exeDirSuffix);
                TraceLog.TraceInformation("{0}: App config was defined, wave dll path {1} was used.",
                                   MethodBase.GetCurrentMethod().Name, waveDllPath);
                return waveDllPath;
            }
            return waveDllPath;
        }

        /// <summary>
        /// The Win32 call replaces any directory set earlier, so the last call wins. On failure the
        /// Win32 error text is wrapped in an InvalidOperationException, then logged and thrown, so
        /// the method never returns false.
        /// </summary>
        public static bool SetDllDirectory()
        {
            string waveDllPath = GetWaveDllDirectory();

            //Set default search path for Wave Dlls
            if (!SetDllDirectory(waveDllPath))
            {
                InvalidOperationException e =
                    new InvalidOperationException(
                        String.Format("Failed to set search path '{0}': {1}", waveDllPath,
                            new Win32Exception(Marshal.GetLastWin32Error()).Message));

                TraceLog.TraceError(e.ToString());
                throw e;
            }
            return true;
        }
    }
}
