/*
 * Returns the screen image of one device as PNG bytes, together with screen sequence numbers and
 * the UTC time of the last refresh.
 */
using ProtoBuf;
using Obtarel.Extensions;
using System;
using System.Linq;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [Serializable]
    [ProtoContract]
    [ProtoInterProc( 33 )]
    public class RemoteAccessResponseDTO : IInterProcMessage
    {
        [ProtoMember ( 1 )]
        public int PmuId { get; set; }

        /// <summary>
        /// OverwriteList makes deserialization replace any existing array instead of appending to
        /// it.
        /// </summary>
        [ProtoMember(2, OverwriteList = true )]
        public byte[] ScreenDataPng { get; set; }

        [ProtoMember(3)]
        public ushort LastReceivedScreenNo { get; set; }

        [ProtoMember(4)]
        public ushort CurrentRemoteScreenNo { get; set; }

        [ProtoMember( 5 )]
        public DateTime TimeLastRefreshedUTC { get; set; }



        /// <summary>
        /// Encodes the whole bitmap as PNG into memory and stores a copy of the bytes. The stream
        /// is disposed once they are copied out.
        /// </summary>
        public void SetRawScreenDataFromBitmap(System.Drawing.Bitmap bitmap)
        {
            using(System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ScreenDataPng = ms.ToArray();
            }
        }

        /// <summary>
        /// Prints the image byte count, or "null" if there is no image. The remote screen number is
        /// printed before the server one.
        /// </summary>
        public override string ToString()
        {
            return "PmuId:{0}, data:{1}, remote scrn.no:{2}, server scrn.no:{3}, time:{4}".FormatWith(PmuId, ScreenDataPng != null ? ScreenDataPng.Length + "b" : "null", CurrentRemoteScreenNo, LastReceivedScreenNo, TimeLastRefreshedUTC.ToSortableUTCString(false));
        }
    }
}
