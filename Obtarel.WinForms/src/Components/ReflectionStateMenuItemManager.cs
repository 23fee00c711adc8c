/*
 * Ties the given tool strip items to a named boolean property of an options object, read and
 * written by name through PropertyAccessorCache. An optional second boolean property sets every
 * item's Enabled flag, once at construction and again whenever a change to that property is
 * reported.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace Obtarel.WinForms.Components;

public class ReflectionStateMenuItemManager : StateMenuItemManager
{
	private readonly string _propertyEnabledName;

	public ReflectionStateMenuItemManager(INotifyPropertyChanged optionsInstance, string propertyName, params ToolStripItem[] toolStripItems)
		: base(optionsInstance, propertyName, toolStripItems)
	{
	}

	public ReflectionStateMenuItemManager(INotifyPropertyChanged optionsInstance, string propertyName, string propertyEnabledName, params ToolStripItem[] toolStripItems)
		: this(optionsInstance, propertyName, toolStripItems)
	{
		_propertyEnabledName = propertyEnabledName;
		EnableOrDisableItems();
	}

	private void EnableOrDisableItems()
	{
		bool enabled = (bool)PropertyAccessorCache.GetValue(base.OptionsInstance, _propertyEnabledName);
		ToolStripItem[] toolStripItems = base.ToolStripItems.ToArray();
		for (int i = 0; i < toolStripItems.Length; i++)
		{
			toolStripItems[i].Enabled = enabled;
		}
	}

	protected override void HandlePropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		// A null PropertyName would equal a null _propertyEnabledName, so the null test sends that
		// case to the base handler instead.
		if (e.PropertyName == _propertyEnabledName && _propertyEnabledName != null)
		{
			EnableOrDisableItems();
		}
		else
		{
			base.HandlePropertyChanged(sender, e);
		}
	}

	protected override bool IsStateOn
	{
		get
		{
			return (bool)PropertyAccessorCache.GetValue(base.OptionsInstance, base.PropertyName);
		}
		set
		{
			PropertyAccessorCache.SetValue(base.OptionsInstance, base.PropertyName, value);
		}
	}
}
