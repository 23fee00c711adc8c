/*
 * Hosts one weld document in a nested dock panel. The constructor builds a tree model over the
 * document, docks a non-closable explorer on the left and wires its record events. Double-clicking
 * a record opens at most one view per record; those views are cached in a dictionary, and each
 * view's close handler removes its own entry. A single click only activates a view that is already
 * open. The tab title is rebuilt from the file name and gets a "* " prefix whenever the saved flag
 * is false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Obtarel.Extensions;
using Obtarel.Weld.Configurator.Model;
using Obtarel.Weld.Configurator.Properties;
using Obtarel.Weld.Entities;
using WeifenLuo.WinFormsUI.Docking;

namespace Obtarel.Weld.Configurator.Forms {

	public class DocumentBrowserForm : BaseDocument {

		/// <summary>
		/// Holds an entry only while that record's view is open, which the open-state query and
		/// single-click activation both rely on.
		/// </summary>
		private readonly Dictionary<IObtarelWeldRecord, BaseDocument> _viewForms = new Dictionary<IObtarelWeldRecord, BaseDocument>();
		
		private bool _isSaved;
		public bool IsSaved {
			get { return _isSaved; }
			set {
				_isSaved = value;
				ShowDirtyMarkIfNeeded();
			}
		}

		private void ShowDirtyMarkIfNeeded() {
			// Stripping first keeps the mark from stacking, so setting IsSaved to false twice
			// still yields a single "* ".
			string currentTitle = TabText.Replace("* ", "");
			if ( !_isSaved ) {
				currentTitle = "* " + currentTitle;
			}
			TabText = currentTitle;
		}

		private string _filename;
		public string FileName {
			get { return _filename; }
			set {
				_filename = value;
				// A null file name falls back to the new-document name, and the mark is reapplied
				// because the title was just replaced.
				TabText = _filename ?? Resources.NewDocumentName;
				ShowDirtyMarkIfNeeded();
			}
		}

		private readonly ObtarelWeldDocument _document;
		public ObtarelWeldDocument Document {
			get { return _document; }
		}

		public Form ActiveChildForm {
			get { return dockPanel.ActiveDocument as Form; }
		}

		public event EventHandler ActiveChildFormChanged;

		protected virtual void OnActiveChildFormChanged() {
			EventHandler handler = ActiveChildFormChanged;
			if ( handler != null ) {
				handler(this, EventArgs.Empty);
			}
		}


		public DocumentBrowserForm() {
			InitializeComponent();
		}

		public DocumentBrowserForm(ObtarelWeldDocument document, string fileName, bool isSaved = false) : this() {
			document.ThrowIfNull("document");
			_document = document;
			TabText = Properties.Resources.NewDocumentName;
			FileName = fileName;
			// Set after FileName so the dirty mark lands on the final title.
			IsSaved = isSaved;
			dockPanel.ActiveDocumentChanged += (s, e) => OnActiveChildFormChanged();
			_treeModel = new DocumentModel(_document);
			_treeForm = new DocumentExplorerToolForm(_treeModel);
			_treeForm.Show(dockPanel, DockState.DockLeft);
			_treeForm.CloseButton = false;
			_treeForm.RecordMouseDoubleClick += TreeForm_RecordMouseDoubleClick;
			_treeForm.RecordMouseClick += TreeForm_RecordMouseClick;
			_treeForm.RecordStateNeeded += TreeForm_RecordStateNeeded;
		}

		void TreeForm_RecordStateNeeded(object sender, EventArgs<RecordState> e) {
			var requestedRecord = e.Value;
			var record = requestedRecord.Record;
			// Only ever sets the flag to true and leaves it untouched for records without a view.
			if ( _viewForms.ContainsKey(record) ) {
				requestedRecord.IsRecordOpen = true;
			}
		}
		
		void TreeForm_RecordMouseClick(object sender, EventArgs<IObtarelWeldRecord> e) {
			var record = e.Value;
			var recordForm = _viewForms.GetOrDefault(record);
			if ( recordForm != null ) {
				recordForm.Activate();
			}
		}

		void TreeForm_RecordMouseDoubleClick(object sender, EventArgs<IObtarelWeldRecord> e) {
			var record = e.Value;
			// The factory runs only when no view is cached, so a second double-click reactivates
			// the existing view.
			var recordForm = _viewForms.GetOrCreate(record, () => CreateViewFormForRecord(record));
			recordForm.Activate();
		}

		private WeifenLuo.WinFormsUI.Docking.BaseDocument CreateViewFormForRecord(IObtarelWeldRecord record) {
			// The dictionary indexer throws KeyNotFoundException for any record type not listed;
			// Data and Data1 share one view type.
			var f = new Dictionary<RecordType, Func<IObtarelWeldRecord, BaseDocument>> {
				{ RecordType.Data, r => new IpRecordViewForm(r as IpRecord) },
				{ RecordType.Data1, r => new IpRecordViewForm(r as IpRecord) },
				{ RecordType.Waveforms, r => new WaveformRecordViewForm(r as WaveformRecord) },
			}[record.Header.RecordType];
			var viewForm = f(record);
			// Keeps the cache in sync with the views that are still open and tells the tree the
			// record is closed.
			viewForm.FormClosed += (s, e) => {
				_viewForms.Remove(record);
				_treeForm.RecordFormClosed(record);
			};
			viewForm.Show(dockPanel, DockState.Document);
			return viewForm;
		}

		private readonly DocumentModel _treeModel;
		private readonly DocumentExplorerToolForm _treeForm;

		protected override void Dispose(bool disposing) {
			if ( disposing && (components != null) ) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}


		private void InitializeComponent() {
			this.dockPanel = new WeifenLuo.WinFormsUI.Docking.DockPanel();
			this.SuspendLayout();
			// 
			// dockPanel
			// 
			this.dockPanel.ActiveAutoHideContent = null;
			this.dockPanel.Theme = BaseDocument.CreateTheme();
			this.dockPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dockPanel.DocumentStyle = WeifenLuo.WinFormsUI.Docking.DocumentStyle.DockingWindow;
			this.dockPanel.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point,
				((byte)(238)));
			this.dockPanel.Location = new System.Drawing.Point(0, 0);
			this.dockPanel.Name = "dockPanel";
			this.dockPanel.Size = new System.Drawing.Size(680, 474);
			this.dockPanel.TabIndex = 0;
			// 
			// DocumentBrowserForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(680, 474);
			this.Controls.Add(this.dockPanel);
			this.Icon = Resources.ApplicationIcon;
			this.Name = "DocumentBrowserForm";
			this.TabText = "New ObtarelWeld document";
			this.Text = "New ObtarelWeld document";
			this.ResumeLayout(false);

		}

		private IContainer components;
		private WeifenLuo.WinFormsUI.Docking.DockPanel dockPanel;
	}
}
