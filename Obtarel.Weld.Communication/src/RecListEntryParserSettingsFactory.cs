using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication
{
	internal class RecListEntryParserSettingsFactory
	{
		public static IRecListEntryParserSettings CreateFor(IRecordListEntry recListEntry)
		{
			var firmwareBuild = recListEntry.GetFwBuildOnly();

			return new RecListEntryParserSettings()
			{
				Data_DataBlockCrcIsNotCalculatedCorrectly = firmwareBuild < 307, // Earlier CRC was calculated wrongly.
				Data_DataBlockContainsAdditionalPowerFields = firmwareBuild >= 521, // Three new bytes were added.
			};
		}
	}
}
