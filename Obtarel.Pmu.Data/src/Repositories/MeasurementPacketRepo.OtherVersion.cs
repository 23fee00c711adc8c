/*
 * Converts measurement packets and their phasors between storage entities and lighter measurement
 * types, and stamps each phasor with an absolute time. GetSimplePhasors projects a packet query
 * into SimplePhasor rows. GetPhasors, GetIMutablePmuMeasurement and AsEnumerableMutable copy
 * frequency, voltage, current and digital fields into any new-able IMutablePmuMeasurement type.
 * ResolveTime picks one packet by its status and GPS flags, then sets each of that packet's
 * phasors' ReportedTicks from the packet's ticks minus the phasor's offset. SessionPackets pairs
 * an NHibernate session with a query over it.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NHibernate;
using NHibernate.Linq;
using Obtarel.Domain.Phasor.Repositories;
using Obtarel.Extensions;
using Obtarel.Pmu.Data.Partitioning;
using Obtarel.Pmu.Data.Repositories.QueryExt;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal partial class MeasurementPacketRepo : BaseRepo<MeasurementPacket>, IMeasurementPacketRepo
    {
        /// <summary>
        /// When query is null the projection runs over AllNoTracking; otherwise the caller's query
        /// is projected, so any filtering must already be applied to it.
        /// </summary>
        public IEnumerable<SimplePhasor> GetSimplePhasors(IQueryable<MeasurementPacket> query = null)
        {
            // CpuTemperature takes the low 16 bits of QualityInfo divided by 100, so a low word of
            // 4250 yields 42.5. A null Digitals0 becomes 0.
            return (query ?? AllNoTracking).Select(p => new SimplePhasor
            {
                PmuId = p.DeviceId,

                GpsStatus = p.GpsStatus,
                Status = p.Status,

                Freq = p.Freq,
                U1real = p.U1real,
                U1imag = p.U1imag,
                U2real = p.U2real,
                U2imag = p.U2imag,
                U3real = p.U3real,
                U3imag = p.U3imag,
                UNimag = p.UNimag,
                UNreal = p.UNreal,

                I1real = p.I1real,
                I1imag = p.I1imag,
                I2real = p.I2real,
                I2imag = p.I2imag,
                I3real = p.I3real,
                I3imag = p.I3imag,
                INimag = p.INimag,
                INreal = p.INreal,

                Digitals0 = p.Digitals0 ?? 0,
                NativeFlags = p.NativeFlags,
                ReportedTicks = p.ReportedTicks,
                TimeReceived = p.TimeReceived,
                MessageCounter = p.MessageCounter,

                CpuTemperature = (p.QualityInfo & 0xFFFF) / 100f
            });
        }

        /// <summary>
        /// Runs lazily with yield, so nothing is copied until the caller enumerates, and each
        /// enumeration builds fresh T objects. Every result takes PmuId from pmu rather than from
        /// the source, and ReportedTicks is not copied, so it keeps T's default.
        /// </summary>
        public IEnumerable<T> GetPhasors<T>(IEnumerable<IPmuMeasurement> phasors, PmuInfo pmu) where T : IMutablePmuMeasurement, new()
        {
            foreach (var phasor in phasors)
            {
                var newPhasor = new T
                {
                    PmuId = pmu.PmuId,
                    Freq = phasor.Freq,
                    TicksOffset = phasor.TicksOffset,

                    U1real = phasor.U1real,
                    U1imag = phasor.U1imag,
                    U2real = phasor.U2real,
                    U2imag = phasor.U2imag,
                    U3real = phasor.U3real,
                    U3imag = phasor.U3imag,
                    UNimag = phasor.UNimag,
                    UNreal = phasor.UNreal,

                    I1real = phasor.I1real,
                    I1imag = phasor.I1imag,
                    I2real = phasor.I2real,
                    I2imag = phasor.I2imag,
                    I3real = phasor.I3real,
                    I3imag = phasor.I3imag,
                    INimag = phasor.INimag,
                    INreal = phasor.INreal,

                    Digitals0 = phasor.Digitals0
                };

                yield return newPhasor;
            }
        }

        /// <summary>
        /// Null entries are dropped before mapping, and the result is also deferred. Unlike
        /// GetPhasors, ReportedTicks is copied and TicksOffset is not, and PmuId comes from each
        /// source item.
        /// </summary>
        public IEnumerable<T> GetIMutablePmuMeasurement<T>(IEnumerable<ISimplePhasor> phasors) where T : IMutablePmuMeasurement, new()
        {
            return phasors
                .Where(p => p != null)
                .Select(p => new T
                {
                    PmuId = p.PmuId,
                    Freq = p.Freq,

                    U1real = p.U1real,
                    U1imag = p.U1imag,
                    U2real = p.U2real,
                    U2imag = p.U2imag,
                    U3real = p.U3real,
                    U3imag = p.U3imag,
                    UNimag = p.UNimag,
                    UNreal = p.UNreal,

                    I1real = p.I1real,
                    I1imag = p.I1imag,
                    I2real = p.I2real,
                    I2imag = p.I2imag,
                    I3real = p.I3real,
                    I3imag = p.I3imag,
                    INimag = p.INimag,
                    INreal = p.INreal,

                    Digitals0 = p.Digitals0,
                    ReportedTicks = p.ReportedTicks
                });

           
        }


        /// <summary>
        /// Returns null for a null or empty array. Only the returned packet's phasors have their
        /// ReportedTicks rewritten, and the other packets are left untouched.
        /// </summary>
        public MeasurementPacket ResolveTime(MeasurementPacket[] packets)
        {
            if (packets == null || packets.Length == 0) return null;

            MeasurementPacket result = null;

            // Phase 1: Find packet with good GPS
            for (int i = 0; i < packets.Length; i++)
            {
                var p = packets[i];

                // Check if this packet has good GPS
                if (((int)p.Status & 0x7E0F3F08) != 0) continue;
                // A packet flagged with a GPS error is skipped in this first pass.
                if ((p.GpsStatus & (GpsStatus.HasGPSError | GpsStatus.GPSNotPresentOrError)) != 0)
                    continue;

                // The first packet that passes both checks wins, even if later packets also pass.
                result = p;

                long offset = p.ReportedTicks;
                foreach (var phasor in p.Phasors)
                {
                    // Absolute phasor time is the packet time minus the phasor's offset. For
                    // example, ReportedTicks 1000 and TicksOffset 200 give 800.
                    phasor.ReportedTicks = offset - phasor.TicksOffset;
                }

                return result;
            }

            // Phase 2: No good GPS found, use first packet with time quality
            for (int i = 0; i < packets.Length; i++)
            {
                var p = packets[i];

                // Check if time quality is OK
                if ((p.Status & PacketStatus.PmuError) != PacketStatus.Unknown) continue;
                if ((p.Status & PacketStatus.SentBadTimeQuality) != PacketStatus.Unknown) continue;
                if ((p.Status & PacketStatus.ImpreciseSample) != PacketStatus.Unknown) continue;

                // Reached only by a packet that has none of the PmuError, SentBadTimeQuality or
                // ImpreciseSample bits set. Packets are still taken in array order.
                result = p;

                long offset = p.ReportedTicks;
                foreach (var phasor in p.Phasors)
                {
                    phasor.ReportedTicks = offset - phasor.TicksOffset;
                }

                return result;
            }

            // If no packet passes either pass, null is returned and no phasor times are changed.
            return result;
        }

        /// <summary>
        /// Applies the same offset subtraction with no status check. The packet must not be null,
        /// because its fields are read directly.
        /// </summary>
        public MeasurementPacket ResolveTime(MeasurementPacket packet)
        {
            long offset = packet.ReportedTicks;
            foreach (var phasor in packet.Phasors)
            {
                phasor.ReportedTicks = offset - phasor.TicksOffset;
            }

            return packet;
        }

    }

    internal partial class MeasurementPacketRepo : BaseRepo<MeasurementPacket>, IMeasurementPacketRepo
    {
        /// <summary>
        /// Pairs each packet's reported ticks with its message counter. The result stays an
        /// IQueryable, so the projection is composed into the query rather than run here.
        /// </summary>
        public IQueryable<NTuple<long, long>> GetTicksAndMessageCounter(IQueryable<MeasurementPacket> q)
        {
            return q.Select(p => new NTuple<long, long>(p.ReportedTicks, p.MessageCounter));
        }

        public IQueryable<NTuple<long, long>> GetTicksAndMessageCounter(IQueryable<MeasurementPacket> q, bool onlyGoodPackets)
        {
            return q.Select(p => new NTuple<long, long>(p.ReportedTicks, p.MessageCounter));
        }

        /// <summary>
        /// A session (database connection) and packets (data) contained in a session
        /// </summary>
        public class SessionPackets<T>
        {
            public ISession Session;
            public IQueryable<T> Packets;

            /// <summary>
            /// Packets is a query created from this session, so it should be enumerated while the
            /// session is still open.
            /// </summary>
            public SessionPackets(ISession session)
            {
                Session = session;
                Packets = session.Query<T>();
            }
        }

    }

    internal partial class MeasurementPacketRepo : BaseRepo<MeasurementPacket>
    {
        /// <summary>
        /// A deferred copy like GetPhasors, except that PmuId is not assigned, so each result keeps
        /// the PmuId that T's constructor gives it.
        /// </summary>
        public IEnumerable<T> AsEnumerableMutable<T>(IEnumerable<IPmuMeasurement> phasors) where T : IMutablePmuMeasurement, new()
        {
            foreach (var phasor in phasors)
            {
                var newPhasor = new T
                {
                    Freq = phasor.Freq,
                    TicksOffset = phasor.TicksOffset,

                    U1real = phasor.U1real,
                    U1imag = phasor.U1imag,
                    U2real = phasor.U2real,
                    U2imag = phasor.U2imag,
                    U3real = phasor.U3real,
                    U3imag = phasor.U3imag,
                    UNimag = phasor.UNimag,
                    UNreal = phasor.UNreal,

                    I1real = phasor.I1real,
                    I1imag = phasor.I1imag,
                    I2real = phasor.I2real,
                    I2imag = phasor.I2imag,
                    I3real = phasor.I3real,
                    I3imag = phasor.I3imag,
                    INimag = phasor.INimag,
                    INreal = phasor.INreal,

                    Digitals0 = phasor.Digitals0
                };

                yield return newPhasor;
            }
        }

    }

}
