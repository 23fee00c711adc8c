using System;
using System.Linq;

using Obtarel.Connections.Ports;
using Obtarel;
using log4net;
using Obtarel.Threading;
using Obtarel.Extensions;

namespace Obtarel.Connections.Commands
{
    /// <summary>
    /// A command dispatcher capable of wrapping commands in a specific test bench format.
    /// </summary>
    /// <threadsafety instance="false" static="false"/>
    public class CommandDispatcher : ICommandDispatcher
    {
        private readonly IPort _port;
        /// <summary>
        /// Gets the default command wrapper.
        /// </summary>
        public static Func<IPortCommand, IPortCommand> DefaultCommandWrapper { get { return _commandWrapper; } }
        /// <summary>
        /// This is a single shared wrapper instance with the cookie "B1BA", counting the cookie,
        /// the length and the CRC in the length field.
        /// </summary>
        private static readonly Func<IPortCommand, IPortCommand> _commandWrapper = new AsciiCrcCommandWrapper("B1BA", LengthIncludes.All).WrapCommand;
        private static readonly ILog Log = LogManager.GetLogger(typeof(CommandDispatcher));

        /// <summary>
        /// Gets or sets the the wrapper to apply to any command sent.
        /// </summary>
        /// <remarks>If the command has <see cref="CommonPortOptions.NeverWrap"/> then it will not be wrapped. 
        /// If null then commands are not wrapped.
        /// Since results of the wrap function is not cached, and is applied on each send, the function should be able to do that effeciently.</remarks>
        /// <seealso cref="DefaultCommandWrapper"/>
        public Func<IPortCommand, IPortCommand> Wrapper { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandDispatcher"/> class.
        /// </summary>
        /// <param name="port">The port to use to send the command.</param>
        /// <exception cref="ArgumentNullException"><paramref name="port"/> is null.</exception>
        public CommandDispatcher(IPort port)
        {
            ObjectExt.ThrowIfNull(port);
            _port = port;
        }

        /// <summary>
        /// Sends a command to the test bench.
        /// </summary>
        /// <param name="command">The command</param>
        public void SendRequest(IPortCommand command)
        {
            // The wrapper is read once into a local, so a Wrapper swap during the send cannot
            // change it between the null check and the call.
            var wrapperFunc = this.Wrapper;
            if (wrapperFunc != null && !this.PreventWrap(command)) 
            {
                // The wrapped command replaces the original, so the log, both events and the bytes
                // sent all see the wrapped form.
                command = wrapperFunc (command);
            }
            
            this.DebugLog(command);

            // The bytes are generated once and the same array is both written and reported in
            // DataSent.
            byte[] commandBytes = command.GetBytes(_port);
            this._port.WriteData(commandBytes);

            // The events are raised only after WriteData returns; if the write throws, no event is
            // raised.
            OnDataSent(commandBytes);

            OnCommandSent(command);
        }

        private bool PreventWrap(IPortCommand cmd)
        {
            // Options may be null from implementations, so a null sequence counts as "no
            // NeverWrap".
            if (cmd.Options != null)
            {
                // This compares by reference, so only the shared NeverWrap instance matches; a
                // separate option made with the same name does not.
                return cmd.Options.Any(o => o == CommonPortOptions.NeverWrap);
            }
            else
            {
                return false;
            }
        }

        private void DebugLog(IPortCommand command)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug("Sending command: ",command.ToString());
            }
        }

        /// <summary>
        /// Stops the objects from processing data.
        /// </summary>
        public void Stop()
        {
        }

        #region ICommandSentNotifier Members

        /// <summary>
        /// Handle event <see cref="DataSent"/>.
        /// </summary>
        /// <param name="data">command data</param>
        protected virtual void OnDataSent(byte[] data)
        {
            this.DataSent?.Invoke(this, data);
        }

        public event Action<ICommandSentNotifier, byte[]> DataSent;

        /// <summary>
        /// Handle event <see cref="CommandSent"/>.
        /// </summary>
        /// <param name="command">The sent cmd</param>
        protected virtual void OnCommandSent(IPortCommand command)
        {
            this.CommandSent?.Invoke(this, new SentCommandInfo(command));
        }

        public event Action<ICommandSentNotifier, SentCommandInfo> CommandSent;

        #endregion
    }
}
