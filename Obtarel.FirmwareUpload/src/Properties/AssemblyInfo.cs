using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Obtarel.FirmwareUpload.Tests")]
