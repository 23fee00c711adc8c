/*
 * Hands each value to the inner target on the synchronization context (the UI thread) that was
 * current when it was created; without one, or on that thread already, it writes at once.
 */
using System.Threading;

namespace Obtarel.WinForms.Binding
{
	public class SyncBindingTarget : IBindingTarget
	{
		private readonly IBindingTarget _target;
		private readonly SynchronizationContext _context = SynchronizationContext.Current;

		public SyncBindingTarget(IBindingTarget target)
		{
			_target = target;
		}

		public void SetValue(string propertyName, object value)
		{
			if (_context == null || _context == SynchronizationContext.Current)
				_target.SetValue(propertyName, value);
			else
				_context.Send(_ => _target.SetValue(propertyName, value), null);
		}
	}
}
