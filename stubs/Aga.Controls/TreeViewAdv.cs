/*
 * Stand-in for Aga.Controls (not served): TreeViewAdv with the members the weld configurator calls.
 * It shows the model's top-level nodes as rows of a ListView, one column per TreeColumn, each cell
 * filled by the node controls of that column from the node's properties; DrawControl lets the owner
 * change a row's font; clicks on rows and column headers come out as the tree's events.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Aga.Controls.Tree.NodeControls;

namespace Aga.Controls.Tree
{
	public enum GridLineStyle { None, Horizontal, Vertical, HorizontalAndVertical }

	public class TreeColumn
	{
		public string Header { get; set; }
		public bool Sortable { get; set; }
		public SortOrder SortOrder { get; set; }
		public string TooltipText { get; set; }
		public int Width { get; set; } = 50;
	}

	public class TreeNodeAdv
	{
		public TreeNodeAdv(object tag)
		{
			Tag = tag;
		}

		public object Tag { get; private set; }
	}

	public class TreeNodeAdvMouseEventArgs : MouseEventArgs
	{
		public TreeNodeAdvMouseEventArgs(TreeNodeAdv node, MouseEventArgs e)
			: base(e.Button, e.Clicks, e.X, e.Y, e.Delta)
		{
			Node = node;
		}

		public TreeNodeAdv Node { get; private set; }
	}

	public class TreeColumnEventArgs : EventArgs
	{
		public TreeColumnEventArgs(TreeColumn column)
		{
			Column = column;
		}

		public TreeColumn Column { get; private set; }
	}

	public class DrawEventArgs : EventArgs
	{
		public DrawEventArgs(TreeNodeAdv node, Font font)
		{
			Node = node;
			Font = font;
		}

		public TreeNodeAdv Node { get; private set; }
		public Font Font { get; set; }
	}

	public class TreeViewAdv : Control
	{
		private readonly ListView _list = new ListView
			{
				Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false,
				SmallImageList = new ImageList()
			};
		private ITreeModel _model;

		public TreeViewAdv()
		{
			Controls.Add(_list);
			_list.MouseClick += (s, e) => OnNodeMouse(NodeMouseClick, e);
			_list.MouseDoubleClick += (s, e) => OnNodeMouse(NodeMouseDoubleClick, e);
			_list.ColumnClick += (s, e) => ColumnClicked?.Invoke(this, new TreeColumnEventArgs(Columns[e.Column]));
			_list.ColumnReordered += (s, e) => { if (!AllowColumnReorder) e.Cancel = true; };
		}

		public Collection<TreeColumn> Columns { get; } = new Collection<TreeColumn>();
		public Collection<NodeControl> NodeControls { get; } = new Collection<NodeControl>();
		public bool AllowColumnReorder { get; set; }
		/// <summary>
		/// These display settings are only stored in this stub and never change what the list
		/// shows, unlike Aga.Controls, which uses settings such as RowHeight, GridLineStyle and
		/// ShowPlusMinus when it draws the tree.
		/// </summary>
		public object DefaultToolTipProvider { get; set; }
		public Color DragDropMarkColor { get; set; }
		public GridLineStyle GridLineStyle { get; set; }
		public Color LineColor { get; set; }
		public int RowHeight { get; set; }
		public bool ShowNodeToolTips { get; set; }
		public bool ShowPlusMinus { get; set; }
		public bool UseColumns { get; set; }

		public BorderStyle BorderStyle
		{
			get { return _list.BorderStyle; }
			set { _list.BorderStyle = value; }
		}

		public TreeNodeAdv SelectedNode
		{
			get { return _list.SelectedItems.Count == 0 ? null : (TreeNodeAdv)_list.SelectedItems[0].Tag; }
			// Setting SelectedNode does nothing in this stub, unlike Aga.Controls, where the given
			// node becomes selected.
			set { }
		}

		public ITreeModel Model
		{
			get { return _model; }
			set
			{
				if (_model != null) _model.StructureChanged -= Model_StructureChanged;
				_model = value;
				if (_model != null) _model.StructureChanged += Model_StructureChanged;
				FillRows();
			}
		}

		public event EventHandler<TreeNodeAdvMouseEventArgs> NodeMouseClick;
		public event EventHandler<TreeNodeAdvMouseEventArgs> NodeMouseDoubleClick;
		public event EventHandler<TreeColumnEventArgs> ColumnClicked;
		public event EventHandler<DrawEventArgs> DrawControl;

		public void AutoSizeColumn(TreeColumn column)
		{
			var index = Columns.IndexOf(column);
			if (index >= 0 && index < _list.Columns.Count)
				_list.AutoResizeColumn(index, ColumnHeaderAutoResizeStyle.HeaderSize);
		}

		protected override void OnInvalidated(InvalidateEventArgs e)
		{
			base.OnInvalidated(e);
			foreach (ListViewItem item in _list.Items)
				item.Font = RowFont((TreeNodeAdv)item.Tag);
		}

		private void Model_StructureChanged(object sender, EventArgs e)
		{
			FillRows();
		}

		private Font RowFont(TreeNodeAdv node)
		{
			var args = new DrawEventArgs(node, Font);
			DrawControl?.Invoke(this, args);
			return args.Font;
		}

		private void FillRows()
		{
			_list.BeginUpdate();
			_list.Columns.Clear();
			_list.Items.Clear();
			_list.SmallImageList.Images.Clear();
			foreach (var column in Columns)
				_list.Columns.Add(new ColumnHeader { Text = column.Header, Width = column.Width });
			if (_model != null)
			{
				// Only the children of the root become rows here, so deeper nodes are never shown
				// or expanded, unlike the hierarchical view Aga.Controls draws.
				foreach (var tag in _model.GetChildren(null))
				{
					var node = new TreeNodeAdv(tag);
					var cells = Columns.Select(c => string.Concat(NodeControls.OfType<NodeTextBox>()
						.Where(n => n.ParentColumn == c).Select(n => n.GetValue(tag)))).ToArray();
					var item = new ListViewItem(cells.Length > 0 ? cells : new[] { "" }) { Tag = node };
					var image = NodeControls.OfType<NodeIcon>().Select(n => n.GetValue(tag) as Image).FirstOrDefault(i => i != null);
					if (image != null)
					{
						_list.SmallImageList.Images.Add(image);
						item.ImageIndex = _list.SmallImageList.Images.Count - 1;
					}
					item.Font = RowFont(node);
					_list.Items.Add(item);
				}
			}
			_list.EndUpdate();
		}

		private void OnNodeMouse(EventHandler<TreeNodeAdvMouseEventArgs> handler, MouseEventArgs e)
		{
			var item = _list.GetItemAt(e.X, e.Y);
			if (item != null)
				handler?.Invoke(this, new TreeNodeAdvMouseEventArgs((TreeNodeAdv)item.Tag, e));
		}
	}
}
