namespace Obtarel.Weld.PrintingUnit.FwUpload.Commands
{
	internal class FinalizeCommand : CommandWrapper
	{
		public FinalizeCommand (string serialNo) : base(serialNo)
		{
		}

		/// <summary>
		///		To commit flash upload
		/// </summary>
		protected override string GetActualMessage()
		{
			return "PROG";
		}
	}
}
