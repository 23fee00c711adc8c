/*
 * Protobuf inter-process message with id 56 and no fields, so its type identifies it.
 */
using System;
using ProtoBuf;


namespace Obtarel.Pmu.Remoting.Commands
{
	[Serializable]
	[ProtoContract]
	[ProtoInterProc( 56 )]
	public class CSocketsRestartCore : IInterProcMessage
	{
	}
}
