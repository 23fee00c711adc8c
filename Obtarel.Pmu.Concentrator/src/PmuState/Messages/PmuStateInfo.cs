using System;
using Obtarel.Collections;
using Obtarel.Pmu.Concentrator.Watchdog;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PmuState.Messages
{
    /// <summary>Interface for the state of the PMU, used when state is dispatched internally by PmuStateManager.</summary>
    internal class PmuStateInfo : IPmuStateInfo
    {

        /// <summary>Received "Hello" info.</summary>
        public IHelloMessage CommState { get; set; }

        /// <summary>Received link info.</summary>
        public IObtarelLinkInfo ObtarelLinkInfo { get; set; }
        

        /// <summary>Last known GPS location of the unit</summary>
        public GpsLocation GpsLocation { get; set; }
        
        /// <summary>Capabilities of the unit.</summary>
        public DeviceFunctionsInfo Functions { get; set; }

        /// <summary>Returns a useful string description of the current status.</summary>
        /// <returns>String</returns>
        public override string ToString()
        {
            // Uses a pooled builder; the result must be copied out with ToString before the using
            // block returns it to the pool.
            using (var p = StringBuilderPool.GetPooledObject256("ToString"))
            {
                var sb = p.Object;
                sb.Append("PmuState: [");

                // Null parts are skipped so a partially known state still prints.
                if (CommState != null)
                {
                    sb.Append(CommState);
                    sb.Append(" ");
                }

                if (ObtarelLinkInfo != null)
                {
                    sb.Append(ObtarelLinkInfo);
                    sb.Append(" ");
                }

                if (GpsLocation != null)
                {
                    sb.Append(GpsLocation);
                    sb.Append(" ");
                }

                // Only the active function flags are printed, not the whole capabilities object.
                if (Functions != null)
                {
                    sb.Append("; includes func: {");
                    sb.Append(Functions.ActiveFunctions);
                    sb.Append("}");
                }

                // The opening bracket appended above is closed here.
                sb.Append("]");
                return sb.ToString();
            }
        }


    }
}
