/*
 * Pulls short identifiers out of rendered log text: the PMU id from a [PmuN] tag, and a short
 * exception type name. The mail subject summary uses both.
 */
using System;
using log4net.Core;

namespace Obtarel.Pmu.Concentrator
{
    public class PmuLoggingEventHelper
    {
        public static int GetPmuId(LoggingEvent e)
        {
            return GetPmuId(e.RenderedMessage);
        }

        public static int GetPmuId(string msg)
        {
            // Example: for "[Pmu12] timeout", i lands on the digits after "[Pmu", the bracket is
            // found two characters later, and "12" is parsed. At most four characters are parsed,
            // so "[Pmu12345]" yields 1234. An empty or non-numeric tag, or a missing closing
            // bracket, returns -1.
            int i = msg.IndexOf("[Pmu");
            if (i >= 0)
            {
                i += 4;
                int i2 = msg.IndexOf("]", i);
                if (i2 > 0)
                {
                    int l = i2 - i;
                    if (l > 4)
                        l = 4;
                    int id;
                    if (int.TryParse(msg.Substring(i, l), out id))
                    {
                        return id;
                    }
                }
            }
            return -1;
        }

        public static string GetException(string msg)
        {
            try
            {

                if (msg.IndexOf("NHibernate.Exceptions", StringComparison.Ordinal) >= 0)
                    return "NHibernateEx";

                // A match at index 0, or no match, returns Exc. Otherwise a moves to just after
                // the last non-letter before the match, so "failed: System.IO.IOException" yields
                // IOException. Any exception, such as one from a null message, returns X?.
                int i = msg.IndexOf("Exception", StringComparison.Ordinal);
                if (i <= 0)
                    return "Exc";

                int a = 0;
                for(int j = 0; j < i; j++)
                {
                    if (!Char.IsLetter(msg[j]))
                        a = j + 1;
                }
                int b = i + "Exception".Length;
                return msg.Substring(a, b - a);
            }
            catch
            {
                return "X?";
            }
        }
    }
}
