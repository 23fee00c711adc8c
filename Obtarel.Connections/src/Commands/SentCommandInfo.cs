using System;

namespace Obtarel.Connections.Commands
{
    /// <summary>
    /// Represents information about a command sent.
    /// </summary>
    /// <threadsafety instance="false" static="false"/>
    public class SentCommandInfo
    {
        private readonly DateTime _timeSent;
        private readonly IPortCommand _command;

        /// <summary>
        /// Gets the time in UTC that the command was sent.
        /// </summary>
        public DateTime TimeSentUTC
        {
            get
            {
                return this._timeSent;
            }
        }

        /// <summary>
        /// Gets the command sent.
        /// </summary>
        public IPortCommand Command
        {
            get
            {
                return this._command;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SentCommandInfo"/> class.
        /// </summary>
        /// <param name="command">The command that was sent.</param>
        public SentCommandInfo(IPortCommand command)
        {
            // The time is taken when the info is created, which the dispatcher does just after the
            // write.
            this._timeSent = TimeProvider.UtcNow;
            this._command = command;
        }
    }
}
