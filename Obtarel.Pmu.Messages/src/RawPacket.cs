/*
 * Raw packet whose PMU id, frames and grid frequency are fixed at construction, while timestamp,
 * status and phasor setup stay settable. Both constructors run CheckConsistency, so a frame count
 * that does not fit the grid frequency is rejected with ArgumentException. ChangeStatus goes
 * through the copying constructor, which copies every field except status.
 */
using System;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Messages
{
    [CLSCompliant(false)]
    public class RawPacket : IRawPacket
    {
        private readonly int _pmuId;
        private Timestamp _timestamp;
        private PacketStatus _status;
        private IPhasorSetup _phasorSetup;
        private LocalTriggerType _frameEvents;
        private readonly IIndexable<IRawFrame> _frames;
        private readonly int _gridFreq;

        public int PmuId
        {
            get { return _pmuId; }
        }

        public Timestamp Timestamp
        {
            get { return _timestamp; }
            set { _timestamp = value; }
        }

        public PacketStatus Status
        {
            get { return _status; }
            set { _status = value; }
        }

        public IPhasorSetup PhasorSetup
        {
            get { return _phasorSetup; }
            set { _phasorSetup = value; }
        }

        public LocalTriggerType FrameEvents
        {
            get { return _frameEvents; }
        }

        public IIndexable<IRawFrame> DataFrames
        {
            get { return _frames; }
        }

        public int GridFrequency
        {
            get { return _gridFreq; }
        }

        public RawPacket(
            int pmuId,
            Timestamp timestamp,
            PacketStatus status,
            LocalTriggerType frameEvents,
            IPhasorSetup phasorSetup,
            int gridFrequency,
            IIndexable<IRawFrame> frames)
        {
            timestamp.ThrowIfNull("timestamp cannot be null");

            _pmuId = pmuId;
            _status = status;
            _phasorSetup = phasorSetup;
            _frameEvents = frameEvents;
            _frames = frames;
            _timestamp = timestamp;
            _gridFreq = gridFrequency;

            CheckConsistency();
        }

        public RawPacket(
            IRawPacket copy,
            PacketStatus newStatus)
        {
            _pmuId = copy.PmuId;
            // The frame collection is shared by reference with the source packet, not copied.
            _frames = copy.DataFrames;
            _timestamp = copy.Timestamp;
            _gridFreq = copy.GridFrequency;
            _phasorSetup = copy.PhasorSetup;
            _frameEvents = copy.FrameEvents;
            _status = newStatus;

            CheckConsistency();
        }

        private void CheckConsistency()
        {
            // Frame count must not exceed the grid frequency and, when above one, must divide it
            // exactly. At 50 Hz, 10 frames pass (10*(50/10)=50) but 20 fail (20*(50/20)=40), and
            // 60 fail the first test. Zero or one frame skips the divisibility check.
            if (_frames.Length > _gridFreq)
            {
                throw new ArgumentException("Number of frames ({0}) cannot exceed grid frequency ({1} Hz)".FormatWith(_frames.Length, _gridFreq));
            }
            else if (_frames.Length > 1 && _frames.Length*(_gridFreq/_frames.Length) != _gridFreq)
            {
                throw new ArgumentException("Invalid number of frames ({0}) for grid frequency {1} Hz".FormatWith(_frames.Length, _gridFreq));
            }
        }

        public RawPacket ChangeStatus(PacketStatus newStatus)
        {
            // Returns a new packet; this instance keeps its old status.
            return new RawPacket(this, newStatus);
        }

        public override string ToString()
        {
            const string fmt = "RawPacket: PmuId={0}, Timestamp={1}, Status={2}";
            return fmt.FormatWith(PmuId, Timestamp.ToStringSafe(), Status);
        }
    }
}
