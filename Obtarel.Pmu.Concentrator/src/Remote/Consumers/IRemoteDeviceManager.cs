using System;

namespace Obtarel.Pmu.Concentrator.Remote.Consumers
{
    /// <summary>
    /// Allows the user to:
    /// Send key commands, request screen refresh.
    /// Get the last received screen
    /// </summary>
    public interface IRemoteDeviceManager
    {
        /// <summary>
        /// State of remote screen viewing for the device.
        /// </summary>
        IScreenState ScreenState { get; }
        void RequestScreenRefresh();
        void RequestScreenCode();
        /// <summary>
        /// Sends a key press to the device by its key name.
        /// </summary>
        void SendKey(string keyName);
        /// <summary>
        /// Raised only when the screen number changes, not on every refresh.
        /// </summary>
        event Action<IRemoteDeviceManager> CurrentScreenNumberChanged;
        event Action<IRemoteDeviceManager> ScreenDataReceived;
    }
}
