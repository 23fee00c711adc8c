/*
 * Asks for a test text message to a phone number. The two-argument constructor normalizes the
 * number's prefix.
 */
using ProtoBuf;
using System;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [Serializable]
    [ProtoContract]
    [ProtoInterProc( 37 )]
    public class SendTestSmsDTO : IInterProcMessage
    {
        [ProtoMember( 1 )]
        public string Phone { get; set; }

        [ProtoMember( 2 )]
        public string Message { get; set; }

        public SendTestSmsDTO()
        {

        }

        /// <summary>
        /// Null inputs become the text "null". Traces: "3851" becomes "+3851", "003851" drops its
        /// two leading zeros to give "+3851", and "0912" drops its leading zero to give "+385912". Any
        /// other number is kept as given.
        /// </summary>
        public SendTestSmsDTO(string phone, string message)
        {
            this.Message = message ?? "null";
            this.Phone = phone ?? "null";
            if (this.Phone.StartsWith("385"))
            {
                this.Phone = "+" + this.Phone;

            }
            else if (this.Phone.StartsWith("00385"))
            {
                this.Phone = "+" + this.Phone.Substring(2);
            }
            else if (this.Phone.StartsWith("09"))
            {
                this.Phone = "+385" + this.Phone.Substring(1);
            }

        }
    }
}
