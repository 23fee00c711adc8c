namespace Obtarel.Weld.Communication
{
	internal class RecListEntryParserSettings : IRecListEntryParserSettings
	{
		/// <summary>
		/// Gets a value indicating whether parser should ignore CRC errors for data block parsing.
		/// Because of earlier implementation errors, CRC error is possible in the last block of each record.
		/// </summary>
		/// <value>
		/// <c>true</c> if parser should ignore CRC errors; otherwise, <c>false</c>.
		/// </value>
		public bool Data_DataBlockCrcIsNotCalculatedCorrectly { get; set; }

		/// <summary>
		/// Gets a value indicating whether data block after "Study [J/cm]" field contains additional fields for "Profil peaku [W/cm]", "Profil průměr skenu [mm]" and "Profil rychlost skenu[m/min]".
		/// </summary>
		/// <value>
		///   <c>true</c> if data block contains additional power fields; otherwise, <c>false</c>.
		/// </value>
		public bool Data_DataBlockContainsAdditionalPowerFields { get; set; }
	}
}
