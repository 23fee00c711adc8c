namespace Obtarel.Pmu.ManagementConsole.Commands
{
    /// <summary>
    /// A separator between groups of commands: it has no name and does nothing.
    /// </summary>
    public class DummyPmuCommand : PmuCommand
    {
        public DummyPmuCommand() : base(null, false, () => { })
        {
        }
    }
}
