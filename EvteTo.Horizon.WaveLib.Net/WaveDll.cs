/*
 * Declares the native entry points of wavedll.dll along with the handle and result values used
 * with them, and sets the DLL search directory before any entry point is first called.
 */
using System;
using System.Runtime.InteropServices;

namespace EvteTo.Horizon.WaveLib.Net
{
    public class WaveDll
    {        
        //Specific for windows
        public static readonly IntPtr  INVALID_HANDLE_VALUE = new IntPtr( - 1 );
        /// <summary>
        /// GetStatus and GetData return int and callers compare against FALSE, so any non-zero
        /// result counts as success.
        /// </summary>
        public static readonly int TRUE = 1;
        public static readonly int FALSE = 0;
        internal const string WaveDllName = "wavedll.dll";

        [DllImport(WaveDllName, EntryPoint = "WaveDll_InitLog", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        static public extern bool InitLog(string logName, string logDir);

        [DllImport(WaveDllName, EntryPoint = "WaveDll_Init", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr Init();
        [DllImport(WaveDllName, EntryPoint = "WaveDll_Exit", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool Exit(IntPtr waveHandle);
        [DllImport(WaveDllName, EntryPoint = "WaveDll_GetStatus", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetStatus(IntPtr waveHandle, int componentId, IntPtr buffer, ref int size);
        [DllImport(WaveDllName, EntryPoint = "WaveDll_GetData", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetData(IntPtr waveHandle, int componentId, IntPtr buffer, ref int size);

        /// <summary>
        /// Runs once before first use of the class, and the DLL loads lazily on the first call, so
        /// the path is set in time. An exception from SetDllDirectory reaches callers as
        /// TypeInitializationException.
        /// </summary>
        static WaveDll() {
            WaveEnvironment.SetDllDirectory();
        }
    }
}
