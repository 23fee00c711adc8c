/*
 * Stand-in for the free CustomTabControl (not served): a TabControl whose tabs are painted by a
 * TabStyleProvider. The provider gives each tab's background brush and the tab padding; the control
 * tracks the tab under the mouse (ActiveIndex) for hot tracking.
 */
using System.Drawing;

namespace System.Windows.Forms {

	/// <summary>
	/// Paints each tab owner-drawn: the style provider's brush fills it (selected, hot-tracked or
	/// plain color), the page's ImageList image, when its key is found, sits at the left, and the
	/// text is centered in the rest. Mouse moves set ActiveIndex and repaint only when it changes.
	/// </summary>
	public class CustomTabControl : TabControl {
		private TabStyleProvider _styleProvider;

		public CustomTabControl() {
			DrawMode = TabDrawMode.OwnerDrawFixed;
			DisplayStyleProvider = new TabStyleDefaultProvider(this);
		}

		public TabStyleProvider DisplayStyleProvider {
			get { return _styleProvider; }
			set {
				_styleProvider = value;
				if (value != null) Padding = value.Padding;
				Invalidate();
			}
		}

		public int ActiveIndex { get; private set; } = -1;

		protected override void OnMouseMove(MouseEventArgs e) {
			base.OnMouseMove(e);
			var index = -1;
			for (var i = 0; i < TabCount; i++)
				if (GetTabRect(i).Contains(e.Location)) index = i;
			if (index == ActiveIndex) return;
			ActiveIndex = index;
			Invalidate();
		}

		protected override void OnMouseLeave(EventArgs e) {
			base.OnMouseLeave(e);
			ActiveIndex = -1;
			Invalidate();
		}

		protected override void OnDrawItem(DrawItemEventArgs e) {
			var page = TabPages[e.Index];
			using (var brush = _styleProvider?.GetTabBackgroundBrush(e.Index) ?? new SolidBrush(SystemColors.Control))
				e.Graphics.FillRectangle(brush, e.Bounds);
			var textBounds = e.Bounds;
			if (ImageList != null && page.ImageKey != null && ImageList.Images.ContainsKey(page.ImageKey)) {
				var image = ImageList.Images[page.ImageKey];
				e.Graphics.DrawImage(image, textBounds.X + 2, textBounds.Y + (textBounds.Height - image.Height) / 2);
				textBounds.X += image.Width + 2;
				textBounds.Width -= image.Width + 2;
			}
			TextRenderer.DrawText(e.Graphics, page.Text, Font, textBounds, page.Enabled ? ForeColor : SystemColors.GrayText,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
		}
	}

	public abstract class TabStyleProvider {
		protected readonly CustomTabControl _TabControl;
		protected bool _HotTrack = true;

		protected TabStyleProvider(CustomTabControl tabControl) {
			_TabControl = tabControl;
		}

		public Point Padding { get; set; } = new Point(6, 3);

		public Rectangle GetTabRect(int index) {
			return _TabControl.GetTabRect(index);
		}

		protected internal virtual Brush GetTabBackgroundBrush(int index) {
			Color color;
			if (_TabControl.SelectedIndex == index) color = SystemColors.Window;
			else if (_HotTrack && index == _TabControl.ActiveIndex) color = Color.FromArgb(167, 217, 245);
			else color = SystemColors.ControlLight;
			return new SolidBrush(color);
		}
	}

	public class TabStyleDefaultProvider : TabStyleProvider {
		public TabStyleDefaultProvider(CustomTabControl tabControl) : base(tabControl) { }
	}

	public class TabStyleAngledProvider : TabStyleProvider {
		public TabStyleAngledProvider(CustomTabControl tabControl) : base(tabControl) {
			Padding = new Point(10, 3);
		}
	}
}
