/*
 * Copies a data frame and its cells into new objects, so the copy's cells and their phasor, analog
 * and digital collections can be edited while the original frame's cells stay as they were.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Pmu.C37_118.Messages
{
    /// <summary>
    ///     Copies of data frames whose cells can be changed without touching the original.
    /// </summary>
    public static class DataFrameCopyExt
    {
        public static DataFrame DeepCopy(this DataFrame frame)
        {
            // TimeReceived is not a constructor argument, so it is copied in an initializer.
            return new DataFrame(frame.SourceId, frame.Timestamp, frame.DataCells.DeepCopy()) { TimeReceived = frame.TimeReceived };
        }

        public static List<DataFrameCell> DeepCopy(this IEnumerable<DataFrameCell> cells)
        {
            return cells.Select(c =>
            {
                var copy = new DataFrameCell
                {
                    TimeQuality = c.TimeQuality,
                    GeneralStatus = c.GeneralStatus,
                    TriggerReason = c.TriggerReason,
                    SyncStatus = c.SyncStatus,
                    Freq = c.Freq,
                    DFreq = c.DFreq,
                };
                // The entries are added as they are, in source order, to the collections of the
                // new cell.
                foreach (var phasor in c.Phasors)
                    copy.Phasors.Add(phasor);
                foreach (var analog in c.Analogs)
                    copy.Analogs.Add(analog);
                foreach (var digital in c.Digitals)
                    copy.Digitals.Add(digital);
                return copy;
            }).ToList();
        }
    }
}
