/*
 * Bundles the items downloaded from a device with the device information and the name of the port
 * they came from. All three are set once in the constructor and exposed read-only.
 */
using Obtarel.Collections;
using Obtarel.Weld.Entities;
using Obtarel.Parsing;

namespace Obtarel.Weld.Communication.Messages
{
    public class RecordItemsDownloadResult<T>
    {
        
        private readonly IIndexable<T> _items;
        private readonly IDeviceInfo _deviceInfo;
        private readonly string _portname;

        public IIndexable<T> Items { get { return _items; } }
        public IDeviceInfo DeviceInfo { get { return _deviceInfo; } }
        public string PortName { get { return _portname; } }

        public RecordItemsDownloadResult(IDeviceInfo deviceInfo, string portName, IIndexable<T> items)
        {
            this._portname = portName;
            this._deviceInfo = deviceInfo;
            this._items = items;
        }
    }
}
