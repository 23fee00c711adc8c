using Obtarel.Pmu.Entities;
using System.ComponentModel;
using Obtarel.Pmu.Concentrator.FlashUpload;

namespace Obtarel.Pmu.Concentrator.PmuState
{
    /// <summary>
    /// Provides basic information about Pmu device
    /// </summary>
    public interface IPmuBaseProperties
    {
        /// <summary>
        /// Identifier the device reports for itself.
        /// </summary>
        int PmuId { get; }
        IFwVersion FwVersion { get; }
        Messages.IObtarelLinkInfo ObtarelLink { get; }
        DeviceFunctionsInfo Functions { get; }
        PmuProperties Properties { get; }
    }

    /// <summary>
    /// thread-safe interface to important information regarding the Pmu
    /// </summary>
    public interface IPmuContext : IPmuBaseProperties, INotifyPropertyChanged
    {
        /// <summary>
        /// Exposed read-only; state is changed only through IPmuContextInternal.
        /// </summary>
        bool ReceivedAnyValidData { get; }
        bool ReceivedFunctions { get; }
        string Name { get; }
        int GridFrequency { get; }
        string SerialNumber { get; }

        /// <summary>
        /// CurrentMode is the mode the device is in; TargetMode is the one requested. The two
        /// differ while a change is pending.
        /// </summary>
        PmuMode CurrentMode { get; }
        PmuMode TargetMode { get; }

        /// <summary>
        /// When changing to a new mode, consumers might need to know why it has changed.
        /// </summary>
        void ChangeTargetMode(PmuMode newMode, string reason);

        /// <summary>
        /// State of any firmware upload in progress.
        /// </summary>
        UploadState UploadState { get; }
        GpsLocation GpsLocation { get; }
        ICapabilities Capabilities { get; }
        /// <summary>
        /// Holds either a user id or a remote id, depending on the connection.
        /// </summary>
        long AlternativeId { get; } // userId or RemoteId
    }

    /// <summary>
    /// Writable view for the context manager; the new members hide the read-only getters.
    /// </summary>
    internal interface IPmuContextInternal : IPmuContext, IPmuBaseProperties
    {
        /// <summary>
        /// True if pmu has been identified (we've (optionally) sent the GetSQN command, seen some valid data packet)
        /// </summary>
        new bool ReceivedAnyValidData { get; set; }

        /// <summary>
        /// Filled when the firmware sends us Hello message
        /// </summary>
        new bool ReceivedFunctions { get; set; }

        new int PmuId { get; set; }
        new string Name { get; set; }
        new int GridFrequency { get; set; }
        new IFwVersion FwVersion { get; set; }
        new Messages.IObtarelLinkInfo ObtarelLink { get; set; }
        new DeviceFunctionsInfo Functions { get; set; }
        new PmuProperties Properties { get; set; }
        new string SerialNumber { get; set; }
        new GpsLocation GpsLocation { get; set; }
        new long AlternativeId { get; set; }
        /// <summary>
        /// Only the device can change the current mode, so this setter stays internal.
        /// </summary>
        void ChangeCurrentMode(PmuMode pmuMode, string reason);
    }
}
