/*
 * Serializable enum of remote request kinds, numbered 0 (Idle) to 5.
 */
using System;
using ProtoBuf;


namespace Obtarel.Pmu.Remoting.DTOs
{
	[Serializable]
	public enum RemoteRequestType
	{
		Idle = 0,
		GetScreenNumber = 1,
		GetScreenData = 2,
		RequestScreenNumber = 3,
		RequestScreenRefresh = 4,
		SendKeyCode = 5
	}
}
