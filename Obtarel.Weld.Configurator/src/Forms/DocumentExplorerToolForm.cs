/*
 * Shows weld records in a multi-column tree inside a dockable tool window and reports record
 * clicks, double-clicks and open state through events. The constructor wraps the given model in a
 * SortedTreeModel, binds each data column to a node property name, and hooks drawing. Clicking a
 * sortable column toggles its order and installs a RecordNode.Comparer built from that binding.
 * While drawing, each RecordNode raises RecordStateNeeded, and a handler setting IsRecordOpen
 * makes it bold; RecordFormClosed repaints so the state is asked for again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Aga.Controls.Tree;
using Aga.Controls.Tree.NodeControls;
using Obtarel.Extensions;
using Obtarel.Weld.Configurator.Model;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Configurator.Forms
{
	/// <summary>
	/// Carries one record to RecordStateNeeded handlers, which report an open record by setting
	/// IsRecordOpen; it starts false.
	/// </summary>
	public class RecordState
	{
		private readonly IObtarelWeldRecord _record;

		public IObtarelWeldRecord Record
		{
			get { return _record;}
		}

		public bool IsRecordOpen { get; set;}

		public RecordState(IObtarelWeldRecord record)
		{
			_record = record;
		}
	}

	public class DocumentExplorerToolForm : WeifenLuo.WinFormsUI.Docking.BaseToolbar
	{
        private readonly System.Drawing.Font _recordOpenFont;
        private System.ComponentModel.IContainer components;
        private Aga.Controls.Tree.TreeViewAdv treeView;
		private TreeColumn RecordTreeColumn;
		private TreeColumn ProjectTreeColumn;
		private TreeColumn TorchTreeColumn;
		private TreeColumn StartTimeTreeColumn;
		private TreeColumn StopTimeTreeColumn;
		private TreeColumn ProcedureTreeColumn;
		private TreeColumn WelderTreeColumn;
		private TreeColumn ChannelNameTreeColumn;
		private TreeColumn PassTreeColumn;
		private TreeColumn ChannelTypeColumn;

		/// <summary>
		/// Maps each data column to the node property it shows and sorts by; RecordTreeColumn has
		/// no entry, so sorting it falls back to "Text".
		/// </summary>
		private readonly Dictionary<TreeColumn, string> _columnPropertyBindings = new Dictionary<TreeColumn, string>();


		public DocumentExplorerToolForm()
		{
			InitializeComponent();
		}

		public DocumentExplorerToolForm(ITreeModel model)
			: this()
		{
			var icon = new NodeIcon
				{
					DataPropertyName = "Icon",
					LeftMargin = 1,
					ParentColumn = RecordTreeColumn
				};
			var nodeTextBox = new NodeTextBox
				{
					DataPropertyName = "Text",
					LeftMargin = 3, ParentColumn = RecordTreeColumn,
					VerticalAlign = VerticalAlignment.Center,
				};

            treeView.NodeControls.Add(icon);
			treeView.NodeControls.Add(nodeTextBox);

			_columnPropertyBindings.Add(ChannelNameTreeColumn, "Channel");
			_columnPropertyBindings.Add(ProjectTreeColumn, "Project");
			_columnPropertyBindings.Add(ProcedureTreeColumn, "Procedure");
			_columnPropertyBindings.Add(StartTimeTreeColumn, "StartTime");
			_columnPropertyBindings.Add(StopTimeTreeColumn, "StopTime");
			_columnPropertyBindings.Add(TorchTreeColumn, "Torch");
			_columnPropertyBindings.Add(PassTreeColumn, "Pass");
			_columnPropertyBindings.Add(WelderTreeColumn, "Welder");
            _columnPropertyBindings.Add(ChannelTypeColumn, "ChannelType");

            // One text control per binding, so a new column needs both a designer column and an
            // entry here.
            foreach (var pair in _columnPropertyBindings)
			{
				treeView.NodeControls.Add(TextNode(pair.Value, pair.Key));
			}

			// The model must stay a SortedTreeModel because treeView_ColumnClicked casts to it to
			// set the comparer.
			treeView.Model = new SortedTreeModel(model);

			treeView.DrawControl += TreeView_DrawControl;

			// The record column keeps its designer width of 70; every other column goes through
			// AutoSizeColumn.
			foreach (var treeColumn in treeView.Columns.Where(c => c != RecordTreeColumn))
			{
				treeView.AutoSizeColumn(treeColumn);
			}

			// Bold variant of the tree's font; this form owns it and frees it in Dispose.
			var fontFamily = treeView.Font;
			_recordOpenFont = new System.Drawing.Font(fontFamily, System.Drawing.FontStyle.Bold);
		}

		private NodeControl TextNode(string property, TreeColumn parentColumn)
		{
			return new NodeTextBox()
			{
				DataPropertyName = property,
				ParentColumn = parentColumn,
				VerticalAlign = VerticalAlignment.Center,
			};
		}

		/// <summary>
		/// Nodes whose Tag is not a RecordNode keep the default font. A fresh RecordState per draw
		/// means open state is never cached and reflects what handlers report at paint time.
		/// </summary>
		private void TreeView_DrawControl(object sender, DrawEventArgs e)
		{
			var model = e.Node.Tag as RecordNode;
			if (model == null) return;
			var state = new RecordState(model.Record);
			OnRecordStateNeeded(state);
			if (state.IsRecordOpen) e.Font = _recordOpenFont;
		}

		/// <summary>
		/// The record argument is unused; invalidating forces redraws that re-raise
		/// RecordStateNeeded, so a closed record loses its bold font.
		/// </summary>
		public void RecordFormClosed(IObtarelWeldRecord rec)
		{
			treeView.Invalidate();
		}

		private void TreeView_NodeMouseDoubleClick(object sender, TreeNodeAdvMouseEventArgs e)
		{
			var rec = GetRecord(e);
			if (rec == null) return;
			OnRecordMouseDoubleClick(rec);
		}

		private void TreeView_NodeMouseClick(object sender, TreeNodeAdvMouseEventArgs e)
		{
			var rec = GetRecord(e);
			if (rec == null) return;
			OnRecordMouseClick(rec);
		}

		/// <summary>
		/// Returns null for clicks off any node or on nodes that are not RecordNode, so the click
		/// events fire only for records.
		/// </summary>
		private IObtarelWeldRecord GetRecord(TreeNodeAdvMouseEventArgs e)
		{
			if (e.Node == null)  return null;
			var rec = e.Node.Tag as RecordNode;
			if (rec == null) return null;
			return rec.Record;
		}

		protected void OnRecordMouseDoubleClick(IObtarelWeldRecord record)
		{
			// The local copy keeps the null check and the call on the same delegate even if
			// subscribers change in between.
			var handler = RecordMouseDoubleClick;
			if (handler != null) handler(this, new EventArgs<IObtarelWeldRecord>(record));
		}

		public event EventHandler<EventArgs<IObtarelWeldRecord>> RecordMouseDoubleClick;

		protected void OnRecordMouseClick(IObtarelWeldRecord record)
		{
			var handler = RecordMouseClick;
			if (handler != null) handler(this, new EventArgs<IObtarelWeldRecord>(record));
		}

		public event EventHandler<EventArgs<IObtarelWeldRecord>> RecordMouseClick;

		protected void OnRecordStateNeeded(RecordState record)
		{
			var handler = RecordStateNeeded;
			if (handler != null) handler(this, new EventArgs<RecordState>(record));
		}

		public event EventHandler<EventArgs<RecordState>> RecordStateNeeded;

		private void treeView_ColumnClicked(object sender, TreeColumnEventArgs e)
		{
			var column = e.Column;
			if (!column.Sortable) return;

			// None and Descending both become Ascending, so clicks cycle None, Ascending,
			// Descending, Ascending.
			if (column.SortOrder == SortOrder.Ascending)
			{
				column.SortOrder = SortOrder.Descending;
			}
			else
			{
				column.SortOrder = SortOrder.Ascending;
			}
			// Columns without a binding sort by "Text", the property the record column shows.
			var propertyName = _columnPropertyBindings.GetOrDefault(column) ?? "Text";
			var comparer = new RecordNode.Comparer(propertyName, column.SortOrder);
			((SortedTreeModel)treeView.Model).Comparer = comparer;
		}

		protected override void Dispose(bool disposing)
		{
			// The bold font and designer components are freed only on explicit disposal, not from
			// a finalizer.
			if (disposing)
			{
				if (_recordOpenFont != null)
				{
					_recordOpenFont.Dispose();
				}

				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
            this.treeView = new Aga.Controls.Tree.TreeViewAdv();
            this.RecordTreeColumn = new Aga.Controls.Tree.TreeColumn();
            this.TorchTreeColumn = new Aga.Controls.Tree.TreeColumn();
            this.StartTimeTreeColumn = new Aga.Controls.Tree.TreeColumn();
            this.StopTimeTreeColumn = new Aga.Controls.Tree.TreeColumn();
            this.ChannelNameTreeColumn = new Aga.Controls.Tree.TreeColumn();
            this.ProjectTreeColumn = new Aga.Controls.Tree.TreeColumn();
            this.ProcedureTreeColumn = new Aga.Controls.Tree.TreeColumn();
            this.PassTreeColumn = new Aga.Controls.Tree.TreeColumn();
            this.WelderTreeColumn = new Aga.Controls.Tree.TreeColumn();
            this.ChannelTypeColumn = new Aga.Controls.Tree.TreeColumn();
            this.SuspendLayout();
            // 
            // treeView
            // 
            this.treeView.AllowColumnReorder = true;
            this.treeView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.treeView.BackColor = System.Drawing.SystemColors.Window;
            this.treeView.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.treeView.Columns.Add(this.RecordTreeColumn);
            this.treeView.Columns.Add(this.TorchTreeColumn);
            this.treeView.Columns.Add(this.StartTimeTreeColumn);
            this.treeView.Columns.Add(this.StopTimeTreeColumn);
            this.treeView.Columns.Add(this.ChannelNameTreeColumn);
            this.treeView.Columns.Add(this.ProjectTreeColumn);
            this.treeView.Columns.Add(this.ProcedureTreeColumn);
            this.treeView.Columns.Add(this.PassTreeColumn);
            this.treeView.Columns.Add(this.WelderTreeColumn);
            this.treeView.Columns.Add(this.ChannelTypeColumn);
            this.treeView.DefaultToolTipProvider = null;
            this.treeView.DragDropMarkColor = System.Drawing.Color.Black;
            this.treeView.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.treeView.GridLineStyle = Aga.Controls.Tree.GridLineStyle.Vertical;
            this.treeView.LineColor = System.Drawing.SystemColors.ControlDark;
            this.treeView.Location = new System.Drawing.Point(5, 5);
            this.treeView.Model = null;
            this.treeView.Name = "treeView";
            this.treeView.RowHeight = 20;
            this.treeView.SelectedNode = null;
            this.treeView.ShowNodeToolTips = true;
            this.treeView.ShowPlusMinus = false;
            this.treeView.Size = new System.Drawing.Size(363, 635);
            this.treeView.TabIndex = 0;
            this.treeView.Text = "treeViewAdv1";
            this.treeView.UseColumns = true;
            this.treeView.NodeMouseClick += new System.EventHandler<Aga.Controls.Tree.TreeNodeAdvMouseEventArgs>(this.TreeView_NodeMouseClick);
            this.treeView.NodeMouseDoubleClick += new System.EventHandler<Aga.Controls.Tree.TreeNodeAdvMouseEventArgs>(this.TreeView_NodeMouseDoubleClick);
            this.treeView.ColumnClicked += new System.EventHandler<Aga.Controls.Tree.TreeColumnEventArgs>(this.treeView_ColumnClicked);
            // 
            // RecordTreeColumn
            // 
            this.RecordTreeColumn.Header = "Record";
            this.RecordTreeColumn.Sortable = true;
            this.RecordTreeColumn.SortOrder = System.Windows.Forms.SortOrder.None;
            this.RecordTreeColumn.TooltipText = "Record name";
            this.RecordTreeColumn.Width = 70;
            // 
            // TorchTreeColumn
            // 
            this.TorchTreeColumn.Header = "Torch";
            this.TorchTreeColumn.Sortable = true;
            this.TorchTreeColumn.SortOrder = System.Windows.Forms.SortOrder.None;
            this.TorchTreeColumn.TooltipText = "Torch Number";
            // 
            // StartTimeTreeColumn
            // 
            this.StartTimeTreeColumn.Header = "Start Time";
            this.StartTimeTreeColumn.Sortable = true;
            this.StartTimeTreeColumn.SortOrder = System.Windows.Forms.SortOrder.None;
            this.StartTimeTreeColumn.TooltipText = null;
            this.StartTimeTreeColumn.Width = 160;
            // 
            // StopTimeTreeColumn
            // 
            this.StopTimeTreeColumn.Header = "Stop Time";
            this.StopTimeTreeColumn.Sortable = true;
            this.StopTimeTreeColumn.SortOrder = System.Windows.Forms.SortOrder.None;
            this.StopTimeTreeColumn.TooltipText = null;
            this.StopTimeTreeColumn.Width = 160;
            // 
            // ChannelNameTreeColumn
            // 
            this.ChannelNameTreeColumn.Header = "Channel Name";
            this.ChannelNameTreeColumn.Sortable = true;
            this.ChannelNameTreeColumn.SortOrder = System.Windows.Forms.SortOrder.None;
            this.ChannelNameTreeColumn.TooltipText = null;
            this.ChannelNameTreeColumn.Width = 100;
            // 
            // ProjectTreeColumn
            // 
            this.ProjectTreeColumn.Header = "Project";
            this.ProjectTreeColumn.Sortable = true;
            this.ProjectTreeColumn.SortOrder = System.Windows.Forms.SortOrder.None;
            this.ProjectTreeColumn.TooltipText = "Project Name";
            this.ProjectTreeColumn.Width = 130;
            // 
            // ProcedureTreeColumn
            // 
            this.ProcedureTreeColumn.Header = "Procedure";
            this.ProcedureTreeColumn.Sortable = true;
            this.ProcedureTreeColumn.SortOrder = System.Windows.Forms.SortOrder.None;
            this.ProcedureTreeColumn.TooltipText = null;
            this.ProcedureTreeColumn.Width = 100;
            // 
            // PassTreeColumn
            // 
            this.PassTreeColumn.Header = "Pass";
            this.PassTreeColumn.Sortable = true;
            this.PassTreeColumn.SortOrder = System.Windows.Forms.SortOrder.None;
            this.PassTreeColumn.TooltipText = null;
            // 
            // WelderTreeColumn
            // 
            this.WelderTreeColumn.Header = "Welder";
            this.WelderTreeColumn.Sortable = true;
            this.WelderTreeColumn.SortOrder = System.Windows.Forms.SortOrder.None;
            this.WelderTreeColumn.TooltipText = null;
            this.WelderTreeColumn.Width = 80;
            // 
            // ChannelTypeColumn
            // 
            this.ChannelTypeColumn.Header = "Channel Type";
            this.ChannelTypeColumn.SortOrder = System.Windows.Forms.SortOrder.None;
            this.ChannelTypeColumn.TooltipText = null;
            // 
            // DocumentExplorerToolForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(373, 645);
            this.Controls.Add(this.treeView);
            this.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.Icon = global::Obtarel.Weld.Configurator.Properties.Resources.ApplicationIcon;
            this.Name = "DocumentExplorerToolForm";
            this.TabText = "Document explorer";
            this.Text = "Document explorer";
            this.ResumeLayout(false);
        }
	}
}
