using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using System;

namespace Obtarel.Pmu.Concentrator.UserRequests
{
    /// <summary>
    /// Dispatches user commands between different consumers so UI does not have to create a massive coupling.
    /// Also creates a way to defer incoming events to the UI thread. Some commands need to be executed in 
    /// their own threads to not block the UI. 
    /// (Note that <see cref="RefreshThreadPeriodicallyInvoker"/> is designed accordingly to distribute/execute commands as well as 
    /// any developer who creates new consumers need to read the "Classes_and_Threading" wiki page.)
    /// Also, from the user's perspective, a single command might be distributed to more than one objects 
    /// that represent different parts of the pmu or concentrator status-state. 
    /// This class provides a decoupled way so consumers can communicate with others.
    /// </summary>
    public interface IUserCommandDispatcher
    {
        /// <summary>
        /// Commands should not be executed until this is true.
        /// </summary>
        bool IsReady { get; }
        /// <summary>
        /// Returns the same command object, so a caller can read results that listeners write into
        /// it.
        /// </summary>
        T Execute<T>(T command) where T : IUserCommand;
        /// <summary>
        /// Listeners are keyed by type, so the same delegate must be passed to unregister.
        /// </summary>
        void RegisterListener<T>(Action<T> callback);
        void UnregisterListener<T>(Action<T> callback);
    }

    internal interface IUserCommandDispatcherInternal : IUserCommandDispatcher, IWorker, IStoppable
    {
        /// <summary>
        /// Adds a consumer that receives commands of type T on its own thread.
        /// </summary>
        void AddConsumer<T>(IConsumer<T> consumer) where T : IUserCommand;
        /// <summary>
        /// Connects a producer whose items get dispatched to listeners.
        /// </summary>
        void AddProducer<T>(IProducer<T> producer);
    }
}
