/*
 * Stand-in for Aga.Controls (not served): the tree models the weld configurator calls. A model hands
 * out the children of a node (null is the root); SortedTreeModel orders another model's children with
 * its Comparer and tells its view when that changes.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;

namespace Aga.Controls.Tree
{
	public interface ITreeModel
	{
		IEnumerable GetChildren(object parent);
		event EventHandler StructureChanged;
	}

	public class Node
	{
		private readonly Collection<Node> _nodes = new Collection<Node>();

		public Collection<Node> Nodes
		{
			get { return _nodes; }
		}

		public virtual string Text { get; set; }
	}

	public class TreeModel : ITreeModel
	{
		private readonly Node _root = new Node();

		public Collection<Node> Nodes
		{
			get { return _root.Nodes; }
		}

		public IEnumerable GetChildren(object parent)
		{
			return ((parent as Node) ?? _root).Nodes;
		}

		public event EventHandler StructureChanged;
	}

	public class SortedTreeModel : ITreeModel
	{
		private readonly ITreeModel _innerModel;
		private IComparer _comparer;

		public SortedTreeModel(ITreeModel innerModel)
		{
			_innerModel = innerModel;
			_innerModel.StructureChanged += (s, e) => StructureChanged?.Invoke(this, e);
		}

		public IComparer Comparer
		{
			get { return _comparer; }
			set
			{
				_comparer = value;
				StructureChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public IEnumerable GetChildren(object parent)
		{
			var children = new ArrayList();
			foreach (var child in _innerModel.GetChildren(parent))
				children.Add(child);
			if (_comparer != null)
				children.Sort(_comparer);
			return children;
		}

		public event EventHandler StructureChanged;
	}
}
