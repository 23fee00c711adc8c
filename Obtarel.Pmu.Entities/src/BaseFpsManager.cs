/*
 * Holds an ordered list of allowed frame rates and steps a current Fps up or down along it. Shared
 * instances cover 50 Hz, 60 Hz and a two-rate fallback, and GetByFrequency picks among them. The
 * first list entry becomes Minimum and the last becomes Maximum, and Increase and Decrease move by
 * list index, so the order given is the order of the steps. Zero counts as valid everywhere as the
 * stopped state, but it is never a list entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using log4net;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Manager for valid FPS speed transitions. This one does not allow intermediate speeds (e.g. 35 FPS for IEC)
    /// </summary>
    public class BaseFpsManager : IFpsManager
    {
        #region Singletons

        private readonly ReadOnlyCollection<int> _validFPSs;
        private readonly ReadOnlyCollection<Fps> _validSpeeds;
        private readonly Fps _maximum;
        private readonly Fps _minimum;
        private static readonly BaseFpsManager _minManager = new BaseFpsManager(1, 2);
        private static readonly BaseFpsManager _50HzManager = new BaseFpsManager(1, 2, 5, 10, 25, 50);
        private static readonly BaseFpsManager _60HzManager = new BaseFpsManager(1, 2, 6, 10, 12, 15, 20, 30, 60);

        /// <summary>
        /// This is the carrying frequency agnostic manager with 1 and 2 FPS only options.
        /// </summary>
        public static BaseFpsManager MinManager => _minManager;

        /// <summary>
        /// Manager with valid speeds for 50 HZ carrying frequency (1, 2, 5, 10, 25 50)
        /// </summary>
        public static BaseFpsManager F50Manager => _50HzManager;

        /// <summary>
        /// Manager with valid speeds for 60 HZ carrying frequency (1, 2, 6, 10, 12, 15, 20, 30, 60)
        /// </summary>
        public static BaseFpsManager F60Manager => _60HzManager;

        /// <summary>
        /// Valid FPS values for this manager.
        /// </summary>
        public ReadOnlyCollection<int> ValidFPSList => _validFPSs;

        /// <summary>
        /// Any frequency other than exactly 50 or 60, including 0, yields MinManager.
        /// </summary>
        public static IFpsManager GetByFrequency(int frequency)
        {
            switch(frequency)
            {
                case 50:
                    return F50Manager;
                case 60:
                    return F60Manager;
            }

            return MinManager;
        }
        #endregion

        private static readonly ILog Log = LogManager.GetLogger(typeof(BaseFpsManager));

        public BaseFpsManager(params int[] validSpeeds) : this(new List<int>(validSpeeds))
        { }

        /// <summary>
        /// The IList is wrapped by ReadOnlyCollection rather than copied, while _validSpeeds,
        /// Minimum and Maximum are computed once here.
        /// </summary>
        public BaseFpsManager(IList<int> validSpeeds)
        {
            validSpeeds.ThrowIfNull(nameof(validSpeeds));
            if (validSpeeds.Count < 2)
                throw new ArgumentException("Valid speeds should contain at least 1 speed");
            // Only the first entry is checked for zero.
            if (validSpeeds[0] == 0)
                throw new ArgumentException("Zero speed should not be included");

            _validFPSs = new ReadOnlyCollection<int>(validSpeeds);
            _validSpeeds = new ReadOnlyCollection<Fps>(new List<Fps>(_validFPSs.Select(fps => new Fps(fps))));
            _minimum = _validSpeeds[0];
            _maximum = _validSpeeds[_validSpeeds.Count - 1];
        }

        public bool IsFpsValid(Fps speed)
        {
            return IsFpsValueValid(speed.Value);
        }

        /// <summary>
        /// 0 is accepted even though it is not in the list, so a stopped stream passes validation.
        /// </summary>
        public bool IsFpsValueValid(int fps)
        {
            if(fps == 0)
                return true;
            return _validFPSs.Contains(fps);
        }

        public Fps Maximum => _maximum;

        public Fps Minimum => _minimum;

        /// <summary>
        /// IndexOf returns 0 for the minimum and -1 for a value not in the list, such as 0; both
        /// step down to Fps.Stopped. On the 50 Hz list, 10 steps down to 5.
        /// </summary>
        public Fps Decrease(Fps speed)
        {
            if (_validFPSs.IndexOf(speed.Value) <= 0)
                return Fps.Stopped;
            return _validSpeeds[_validFPSs.IndexOf(speed.Value) - 1];
        }

        /// <summary>
        /// For a value not in the list IndexOf gives -1, so the result is the first entry: on the
        /// 50 Hz list, 0 steps up to 1, and 25 steps up to 50.
        /// </summary>
        public Fps Increase(Fps speed)
        {
            if (IsMaxSpeed(speed))
                return speed;

            return _validSpeeds[_validFPSs.IndexOf(speed.Value) + 1];
        }

        /// <summary>
        /// Only Value is compared, so any Fps with the same number matches.
        /// </summary>
        public bool IsMaxSpeed(Fps speed)
        {
            return speed.Value == _maximum.Value;
        }

        public bool IsMinSpeed(Fps speed)
        {
            return speed.Value == _minimum.Value;
        }
    }
}
