/*
 * Lets one Using call apply several IBindingInfo objects to the same component or target.
 * GetController asks each inner info for a controller with the same component and data source, and
 * wraps them in a CompositeController. Its Bind and RemoveBinding forward to every inner
 * controller in list order.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Obtarel.WinForms.Binding
{
	public class CompositeBindingInfo : IBindingInfo
	{
		private class CompositeController : IBindingController
		{
			private readonly List<IBindingController> _controllers = new List<IBindingController>();

			#region IBindingController Members

			public List<IBindingController> Controllers
			{
				get { return _controllers; }
			}

			public IBindingController Bind()
			{
				foreach (var controller in _controllers)
				{
					controller.Bind();
				}

				return this;
			}

			public IBindingController RemoveBinding()
			{
				foreach (var controller in _controllers)
				{
					controller.RemoveBinding();
				}

				return this;
			}

			#endregion
		}

		private readonly IEnumerable<IBindingInfo> _items;

		/// <summary>
		/// The sequence is stored as given and enumerated again on every GetController call.
		/// </summary>
		public CompositeBindingInfo(IEnumerable<IBindingInfo> bindingInfos)
		{
			_items = bindingInfos;
		}

		public CompositeBindingInfo(params IBindingInfo[] bindingInfos)
			: this((IEnumerable<IBindingInfo>)bindingInfos) 
		{
		}

		#region IBindingInfo Members

		public IBindingController GetController(IBindableComponent comp, object dataSource)
		{
			var controllers = new CompositeController();

			foreach (var info in _items)
			{
				// Inner controllers are only created here; they are bound when the composite's
				// Bind is called. With no inner infos, the composite's Bind and RemoveBinding do
				// nothing.
				controllers.Controllers.Add(info.GetController(comp, dataSource));
			}

			return controllers;
		}

		public IBindingController GetController(IBindingTarget target, object dataSource)
		{
			var controllers = new CompositeController();

			foreach (var info in _items)
			{
				controllers.Controllers.Add(info.GetController(target, dataSource));
			}

			return controllers;
		}

		#endregion
	}
}
