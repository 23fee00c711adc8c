/*
 * Raises an event handler with the given sender and arguments, doing nothing when no handler is
 * attached.
 */
using System;

namespace Obtarel.Extensions
{
    public static class EventExt
    {
        public static void Fire<TEventArgs>(this EventHandler<TEventArgs> h, object sender, TEventArgs args) where TEventArgs : EventArgs
        {
            if (h != null)
                h(sender, args);
        }
    }
}
