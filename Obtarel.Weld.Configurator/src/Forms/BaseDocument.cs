/*
 * The project's own dock contents: a document tab and a tool window, both placed in the docking
 * library's namespace where the forms look for them. DockPanelSuite 3 shows nothing without a theme
 * and refuses its internal default one by type, so BaseTheme carries that theme's factories, with a
 * plain tab strip (the default draws none) and the auto-hide strip kept behind the dock windows
 * (under Mono its region does not clip, and it would cover them).
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace WeifenLuo.WinFormsUI.Docking
{
	public class BaseDocument : DockContent
	{
		public static ThemeBase CreateTheme()
		{
			return new BaseTheme();
		}

		private class BaseTheme : ThemeBase, DockPanelExtender.IDockPaneStripFactory, DockPanelExtender.IAutoHideStripFactory
		{
			private readonly ThemeBase _defaultTheme = (ThemeBase)Activator.CreateInstance(typeof(DockPanel).Assembly.GetType("WeifenLuo.WinFormsUI.Docking.DefaultTheme"), true);

			public BaseTheme()
			{
				foreach (var factory in typeof(DockPanelExtender).GetProperties().Where(p => p.CanWrite))
				{
					factory.SetValue(Extender, factory.GetValue(_defaultTheme.Extender, null), null);
				}
				Extender.DockPaneStripFactory = this;
				Extender.AutoHideStripFactory = this;
			}

			public DockPaneStripBase CreateDockPaneStrip(DockPane pane)
			{
				return new TabStrip(pane);
			}

			public AutoHideStripBase CreateAutoHideStrip(DockPanel panel)
			{
				var strip = _defaultTheme.Extender.AutoHideStripFactory.CreateAutoHideStrip(panel);
				panel.ControlAdded += (s, e) => strip.SendToBack();
				return strip;
			}
		}

		private class TabStrip : DockPaneStripBase
		{
			private const int TabHeight = 22;

			public TabStrip(DockPane pane) : base(pane)
			{
				SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
			}

			protected override int MeasureHeight()
			{
				return TabHeight;
			}

			protected override void EnsureTabVisible(IDockContent content)
			{
			}

			protected override int HitTest(Point point)
			{
				return Enumerable.Range(0, Tabs.Count).Where(i => GetTabBounds(Tabs[i]).Contains(point)).DefaultIfEmpty(-1).First();
			}

			public override GraphicsPath GetOutline(int index)
			{
				var path = new GraphicsPath();
				path.AddRectangle(RectangleToScreen(GetTabBounds(Tabs[index])));
				return path;
			}

			protected override Rectangle GetTabBounds(Tab tab)
			{
				var left = 0;
				using (var g = CreateGraphics())
				{
					foreach (var t in Tabs)
					{
						var width = (int)g.MeasureString(t.Content.DockHandler.TabText, Font).Width + 12;
						if (t == tab)
						{
							return new Rectangle(left, 0, width, TabHeight);
						}
						left += width;
					}
				}
				return Rectangle.Empty;
			}

			protected override void OnRefreshChanges()
			{
				Invalidate();
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				e.Graphics.Clear(SystemColors.Control);
				foreach (var tab in Tabs)
				{
					var bounds = GetTabBounds(tab);
					var active = tab.Content == DockPane.ActiveContent;
					e.Graphics.FillRectangle(active ? SystemBrushes.Window : SystemBrushes.ControlLight, bounds);
					e.Graphics.DrawRectangle(SystemPens.ControlDark, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
					TextRenderer.DrawText(e.Graphics, tab.Content.DockHandler.TabText, Font, bounds, SystemColors.ControlText);
				}
			}
		}
	}

	public class BaseToolbar : DockContent
	{
	}
}
