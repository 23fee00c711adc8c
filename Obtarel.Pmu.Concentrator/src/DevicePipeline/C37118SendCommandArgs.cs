/*
 * Wraps one C37118Command in a get/set property, with no checks on what is assigned.
 */
using Obtarel.Pmu.Concentrator.C37_118.Commands;

namespace Obtarel.Pmu.Concentrator.DevicePipeline
{
    public class C37118SendCommandArgs
    {
        public C37118Command Command
        {
            get;
            set;
        }

        /// <summary>
        /// Sets nothing, so Command keeps its default value until a caller assigns it.
        /// </summary>
        public C37118SendCommandArgs()
        {
        }
    }
}
