/*
 * Declares queries for measurement setups of one device, keyed by an int device id and long ticks.
 * The two delegates have the same (int, long) parameters as GetMeasurementSetupForTimestamp, so a
 * lookup of that shape can be passed as a function.
 */
using System.Collections.Generic;
using Obtarel.Core;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public delegate MeasurementGroup MeasurementGroupProvider(int pmuId, long ticks);

    public delegate MeasurementSetup MeasurementSetupProvider(int pmuId, long ticks);

    public interface IMeasurementSetupRepo : IRepo<MeasurementSetup>
    {
        IEnumerable<MeasurementSetup> GetAllSetupsForDevice(int pmuId);

        MeasurementSetup GetLastMeasurementSetupForDevice(int pmuId);
        MeasurementSetup GetMeasurementSetupForTimestamp(int pmuId, long ticks);

        /// <summary>
        /// Takes the ticks of the current setup, so a caller can step from one setup of a device to
        /// the next.
        /// </summary>
        MeasurementSetup GetNextSetupForPmu(int pmuId, long ticksOfCurrentSetup);
    }
}
