/*
 * Sends a snapshot of live device state as a list of StateDataLight entries. Each entry holds a
 * device id, its mode, the latest packet info, the times of the last new and old packets, and
 * whether a frame request is running.
 */
using ProtoBuf;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;
using System;
using System.Collections.Generic;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ Serializable ]
    [ ProtoContract ]
    [ ProtoInterProc( 31 ) ]
    public class RealTimeStateLight : IInterProcMessage
    {
        private readonly List<StateDataLight> _statuses = new List<StateDataLight>();

        public RealTimeStateLight() { }

        /// <summary>
        /// Copies the given entries into the list this object owns, so later changes to the source
        /// sequence are not seen.
        /// </summary>
        public RealTimeStateLight(IEnumerable<StateDataLight> statuses) { _statuses.AddRange(statuses); }

        [ ProtoMember( 1 ) ]
        public List<StateDataLight> Statuses
        {
            get { return _statuses; }
        }

        
    }


    [ ProtoContract ]
    public class StateDataLight
    {
        private long _timeOfLastNewPacket;
        private long _timeOfLastOldPacket;

        [ ProtoMember( 1 ) ]
        public int DeviceId { get; set; }

        [ ProtoMember( 2 ) ]
        public PmuMode CurrentMode { get; set; }

        [ ProtoMember( 3 ) ]
        public MeasPacketInfoDTO Packet { get; set; }

        /// <summary>
        /// Interlocked keeps each 64-bit read and write whole even in a 32-bit process, where a
        /// plain long access could tear between two threads.
        /// </summary>
        [ ProtoMember( 4 ) ]
        public long TimeOfLastNewPacket
        {
            get { return System.Threading.Interlocked.Read(ref _timeOfLastNewPacket); }

            set { System.Threading.Interlocked.Exchange( ref _timeOfLastNewPacket, value ); }
        }

        [ ProtoMember( 5 ) ]
        public long TimeOfLastOldPacket
        {
            get { return System.Threading.Interlocked.Read(ref _timeOfLastOldPacket); }

            set { System.Threading.Interlocked.Exchange( ref _timeOfLastOldPacket, value ); }
        }

        [ ProtoMember( 6 ) ]
        public bool IsFrameRequestActive { get; set; }
    }
}
