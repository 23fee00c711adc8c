/*
 * Reads "KEY: value" lines from one header text block into a RecordListExtendedInfo. Parse trims
 * the lines and drops blank ones. It discards everything up to and including the last dashed
 * separator line. It then asks TryReadEntry for each known key, and any key that is not found
 * leaves its field null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Extensions;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication.Parsers
{
	public class HeaderContentsParser
	{
		public RecordListExtendedInfo Parse(TextBlock header)
		{
			var result = new RecordListExtendedInfo();
			// An empty block text returns a result with no fields set.
			if (header.BlockText.IsNullOrEmpty())
			{
				return result;
			}

			var lines = header.BlockText
				.SplitIntoLines()
				.Select(l => l.Trim())
				.Where(l => !String.IsNullOrEmpty(l))
				.ToList();

			if (lines.Count == 0)
			{
				return result;
			}

			// Removing all the preceding lines.
			var lastPrecursor = lines.LastIndexOf(s => s.Contains("------"));
			// When no line contains the separator, the index is negative and all lines are kept.
			// For example, a separator at index 2 keeps lines from index 3 on.
			if (lastPrecursor >= 0)
			{
				lines = lines.Skip(lastPrecursor + 1).ToList();
			}

			result.ChannelName = TryReadEntry(lines, "CHANNEL NAME");
			result.HeaderDate = TryReadEntry(lines, "DATE");
			result.HeaderTime = TryReadEntry(lines, "TIME");
			result.ProjectName = TryReadEntry(lines, "PROJECT NAME");
			result.ProjectCode = TryReadEntry(lines, "PROJECT CODE");
			result.WelderName = TryReadEntry(lines, "WELDER NAME");
			result.WelderCode = TryReadEntry(lines, "WELDER CODE");
			result.ProcedureName = TryReadEntry(lines, "PROCEDURE NAME");
			result.ProcedureCode = TryReadEntry(lines, "PROCEDURE CODE");
			result.Method = TryReadEntry(lines, "METHOD");
			result.JobCode = TryReadEntry(lines, "JOB CODE");
			result.WeldCode = TryReadEntry(lines, "WELD CODE");
			result.Gas = TryReadEntry(lines, "GAS");
			result.Consumables = TryReadEntry(lines, "CONSUMABLES");
			result.Direction = TryReadEntry(lines, "DIRECTION");
			result.Position = TryReadEntry(lines, "POSITION");
			result.Pass = TryReadEntry(lines, "PASS");

			return result;
		}

		private String TryReadEntry(IList<string> lines, string entryName)
		{
			entryName += ":";
			// The key gets a colon appended and is matched as a line prefix, so the first such
			// line wins and "PASS" does not match "PASSES: 3".
			var line = lines.FirstOrDefault(l => l.StartsWith(entryName));
			if (line == null)
			{
				return null;
			}

			// Only the text after "KEY:" is kept, trimmed. For example, "WELDER CODE:  W12 " gives
			// "W12".
			return line.Substring(entryName.Length).Trim();
		}
	}
}
