/*
 * Builds multiline text dumps of command, header and configuration frames for debugging. Each
 * public Dump borrows a pooled StringBuilder, writes the common header lines through
 * AppendBaseFrameInfo, then writes a section for its frame type. It returns the text from inside
 * the using block that owns the builder. Configuration dumps walk each cell and, within each cell,
 * its phasor, analog and digital channels through the private Append helpers, indenting each level
 * further.
 */
using System.Linq;
using System.Text;
using Obtarel.Collections;
using Obtarel.Extensions;

namespace Obtarel.Pmu.C37_118.Messages
{
	/// <summary>
	/// Mainly for debugging. Returns multiline descriptions of the type of frame
	/// </summary>
	public static class FrameDumper
	{
		public static string Dump( CommandFrame commandFrame )
		{
			using ( var ls = StringBuilderPool.GetPooledObject( "FrameDumper.DumpCommand" ) )
			{
				var sb = ls.Object;

				AppendBaseFrameInfo(commandFrame, sb);
				sb.AppendLine("(begin-data)");
				sb.Append("- Type: ");
                sb.AppendLine( commandFrame.CommandType.ToString() );
				// Extended data is dumped only when present, so a command with no payload prints
				// just its type between the markers.
				if ((commandFrame.ExtendedData != null) && commandFrame.ExtendedData.Length > 0 )
				{
					sb.AppendLine("Extended data: " );
					sb.AppendLine( commandFrame.ExtendedData.DumpToFormattedHexString( 16 ) );
				}

				sb.AppendLine("(end-data)");

				return sb.ToString();
			}
		}

		public static string Dump( HeaderFrame headerFrame )
		{
			using ( var ls = StringBuilderPool.GetPooledObject( "FrameDumper.DumpHeader" ) )
			{
				var sb = ls.Object;

				AppendBaseFrameInfo( headerFrame , sb );

				sb.AppendLine( "(begin-data)" );
				// The header text is written as is, so multiline header content keeps its own line
				// breaks between the markers.
				sb.AppendLine( headerFrame.HumanReadableData );
				sb.AppendLine( "(end-data)" );

				return sb.ToString();
			}
		}

		public static string Dump( ConfigurationFrame cfgFrame )
		{
            using ( var ls = StringBuilderPool.GetPooledObject( "FrameDumper.DumpCfg" ) )
			{
                var sb = ls.Object;
				AppendBaseFrameInfo(cfgFrame, sb);

				// Extra info in Cfg Frames
				sb.Append("- Timebase: ");
				sb.Append(cfgFrame.Timebase);
				sb.AppendLine();
				sb.Append("- Cont: ");
				sb.Append(cfgFrame.Continuation.ToString());
				sb.AppendLine();
				sb.Append("- DataRate: ");
				sb.Append(cfgFrame.DataRate);
				sb.AppendLine();
				sb.Append("- Num.cells: ");
				sb.Append(cfgFrame.ConfigurationCells.Count);
				sb.AppendLine();
				// Cells are listed in their order in the frame, each introduced by a line starting
				// with "> CfgCell SrcID".
				sb.AppendLine("(begin cells)");

				foreach (var cell in cfgFrame.ConfigurationCells)
				{
					AppendCfgCell(sb, cell);
				}

				sb.AppendLine("(end cells)");
				return sb.ToString();
			}
		}

		private static void AppendBaseFrameInfo(FrameBase frame, StringBuilder sb)
		{
			// The runtime type name comes first, so a derived frame shows its own class name
			// rather than FrameBase.
			sb.Append(frame.GetType().Name);
			sb.Append(" ");
			sb.Append(frame.VersionedFrameType.ToString());
			sb.AppendLine();
			sb.Append("- SrcID: ");
			sb.Append(frame.SourceId);
			sb.AppendLine();
			sb.Append("- Timestamp: ");
			sb.Append(frame.Timestamp.ToString());
			sb.AppendLine();
		}

		private static void AppendCfgCell(StringBuilder sb, ConfigurationFrameCell c)
		{
			sb.Append(" > CfgCell SrcID: ");
			sb.Append(c.SourceId);
			sb.AppendLine();
			sb.Append("   - station name: ");
			sb.AppendLine(c.StationName);
			sb.Append("   - GUID: ");
			sb.AppendLine(c.GlobalPmuId.ToString());
			sb.Append("   - cfg counter: ");
			sb.Append(c.ConfigurationChangeCounter);
			sb.AppendLine();
			sb.AppendFormat("   - Freq format: {0}\r\n", c.FreqDataFormat);
			sb.AppendFormat("   - Phasors format: {0} {1}\r\n", c.PhasorCoordinatesFormat, c.PhasorDataFormat);
			sb.AppendFormat("   - Analogs format: {0}\r\n", c.AnalogsDataFormat);
			sb.Append("   - fNom: ");
			sb.Append(c.NominalFrequency);
			sb.AppendLine();
			sb.Append("   - Phasors: ");
			sb.Append(c.PhasorChannels.Count);
			sb.AppendLine();

			foreach (var p in c.PhasorChannels)
			{
				AppendPhasor( sb, p );
			}

			sb.Append("   - Analogs: ");
			sb.Append(c.AnalogChannels.Count);
			sb.AppendLine();

			foreach (var a in c.AnalogChannels)
			{
				AppendAnalog( sb, a );
			}

			// The number printed is the count of digital entries; the literal "16 x" prefix
			// presents it as that many groups of 16.
			sb.Append("   - Digitals: 16 x ");
			sb.Append(c.DigitalChannels.Count);
			sb.AppendLine();

			foreach (var d in c.DigitalChannels)
			{
				AppendDigital( sb, d ) ;
			}
		}

		private static void AppendPhasor(StringBuilder sb, PhasorChannelInfo p )
		{
			// Names are trimmed of trailing spaces, because fixed-width name fields carry spaces
			// as padding; FixedStringSerializer pads to 16 characters this way.
			sb.Append( "       - ('{0}': quantity:{1}/{2}, scale:{3}, angle:{4}, flags:{5})\r\n".FormatWith(
				p.Name.TrimEnd( ' ' ),
				p.Quantity,
				p.Component,
				p.ScalingFactor,
				p.AngleCorrectionRad,
				p.ModificationFlags
				) );
		}
		
		private static void AppendAnalog(StringBuilder sb, AnalogChannelInfo a)
		{
			sb.Append( "       - ('{0}': scale:{1}, dc:{2}, type:{3})\r\n".FormatWith(
				a.Name.TrimEnd(' '),
				a.ScalingFactor,
				a.DcOffset,
				a.Type
				) );
		}
		private static void AppendDigital(StringBuilder sb, DigitalChannelInfo d)
		{
			// Bit masks print as hex with at least two digits, so 255 prints as 0xFF, and the
			// trimmed channel names are joined with commas.
			sb.Append("       - (active:0x{0:X2}, default:0x{1:X2}, names:{2})\r\n".FormatWith(
				d.UsedChannelBits,
				d.DefaultBitState,
				d.ChannelNames.Select(x => x.TrimEnd(' ')).StringJoin(',')
				) );
		}
	}
}
