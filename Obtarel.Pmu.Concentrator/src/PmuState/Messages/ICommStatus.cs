using System;
using System.Collections.Concurrent;
using Obtarel.Connections.Commands;
using Obtarel.Pmu.Messages;

namespace Obtarel.Pmu.Concentrator.PmuState.Messages
{
    /// <summary>
    /// Recent traffic with the device.
    /// </summary>
    public interface ICommStatus
    {
        IRawPacket LastPacket { get; }

        /// <summary>
        /// SortedPackets are a Thread-safe data structure. It may be modified even when its being passed to listeners.
        /// We dont have an interface to lock it, because its a DataStructure and its a contract between listeners
        /// and the producer to implement thread-safety. Alternatively, the Lock() property can be added into IRawPacket too.
        /// </summary>
        ConcurrentQueue<IRawPacket> Packets { get; }

        /// <summary>
        /// Latest packet that came from device memory rather than the live stream.
        /// </summary>
        IRawPacket LastOldPacket { get; }
        /// <summary>
        /// Writable on the public interface, so the GUI can record when detailed data was last
        /// asked for.
        /// </summary>
        DateTime LastTimeUserRequestedDetailedPackets { get; set; }
        SentCommandInfo LastSentCommand { get; }
        /// <summary>
        /// True while a frame request is outstanding.
        /// </summary>
        bool IsFrameRequestActive { get; }
    }

    /// <summary>
    /// Writable view for the communication thread.
    /// </summary>
    internal interface ICommStatusInternal : ICommStatus
    {
        new IRawPacket LastPacket { get; set; }
        new IRawPacket LastOldPacket { get; set; }
        new SentCommandInfo LastSentCommand { get; set; }

        new bool IsFrameRequestActive { get; set; }
    }
}
