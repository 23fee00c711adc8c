/*
 * Declares stepping an Fps up or down, validity checks for Fps and raw int values, the bounds, and
 * the list of valid rates.
 */
using System.Collections.ObjectModel;

namespace Obtarel.Pmu.Entities
{
    public interface IFpsManager
    {
        Fps Decrease(Fps speed);
        Fps Increase(Fps speed);
        
       

        bool IsFpsValueValid(int fps);

        bool IsMaxSpeed(Fps speed);
        bool IsMinSpeed(Fps speed);
        bool IsFpsValid(Fps speed);


        Fps Maximum { get; }
        Fps Minimum { get; }

        ReadOnlyCollection<int> ValidFPSList { get; }
    }
}
