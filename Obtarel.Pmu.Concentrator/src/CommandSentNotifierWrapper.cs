/*
 * Forwards CommandSent events from a swappable inner ICommandSentNotifier, raising them again with
 * this wrapper as the sender, so subscribers stay attached while the inner instance changes.
 * Setting ActualInstance unhooks the previous instance and hooks the new one under a lock. Dispose
 * sets it to null, which only detaches.
 */
using Obtarel.Connections.Commands;
using Obtarel.Proxy;
using Obtarel.Threading;
using System;
using System.Collections.Concurrent;

namespace Obtarel.Pmu.Concentrator
{
	internal class CommandSentNotifierWrapper : IProxy<ICommandSentNotifier>, ICommandSentNotifier, IDisposable
	{
		private readonly object _lock = new object();
		private ICommandSentNotifier _impl;

		protected virtual void OnCommandSent(SentCommandInfo e)
		{
            // Subscribers see the wrapper, not the inner notifier, as the sender.
            CommandSent?.Invoke(this, e);
		}
		public event Action<ICommandSentNotifier, SentCommandInfo> CommandSent;

		/// <summary>
		/// Get or set the actual instance of type ICommandSentNotifier
		/// </summary>
		/// <value>The actual instance.</value>
		public global::Obtarel.Connections.Commands.ICommandSentNotifier ActualInstance
		{
			get
			{
				return _impl;
			}
			set
			{
				lock (_lock)
				{
					// Detaching must run before the assignment, because it unhooks whatever _impl
					// currently holds.
					DetachHandlers();							
					_impl = value;
					AttachHandlers();
				}
			}
		}

		private void AttachHandlers()
		{
			if (_impl == null)
				return;

			_impl.CommandSent += new System.Action<Obtarel.Connections.Commands.ICommandSentNotifier, Obtarel.Connections.Commands.SentCommandInfo>(_impl_CommandSent);
		}

		private void DetachHandlers()
		{
			if (_impl == null)
				return;

			// A freshly created delegate still removes the earlier one, since delegates compare
			// equal by target and method.
			_impl.CommandSent -= new System.Action<Obtarel.Connections.Commands.ICommandSentNotifier, Obtarel.Connections.Commands.SentCommandInfo>(_impl_CommandSent);
		}

		private void _impl_CommandSent(Obtarel.Connections.Commands.ICommandSentNotifier sender, Obtarel.Connections.Commands.SentCommandInfo e)
		{
			OnCommandSent(e);
		}

		public void Dispose()
		{
			// Going through the setter unhooks the inner notifier, and a null value then skips
			// reattaching.
			ActualInstance = null;
		}
	}
}
