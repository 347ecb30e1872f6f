/*
 * Polls the PCoIP server process in the current Windows session for performance counters over a
 * named pipe and exposes the latest values as nullable properties. CollectSessionPerfData builds
 * the pipe name from that process id, connects, writes a one-character request, reads one
 * fixed-size block and marshals it into the nested counter structs. The RX and TX rates come from
 * the change against byte totals kept from the previous read and the time measured by a shared
 * stopwatch, so one instance must be reused across polls for those rates to mean anything. The
 * properties stay null until the first read completes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using EvteTo.Horizon.Common.TraceLog;

namespace EvteTo.Horizon.Agent.Performance.Utility
{
   public class PCoIPPipe
   {
      /// <summary>
      /// The only request code this class sends, written to the pipe as one character.
      /// </summary>
      private const Int32 PERF_DATA_REQUEST = 5;  // TERA_MGMT_PERF_DATA_REQUEST = 0x05

      #region Private structures
      private struct sTERA_MGMT_PERF_MON_AUDIO_CATEGORY_COUNTER_DATA
      {
         public ulong bytes_received;
         public ulong bytes_sent;
         public ulong rx_bw_kbitps;
         public ulong tx_bw_kbitps;
         public ulong tx_bw_limit_kbitps;
      };

      /// <summary>
      /// Public counter groups; their order here fixes where each group sits in the block read from
      /// the pipe.
      /// </summary>
      private struct sTERA_MGMT_PERF_MON_DATA
      {
         public sTERA_MGMT_PERF_MON_GENERAL_CATEGORY_COUNTER_DATA general_data;
         public sTERA_MGMT_PERF_MON_NETWORK_CATEGORY_COUNTER_DATA network_data;
         public sTERA_MGMT_PERF_MON_AUDIO_CATEGORY_COUNTER_DATA audio_data;
         public sTERA_MGMT_PERF_MON_IMAGING_CATEGORY_COUNTER_DATA imaging_data;
         public sTERA_MGMT_PERF_MON_USB_CATEGORY_COUNTER_DATA usb_data;
      };

      private struct sTERA_MGMT_PERF_MON_DATA_INTERNAL
      {
         public sTERA_MGMT_PERF_MON_DESCRIPTOR_MANAGEMENT_CATEGORY_COUNTER_DATA descriptor_data;
         public sTERA_MGMT_PERF_MON_FRONTEND_PERFORMANCE_CATEGORY_COUNTER_DATA frontend_data;
      };

      private struct sTERA_MGMT_PERF_MON_DESCRIPTOR_MANAGEMENT_CATEGORY_COUNTER_DATA
      {
         public uint free_large_descriptor;
         public uint free_small_descriptor;
      };

      private struct sTERA_MGMT_PERF_MON_FRONTEND_PERFORMANCE_CATEGORY_COUNTER_DATA
      {
         public uint motion_hits;
         public uint flip_time;
         public uint changed_blocks;
         public uint fliptime_per_changed_block_ratio;
         public uint frame_time;
         public uint filtered_pixels_per_sec;
      };

      private struct sTERA_MGMT_PERF_MON_GENERAL_CATEGORY_COUNTER_DATA
      {
         public ulong session_duration_sec;
         public ulong bytes_received;
         public ulong bytes_sent;
         public ulong packets_received;
         public ulong packets_sent;
         public ulong rx_packets_lost;
         public ulong tx_packets_lost;
      }

      private struct sTERA_MGMT_PERF_MON_IMAGING_CATEGORY_COUNTER_DATA
      {
         public ulong bytes_received;
         public ulong bytes_sent;
         public ulong rx_bw_kbitps;
         public ulong tx_bw_kbitps;
         public uint encoded_frames_per_sec;
         public uint active_minimum_quality;
         public uint decoder_capability_kbitps;
         public uint mpps;
         public uint svgadevtap_fps;
         public uint nak;
         public uint apex2800_offload;
      };

      private struct sTERA_MGMT_PERF_MON_NETWORK_CATEGORY_COUNTER_DATA
      {
         public uint round_trip_latency_ms;
         public uint rx_bw_kbitps;
         public uint rx_bw_peak_kbitps;
         public uint rx_packet_loss;
         public uint tx_bw_kbitps;
         public uint tx_bw_active_limit_kbitps;
         public uint tx_bw_limit_kbitps;
         public uint tx_packet_loss;
      }

      /// <summary>
      /// Field order and types define the byte layout the pipe block is read into. With the default
      /// sequential layout, ulong fields align on 8 bytes, so the imaging group's four ulongs and
      /// seven uints take 60 bytes, padded to 64. Reordering or resizing any field shifts every
      /// later offset.
      /// </summary>
      private struct sTERA_MGMT_PERF_MON_SHARED_MEMORY_COUNTER_DATA
      {
         public uint version_id;
         public uint pid;
         public sTERA_MGMT_PERF_MON_DATA counter_data;
         public sTERA_MGMT_PERF_MON_DATA_INTERNAL counter_data_internal;
         public uint session_id;
      };

      private struct sTERA_MGMT_PERF_MON_USB_CATEGORY_COUNTER_DATA
      {
         public ulong bytes_received;
         public ulong bytes_sent;
         public ulong rx_bw_kbitps;
         public ulong tx_bw_kbitps;
      }
      #endregion

      /// <summary>
      /// Copied from tx_bw_active_limit_kbitps on each read.
      /// </summary>
      public double? EstimatedBandwidth { get; private set; }
      /// <summary>
      /// Per-second rates in units of 128 bytes, which is kilobits per second when a kilobit is
      /// 1024 bits; they are computed by CalculateDifferenceRate.
      /// </summary>
      public long? RX { get; private set; }
      public long? TX { get; private set; }
      /// <summary>
      /// Copied directly from rx_packet_loss, round_trip_latency_ms and encoded_frames_per_sec,
      /// without any scaling.
      /// </summary>
      public double? PacketLoss { get; private set; }
      public double? RoundTrip { get; private set; }
      public double? FramesPerSecond { get; private set; }

      /// <summary>
      /// Gates the hex dump in LogPipeBuffer.
      /// </summary>
      private Boolean DEBUG = false;
      /// <summary>
      /// Stopped right after each read and restarted once the totals are saved, so its elapsed time
      /// runs from the end of one read to the end of the next. On the first read it has never run,
      /// its elapsed time is 0, and RX and TX come out as 0.
      /// </summary>
      private Stopwatch stopwatch = new Stopwatch();

      /// <summary>
      /// Byte totals from the previous read, used as the baseline for the next rate; they start at
      /// 0.
      /// </summary>
      private ulong LastBytesReceived { get; set; }
      private ulong LastBytesSent { get; set; }

      #region Pipe functions
      /// <summary>
      /// Each attempt waits half the collection period: a DataCollectionFrequency of 10 gives
      /// 10*1000/2 = 5000 ms.
      /// </summary>
      private Boolean Connect(NamedPipeClientStream PCoIPClientPipe)
      {
         TraceLog.TraceDebug("Connect: Attempting to connect to pipe ({0}) ...", PCoIPClientPipe.IsConnected);
         Boolean ok = false;
         // Only IOException retries decrement this. Starting at 5 and looping while it is >= 0
         // allows six attempts before it reaches -1.
         int maxretry = 5;

         do
         {
            try
            {
               if (!PCoIPClientPipe.IsConnected)
               {
                  // Connect() wait time is half of the calling cycle.
                  PCoIPClientPipe.Connect((PerformanceConfiguration.Current.DataCollectionFrequency * 1000) / 2);

                  // Leaving here keeps maxretry non-negative, which the check after the loop turns
                  // into true.
                  if (PCoIPClientPipe.IsConnected)
                     break;
               }
            }
            catch (IOException ioe)
            {
               // System.IO.IOException - The server is connected to another client and the time-out period has expired. Wait for a few milliseconds and then call Connect to attempt a connection again.
               TraceLog.TraceError("Connect: The server is connected to another client and the time-out period has expired., wait 10ms and try again ({0})...", maxretry);
               TraceLog.TraceException(ioe);
               // Short pause before retrying while the server is busy with another client.
               Thread.Sleep(10);
               maxretry--;
            }
            catch (InvalidOperationException ise)
            {
               // System.InvalidOperationException - The client is already connected.
               TraceLog.TraceInformation("Connect: The client is already connected");
               TraceLog.TraceException(ise);
               // A pipe that is already connected counts as success.
               return true;
            }
            catch (TimeoutException te)
            {
               // TimeoutException - Could not connect to the server within the specified timeout period.
               TraceLog.TraceError("Connect: Could not connect to the server within the specified timeout period.");
               TraceLog.TraceException(te);
               // A timeout ends the attempt at once, without a retry.
               return false;
            }
         } while (maxretry >= 0);

         // The loop exits either through the break after a connect or by driving maxretry below
         // zero, so a non-negative value means connected.
         ok = maxretry >= 0 ? true : ok;

         TraceLog.TraceDebug("Connect: pipe connect {0}", (ok) ? "successfully" : "failed");
         return ok;
      }

      private void WritePerfDataRequest(NamedPipeClientStream PCoIPClientPipe)
      {
         TraceLog.TraceDebug("WritePerfDataRequest: Start to write to pipe ({0}) ...", PCoIPClientPipe.IsConnected);

         // send TERA_MGMT_PERF_DATA_REQUEST (5, 0x05) to pipe
         var pipeWriter = new StreamWriter(PCoIPClientPipe, Encoding.ASCII);

         // Convert.ToChar(5) is char code 5, which ASCII encodes as the single byte 0x05.
         char request = Convert.ToChar(PERF_DATA_REQUEST);
         pipeWriter.Write(request);
         // StreamWriter buffers, so without Flush nothing reaches the pipe before the read.
         // Disposing this writer would also close the pipe, which the read still needs.
         pipeWriter.Flush();

         TraceLog.TraceDebug("WritePerfDataRequest: write performance data request to pipe successfully");
      }

      private void LogPipeBuffer(Byte[] buffer, int size)
      {
         if (DEBUG)
         {
            // Two lowercase hex digits per byte, so bytes 0x0A and 0xFF print as "0aff"; the whole
            // array is dumped, and size only presizes the builder.
            var sb = new StringBuilder(size * 2);
            foreach (byte b in buffer)
            {
               sb.AppendFormat("{0:x2}", b);
            }
            TraceLog.TraceDebug("LogPipeBuffer: buffer read is:\n{0}", sb.ToString());
         }
      }

      /// <summary>
      /// Takes the absolute change between two totals, divides it by 128 with the shift, then
      /// scales it to per second. For example, 256000 more bytes over 2000 ms gives 256000&gt;&gt;7
      /// = 2000, then 2000*1000/2000 = 1000. A change under 128 becomes 0, zero elapsed time gives
      /// 0, and a total smaller than the last one still gives a positive rate.
      /// </summary>
      private long CalculateDifferenceRate(ulong currentValue, ulong lastValue, ulong elapsedMilliseconds)
      {
         long rate = 0;

         if (elapsedMilliseconds != 0)
         {
            rate = (long)(((currentValue > lastValue ? currentValue - lastValue : lastValue - currentValue) >> 7) * 1000 / elapsedMilliseconds);
         }

         return rate;
      }

      // Converting the buffer(byte array) to structure.
      private sTERA_MGMT_PERF_MON_SHARED_MEMORY_COUNTER_DATA MarshalToPerfData(Byte[] buffer, int size)
      {
         // PtrToStructure reads from unmanaged memory, so the bytes are first copied there; it
         // reads the full struct size, which size must cover.
         IntPtr pBuffer = Marshal.AllocHGlobal(size);
         Marshal.Copy(buffer, 0, pBuffer, size);

         var type = typeof(sTERA_MGMT_PERF_MON_SHARED_MEMORY_COUNTER_DATA);
         var data = (sTERA_MGMT_PERF_MON_SHARED_MEMORY_COUNTER_DATA)Marshal.PtrToStructure(pBuffer, type);

         if (pBuffer != IntPtr.Zero)
         {
            Marshal.FreeHGlobal(pBuffer);
            pBuffer = IntPtr.Zero;
         }

         return data;
      }

      private void ReadPerfData(NamedPipeClientStream PCoIPClientPipe)
      {
         // Read the data in bytes
         var size = Marshal.SizeOf(typeof(sTERA_MGMT_PERF_MON_SHARED_MEMORY_COUNTER_DATA));
         TraceLog.TraceDebug("ReadPerfData: Start to read buffer of size {0}, ({1})", size, PCoIPClientPipe.IsConnected);
         // Sized from Marshal.SizeOf so the buffer matches exactly what MarshalToPerfData
         // converts.
         Byte[] buffer = new Byte[size];
         new BinaryReader(PCoIPClientPipe).Read(buffer, 0, size);
         // Fixes the end of the interval at the moment the block arrived.
         stopwatch.Stop();

         // For debug (optional)
         LogPipeBuffer(buffer, size);

         // Convert the buffer(byte array) to structure
         var data = MarshalToPerfData(buffer, size);

         // Update Network statistics (Bandwidth, PacketLoss, Latency)
         RX = CalculateDifferenceRate(data.counter_data.general_data.bytes_received, LastBytesReceived, (ulong)stopwatch.ElapsedMilliseconds);
         // Both rates use the totals saved by the previous read, so those totals are only
         // overwritten further down.
         TX = CalculateDifferenceRate(data.counter_data.general_data.bytes_sent, LastBytesSent, (ulong)stopwatch.ElapsedMilliseconds);
         // Only these counters are kept from the block; the other groups are read but not exposed.
         EstimatedBandwidth = data.counter_data.network_data.tx_bw_active_limit_kbitps;
         PacketLoss = data.counter_data.network_data.rx_packet_loss;
         RoundTrip = data.counter_data.network_data.round_trip_latency_ms;

         // ImageCoding
         FramesPerSecond = data.counter_data.imaging_data.encoded_frames_per_sec;

         // Saved after both rates are computed, since the rates need the previous values.
         LastBytesReceived = data.counter_data.general_data.bytes_received;
         LastBytesSent = data.counter_data.general_data.bytes_sent;

         // Zeroes the stopwatch and starts timing the interval up to the next read.
         stopwatch.Restart();

         TraceLog.TraceDebug("ReadPerfData: Values get from pipe: {0} {1} {2} {3} {4} {5}",
            EstimatedBandwidth, RX, TX, PacketLoss, RoundTrip, FramesPerSecond);
      }

      /// <summary>
      /// Runs one full poll and returns true only when the read completed. Any exception is logged
      /// and gives false. A failure before the read leaves the properties at their earlier values.
      /// The pipe is disposed at the end, so every call opens a new connection.
      /// </summary>
      public Boolean CollectSessionPerfData()
      {
         Boolean result = false;
         String PCoIPPerfPipeName = GetPCoIPPerfPipeName();

         if (PCoIPPerfPipeName == null)
         {
            // There is no PCoIP process
            return false;
         }

         using (var PCoIPClientPipe = new NamedPipeClientStream(".", PCoIPPerfPipeName, PipeDirection.InOut))
         {
            try
            {
               // Attempting to connect to pipe
               if (!Connect(PCoIPClientPipe))
                  return result;

               // Set after connecting, because ReadMode can only be set on a connected pipe.
               PCoIPClientPipe.ReadMode = PipeTransmissionMode.Message;

               WritePerfDataRequest(PCoIPClientPipe);

               ReadPerfData(PCoIPClientPipe);

               result = true;
            }
            catch (Exception ex)
            {
               TraceLog.TraceException(ex);
            }
         }
         return result;
      }
      #endregion

      #region Private helper functions
      /// <summary>
      /// Session id of this process, read once when the class is first used and matched against
      /// each server process.
      /// </summary>
      static int sid = Process.GetCurrentProcess().SessionId;
      /// <summary>
      /// Takes the first matching process in this session and uses its id in the name, so id 5678
      /// gives pcoip_perf_5678. With no match the name stays null, and CollectSessionPerfData
      /// returns false.
      /// </summary>
      private string GetPCoIPPerfPipeName()
      {
         // Get the process of pcoip_server_win32.exe, the PCoIP Performance provider
         // pipe name is with format as "pcoip_perf_pid". e.g. "pcoip_perf_1234"
         Process[] oPCoIPs = Process.GetProcessesByName("pcoip_server_win32");
         string pipeName = null;
         foreach (var process in oPCoIPs)
         {
            if (process.SessionId == sid)
            {
               pipeName = String.Format("pcoip_perf_{0}", process.Id);
               break;
            }
         }

         TraceLog.TraceDebug("GetPCoIPPerfPipeName: pipeName is {0}", pipeName);
         return pipeName;
      }
      #endregion
   }
}
