/*
 * Declares an event delegate typed by sender and by EventArgs payload.
 */
using System;

namespace Obtarel
{

    public delegate void EventHandler<Tsender, Tdata>(Tsender sender, EventArgs<Tdata> args);
}
