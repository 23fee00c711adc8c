using System;
using Obtarel.Connections;

namespace Obtarel.Pmu.Concentrator.DevicePipeline
{
    /// <summary>
    /// One port the service listens on or opens for PMUs: the connection, the PMU expected on it
    /// (if known, a handshake is sent) and whether it stays when the list is updated.
    /// </summary>
    public class PmuConnSettings : IEquatable<PmuConnSettings>
    {
        public ConnectionSettings Connection { get; set; }
        public int? PmuId { get; set; }
        public bool Permanent { get; set; }

        public bool Equals(PmuConnSettings other)
        {
            if (ReferenceEquals(other, null)) return false;
            return Equals(Connection, other.Connection) && PmuId == other.PmuId && Permanent == other.Permanent;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PmuConnSettings);
        }

        public override int GetHashCode()
        {
            return ((Connection != null ? Connection.GetHashCode() : 0) * 397 ^ PmuId.GetHashCode()) * 397 ^ Permanent.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0} (PMU {1})", Connection, PmuId);
        }
    }
}
