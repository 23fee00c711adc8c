/*
 * Holds a fixed table of filter coefficient pairs, a and b, keyed by decimation step. The table is
 * built once in the static constructor and read through GetParamsForDecimationStep. Only steps 2,
 * 5, 10, 20, 25 and 50 are present, and every caller asking for the same step gets the same
 * coefficient arrays.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Obtarel.Pmu.Analysis.Prony
{
    internal static class ChebyDecimationFilter
    {
        /// <summary>
        /// Filled only by the static constructor and never changed afterwards. The coefficient
        /// arrays are therefore shared, so writing into a returned array would alter it for every
        /// later lookup.
        /// </summary>
        private static readonly Dictionary<int, Matlab.TfParams> _paramsByOrder;

        /// <summary>
        /// Runs once, before the class is first used, so the table is complete before any lookup.
        /// </summary>
        static ChebyDecimationFilter()
        {
            _paramsByOrder = new Dictionary<int, Matlab.TfParams>();

            // In every entry a starts with 1.0 and b reads the same forwards and backwards. a and
            // b have equal lengths: 9 for steps 2, 5 and 10, 7 for 20 and 25, and 6 for 50.
            _paramsByOrder.Add(2, new Matlab.TfParams
            {
                a = vec(1.0, -3.159100504614808, 5.967108107202708, -7.519348642687459, 6.82718493131547, -4.482072321959023, 2.070876731225455, -0.6163275358434654, 0.09158859355707837),
                b = vec(0.0006987370772841375, 0.0055898966182731, 0.019564638163955848, 0.039129276327911695, 0.048911595409889624, 0.039129276327911695, 0.019564638163955848, 0.0055898966182731, 0.0006987370772841375)
            });

            _paramsByOrder.Add(5, new Matlab.TfParams
            {
                a = vec(1.0, -6.577646008494096, 19.390531070800165, -33.40231926183953, 36.727988359849064, -26.372286620099025, 12.068094264841937, -3.2162872268551626, 0.3821173148038251),
                b = vec(7.452795136699162e-07, 5.96223610935933e-06, 2.0867826382757653e-05, 4.1735652765515306e-05, 5.216956595689414e-05, 4.1735652765515306e-05, 2.0867826382757653e-05, 5.96223610935933e-06, 7.452795136699162e-07),
            });

            _paramsByOrder.Add(10, new Matlab.TfParams
            {
                a = vec(1.0, -7.397720470943626, 24.072727760966973, -44.998914665983264, 52.84346676692241, -39.915914352468405, 18.937665809760492, -5.159179426375672, 0.6178695015203625),
                b = vec(3.58632432193408e-09, 2.869059457547264e-08, 1.0041708101415425e-07, 2.008341620283085e-07, 2.510427025353856e-07, 2.008341620283085e-07, 1.0041708101415425e-07, 2.869059457547264e-08, 3.58632432193408e-09)
            });

            _paramsByOrder.Add(20, new Matlab.TfParams
            {
                a = vec(1.0, -5.730874637117948, 13.71196290104467, -17.531799353564956, 12.63303388512849, -4.864111139677027, 0.7817893631710817),
                b = vec(1.5830240869995204e-08, 9.498144521997122e-08, 2.3745361304992807e-07, 3.1660481739990407e-07, 2.3745361304992807e-07, 9.498144521997122e-08, 1.5830240869995204e-08)
            });

            _paramsByOrder.Add(25, new Matlab.TfParams
            {
                a = vec(1.0, -5.788267283157744, 13.977741082662014, -18.02459335443698, 13.090278700999782, -5.076393039773078, 0.8212341672878775),
                b = vec(4.2501801892422105e-09, 2.550108113545326e-08, 6.375270283863317e-08, 8.500360378484421e-08, 6.375270283863317e-08, 2.550108113545326e-08, 4.2501801892422105e-09),
            });

            _paramsByOrder.Add(50, new Matlab.TfParams
            {
                a = vec(1.0, -4.896206015494837, 9.593215452379093, -9.402017900710861, 4.6092255396163795, -0.9042168985195224),
                b = vec(5.539695369094488e-09, 2.7698476845472442e-08, 5.5396953690944883e-08, 5.5396953690944883e-08, 2.7698476845472442e-08, 5.539695369094488e-09),
            });
        }

        /// <summary>
        /// step must be one of the table's keys. Any other value, such as 4, makes the Dictionary
        /// indexer throw KeyNotFoundException instead of returning a default.
        /// </summary>
        public static Matlab.TfParams GetParamsForDecimationStep(int step)
        {
            return _paramsByOrder[step];
        }

        /// <summary>
        /// Hands back the params array itself, so each coefficient list can be written as plain
        /// arguments. DebuggerStepThrough makes the debugger step over it.
        /// </summary>
        [DebuggerStepThrough]
        private static double[] vec(params double[] arr) { return arr; }
    }
}
