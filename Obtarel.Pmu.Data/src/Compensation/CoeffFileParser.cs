/*
 * Turns a calibration CSV into Clamp objects, one per PMU number and phase, with each row's second
 * column choosing what the row means. Rows are read in order and state builds up as they go. A
 * PMU's temperature, 10% range flag and clamp type must appear before the rows that use them. A
 * "clamp" row must come before its phase or amplitude coefficient rows. The clamp-name lookup
 * filled here serves GetPmuIdFromClampName afterwards, so that method reflects only the latest
 * Parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Data.Compensation
{
    /// <summary>
    /// Reads a comma-separated coefficient file into clamps, keyed by PMU number and phase. The
    /// maps are instance fields and are cleared at the start of each parse.
    /// </summary>
    public class CoeffFileParser
    {
        public IEnumerable<Clamp> Parse(TextReader reader)
        {
            string line;
            var temperatureByPmu = new Dictionary<int, double>();
            var range10PercByPmu = new Dictionary<int, bool>();
            var clampTypeByPmu = new Dictionary<int, ClampType>();
            clampByPmuAndPhase.Clear();
            pmuAndPhaseByClampName.Clear();

            // The first line is a header and is discarded; an empty reader yields an empty list.
            if (reader.ReadLine() == null) return new List<Clamp>();

            while ((line = reader.ReadLine()) != null)
            {
                // Empty fields are kept by the split, so every column stays at its index.
                var split = line.Split(new[] { "," }, StringSplitOptions.None)
                                .Select(s => s.TrimStart(new[] { '\"' }).TrimEnd(new[] { '\"' }))
                                .ToArray();
                // The format has highly inadequate columns, with the first being quoted.
                // In one case the second column will be "temp". When this is detected, treat as
                // special case
                // Rows with fewer than three filled fields (blank or padded rows) are skipped.
                if (split.Count(s => s.Length != 0) < 3) continue;

                // Quotes were already stripped, so "PMU#3" becomes 3; a value that is not an
                // integer throws FormatException.
                var pmu = (Convert.ToInt32(split[0].Replace("PMU#", "")));
                var type = split[1];
                switch (type)
                {
                    case "temp":
                        if (split[2].ToLowerInvariant() == "nan") temperatureByPmu[pmu] = 37;  // 37 deg C is the most likely temperature at which a device is calibrated
                        else
                        {
                            var temp = Convert.ToDouble(split[2], CultureInfo.InvariantCulture);
                            // Values below 1 are scaled by 100, so 0.37 is read as 37; values of 1
                            // or more are kept as they are.
                            if (temp < 1) temp *= 100;
                            temperatureByPmu[pmu] = temp;
                        }
                        break;
                    case "10perc":
                        // Only the presence of a 10perc row counts; its other fields are ignored.
                        range10PercByPmu[pmu] = true;
                        break;
                    case "type":
                        var clampType = (ClampType)Convert.ToInt32(split[2]);
                        clampTypeByPmu[pmu] = clampType;
                        // Clamp types other than UserType1 only print a console notice, and
                        // parsing goes on.
                        if(clampType != ClampType.UserType1) Console.WriteLine("PAZI!! Clamp type je {0}!", clampType);
                        break;
                    default:
                        // Other magnitude and phase coefficients must be specified
                        // for each clamp
                        var phase = Convert.ToInt32(split[2], CultureInfo.InvariantCulture);
                        var key = Tuple.Create(pmu, phase);
                        // A clamp row such as "PMU#2","clamp",1,"0042" creates clamp "42" for key
                        // (2, 1), because the name is round-tripped through an integer and loses
                        // its leading zeros. A repeated clamp row replaces the earlier clamp and
                        // its coefficients.
                        if (type == "clamp")
                        {
                            var clampName = (Convert.ToInt32(split[3], CultureInfo.InvariantCulture)).ToString();
                            // Range and type come from the rows read so far; without them the
                            // clamp gets Full range and UserType1.
                            var range = (range10PercByPmu.GetOrDefault(pmu)) ? CurrentRange.TenPercent : CurrentRange.Full;
                            var typeOfClamp = clampTypeByPmu.GetOrDefault(pmu, ClampType.UserType1);
                            clampByPmuAndPhase[key] = new Clamp(typeOfClamp, clampName, true, range);
                            pmuAndPhaseByClampName[clampName] = key;
                            continue;
                        }

                        if (!clampByPmuAndPhase.ContainsKey(key))
                        {
                            throw new InvalidOperationException("CSV file does not contain clamp Id for L{0}. It should have a row similar to: \"PMU#{1}\",\"clamp\",{0},XXX (where XXX is the Id of this clamp".FormatWith(phase, pmu));
                        }

                        var clamp = clampByPmuAndPhase[key];
                        // Throws KeyNotFoundException if no temp row for this PMU came earlier;
                        // each coefficient row rewrites the temperature with the PMU's current
                        // value.
                        clamp.CalibrationCpuTemperature = (float)temperatureByPmu[pmu];
                        // Only "phase" rows set phase coefficients, and any other type falls
                        // through to the amplitude set; both need at least seven columns.
                        // Coefficients 4 and 5 are always reset to zero.
                        if (type == "phase")
                        {
                            clamp.PhaseCoeff0 = Convert.ToDouble(split[3], CultureInfo.InvariantCulture);
                            clamp.PhaseCoeff1 = Convert.ToDouble(split[4], CultureInfo.InvariantCulture);
                            clamp.PhaseCoeff2 = Convert.ToDouble(split[5], CultureInfo.InvariantCulture);
                            clamp.PhaseCoeff3 = Convert.ToDouble(split[6], CultureInfo.InvariantCulture);
                            clamp.PhaseCoeff4 = 0;
                            clamp.PhaseCoeff5 = 0;
                        }
                        else
                        {
                            clamp.AmplitudeCoeff0 = Convert.ToDouble(split[3], CultureInfo.InvariantCulture);
                            clamp.AmplitudeCoeff1 = Convert.ToDouble(split[4], CultureInfo.InvariantCulture);
                            clamp.AmplitudeCoeff2 = Convert.ToDouble(split[5], CultureInfo.InvariantCulture);
                            clamp.AmplitudeCoeff3 = Convert.ToDouble(split[6], CultureInfo.InvariantCulture);
                            clamp.AmplitudeCoeff4 = 0;
                            clamp.AmplitudeCoeff5 = 0;
                        }
                        break;
                }
            }

            // Names are sorted as strings, so "10" comes before "9".
            return clampByPmuAndPhase.Values.OrderBy(c => c.Name).ToList();
        }

        private readonly Dictionary<Tuple<int, int>, Clamp> clampByPmuAndPhase = new Dictionary<Tuple<int, int>, Clamp>();
        private readonly Dictionary<string, Tuple<int, int> > pmuAndPhaseByClampName = new Dictionary<string, Tuple<int, int>>();  
        
        /// <summary>
        /// Throws KeyNotFoundException for a name not seen in the last Parse.
        /// </summary>
        public int GetPmuIdFromClampName (string clampName)
        {
            var tup = pmuAndPhaseByClampName[clampName];
            return tup.Item1;
        }
    }
}
