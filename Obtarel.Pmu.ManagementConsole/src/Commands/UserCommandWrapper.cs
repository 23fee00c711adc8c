/*
 * Synchronous counterpart of AsyncUserCommandWrapper. The action runs on the clicking thread: it
 * logs the request, calls the factory, and dispatches a UserCommandDTO carrying the PMU id. If the
 * factory returns null, nothing is sent. Because everything runs inline, a factory or dispatcher
 * exception propagates to the menu's handler, which logs it and shows an error box.
 */
using System;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Pmu.Remoting.UserCommands;
using log4net;
using Obtarel.Pmu.Remoting.Dispatch;

namespace Obtarel.Pmu.ManagementConsole.Commands
{
    internal class UserCommandWrapper : PmuCommand
    {
        public UserCommandWrapper(int pmuId, string description, bool enabled, MessageDispatcher dispatcher, Func<IUserCommand> cmdCtor)
            : base(description, enabled, GetCommand(pmuId, dispatcher, cmdCtor, description))
        {
        }

        public UserCommandWrapper(int pmuId, string description, bool enabled, bool needsConfirmation, MessageDispatcher dispatcher, Func<IUserCommand> cmdCtor)
            : base(description, enabled, GetCommand(pmuId, dispatcher, cmdCtor, description), needsConfirmation)
        {
        }

        /// <summary>
        /// Called from the base-constructor call, so the checks run when the wrapper is built.
        /// </summary>
        private static Action GetCommand(int pmuId, MessageDispatcher dispatcher, Func<IUserCommand> commandProvider, string description)
        {
            description.ThrowIfNull(nameof(description));
            dispatcher.ThrowIfNull(nameof(dispatcher));
            return () =>
            {
                Log.Info("User request: ", description ?? "null");
                var cmd = commandProvider();
                // A null command lets the factory cancel, for example after the user backs out.
                // Only a log line records it.
                if (cmd == null)
                {
                    Log.Info("Command will not be sent");
                    return;
                }
                UserCommandDTO request = new UserCommandDTO(pmuId, cmd);
                dispatcher.Dispatch(request);
            };
        }
    }
}
