/*
 * Builds the estimation settings for one modal analysis run: fixed frequency and damping limits,
 * plus a nominal value and an amplitude window scaled to the quantity being analysed. Create is
 * static and uses no state apart from the logger. It first switches a derived value definition to
 * its parent, then picks the bounds by quantity. Those bounds are scaled from the setup's nominal
 * voltage and current when a setup is given, and fall back to fixed constants when it is null or
 * reports no current.
 */
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Prony
{
    public class EstimationSettingsGenerator
    {
        public static EstimationSettings Create(EstimationAlgorithm algo, int order, int window, bool unfiltered, ValueDefinition valdef, MeasurementGroup group, MeasurementSetup setup)
        {
            // Whenever ParentValue is set, its Quantity and PerUnitVoltage decide the branch
            // below, not those of the definition that was passed in.
            valdef = valdef.ParentValue ?? valdef;

            // For K_Prony the window is set equal to the order and the window argument is ignored.
            var settings = new EstimationSettings
            {
                EstAlgorithm = algo,
                MinFreq = 0.03,
                MaxFreq = 1.5,
                MaxSigma = 5,
                MinSigma = -0.7,
                MaxDampingPercent = 20,
                EstOrder = order,
                UseUnfilteredSignal = unfiltered,
                EstWindow = algo == EstimationAlgorithm.K_Prony ? order : window
            };

            // A null setup gives a voltage of 100000 and a current of 0. That zero current sends
            // the Current and power cases into their fixed-constant branches.
            var measurementNominalVoltage = setup?.NominalVoltage.ToDoubleMultiplied() ?? 100000;
            var measurementNominalCurrent = setup?.NominalCurrent.ToDoubleMultiplied() ?? 0;

            switch (valdef.Quantity)
            {
                case QuantityType.Voltage:
                    // Per-unit voltages already sit near 1, so the amplitude window is absolute
                    // rather than scaled from the setup.
                    if (valdef.PerUnitVoltage)
                    {
                        settings.NominalValue = 1;
                        settings.MinAmplitude = 0.0002;
                        settings.MaxAmplitude = 2;
                    }
                    else
                    {
                        settings.NominalValue = measurementNominalVoltage;
                        // Example: a nominal of 110000 gives amplitude bounds of 55 to 220000.
                        settings.MinAmplitude = measurementNominalVoltage * 0.0005;
                        settings.MaxAmplitude = measurementNominalVoltage * 2;
                    }
                    break;
                case QuantityType.Current:
                    // Any current nominal under 1, including the 0 used for a null setup, counts
                    // as unusable.
                    if (measurementNominalCurrent < 1)
                    {
                        //nema iskakanja na strujama, skoro sigurno MU bez strujnih kanala
                        settings.NominalValue = 100;
                        settings.MinAmplitude = 0.1;
                        settings.MaxAmplitude = 4000;
                    }
                    else
                    {
                        settings.NominalValue = measurementNominalCurrent;
                        settings.MinAmplitude = measurementNominalCurrent * 0.001;
                        settings.MaxAmplitude = measurementNominalCurrent * 5;
                    }
                    break;
                case QuantityType.Frequency:
                    // When group is null the nominal frequency defaults to 50.
                    settings.NominalValue = group?.GridFreq ?? 50;
                    settings.MinAmplitude = 0.0008; // za nominalu 50 - prepad za 40 mHz?
                    settings.MaxAmplitude = 20;
                    break;

                case QuantityType.ActivePower:
                case QuantityType.ReactivePower:
                    if (measurementNominalCurrent < 1)
                    {
                        //nema iskakanja na strujama, skoro sigurno MU bez strujnih kanala
                        settings.NominalValue = 100000000;
                        settings.MaxAmplitude = 200000000;
                        settings.MinAmplitude = 400000;
                    }
                    else
                    {
                        // Nominal power is voltage times current. For example, 100000 × 1000 = 1e8
                        // gives amplitude bounds of 1e5 to 2e8.
                        var nominalValue = measurementNominalVoltage * measurementNominalCurrent;

                        settings.NominalValue = nominalValue;
                        settings.MinAmplitude = nominalValue * 0.001;
                        settings.MaxAmplitude = nominalValue * 2;

                        Log.Info($"Using nominal power P={measurementNominalVoltage}*{measurementNominalCurrent}");
                    }
                    break;

                // Only the amplitude window is set here, so NominalValue keeps whatever
                // EstimationSettings starts with.
                default:
                    Log.Info($"Using default settings for {valdef}");
                    settings.MinAmplitude = 0.00001;
                    settings.MaxAmplitude = 10000000;
                    break;
            }

            return settings;
        }

        static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(EstimationSettingsGenerator));
    }
}
