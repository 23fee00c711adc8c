using log4net;
using System;

namespace Obtarel.Pmu.ManagementConsole.Commands
{
    /// <summary>
    /// Implements a command on the pmu.
    /// </summary>
    public class PmuCommand : IPmuCommand
    {
        internal static readonly ILog Log = LogManager.GetLogger("PmuCommand");

        #region Fields

        readonly string _name;
        readonly bool _enabled;
        readonly Action<GuiContext> _action;
        private readonly bool _confirmation;

        #endregion //Fields

        #region Ctor

        public PmuCommand(string name, bool enabled, Action<GuiContext> command, bool confirmation = false)
        {
            _enabled = enabled;
            _action = command;
            _confirmation = confirmation;
            _name = name;
        }

        public PmuCommand(string name, bool enabled, Action action, bool confirmation = false)
            : this(name, enabled, _ => action(), confirmation)
        {
        }

        #endregion

        #region IPmuCommand Members
        /// <summary>
        /// Name of the command.
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Indicates whether this command is available for execution.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
        }

        /// <summary>
        /// Executes the command (or rather creates the action delegate).
        /// </summary>
        public void Execute(GuiContext guiState)
        {
            _action(guiState);
        }

        /// <summary>
        /// True, if confirmation needed.
        /// </summary>
        public bool NeedsConfirmation => _confirmation;

        #endregion
    }
}
