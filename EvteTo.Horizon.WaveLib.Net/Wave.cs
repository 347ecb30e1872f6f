/*
 * Wraps the native wave library behind one native handle held per instance. OpenWave starts
 * logging and obtains the handle, the status and data getters pass it to the native calls, and
 * CloseWave releases it, so the getters only succeed between a successful OpenWave and CloseWave.
 * Status queries all go through GetWaveStatus. It allocates an unmanaged buffer the size of the
 * requested struct, lets the native side fill it and copies it back into the managed struct. The
 * nested structs and enums describe that buffer's byte layout and the identifiers the native side
 * expects.
 */
using System;
using System.Runtime.InteropServices;
using EvteTo.Horizon.Common.TraceLog;

namespace EvteTo.Horizon.WaveLib.Net
{
    public class Wave {
        /// <summary>
        /// Pack = 1 removes all padding, so the four 4-byte fields make a 16-byte header that each
        /// status struct below starts with.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WaveQueryHeader {
            [MarshalAs(UnmanagedType.I4)]
            public WaveComponentID                component;    /* ID of target registered tap component. */
            [MarshalAs(UnmanagedType.I4)]
            public WaveCommandID command;      /* Command target. */
            [MarshalAs(UnmanagedType.U4)]
            public UInt32          size;         /* Size of whole data buffer. */
            [MarshalAs(UnmanagedType.U4)]
            public UInt32          session;      /* VMX related session ID. */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WaveDataQueryHeader {
            /// <summary>
            /// Lays out a query header, a pointer to caller data and that data's byte length in
            /// sequence; the fields are private, so only code inside the struct or the marshaller
            /// can fill them.
            /// </summary>
            private WaveQueryHeader header;
            [MarshalAs(UnmanagedType.LPArray)]
            private IntPtr  data;       /* Specific data pointer follows blow. */ 
            private UInt32  size;       /* Size of following data. */
        }

