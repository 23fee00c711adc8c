/*
 * Device configuration command codes; aliases reuse them, so Write, WriteReq and SendMeasConfig
 * all equal 0x10.
 */
namespace Obtarel.Pmu.Remoting.UserCommands
{
	public enum DeviceCfgCommandType
	{
		QueryReadStatus = 0x00,
		Read = 0x01,
		ReadMeasConfig = 0x02,
		Write = 0x10,
		Reset = 0x1000,

		StatusReq = QueryReadStatus, ReadReq = Read, WriteReq = Write, DoFinOfTransaction = Reset,
		TestReceiveCurrentMeasConfig = ReadMeasConfig, SendMeasConfig = Write
	}
}
