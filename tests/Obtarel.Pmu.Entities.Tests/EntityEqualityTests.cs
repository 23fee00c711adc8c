/*
 * Checks the PMU entity types: how a MeasurementPacket exposes its frames, and how the equality
 * comparers treat single changed fields, rounding and dates. Other tests check which fields take
 * part in Event and ModeDetectionRule identity, and cover enum aliases and status helpers. They
 * also cover settings ids persisted by DiskSettingsIdProvider across two provider instances,
 * firmware version parsing from a hex file name, the R2 packet mode, the channel name round trip
 * of a zero-offset angle and the block quantity table. Packet and Frame build fixed values, so two
 * calls give equal but distinct objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.Comparers;
using Xunit;

namespace Obtarel.Pmu.Entities.Tests
{
    public class EntityEqualityTests
    {
        /// <summary>
        /// Base time of every packet built here; frame offsets are added to it.
        /// </summary>
        private const long Ticks = 637000000000000000L;

        /// <summary>
        /// One frame: voltage phase 1 with the given real part, current phase 2 at (3, 4),
        /// frequency 50.01 and a digital word of 0x5.
        /// </summary>
        private static PhasorMeasurement Frame(int offset, float u1Real) =>
            new PhasorMeasurement(Ticks, offset,
                new[] { new VectorValue(QuantityType.Voltage, 1, u1Real, 1f), new VectorValue(QuantityType.Current, 2, 3f, 4f) },
                new[] { new ScalarValue(QuantityType.MeasuredFrequency, 0, 50.01) },
                new[] { new DigitalChannel64x(0x5) }, 7, 0);

        /// <summary>
        /// Two frames 200000 ticks (20 ms) apart, with message counter 42. Each optional argument
        /// changes one field, for the comparer test.
        /// </summary>
        private static MeasurementPacket Packet(GpsStatus gps = GpsStatus.ReliableTimeSync, float u1Real = 230f) =>
            new MeasurementPacket(12, new Timestamp(1000L, 42, Ticks, 0x1234, gps), PacketStatus.ReceivedOnTime,
                new[] { Frame(0, u1Real), Frame(200000, 231f) });

        [Fact]
        public void PacketHoldsItsFramesAndTheFirstFrameInItsOwnColumns()
        {
            var packet = Packet();

            Assert.Equal(2, packet.MeasurementCount);
            // Resolution equals the frame count here; both are 2.
            Assert.Equal(2, packet.Resolution);
            Assert.Same(packet, packet.Measurements[1].ParentPacket);
            // A frame's ReportedTicks is the packet's ticks plus its own offset.
            Assert.Equal(Ticks + 200000, packet.Measurements[1].ReportedTicks);
            // The flat columns come from the first frame only: U1real is 230, not the 231 of the
            // second frame, and I2imag is the imaginary part of the phase 2 current.
            Assert.Equal(230f, packet.U1real);
            Assert.Equal(4f, packet.I2imag);
            // The frequency 50.01 is built as a double but read back as a float.
            Assert.Equal(50.01f, packet.Freq);
            Assert.Equal(5L, packet.Digitals0);
            Assert.Equal(42, FrameInfo.FromMeasPacket(packet).MessageCounter);
        }

        [Fact]
        public void PacketComparerTellsPacketsApartByOneField()
        {
            var comparer = MeasurementPacketEqualityComparer.Instance;

            // Two separately built packets with the same content compare equal and hash alike, so
            // the comparer goes by content rather than by reference.
            Assert.True(comparer.Equals(Packet(), Packet()));
            Assert.Equal(comparer.GetHashCode(Packet()), comparer.GetHashCode(Packet()));
            // Changing only the GPS status, or only U1 real in the first frame, makes the packets
            // unequal, and a packet compared with null is unequal.
            Assert.False(comparer.Equals(Packet(), Packet(gps: GpsStatus.InternalPulse)));
            Assert.False(comparer.Equals(Packet(), Packet(u1Real: 229f)));
            Assert.False(comparer.Equals(Packet(), null));
        }

        [Fact]
        public void TimestampComparerMatchesEqualFieldsButNotOneChangedField()
        {
            var comparer = TimestampEqualityComparer.Instance;
            var a = new Timestamp(1000L, 42, Ticks, 0, GpsStatus.ReliableTimeSync);

            Assert.True(comparer.Equals(a, new Timestamp(1000L, 42, Ticks, 0, GpsStatus.ReliableTimeSync)));
            // Only the message counter differs here: 42 against 43.
            Assert.False(comparer.Equals(a, new Timestamp(1000L, 43, Ticks, 0, GpsStatus.ReliableTimeSync)));
        }

        /// <summary>
        /// Lets a test build setups with a chosen Id and a date given in ticks. The nominal voltage
        /// is 230 for all of them.
        /// </summary>
        private class StoredSetup : MeasurementSetup
        {
            public StoredSetup(int id, long date) : base(3, new System.DateTime(date))
            {
                Id = id;
                NominalVoltage = new FixedDecimal3(230d);
            }
        }

        [Fact]
        public void SetupComparerIgnoresTheDateOnlyWhenAskedTo()
        {
            var comparer = MeasurementSetupEqualityComparer.Instance;
            var older = new StoredSetup(1, 1000);
            var newer = new StoredSetup(2, 2000);

            // The two setups differ in Id and date, and EqualsExceptDate ignores both. The next
            // check fails only on the date, since the rounding test below shows that Equals
            // ignores Id.
            Assert.True(comparer.EqualsExceptDate(older, newer));
            Assert.False(comparer.Equals(older, newer));
            // A rewiring array on one side only now breaks EqualsExceptDate.
            newer.DeviceRewiring = new byte[] { 1, 2 };
            Assert.False(comparer.EqualsExceptDate(older, newer));
            // A null rewiring and an empty one count as the same.
            Assert.True(MeasurementSetup.IsRewiringEqual(null, new byte[0]));
        }

        [Fact]
        public void SetupsEqualWithinRoundingHashAlike()
        {
            var comparer = MeasurementSetupEqualityComparer.Instance;
            // In double arithmetic 0.1 + 0.2 is 0.30000000000000004, not 0.3. Equals must allow
            // for that, and GetHashCode must too, or the two hashes would differ.
            var stored = new StoredSetup(1, 1000) { U1NativeFactor = 0.1 + 0.2, L1Clamp = new Clamp(ClampType.A1037, "L1", true) };
            var read = new StoredSetup(2, 1000) { U1NativeFactor = 0.3, L1Clamp = new Clamp(ClampType.A1037, "L1", true) };

            Assert.True(comparer.Equals(stored, read));
            Assert.Equal(comparer.GetHashCode(stored), comparer.GetHashCode(read));
        }

        /// <summary>
        /// Sets the fields that the hash-set test changes between copies, with a fixed PmuId of 7.
        /// </summary>
        private class StoredEvent : Event
        {
            public StoredEvent(long id, long started, long duration)
            {
                Id = id;
                PmuId = 7;
                TimeStarted = started;
                Duration = duration;
            }
        }

        [Fact]
        public void ChangedCopiesWithTheSameIdAreFoundInAHashSet()
        {
            var events = new HashSet<Event> { new StoredEvent(5, 1000, 250) };
            var rules = new HashSet<ModeDetectionRule> { new ModeDetectionRule { Id = 5, PmuId = 7, Quantity = 1, SettingsId = 2 } };

            // The event copy differs in start and duration, and the rule copy in PmuId, Quantity
            // and SettingsId. Both are still found, so equality and hash code ignore those fields
            // and match on the shared Id.
            Assert.True(events.Contains(new StoredEvent(5, 900, 400)));
            Assert.True(rules.Contains(new ModeDetectionRule { Id = 5, PmuId = 8, Quantity = 3, SettingsId = 4 }));
        }

        [Fact]
        public void StatusFlagsReadUnderEveryName()
        {
            Assert.True(PacketStatus.ReceivedOnTime.IsRealTime());
            Assert.False(PacketStatus.ReceivedLater.IsRealTime());
            // ReceivedMoreThanOnce has the same value as the two flags combined.
            Assert.Equal(PacketStatus.ReceivedMoreThanOnce, PacketStatus.ResolutionIncreased | PacketStatus.Repeated);
            Assert.True(Packet().IsLive());
            // A TooOld packet with no frames is not live, while the ReceivedOnTime packet above
            // is.
            Assert.False(new MeasurementPacket(1, new Timestamp(1, Ticks, 0, GpsStatus.Good), PacketStatus.TooOld, Enumerable.Empty<PhasorMeasurement>()).IsLive());
            // Each of these pairs is an alias with the same underlying value.
            Assert.Equal(GpsStatus.ReliableTimeSync, GpsStatus.Locked);
            Assert.Equal(AnalysisResultType.Invalid, AnalysisResultType.Error);
            Assert.Equal(ProcessingFlags.GpsError, ProcessingFlags.TimeMismatch);
        }

        [Fact]
        public void SettingsIdsGoOnAfterTheSavedOnesWhenTheProviderStartsAgain()
        {
            // The provider's file in the mode cache folder is deleted first, so ids start from an
            // empty store.
            var file = DiskModePersister.GetModeCachePath() + "_EstimationSettings.pbufdb";
            File.Delete(file);
            var first = new EstimationSettings { EstOrder = 10 };
            try
            {
                // Each provider is disposed before the next one opens the same file, so the second
                // reads what the first saved.
                using (var provider = new DiskSettingsIdProvider())
                    first.Id = provider.GetOrCreateId(first);
                using (var provider = new DiskSettingsIdProvider())
                {
                    // The saved id is found again for equal settings, and new settings get an id
                    // that differs from it.
                    Assert.Equal(first.Id, provider.GetId(first));
                    Assert.NotEqual(first.Id, provider.GetOrCreateId(new EstimationSettings { EstOrder = 20 }));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void TwoPartVersionInAHexFileNameHasProgramVersionZero()
        {
            // Only the file name carries the version, and the GUID prefix keeps runs apart.
            var hex = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "_v1.4.hex");
            File.WriteAllText(hex, ":00000001FF");
            try
            {
                // The two-part version 1.4 reads as 1.4.0, with the last flag true.
                Assert.Equal(new FwVersion(1, 4, 0, true), new FwVersionParser(FlashUploadDeviceType.PmuR2, hex).GetVersion().Version);
            }
            finally
            {
                File.Delete(hex);
            }
        }

        [Fact]
        public void R2DeviceGoesBackToTheR2PacketMode()
        {
            // The R2 flag on top of the PMU flag selects the R2 packet mode; the plain PMU flag
            // keeps the basic one.
            Assert.Equal(PmuMode.ObtarelPacket_R2, (PmuProperties.ObtarelPmu | PmuProperties.ObtarelR2).GetObtarelPacketMode());
            Assert.Equal(PmuMode.ObtarelPacket, PmuProperties.ObtarelPmu.GetObtarelPacketMode());
        }

        [Fact]
        public void ZeroOffsetAngleChannelReadsBackAsAZeroOffsetAngle()
        {
            // The name is built from a voltage phase 1 angle with zero-offset processing, then
            // parsed back to exactly one definition.
            var name = ValueDefNameHelper.GetChannelNameFromDefinition(new ValueDefinition(QuantityType.Voltage, AnalysisVectorType.Phase, AnalysisProperty.Angle, 1) { Processing = AnalysisProcessing.ZeroOffset });
            var read = ValueDefNameHelper.GetDefinitionsFromChannelName(name, false, false).Single();

            Assert.Equal(AnalysisProperty.Angle, read.Property);
            Assert.Equal(AnalysisProcessing.ZeroOffset, read.Processing);
        }

        [Fact]
        public void BlockQuantityIdNamesItsOwnQuantity()
        {
            // Looking a quantity up by its own Id gives back the entry with the expected name.
            Assert.Equal("CPU_TEMP", Blocks.Quantity.QuantitiesById[Blocks.Quantity.CpuTemp.Id].Name);
            Assert.Equal("BATT_VOLT", Blocks.Quantity.QuantitiesById[Blocks.Quantity.BattVoltage.Id].Name);
        }
    }
}
