/*
 * Offers a fluent way to bind a data source to controls. Bind creates a BindingDefinition, and To
 * or OneWay picks the components or targets. Using, on the returned collection, asks an
 * IBindingInfo for one controller per target, binds it at once and records it on the definition.
 * Using returns the definition, so more To calls can be chained. Clear undoes every recorded
 * binding and empties the list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using JetBrains.Annotations;
using log4net;
using Obtarel.Core;

namespace Obtarel.WinForms.Binding
{
	public class BindingHelper
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(BindingHelper));

		public static BindingDefinition Bind(object dataSource)
		{
			Log.Debug("Now binding data source ", dataSource);
			return new BindingDefinition(dataSource);
		}
	}

	public class BindingDefinition
	{
		/// <summary>
		/// Both nested collections add to the same controller list on the definition; this one
		/// reads the field and BindingTargetCollection uses the protected property.
		/// </summary>
		public class BindingComponentCollection : IBindingTargets
		{
			private readonly BindingDefinition _bindingSource;
			private readonly IEnumerable<IBindableComponent> _components;

			public BindingComponentCollection(BindingDefinition bindSource, IEnumerable<IBindableComponent> components)
			{
				_bindingSource = bindSource;
				_components = components;
			}

			#region IBindingTargets Members

			public BindingDefinition Using(IBindingInfo info)
			{
				foreach (var component in _components)
				{
					// Each controller is bound as soon as it is made, so if GetController or Bind
					// throws, the earlier components of this call stay bound and recorded.
					var c = info.GetController(component, _bindingSource._dataSource);
					c.Bind();
					_bindingSource._controllers.Add(c);
				}
				return _bindingSource;
			}

			#endregion
		}

		public class BindingTargetCollection : IBindingTargets
		{
			private readonly BindingDefinition _bindingSource;
			private readonly IEnumerable<IBindingTarget> _targets;

			public BindingTargetCollection(BindingDefinition bindSource, IEnumerable<IBindingTarget> targets)
			{
				_bindingSource = bindSource;
				_targets = targets;
			}

			#region IBindingTargets Members

			public BindingDefinition Using(IBindingInfo info)
			{
				foreach (var target in _targets)
				{
					var controller = info.GetController(target, _bindingSource._dataSource);
					controller.Bind();
					_bindingSource.Controllers.Add(controller);
				}
				return _bindingSource;
			}

			#endregion
		}

		private static readonly ILog Log = LogManager.GetLogger(typeof(BindingHelper));
		private readonly object _dataSource;
		private readonly List<IBindingController> _controllers = new List<IBindingController>();
		private readonly List<IBindingTargets> _targets = new List<IBindingTargets>();

		public BindingDefinition([NotNull]object dataSource)
		{
			_dataSource = dataSource;
		}

		protected object DataSource
		{
			get { return _dataSource; }
		}

		protected List<IBindingController> Controllers
		{
			get { return _controllers; }
		}

		/// <summary>
		/// components is enumerated here for logging and again in Using, so the sequence must yield
		/// the same items each time.
		/// </summary>
		public IBindingTargets To([NotNull]IEnumerable<IBindableComponent> components)
		{
			// Log binding
			var sb = new StringBuilder();
			foreach (var component in components)
			{
				// Controls are listed by Name and anything else by ToString, each entry followed
				// by ", ".
				if (component is Control)
					sb.Append(((Control)component).Name);
				else
					sb.Append(component.ToString());

				sb.Append(", ");
			}
			Log.Debug("Binding to ", sb.ToString());

			var getter = new BindingComponentCollection(this, components);
			_targets.Add(getter);
			return getter;
		}

		public IBindingTargets To([NotNull]params IBindableComponent[] components)
		{
			// Log binding
			if (Log.IsDebugEnabled)
			{
				var sb = new StringBuilder();
				foreach (var component in components)
				{
					if (component is Control)
						sb.Append(((Control)component).Name);
					else
						sb.Append(component.ToString());

					sb.Append(", ");
				}
				Log.Debug("Binding to ", sb.ToString());
			}

			var getter = new BindingComponentCollection(this, components);
			_targets.Add(getter);
			return getter;
		}

		public IBindingTargets OneWay([NotNull] params IBindableComponent[] components)
		{
			// Each component is wrapped in a SimpleBindingTarget inside a SyncBindingTarget and
			// sent down the IBindingTarget path. The IBindingInfo given to Using must therefore
			// build controllers for targets. ToArray makes the call pick the params
			// IBindingTarget[] overload.
			return To(components.Select<IBindableComponent, IBindingTarget>(c => new SyncBindingTarget(new SimpleBindingTarget(c))).ToArray());
		}

		public IBindingTargets To([NotNull]params IBindingTarget[] targets)
		{
			IBindingTargets getter = new BindingTargetCollection(this, targets);
			_targets.Add(getter);
			return getter;
		}

		/// <summary>
		/// Removes every recorded controller, whichever To call it came from; the recorded target
		/// collections stay in place.
		/// </summary>
		public void Clear()
		{
			foreach (var controller in _controllers)
				controller.RemoveBinding();
			_controllers.Clear();
		}
	}
}
