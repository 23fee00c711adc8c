/*
 * Wraps a user command as a PmuCommand whose action only queues work on the thread pool. When the
 * menu item runs, a pool thread logs the request, calls the factory for a new IUserCommand, packs
 * it with the PMU id into a UserCommandDTO and hands it to the MessageDispatcher. The clicking
 * thread returns at once.
 */
using System.Threading;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Pmu.Remoting.UserCommands;
using log4net;
using System;
using Obtarel.Pmu.Remoting.Dispatch;

namespace Obtarel.Pmu.ManagementConsole.Commands
{
    /// <summary>
    /// Async version, where the invoking context is a thread from the thread pool.
    /// </summary>
    internal class AsyncUserCommandWrapper : PmuCommand
    {
        public AsyncUserCommandWrapper(int pmuId, string description, bool enabled, MessageDispatcher dispatcher, Func<IUserCommand> cmdCtor)
            : base(description, enabled, GetCommand(pmuId, dispatcher, cmdCtor, description))
        {
        }

        public AsyncUserCommandWrapper(int pmuId, string description, bool enabled, bool needsConfirmation, MessageDispatcher dispatcher, Func<IUserCommand> cmdCtor)
            : base(description, enabled, GetCommand(pmuId, dispatcher, cmdCtor, description), needsConfirmation)
        {
        }

        /// <summary>
        /// This runs inside the base-constructor call, so both argument checks happen when the
        /// wrapper is built, not on click.
        /// </summary>
        private static Action GetCommand(int pmuId, MessageDispatcher dispatcher, Func<IUserCommand> commandProvider, string description)
        {
            description.ThrowIfNull(nameof(description));
            dispatcher.ThrowIfNull(nameof(dispatcher));
            return () =>
            {
                // Factory and Dispatch run on a pool thread, so their exceptions never reach the
                // try/catch in PmuContextMenuManager.ExecuteAfterConfirmation.
                ThreadPool.QueueUserWorkItem(s =>
                {
                    Log.Info("User request: ", description ?? "null");
                    IUserCommand cmd = commandProvider();
                    var request = new UserCommandDTO(pmuId, cmd);
                    dispatcher.Dispatch(request);
                });
            };
        }
    }
}
