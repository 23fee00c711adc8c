/*
 * Describes where a frame sits in a continuation sequence. From maps index 0 to a standalone
 * frame, index 1 to the first part and UInt16.MaxValue to the last part.
 */
using System;
using ProtoBuf;

namespace Obtarel.Pmu.C37_118.Messages
{
	[ProtoContract( ImplicitFields = ImplicitFields.AllFields )]
	public struct FrameContinuationInfo
	{
		public bool IsContinuationFrame { get; set; }
        public bool IsFirst { get; set; }
		public bool IsLast { get; set; }
		public int Index { get; set; }

		public static FrameContinuationInfo Default {
            get {
                return new FrameContinuationInfo {
                    IsContinuationFrame = false,
                    IsFirst = true,
                    IsLast = true,
	                Index = 0
                };
            }
        }
		
		public override string ToString()
		{
			return "[Cont:{0},IsFirst:{1},IsLast:{2},Idx:{3}]".FormatWith( IsContinuationFrame ,IsFirst ,IsLast,Index );
		}

		internal static FrameContinuationInfo From( int idx )
		{
			// Any other index gives a middle part: From(3) yields IsContinuationFrame true,
			// IsFirst false, IsLast false and Index 3.
			if ( idx == 0 )
				return Default;

			return new FrameContinuationInfo()
					   {
						   IsContinuationFrame = true ,
						   IsFirst = ( idx == 1 ) ,
						   IsLast = ( idx == UInt16.MaxValue ) ,
						   Index = idx ,
					   };
		}
	}
}
