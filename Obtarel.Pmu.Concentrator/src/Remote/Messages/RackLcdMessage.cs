/*
 * Holds at most two rack LCD text lines; ToString puts each line in brackets and joins them with a
 * bar, so lines A and B give Rack LCD [A]|[B].
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Concentrator.Remote.Messages
{
    public class RackLcdMessage
    {
        private readonly string[] _lines;
        public IEnumerable<string> Lines => _lines;

        public RackLcdMessage(string[] lines)
        {
            // A null array or more than two lines is rejected, and null entries become empty
            // strings.
            lines.ThrowIfNull(nameof(lines));
            if (lines.Length > 2)
            {
                throw new ArgumentException("two lines max allowed", "lines");
            }

            _lines = lines.Select(ln => ln ?? "").ToArray();
        }

        public override string ToString()
        {
            return "Rack LCD " + _lines.Select(x => "[" + x + "]").StringJoin("|");
        }
    }
}
