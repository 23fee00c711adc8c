/*
 * Builds chart channel metadata from a value definition. It copies the identifying fields, plus a
 * one-level copy of the parent definition. For Prony processing it also copies the mode frequency
 * and mode id from custom properties, and it copies a line id when one is present.
 */
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Trends
{
    public class GraphChannelInfo : SimpleValueDefinition
    {
        public int PmuId { get; set; }
        public GraphChannelInfo Parent { get; set; }
        public AnalysisProcessing Processing { get; set; }
        public double ModeFreq { get; set; }
        public int ModeId { get; set; }

        public long LineId { get; set; }

        public static GraphChannelInfo FromValDef(ValueDefinition def)
        {
            var channel = new GraphChannelInfo
            {
                PmuId = def.PmuId,
                Quantity = def.Quantity,
                Property = def.Property,
                PhaseNumber = def.PhaseNumber,
                VectorType = def.VectorType,
                Processing = def.Processing,

            };

            if (def.ParentValue != null)
            {
                // The parent copy has no parent of its own, and its mode and line fields stay at
                // their defaults.
                channel.Parent = new GraphChannelInfo
                {
                    PmuId = def.ParentValue.PmuId,
                    Quantity = def.ParentValue.Quantity,
                    Property = def.ParentValue.Property,
                    PhaseNumber = def.ParentValue.PhaseNumber,
                    VectorType = def.ParentValue.VectorType,
                    Processing = def.ParentValue.Processing
                };
            }
            if (def.Processing.IsProny())
            {
                double freq = def.CustomProps.GetOrDefault("mode_medianfreq", double.NaN);
                // A missing or NaN median frequency leaves ModeFreq at its default of 0.
                if (!freq.IsNaN())
                    channel.ModeFreq = freq;
                // A missing mode id becomes -1.
                channel.ModeId = def.CustomProps.GetOrDefault("mode_id", -1);
            }

            long lineId = 0;
            // When "lineid" is absent, LineId keeps its default of 0.
            if ( def.CustomProps.TryGetValue("lineid", out lineId))
		    {
                channel.LineId = lineId;
		    }

            return channel;
        }
    }
}
