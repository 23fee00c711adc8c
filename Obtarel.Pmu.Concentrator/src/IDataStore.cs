/*
 * Per-device store of shared state objects: screen, GPS, SD card, busy and error, memory, packet
 * map, battery, network, statistics, comm status and C37.118 output. It also holds the user
 * command dispatcher and the parser and command-sent notifiers, and PreloadData loads its data up
 * front.
 */
using Obtarel.Connections.Commands;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.C37_118;
using Obtarel.Pmu.Concentrator.GpsLocationTracking;
using Obtarel.Pmu.Concentrator.PacketTracking;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Concentrator.Remote;
using Obtarel.Pmu.Concentrator.SdCard.Messages;
using Obtarel.Pmu.Concentrator.UserRequests;

namespace Obtarel.Pmu.Concentrator
{
    public interface IDataStore
    {
        int PmuId { get; }
        IPmuContext PmuContext { get; }
        IScreenState ScreenState { get; }
        IGpsState GpsState { get; }
        ISdCardStatus SdCardStatus { get; }
        IBusyErrorStatus BusyErrorStatus { get; }
        ISdMemoryStatus SdMemoryStatus { get; }
        IPacketInfoMap PacketMap { get; }
        IUserCommandDispatcher UserCommandDispatcher { get; }
        IParserStatusNotifier ParserStatusNotifier { get; }
        ICommandSentNotifier CommandSentNotifier { get; }
        IBatteryStatus BatteryStatus { get; }
        INetworkState NetworkState { get; }
        IPmuStatistics Statistics { get; }
        ICommStatus CommStatus { get; }
        IC37118OutputChannelState C37118OutputStatus { get; }
        void PreloadData();
    }

    internal interface IDataStoreInternal : IDataStore
    {
        /// <summary>
        /// Internal access by interface type: GetOrCreateInstance creates the object when it is
        /// missing, while GetInstanceIfExists only looks for an existing one.
        /// </summary>
        Tinterface GetOrCreateInstance<Tinterface>();
        Tinterface GetInstanceIfExists<Tinterface>();
    }
}
