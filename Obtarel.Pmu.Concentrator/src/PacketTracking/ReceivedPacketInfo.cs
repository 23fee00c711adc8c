/*
 * Snapshot of a raw packet taken at construction: PMU id, message counter cast to uint, reported
 * ticks, an Fps built from the number of data frames, and a too-old flag set when the packet is
 * not valid. Only Status stays live and reads or writes the wrapped packet.
 */
using System;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
  public class ReceivedPacketInfo : IReceivedPacketInfo
  {
    public UInt32 TimeCounter { get; set; }
    public Int64 PacketUtcTicks { get; set; }
    public Fps Fps { get; set; }
    public Boolean IsPacketTooOld { get; set; }
    public int PmuId { get; set; }
    public IRawPacket Packet { get; set; }
   
    public PacketStatus Status { get{ return Packet.Status; } set { Packet.Status = value; } }

    public ReceivedPacketInfo(IRawPacket packet)
    {
      PmuId = packet.PmuId;
      IsPacketTooOld = ! packet.IsValid();
      TimeCounter = (uint)packet.Timestamp.MessageCounter;
      PacketUtcTicks = packet.Timestamp.ReportedTicks;
      // A packet with 50 data frames gives an Fps of 50.
      Fps = new Fps (packet.DataFrames.Length);
      Packet = packet;
    }

    public override string ToString()
    {
      // Prints the sortable UTC time, the counter, the fps and the live status.
      return String.Format("[T:{0},C:{1},{2},{3}]", PacketUtcTicks.ToDateTimeUtc().ToSortableUTCString(false), TimeCounter, Fps, Status);
    }
  }
}
