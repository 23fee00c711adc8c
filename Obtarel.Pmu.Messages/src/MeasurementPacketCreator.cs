/*
 * Converts raw packets into measurement packets, either through ConsumeItem, which raises
 * ItemProduced with the result, or through the static converters. Each frame becomes a measurement
 * relative to the packet timestamp's reported ticks, and ConvertFps keeps only every stride-th
 * frame to lower the output rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Threading;

namespace Obtarel.Pmu.Messages
{
    /// <summary>
    /// Convert decoded raw data packets into measurements
    /// </summary>
    [CLSCompliant(false)]
    public class MeasurementPacketCreator : IConverter<IRawPacket, MeasurementPacket>
    {
        public event EventHandler<ProducedItemEventArgs<MeasurementPacket>> ItemProduced;

        public void ConsumeItem(IRawPacket packet)
        {
            ItemProduced.Fire(this, new ProducedItemEventArgs<MeasurementPacket>(Convert(packet)));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static MeasurementPacket Convert(IRawPacket packet)
        {
            var conv = new DataFrameToMeasurementConverter(packet.Timestamp.ReportedTicks);
            return new MeasurementPacket(
                packet.PmuId,
                packet.Timestamp,
                packet.Status,
                packet.DataFrames.Select(conv.Convert));
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static MeasurementPacket ConvertFps(IRawPacket packet, int fps)
        {
            var conv = new DataFrameToMeasurementConverter(packet.Timestamp.ReportedTicks);
            // With grid frequency 50 and fps 10, stride is 5 and frames 0, 5, 10 and so on are
            // kept. When fps exceeds the grid frequency the quotient is 0 and Max keeps every
            // frame. An fps of 0 throws DivideByZeroException.
            int stride = Math.Max(1, packet.GridFrequency / fps);

            // The capacity of fps is only a starting size; the list grows if more frames are kept.
            var result = new List<PhasorMeasurement>(fps);
            for (int i = 0; i < packet.DataFrames.Length; i += stride)
            {
                result.Add(conv.Convert(packet.DataFrames[i]));
            }

            return new MeasurementPacket(
                packet.PmuId,
                packet.Timestamp,
                packet.Status,
                result);
        }

        /// <summary>
        /// Has no body; conversion keeps no state between packets.
        /// </summary>
        public void Stop() { }
    }
}
