/*
 * Keeps the checked state of a group of menu items and toolbar buttons in line with one boolean
 * setting on an INotifyPropertyChanged object. Subclasses supply IsStateOn. A click writes the
 * inverse of the item's current check into it. A PropertyChanged for the watched property name
 * re-reads IsStateOn and pushes it to every item. The handler is attached in the constructor and
 * removed in Dispose.
 */
using System.ComponentModel;
using System.Windows.Forms;
using log4net;

namespace Obtarel.WinForms.Components
{
	public abstract class StateMenuItemManager : MultipleMenuItemsManager
	{
		private readonly INotifyPropertyChanged _optionsInstance;
		private readonly string _propertyName;
		private static readonly ILog Log = LogManager.GetLogger(typeof(StateMenuItemManager));

		protected abstract bool IsStateOn { get; set; }

		protected virtual INotifyPropertyChanged OptionsInstance
		{
			get { return _optionsInstance; }
		}

		protected virtual string PropertyName
		{
			get { return _propertyName; }
		}

		public StateMenuItemManager(INotifyPropertyChanged optionsInstance, string propertyName, params ToolStripItem[] toolStripItems)
			: base(toolStripItems)
		{
			// Both arguments are required; if either is null, ArgumentNullException is thrown
			// before anything is attached.
			if (optionsInstance == null || propertyName == null)
				throw new System.ArgumentNullException();

			_optionsInstance = optionsInstance;
			_propertyName = propertyName;

			AttachHandlers();
			// This first sync reads IsStateOn before a derived constructor's body has run, so the
			// getter must not depend on fields that body sets.
			UpdateMenuState();
		}

		protected override void Dispose(bool disposing)
		{
			DetachHandlers();

			base.Dispose(disposing);
		}

		private void AttachHandlers()
		{
			if (OptionsInstance != null)
				OptionsInstance.PropertyChanged += HandlePropertyChanged;
		}

		private void DetachHandlers()
		{
			if (OptionsInstance != null)
				OptionsInstance.PropertyChanged -= HandlePropertyChanged;
		}

		protected override void ToolStripItem_Click(object sender, System.EventArgs e)
		{
			var menuItem = sender as ToolStripMenuItem;
			if (menuItem != null)
			{
				// The items are not checked here; their check marks are set only in
				// UpdateMenuState, which runs from the PropertyChanged handler.
				IsStateOn = !menuItem.Checked;
			}
			else
			{
				var button = sender as ToolStripButton;
				if (button != null)
				{
					IsStateOn = !button.Checked;
				}
			}


		}

		protected virtual void HandlePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == PropertyName)
			{
				try
				{
					UpdateMenuState();
				}
				catch (System.Exception exception)
				{
					// Errors while refreshing the items are logged, not passed back to whoever
					// raised the event.
					Log.Error(exception);
				}
			}
		}

		protected virtual void UpdateMenuState()
		{
			var isStateOn = IsStateOn;

			// Items other than ToolStripMenuItem and ToolStripButton are left unchanged.
			foreach (var toolStripItem in ToolStripItems)
			{
				var menuItem = toolStripItem as ToolStripMenuItem;
				if (menuItem != null)
				{
					menuItem.Checked = isStateOn;
				}
				else
				{
					var button = toolStripItem as ToolStripButton;
					if (button != null)
					{
						button.Checked = isStateOn;
					}
				}
			}
		}
	}
}