        /// <summary>
        /// Marshalled size: 16-byte header + 8-byte flags + three 8-byte doubles = 48 bytes, which
        /// is the buffer GetWaveStatus allocates for this query.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BlastVNCSessionStatus {
            public WaveQueryHeader  header;
            public UInt64           statusFlags;
            public Double           bandwidthBytesPerSecond;    /* in Bytes/Sec */
            public Double           rttSeconds;                 /* in Seconds */
            public Double           packetLossPercent;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BlastVNCEncoderStatus {
            public WaveQueryHeader  header;
            public UInt64           statusFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string           encoderName;
            public UInt32           audioOn;
            public Double           rttSeconds;            /* in Seconds */
            public Double           bandwidth;             /* in Kbps or set to zero if not available. Valid only if BW_AVAILABLE bit set in status flags */
            public Double           throughput;            /* in Mbps */
            public Double           frameInterval;         /* in Seconds */
            public Double           frameBufferChangeInterval; /* in Seconds */
            public Double           pollInterval;          /* in Seconds */
            /// <summary>
            /// UnmanagedType.Bool is a 4-byte value, and the name above is an inline 64-byte ANSI
            /// field, giving 16 + 8 + 64 + 4 + 48 + 4 = 144 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public Boolean            audioStarted;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BlastTransportStatus {
            public WaveQueryHeader  header;
            public UInt64           statusFlags;
            public UInt32           brokerProtocol;
            public UInt32           primaryProtocol;
            public UInt32           secondaryProtocol;
            public Int32            clientFacingPort;
            public Int32            startPort;
            public Int32            endPort;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BlastPersistentConfigStatus {
            public WaveQueryHeader  header;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32           dataSize;               /* Size of persistent config data in bytes */
            [MarshalAs(UnmanagedType.U4)]
            public UInt32           serialNumber;           /* serial number for cache update */
        }

        /// <summary>
        /// Has no header; key and value marshal as pointers to ANSI strings, so the size is 16
        /// bytes in a 32-bit process and 24 in a 64-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BlastPersistentConfigElement {
            [MarshalAs(UnmanagedType.U4)]
            public UInt32   id;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32   data;
            [MarshalAs(UnmanagedType.LPStr)]
            public string   key;
            [MarshalAs(UnmanagedType.LPStr)]
            public string   value;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BlastDisplayStatus {
            public WaveQueryHeader  header;
            public UInt64           statusFlags;
            /// <summary>
            /// Both screen strings are inline 100-byte ANSI fields, each followed by its 4-byte
            /// count, for 232 bytes in total.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
            public string           currentScreens;
            public UInt32           currentNrScreens;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
            public string           requestedScreens;
            public UInt32           requestedNrScreens; 
        }

        /// <summary>
        /// Values reach the native side as 4-byte integers, both inside WaveQueryHeader and through
        /// the int casts in the getters.
        /// </summary>
        public enum WaveComponentID {
            GENERIC_INVALID             = -1,   /* Generic taps */
            GENERIC_CLIENT_OVERRIDE     = 0,

            BLAST_AGENT_PROVIDER        = 0x1000,   /* Blast Agent taps */
            BLAST_AGENT_VIDEOPRODUCER   = 0x1001,
            BLAST_AGENT_AUDIOPRODUCER   = 0x1002,
            BLAST_AGENT_INPUTMGR        = 0x1003,
            BLAST_AGENT_VNCSESSION      = 0x1004,
            BLAST_AGENT_VNCENCODER      = 0x1005,
            BLAST_AGENT_GENERAL         = 0x1006,
            BLAST_AGENT_REGKEY          = 0x1007,
            BLAST_AGENT_SERVICE         = 0x1008,
            BLAST_AGENT_WAUTHMANAGER    = 0x1009,
            BLAST_AGENT_CONFIG          = 0x100A,
            BLAST_AGENT_TRANSPORT       = 0x100B,
            BLAST_AGENT_DISPLAY         = 0x100C,

            BLAST_CLIENT_WINDOWS        = 0x1100,   /* Blast Client taps */
            BLAST_CLIENT_MACOS          = 0x1200,
            BLAST_CLIENT_ANDROID        = 0x1300,
            BLAST_CLIENT_IOS            = 0x1400,
            BLAST_CLIENT_LINUX          = 0x1500,

            SVGADEVTAP                  = 0x2000,
        }

        public enum WaveCommandID {
            GENERIC_GET_STATUS  = 0,
            GENERIC_GET_DATA    = 1,
            GENERIC_SET_DATA    = 2,

            BLAST_CONNECT       = 0x1000,
            BLAST_TOGGLE_WATERMARK  = 0x1001,
            BLAST_SET_SAFEMODE      = 0x1002,
            BLAST_RE_ATTACH         = 0x1003,
            BLAST_DISCONNECT        = 0x1004,

            SVGADEVTAP_GENERIC      = 0x2000
        }

        // Windows only for now
        private IntPtr waveHandle = WaveDll.INVALID_HANDLE_VALUE;

        /// <summary>
        /// Returns true only when Init hands back a handle other than INVALID_HANDLE_VALUE; a
        /// failed log start is only traced. The first WaveDll call runs its static constructor,
        /// which sets the DLL search directory before the library loads.
        /// </summary>
        public bool OpenWave()
        {
            // Windows only for now.
            bool fIsLogInit = WaveDll.InitLog("evteto-Wave-PerfTracker", TraceLog.GetEvteToUserTempFolder());
            if (!fIsLogInit)
            {
                TraceLog.TraceWarning("Failed to initialize Wave log");
            }

            // Only a missing DLL is caught here, giving false with the handle left invalid;
            // InitLog above runs outside this try.
            try {
                // Windows only for now
                waveHandle = WaveDll.Init();
                if (waveHandle != WaveDll.INVALID_HANDLE_VALUE) {
                    return true;
                }
            }
            catch (DllNotFoundException e) {
                waveHandle = WaveDll.INVALID_HANDLE_VALUE;
                TraceLog.TraceException(e);
            }
            return false;
        }

        /// <summary>
        /// Returns true when no handle is open. The handle is cleared only when Exit succeeds, so
        /// after a failure a later call retries Exit on the same handle.
        /// </summary>
        public bool CloseWave()
        {
            bool ret = true;

            // Windows only for now
            if (waveHandle != WaveDll.INVALID_HANDLE_VALUE) {
                ret = WaveDll.Exit(waveHandle);
                TraceLog.TraceDebug("CloseWave: result is {0}, current wave handle is {1}", ret, waveHandle);
                if (ret) {
                    waveHandle = WaveDll.INVALID_HANDLE_VALUE;
                }
            }
            return ret;
        }

        /// <summary>
        /// The buffer holds Marshal.SizeOf(T) bytes, for example 48 for the session status, and
        /// size passes that length by reference. A non-zero native result copies the buffer into
        /// data. On zero, data keeps its old value and the Win32 last error is traced; that error
        /// is available because the import sets SetLastError. The finally frees the buffer on every
        /// path; if AllocHGlobal threw, the pointer is still IntPtr.Zero, which FreeHGlobal
        /// ignores.
        /// </summary>
        internal bool GetWaveStatus<T>(WaveComponentID component, ref T data) where T : struct {
            bool ret = false;
            IntPtr fromUnmanagedPtr = IntPtr.Zero;

            try {
                int size = Marshal.SizeOf(typeof(T));
                fromUnmanagedPtr = Marshal.AllocHGlobal(size);

                // Windows only for now
                if (WaveDll.GetStatus(waveHandle, (int)component, fromUnmanagedPtr, ref size) != WaveDll.FALSE) {
                    data = (T)Marshal.PtrToStructure(fromUnmanagedPtr, typeof(T));
                    ret = true;
                } else {
                    TraceLog.Write("Failed to get wave status for {0}: Last error {1}", typeof(T).Name, Marshal.GetLastWin32Error());
                }
            }
            catch (Exception e) {
                TraceLog.TraceException(e);
            }
            finally {
                Marshal.FreeHGlobal(fromUnmanagedPtr);
            }
            return ret;
        }

        /// <summary>
        /// Here the caller owns the buffer: data must point to at least size bytes. Any length the
        /// native call writes back through size reaches the caller.
        /// </summary>
        public bool GetWaveData(WaveComponentID component, IntPtr data, ref Int32 size) {
            bool ret = false;

            try {
                // Windows only for now
                if (WaveDll.GetData(waveHandle, (int)component, data, ref size) != WaveDll.FALSE) {
                    ret = true;
                } else {
                    TraceLog.Write("Faild to get wave data for {0}: Last error {1}", component.ToString(), Marshal.GetLastWin32Error());
                }
            } catch (Exception e) {
                TraceLog.TraceException(e);
            }

            return ret;
        }

        /// <summary>
        /// Each wrapper pairs one struct with the component that fills it; the struct type fixes
        /// the buffer size.
        /// </summary>
        public bool GetSessionStatus(ref BlastVNCSessionStatus status) {
            return GetWaveStatus(WaveComponentID.BLAST_AGENT_VNCSESSION, ref status);
        }

        public bool GetEncoderStatus(ref BlastVNCEncoderStatus status) {
            return GetWaveStatus(WaveComponentID.BLAST_AGENT_VNCENCODER, ref status);
        }

        public bool GetTransportStatus(ref BlastTransportStatus status) {
            return GetWaveStatus(WaveComponentID.BLAST_AGENT_TRANSPORT, ref status);
        }

        public bool GetConfigStatus(ref BlastPersistentConfigStatus status) {
            return GetWaveStatus(WaveComponentID.BLAST_AGENT_CONFIG, ref status);
        }

        public bool GetDisplayStatus(ref BlastDisplayStatus status) {
            return GetWaveStatus(WaveComponentID.BLAST_AGENT_DISPLAY, ref status);
        }    
    }
}
