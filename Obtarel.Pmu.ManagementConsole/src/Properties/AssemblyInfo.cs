using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Obtarel.Pmu.ManagementConsole.Tests")]
