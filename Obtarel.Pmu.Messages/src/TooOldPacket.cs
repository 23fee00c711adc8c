/*
 * Placeholder packet for a PMU id and packet counter with no frames, zero grid frequency and no
 * trigger events. The field initializer, the setter and the constructor each OR in Invalid, so
 * IsValid reports false for every instance.
 */
using Obtarel.Collections;
using Obtarel.Pmu.Entities;
using System;

namespace Obtarel.Pmu.Messages
{
    [CLSCompliant(false)]
    public class TooOldPacket : IRawPacket
    {
        private PacketStatus _status = PacketStatus.Invalid;
        private Timestamp _stamp;
        private int _pmuId;
        /// <summary>
        /// A fresh default setup, so IsObtarelPmuR2Packet and IsObtarelLinkPacket see a non-null
        /// setup with the default device type.
        /// </summary>
        private IPhasorSetup _phasorSetup = new PhasorSetup();

        /// <inheritdoc />
        public Timestamp Timestamp { get { return _stamp; }  set { _stamp = value; } }

        /// <inheritdoc />
        public int PmuId { get { return _pmuId; } }

        /// <inheritdoc />
        public PacketStatus Status
        {
            get { return _status; }
            // OR-ing keeps Invalid set whatever the caller assigns.
            set { _status = value | PacketStatus.Invalid; }
        }

        /// <inheritdoc />
        public IPhasorSetup PhasorSetup { get { return _phasorSetup; } set { _phasorSetup = value; } }

        /// <inheritdoc />
        public IIndexable<IRawFrame> DataFrames
        {
            get { return ListIndexable<IRawFrame>.Empty; }
        }

        /// <inheritdoc />
        public int GridFrequency
        {
            get { return 0; }
        }

        /// <inheritdoc />
        public LocalTriggerType FrameEvents
        {
            get { return LocalTriggerType.None; }
        }

        public TooOldPacket(int pmuId, PacketStatus status, uint packetCounter)
        {
            _pmuId = pmuId;
            // The packet counter goes into the timestamp's first argument; the two following parts
            // are zero and the GPS status is Good.
            _stamp = new Timestamp(packetCounter, 0, 0, GpsStatus.Good);
            // Assigned to the field directly, adding Invalid as the setter does.
            _status = status | PacketStatus.Invalid;
        }
    }
}
