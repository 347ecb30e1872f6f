/*
 * Contract for a protocol-specific performance source that reports availability, can be opened and
 * closed, and fills a PerformanceRawData passed by reference.
 */
using System;

namespace EvteTo.Horizon.Agent.Performance
{
   public interface IPerformanceProvider
   {
      ProtocolTypes Protocol { get; }

      Boolean Available { get; }

      Boolean Open();

      void Close();

      Boolean CollectPerformanceData(ref PerformanceRawData rawData);
   }
}
