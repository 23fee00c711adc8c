using System;
using System.Diagnostics;
using System.Net;
using Obtarel.Extensions;

namespace Obtarel.Connections.Ports.UdpBroadcast
{
    /// <summary> A complete endpoint description, including both Addresses and Ports. </summary>
    public struct UdpEndpoint : IEquatable<UdpEndpoint>
    {
        /// <summary> The source address </summary>
        private readonly IPAddress _srcIp;

        /// <summary> The source port </summary>
        private readonly int _srcPort;

        /// <summary> The adapter address </summary>
        private readonly IPAddress _destIp;

        /// <summary> The adapter port </summary>
        private readonly int _destPort;

        /// <summary> Source of the message </summary>
        public IPAddress SourceAddress { [DebuggerStepThrough] get { return _srcIp; } }

        /// <summary> Port message came from </summary>
        public int SourcePort { [DebuggerStepThrough] get { return _srcPort; } }

        /// <summary> Adapter the message arrived on </summary>
        public IPAddress AdapterAddress { get { return _destIp; } }

        /// <summary> Port the message was intended for </summary>
        public int AdapterPort { get { return _destPort; } }

        /// <summary> Create a new client endpoint description </summary>
        [DebuggerStepThrough]
        public UdpEndpoint(IPAddress src, int srcPort, IPAddress dest, int destPort)
        {
            _srcIp = src;
            _destIp = dest;
            _srcPort = srcPort;
            _destPort = destPort;
        }

        /// <summary> Equality check for UDP endpoints </summary>
        public bool Equals(UdpEndpoint other)
        {
            // Equality uses only the source address and port; two endpoints from the same sender
            // on different adapters compare equal. Throws if the source address is null.
            return (_srcIp.Equals(other._srcIp) && _srcPort.Equals(other._srcPort));
        }

         /// <summary> Equality check for UDP endpoints </summary>
        public override bool Equals(object obj)
        {
            // Null or a boxed value of another type returns false.
            return obj is UdpEndpoint && Equals((UdpEndpoint) obj);
        }
             
        /// <summary> Hash code </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                // FNV-style mix over the same two fields Equals compares, so equal endpoints
                // always hash alike; the adapter fields must stay out.
                var hash = (int)2166136261;
                hash = hash * 16777619 ^ _srcIp.GetHashCode();
                hash = hash * 16777619 ^ _srcPort.GetHashCode();
                return hash;
            }
        }

        /// <summary> Equality check for UDP endpoints </summary>
        public static bool operator ==(UdpEndpoint x, UdpEndpoint y)
        {
            // Must match Equals: source address and port only.
            return (x._srcIp.Equals(y._srcIp) && x._srcPort.Equals(y._srcPort));
        }
        /// <summary> Unequality check for UDP endpoints </summary>
        public static bool operator !=(UdpEndpoint x, UdpEndpoint y)
        {
            return !(x._srcIp.Equals(y._srcIp) && x._srcPort.Equals(y._srcPort));
        }

        /// <summary> String listing </summary>
        public override string ToString()
        {
            // Adapter fields are listed here even though they take no part in equality.
            return "(Endpoint {0}:{1} on adapter {2}:{3})".FormatWith(_srcIp, _srcPort, _destIp, _destPort);
        }
    }
}
