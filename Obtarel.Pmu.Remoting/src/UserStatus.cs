/*
 * Inter-process messages that list per-PMU user requests. UserStatus (id 3) holds a list of
 * RequestInfoDTO, which is itself registered as IInterProcMessage id 5. RequestInfoDTO converts to
 * and from Entities.UserRequestInfo. Both lists are get-only and initialized at construction, so
 * protobuf-net fills them in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Obtarel.Pmu.Remoting.DTOs;

namespace Obtarel.Pmu.Remoting
{
    [Serializable]
    [ProtoContract]
    [ProtoInterProc( 3 )]
    public class UserStatus : IInterProcMessage
    {
        [ProtoMember( 1 )]
        public List<RequestInfoDTO> Requests     { get { return _requests; } }
        private readonly List<RequestInfoDTO> _requests = new List<RequestInfoDTO>();
    }

    [Serializable]
    [ProtoContract]
    [ProtoInterProc( 5 )]
    public class RequestInfoDTO : IInterProcMessage
    {
        [ProtoMember( 1 )]
        public int PmuId { get; set; }

        [ProtoMember( 2 )]
        public bool ForceMaxSpeed { get; set; }

        [ProtoMember( 3 )]
        public bool ReturnDetailedMeasurements { get; set; }

        [ProtoMember( 4 )]
        public bool DeviceInfoInvalidated { get; set; }

        [ProtoMember( 5 )]
        public byte TargetFps { get; set; }


        [ProtoMember( 6 )]
        public List<DetailedRequestDTO> Requests { get { return _list; } }

        [ProtoMember( 7 )]
        public bool EventTriggerTableChanged { get; set; }


        private List<DetailedRequestDTO> _list = new List<DetailedRequestDTO>();

        /// <summary>
        /// Copies only PmuId, ForceMaxSpeed, the detailed-measurements flag and the requests.
        /// TargetFps, DeviceInfoInvalidated and EventTriggerTableChanged keep their defaults of 0,
        /// false and false.
        /// </summary>
        public static RequestInfoDTO From( Entities.UserRequestInfo reqInfo )
        {
            var reqDto = new RequestInfoDTO()
            {
                PmuId = reqInfo.PmuId,
                ForceMaxSpeed = reqInfo.ForceMaxSpeed,
                ReturnDetailedMeasurements = reqInfo.SendDetailedMeasurements,
            };
            // Each entity request is converted with DetailedRequestDTO.From, and an empty source
            // gives an empty Requests list.
            reqDto.Requests.AddRange( reqInfo.Requests.Select( r => DetailedRequestDTO.From( r ) ) );
            return reqDto;
        }

        public Entities.UserRequestInfo ToEntity()
        {
            // Passes back the same four values, so TargetFps and the two invalidation flags are
            // not carried into the entity.
            return new Entities.UserRequestInfo( PmuId, ForceMaxSpeed, ReturnDetailedMeasurements, Requests.Select( req => req.ToEntity() ) );
        }
    }
}
