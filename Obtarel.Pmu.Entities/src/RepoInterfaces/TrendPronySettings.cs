namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    /// <summary>
    /// Prony estimation settings. The constructor's defaults apply to every new trend request.
    /// </summary>
    public class TrendPronySettings
    {
        //--prony calc
        //Prony estimation settings
        //Cache prony results if wanting to export same data later
        public bool CacheResults { get; set; }
        //Always add in results phase and amplitude esttimates
        public bool AlwaysIncludePhaseAndAmp { get; set; }
        //Window size
        public int WindowSize { get; set; }
        //Use unfiltered sign for calc or allow filterting
        public bool UseUnfiltered { get; set; }
        //Set overlapping window sizes in samples. If not set, default ~5 ms overlap
        public int? OverlapFrames { get; set; }
        //Do not group modes from overlapping windows if near same f. Keep results separate
        public bool DoNotGroupModesByFrequency { get; set; }

        public bool IgnoreVoltageLevel { get; set; }

        public int Fps { get; set; }

        public int Order { get; set; }

        public int Decimation { get; set; }

        public EstimationAlgorithm EstimationType { get; set; }

        /// <summary>
        /// Settingsignored if set to null. Preffered way of operating is to use separate tracker per pmuDataController.
        /// This value is used to control tracker evolution process which is important for not wasting hundreds of megabyes of memory for mode traces from long time ago.
        /// Represents number of cycles tracker waits 
        /// </summary>
        public int? TrackerInactiveStepsThreshold { get; set; }

        /// <summary>
        /// Defaults are 10 fps, a window of 100, order 40, no decimation, and the MPencil
        /// algorithm. IgnoreVoltageLevel and UseUnfiltered stay false.
        /// </summary>
        public TrendPronySettings()
        {
            Fps = 10;
            CacheResults = true;
            AlwaysIncludePhaseAndAmp = false;
            WindowSize = 100;
            Order = 40;
            Decimation = 1;
            OverlapFrames = null;
            DoNotGroupModesByFrequency = false;
            EstimationType = EstimationAlgorithm.MPencil;
            TrackerInactiveStepsThreshold = null;
        }
    }
}
