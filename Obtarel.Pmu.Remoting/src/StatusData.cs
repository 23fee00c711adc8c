/*
 * Snapshot of one device's state, exchanged between processes as the IInterProcMessage subtype
 * with id 2. ProtoMember numbers 1 to 32 fix the wire layout. Status and RecentlyLostGps have no
 * ProtoMember, so they are not part of the protobuf payload. UpdateStatusFlags rebuilds Status
 * from the current mode and the packet timestamps, while RecentlyLostGps is not set anywhere in
 * this class.
 */
using System;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Remoting.DTOs;

namespace Obtarel.Pmu.Remoting
{
    [Serializable]
    [ProtoBuf.ProtoContract]
    [ProtoInterProc( 2 )]
    public class StatusData : IInterProcMessage
    {
        [ProtoBuf.ProtoMember( 1 )]
        public int DeviceId { get; set; }

        [ProtoBuf.ProtoMember( 2 )]
        public string DeviceName { get; set; }

        [ProtoBuf.ProtoMember( 3 )]
        public long FwVersion { get; set; }

        [ProtoBuf.ProtoMember( 4 )]
        public int GridFreq { get; set; }

        [ProtoBuf.ProtoMember( 5 )]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Nullable, so a missing value stays null after a round trip instead of becoming 0.0.
        /// </summary>
        [ProtoBuf.ProtoMember( 6 )]
        public double? Latitude { get; set; }

        [ProtoBuf.ProtoMember( 7 )]
        public double? Longitude { get; set; }

        [ProtoBuf.ProtoMember( 8 )]
        public string Address { get; set; }

        [ProtoBuf.ProtoMember( 9 )]
        public PmuMode CurrentMode { get; set; }

        [ProtoBuf.ProtoMember( 10 )]
        public PmuMode TargetMode { get; set; }

        [ProtoBuf.ProtoMember( 11 )]
        public FlashUploadMode UploadMode { get; set; }

        [ProtoBuf.ProtoMember( 12 )]
        public byte UploadProgress { get; set; }

        [ProtoBuf.ProtoMember( 13 )]
        public SdCardInfoDTO SdStatus { get; set; }

        [ProtoBuf.ProtoMember( 14 )]
        public int DroppedFramesLast30min { get; set; }

        [ProtoBuf.ProtoMember( 15 )]
        public double ConnectionQuality { get; set; }

        [ProtoBuf.ProtoMember( 16 )]
        public BatteryStatusDTO BatteryStatus { get; set; }

        [ProtoBuf.ProtoMember( 17 )]
        public long TimeLastConnected { get; set; }
        [ProtoBuf.ProtoMember( 18 )]
        public long TimeLastDisconnected { get; set; }


        /// <summary>
        /// These timestamps are stored as long and turned into UTC DateTime values by ToDateTimeUtc
        /// in UpdateStatusFlags, so their encoding must match that extension.
        /// </summary>
        [ProtoBuf.ProtoMember( 19 )]
        public long TimeOfLastNewPacket { get; set; }
        [ProtoBuf.ProtoMember( 20 )]
        public long TimeOfLastOldPacket { get; set; }
        [ProtoBuf.ProtoMember( 21 )]
        public long TimeOfLastLostPacket { get; set; }
        [ProtoBuf.ProtoMember( 22 )]
        public long TimeOfLastBusyError { get; set; }
        [ProtoBuf.ProtoMember( 23 )]
        public bool IsFrameRequestActive { get; set; }

        [ProtoBuf.ProtoMember( 24 )]
        public PmuCommandDTO LastSentCommand { get; set; }
        [ProtoBuf.ProtoMember( 25 )]
        public MeasPacketInfoDTO LastPacket { get; set; }
        [ProtoBuf.ProtoMember( 26 )]
        public MeasPacketInfoDTO LastOldPacket { get; set; }

        [ProtoBuf.ProtoMember( 27 )]
        public int NumberOfPendingWfReqs { get; set; }        // Not yet completed OR NotFound - may soon change to NotFound

        [ProtoBuf.ProtoMember( 28 )]
        public int NumberOfPendingExportReqs { get; set; }        // Not yet completed OR NotFound - may soon change to NotFound


        [ProtoBuf.ProtoMember( 29 )]
        public PmuProperties PmuProperties { get; set; }

        [ProtoBuf.ProtoMember( 30 )]
        public DeviceFunctions DeviceFunctions { get; set; }

        [ProtoBuf.ProtoMember( 31 )]
        public ModemFunctions ModemFunctions { get; set; }

        [ProtoBuf.ProtoMember( 32 )]
        public long ModemFwVersion { get; set; }





        /// <summary>
        /// Shallow copy: only this object is duplicated, and members of reference type point to the
        /// same instances in both copies.
        /// </summary>
        public StatusData Clone()
        {
            return (StatusData)MemberwiseClone();
        }

        /// <summary>
        /// Not sent over the wire, so a received copy holds the default value until
        /// UpdateStatusFlags runs.
        /// </summary>
        public StatusTypeDTO Status { get; set; }
        public bool RecentlyLostGps { get; set; }

        /// <summary>
        /// Status is rebuilt from scratch on each call, so a time-based flag drops out once
        /// SecondsElapsed for its timestamp exceeds 1.5. Example: a mode that IsOnline accepts and
        /// a new packet with SecondsElapsed 1.2 give Connected | NewItemReceived.
        /// </summary>
        public void UpdateStatusFlags()
        {
            // Connected or Disconnected is the base value, and the other flags are ORed onto it,
            // so StatusTypeDTO works as a bit set.
            var newStatus = IsConnected()
                ? StatusTypeDTO.Connected
                : StatusTypeDTO.Disconnected;

            if( TimeOfLastNewPacket.ToDateTimeUtc().SecondsElapsed() <= 1.5 )
                newStatus |= StatusTypeDTO.NewItemReceived;

            if( TimeOfLastOldPacket.ToDateTimeUtc().SecondsElapsed() <= 1.5 )
                newStatus |= StatusTypeDTO.OldItemReceived;

            if( TimeOfLastLostPacket.ToDateTimeUtc().SecondsElapsed() <= 1.5 )
                newStatus |= StatusTypeDTO.TooOldItemReceived;

            // Unlike its neighbours, this flag follows the current state rather than a 1.5 second
            // window.
            if( IsFrameRequestActive )
                newStatus |= StatusTypeDTO.WaitingOldItems;

            if( TimeOfLastBusyError.ToDateTimeUtc().SecondsElapsed() <= 1.5 )
                newStatus |= StatusTypeDTO.BusyMessageReceived;


            Status = newStatus;
        }

        public bool IsConnected()
        {
            return CurrentMode.IsOnline();
        }

        /// <summary>
        /// Falls back to a new TimestampDTO when LastPacket is null or its GetTimestamp returns
        /// null.
        /// </summary>
        public TimestampDTO Timestamp => LastPacket?.GetTimestamp() ?? new TimestampDTO();
    }
}
