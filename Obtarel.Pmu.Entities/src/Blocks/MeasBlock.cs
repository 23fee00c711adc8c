/*
 * Holds one block of measurement samples and its metadata, and derives the byte width of each
 * sample from the sample type at construction. Equality and hashing use only Timestamp,
 * QuantityCode and Flags, so blocks with different payloads, rates or device ids still count as
 * equal.
 */
using ProtoBuf;
using System;
using System.Data;
using log4net;

namespace Obtarel.Pmu.Entities.Blocks
{
    public class MeasBlock : IEquatable<MeasBlock>, IMeasBlockTimestamp
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MeasBlock));

        /// <summary>
        /// SampleSize comes from type here, so an unsupported DbType makes construction throw;
        /// PmuId, Flags and BinaryData keep their default values until they are assigned.
        /// </summary>
        public MeasBlock(long timestampTicks, long quantityCode, int samplesPerSecond, int numberOfSamples, DbType type, bool nullable)
        {
            Timestamp = timestampTicks;
            SamplesPerSecond = samplesPerSecond;
            NumberOfSamples = numberOfSamples;
            QuantityCode = quantityCode;
            SampleType = type;
            SampleSize = GetSampleSize(type);
        }

        /// <summary>
        /// Timestamp in DateTime.Ticks.
        /// </summary>
        public long Timestamp { get; set; }

        /// <summary>
        /// Dict code of quantity.
        /// </summary>
        public long QuantityCode { get; set; }

        /// <summary>
        /// Measurement PMU ID.
        /// </summary>
        public int PmuId { get; set; }

        /// <summary>
        /// Number of samples per second.
        /// </summary>
        public int SamplesPerSecond { get; set; }

        /// <summary>
        /// Number of samples in the block.
        /// </summary>
        public int NumberOfSamples { get; set; }

        /// <summary>
        /// Measurement flags.
        /// </summary>
        public MeasBlockFlags Flags { get; set; }

        /// <summary>
        /// Setting SampleType later does not recompute SampleSize, so the two can drift apart.
        /// </summary>
        public DbType SampleType { get; set; }

        public int SampleSize { get; set; }

        public byte[] BinaryData { get; set; }


        /// <summary>
        /// Maps a DbType to its byte width, e.g. Double gives 8 and UInt16 gives 2; any other type,
        /// such as String or Decimal, throws NotSupportedException.
        /// </summary>
        public static int GetSampleSize(DbType type)
        {
            switch (type)
            {
                case DbType.Single: return 4;
                case DbType.Double: return 8;
                case DbType.Boolean: return 1;
                case DbType.Byte: return 1;
                case DbType.Int16: return 2;
                case DbType.Int32: return 4;
                case DbType.Int64: return 8;
                case DbType.UInt16: return 2;
                case DbType.UInt32: return 4;
                case DbType.UInt64: return 8;

                default:
                    throw new NotSupportedException(String.Format("DbType.{0} not supported", type));
            }
        }

        public bool Equals(MeasBlock other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Exact runtime type check: a derived-class instance never equals a plain MeasBlock,
            // even with matching fields.
            if (GetType() != other.GetType()) return false;
            return Timestamp == other.Timestamp && QuantityCode == other.QuantityCode && Flags == other.Flags;
        }

        public override bool Equals(object obj)
        {
            // A null or non-MeasBlock argument becomes null through the cast and so compares
            // false.
            return Equals(obj as MeasBlock);
        }

        public override int GetHashCode()
        {
            // Folds in the high and low 32 bits of Timestamp and QuantityCode, then Flags,
            // multiplying by a constant between steps; unchecked lets the multiplications wrap. It
            // covers exactly the fields Equals compares, so equal blocks share a hash.
            return unchecked((((((-2128831035 * 16777619) ^ (int)(Timestamp >> 32)) * 16777619 ^ (int)Timestamp) * 16777619 ^ (int)(QuantityCode >> 32)) * 16777619 ^ (int)QuantityCode) * 16777619 ^ (int)Flags);
        }

        public override string ToString()
        {
            return "";
        }

    }
}
