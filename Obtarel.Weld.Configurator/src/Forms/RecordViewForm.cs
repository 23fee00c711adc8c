/*
 * A document tab showing one record. It titles itself after the record, as the explorer names it,
 * and fills its tab container with the pages the record's view creates when it is first shown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Obtarel.Weld.Configurator.Properties;
using Obtarel.Weld.Entities;
using WeifenLuo.WinFormsUI.Docking;

namespace Obtarel.Weld.Configurator.Forms
{
	public abstract class RecordViewForm : BaseDocument
	{
		private readonly TabControl _mainTabContainer = new TabControl { Dock = DockStyle.Fill, ImageList = new ImageList() };

		protected RecordViewForm(IObtarelWeldRecord record)
		{
			_mainTabContainer.ImageList.Images.Add(Resources.WeldReport);
			Controls.Add(_mainTabContainer);
			Icon = Resources.ApplicationIcon;
			TabText = Text = "R{0:000}".FormatWith(record.Header.GetFriendlyRecordNumber());
		}

		protected TabControl MainTabContainer
		{
			get { return _mainTabContainer; }
		}

		protected TabControl.TabPageCollection TabPages
		{
			get { return _mainTabContainer.TabPages; }
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			foreach (var page in CreateTabPages())
			{
				TabPages.Add(page);
			}
		}

		protected abstract IEnumerable<TabPage> CreateTabPages();
	}
}
