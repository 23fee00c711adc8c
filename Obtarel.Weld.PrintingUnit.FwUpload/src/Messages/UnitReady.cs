/*
 * Empty marker value returned when a READY reply is parsed.
 */
namespace Obtarel.Weld.PrintingUnit.FwUpload.Messages
{
	public class UnitReady
	{

	}
}
