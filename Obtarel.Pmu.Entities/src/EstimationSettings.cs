/*
 * Serialized with protobuf-net by member numbers 1 to 14 and compared by value. Equals checks
 * every field except Id, while GetHashCode mixes only algorithm, order, window and nominal value,
 * so equal settings always hash alike.
 */
using System;
using ProtoBuf;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// How modes are estimated: algorithm, order, window and decimation, and the limits a mode
    /// must meet. Two settings with the same values are equal whatever their Id, so they can key
    /// a cache.
    /// </summary>
    [ProtoContract]
    public class EstimationSettings : IEquatable<EstimationSettings>
    {
        /// <summary>
        /// Id is serialized but left out of Equals, so a stored copy and an unsaved one with the
        /// same values match.
        /// </summary>
        [ProtoMember(1)] public virtual long Id { get; set; }
        [ProtoMember(2)] public virtual EstimationAlgorithm EstAlgorithm { get; set; }
        [ProtoMember(3)] public virtual int EstOrder { get; set; }
        [ProtoMember(4)] public virtual int EstWindow { get; set; }
        [ProtoMember(5)] public virtual int Decimation { get; set; }
        [ProtoMember(6)] public virtual double MinFreq { get; set; }
        [ProtoMember(7)] public virtual double MaxFreq { get; set; }
        [ProtoMember(8)] public virtual double MinSigma { get; set; }
        [ProtoMember(9)] public virtual double MaxSigma { get; set; }
        [ProtoMember(10)] public virtual double MaxDampingPercent { get; set; }
        [ProtoMember(11)] public virtual double MinAmplitude { get; set; }
        [ProtoMember(12)] public virtual double MaxAmplitude { get; set; }
        [ProtoMember(13)] public virtual double NominalValue { get; set; }
        [ProtoMember(14)] public virtual bool UseUnfilteredSignal { get; set; }

        /// <summary>
        /// Doubles go through Equals rather than ==, so two NaN limits count as equal. Values must
        /// match exactly, with no tolerance.
        /// </summary>
        public virtual bool Equals(EstimationSettings other)
        {
            if (other == null) return false;
            return EstAlgorithm == other.EstAlgorithm && EstOrder == other.EstOrder && EstWindow == other.EstWindow &&
                   Decimation == other.Decimation && MinFreq.Equals(other.MinFreq) && MaxFreq.Equals(other.MaxFreq) &&
                   MinSigma.Equals(other.MinSigma) && MaxSigma.Equals(other.MaxSigma) &&
                   MaxDampingPercent.Equals(other.MaxDampingPercent) && MinAmplitude.Equals(other.MinAmplitude) &&
                   MaxAmplitude.Equals(other.MaxAmplitude) && NominalValue.Equals(other.NominalValue) &&
                   UseUnfilteredSignal == other.UseUnfilteredSignal;
        }

        public override bool Equals(object obj) => Equals(obj as EstimationSettings);

        /// <summary>
        /// Settings that differ only in a field outside the hash, such as MinFreq, share a hash but
        /// are not equal. For algorithm 0, order 2 and window 3, this gives ((0*31+2)*31+3)*31 =
        /// 2015, which is then added to the nominal value's hash.
        /// </summary>
        public override int GetHashCode() => (((int)EstAlgorithm * 31 + EstOrder) * 31 + EstWindow) * 31 + NominalValue.GetHashCode();

        public override string ToString() => $"{EstAlgorithm} order {EstOrder}, window {EstWindow}, decimation {Decimation}";
    }
}
