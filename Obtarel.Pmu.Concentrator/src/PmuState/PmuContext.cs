/*
 * Every writable property goes through one Set helper, so writing an equal value raises nothing
 * and listeners see only real changes. The two modes have no setters and change only through
 * ChangeCurrentMode and ChangeTargetMode, which use the same helper. The event is raised after the
 * field is stored, so a handler that reads the property back gets the new value.
 */
using System.ComponentModel;
using Obtarel.Pmu.Concentrator.FlashUpload;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PmuState
{
    /// <summary>
    /// State of one PMU as the service knows it. Each setter that changes a value raises
    /// PropertyChanged with the property's name, which PmuStatePersister and PmuContextProxy follow.
    /// </summary>
    public class PmuContext : IPmuContextInternal
    {
        private readonly UploadState _uploadState = new UploadState();
        private bool _receivedAnyValidData;
        private bool _receivedFunctions;
        private int _pmuId;
        private string _name;
        private int _gridFrequency;
        /// <summary>
        /// Starts as FwVersion.Empty rather than null, so it has a value before any hello sets it.
        /// </summary>
        private IFwVersion _fwVersion = Obtarel.Pmu.Entities.FwVersion.Empty;
        private IObtarelLinkInfo _obtarelLink;
        private DeviceFunctionsInfo _functions;
        private PmuProperties _properties;
        private string _serialNumber;
        private GpsLocation _gpsLocation;
        private long _alternativeId;
        private PmuMode _currentMode;
        /// <summary>
        /// Target mode starts at Online_Sterpmu, while current mode starts at the enum's default
        /// value.
        /// </summary>
        private PmuMode _targetMode = PmuMode.Online_Sterpmu;

        public event PropertyChangedEventHandler PropertyChanged;

        public PmuContext()
        {
        }

        /// <summary>
        /// Assigns the field directly, so no PropertyChanged is raised for the initial id.
        /// </summary>
        public PmuContext(int pmuId)
        {
            _pmuId = pmuId;
        }

        /// <summary>
        /// Equals(object, object) treats two nulls as equal and otherwise uses the value's own
        /// Equals. Value types are boxed and compared by value; reference types such as IFwVersion
        /// depend on their Equals override.
        /// </summary>
        private void Set<T>(ref T field, T value, string propertyName)
        {
            if (Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The names passed as strings must match the property names exactly, because listeners
        /// compare against them; PmuStatusMonitor, for example, filters on "CurrentMode".
        /// </summary>
        public bool ReceivedAnyValidData { get { return _receivedAnyValidData; } set { Set(ref _receivedAnyValidData, value, "ReceivedAnyValidData"); } }
        public bool ReceivedFunctions { get { return _receivedFunctions; } set { Set(ref _receivedFunctions, value, "ReceivedFunctions"); } }
        public int PmuId { get { return _pmuId; } set { Set(ref _pmuId, value, "PmuId"); } }
        public string Name { get { return _name; } set { Set(ref _name, value, "Name"); } }
        public int GridFrequency { get { return _gridFrequency; } set { Set(ref _gridFrequency, value, "GridFrequency"); } }
        public IFwVersion FwVersion { get { return _fwVersion; } set { Set(ref _fwVersion, value, "FwVersion"); } }
        public IObtarelLinkInfo ObtarelLink { get { return _obtarelLink; } set { Set(ref _obtarelLink, value, "ObtarelLink"); } }
        public DeviceFunctionsInfo Functions { get { return _functions; } set { Set(ref _functions, value, "Functions"); } }
        public PmuProperties Properties { get { return _properties; } set { Set(ref _properties, value, "Properties"); } }
        public string SerialNumber { get { return _serialNumber; } set { Set(ref _serialNumber, value, "SerialNumber"); } }
        public GpsLocation GpsLocation { get { return _gpsLocation; } set { Set(ref _gpsLocation, value, "GpsLocation"); } }
        public long AlternativeId { get { return _alternativeId; } set { Set(ref _alternativeId, value, "AlternativeId"); } }

        public PmuMode CurrentMode { get { return _currentMode; } }
        public PmuMode TargetMode { get { return _targetMode; } }
        /// <summary>
        /// The same UploadState instance lasts for the whole object, and changes inside it raise no
        /// PropertyChanged from this class.
        /// </summary>
        public UploadState UploadState { get { return _uploadState; } }

        /// <summary>
        /// Built from the current id, firmware, functions, properties and link on each call.
        /// </summary>
        public ICapabilities Capabilities { get { return global::Obtarel.Pmu.Concentrator.PmuState.Capabilities.ForDevice(this); } }

        /// <summary>
        /// A CurrentMode change is what PmuStatusMonitor follows to count connects and disconnects.
        /// </summary>
        public void ChangeCurrentMode(PmuMode pmuMode, string reason)
        {
            Set(ref _currentMode, pmuMode, "CurrentMode");
        }

        public void ChangeTargetMode(PmuMode newMode, string reason)
        {
            Set(ref _targetMode, newMode, "TargetMode");
        }
    }
}
