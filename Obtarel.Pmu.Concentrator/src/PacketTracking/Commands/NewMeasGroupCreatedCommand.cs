/*
 * Builds the "ME" ASCII command announcing a measurement group: its number, its location name and
 * its name, followed by a CCITT CRC.
 */
using Obtarel.Connections.Commands;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Text;

namespace Obtarel.Pmu.Concentrator.PacketTracking.Commands
{
  internal class NewMeasGroupCreatedCommand : AsciiCommand
  {
    private readonly MeasurementGroup _group;

    public NewMeasGroupCreatedCommand(MeasurementGroup group)
    {
      _group = group;
    }

    protected override string GetCommandTextImpl()
    {
      // The group number is masked to 16 bits, so 0x12345 is sent as "2345". Each name is reduced
      // to ASCII and fixed at 30 characters.
      return "ME{0:X4}{1}{2}".FormatWith((ushort)(_group.Number&0xffff),
        EnsureLength(_group.Location.Name.EnsureAsciiOnly(), 30), 
        EnsureLength(_group.Name.EnsureAsciiOnly(), 30)).AppendCrcCCITT();
    }

    /// <summary>
    /// Null or empty becomes all spaces, shorter text is padded right and longer text is cut, so
    /// the result always has maxLen characters.
    /// </summary>
    private static string EnsureLength(string text, int maxLen)
    {
      if (text.IsNullOrEmpty())
        return new string(' ', maxLen);
      if (text.Length < maxLen)
        return text.PadRight(maxLen, ' ');
      if (text.Length > maxLen)
        return text.Substring(0, maxLen);
      return text;
    }

    public override string ToString()
    {
      return "NewMeasGroupCreatedCommand (no." + _group.Number + ")";
    }
  }
}
