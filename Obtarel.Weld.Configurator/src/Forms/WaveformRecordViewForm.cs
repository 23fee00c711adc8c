/*
 * Shows a waveform record: one page holding its chart.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Obtarel.Weld.Configurator.Controls;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Configurator.Forms
{
	/// <summary>
	/// Fills the base view with one lazily built page: a chart of the stored record, filling a tab
	/// that uses image 0, the one image the base class adds. The iterator runs when the base OnLoad
	/// enumerates it.
	/// </summary>
	internal class WaveformRecordViewForm : RecordViewForm
	{
		private readonly WaveformRecord _waveformRecord;

		public WaveformRecordViewForm(WaveformRecord record) : base(record)
		{
			_waveformRecord = record;
		}

		protected override IEnumerable<TabPage> CreateTabPages()
		{
			var chartPage = new TabPage("Waveform") { ImageIndex = 0 };
			chartPage.Controls.Add(new WaveformChartView(_waveformRecord) { Dock = DockStyle.Fill });
			yield return chartPage;
		}
	}
}
