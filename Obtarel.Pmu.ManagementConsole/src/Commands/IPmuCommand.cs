namespace Obtarel.Pmu.ManagementConsole.Commands
{
    /// <summary>
    /// A command that can be attached to the context menu of a device.
    /// </summary>
    public interface IPmuCommand
    {
        /// <summary>
        /// Name of the command. If the name is null, the command will be rendered as separator.
        /// </summary>
        string Name { get; }
        /// <summary>
        /// Indicates whether this command is available for execution.
        /// </summary>
        bool Enabled { get; }
        /// <summary>
        /// Executes the command (or rather creates the action delegate).
        /// </summary>
        /// <param name="guiState"></param>
        void Execute(GuiContext guiState);

        /// <summary>
        /// Indicates whether this command needs a confirmation dialog to be shown before executing.
        /// </summary>
        bool NeedsConfirmation { get; }
    }
}
