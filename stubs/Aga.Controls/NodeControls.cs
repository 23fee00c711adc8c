/*
 * Stand-in for Aga.Controls (not served): the node controls the weld configurator places in tree
 * columns. Each reads the property named by DataPropertyName from a node.
 */
using Aga.Controls.Tree;

namespace Aga.Controls.Tree.NodeControls
{
	public enum VerticalAlignment { Top, Center, Bottom }

	public abstract class NodeControl
	{
		public string DataPropertyName { get; set; }
		public int LeftMargin { get; set; }
		public TreeColumn ParentColumn { get; set; }
		public VerticalAlignment VerticalAlign { get; set; }

		public object GetValue(object node)
		{
			var property = node == null || DataPropertyName == null ? null : node.GetType().GetProperty(DataPropertyName);
			return property == null ? null : property.GetValue(node, null);
		}
	}

	public class NodeTextBox : NodeControl
	{
	}

	public class NodeIcon : NodeControl
	{
	}
}
