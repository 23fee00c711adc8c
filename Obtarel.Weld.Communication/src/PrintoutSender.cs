/*
 * Sends text for a printer id in blocks. The constructor splits the text into fixed-size blocks
 * and hands them to the transfer state machine. Init registers the response parser and connects
 * that machine as command producer and response consumer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Obtarel.Async;
using Obtarel.Connections.Ports;
using Obtarel.Extensions;
using Obtarel.Threading;
using Obtarel.Weld.Communication.Commands;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Communication.Parsers;
using Obtarel.Weld.Communication.StateMachines;

namespace Obtarel.Weld.Communication
{
	/// <summary>
	/// Definition of communication controller intended for sending printout blocks.
	/// </summary>
	internal class PrintoutSender : AsyncCommunicator<PrintoutTransferMessage>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="PrintoutSender" /> class.
		/// </summary>
		/// <param name="port">The port.</param>
		/// <param name="text">The text.</param>
		public PrintoutSender(INotifyPort port, int printerId, string text)
			: base(
				port,
				new PrintoutTransferFSM(printerId, SplitTextIntoBlocks(text), port.GetRecommendedTimeoutInMs()))
		{
			this.Init();
		}

		/// <summary>
		/// Wraps lines split on CRLF at 40 characters, then cuts the result into 200-character
		/// blocks and pads the last block with NUL characters; null or empty text yields no blocks.
		/// </summary>
		private static string[] SplitTextIntoBlocks(string text)
		{
			if (text.IsNullOrEmpty())
				return new string[0];

			var sb = new StringBuilder();
			foreach (var line in text.Split(new[] { "\r\n" }, StringSplitOptions.None))
			{
				var _line = line;
				// Example: a 95-character line becomes lines of 40, 40 and 15 characters, each
				// ended by AppendLine's newline.
				while (_line.Length > 40)
				{
					sb.AppendLine(_line.Left(40));
					_line = _line.Substring(40);
				}

				sb.AppendLine(_line);
			}

			text = sb.ToString();

			var pos = 0;
			var list = new List<string>();
			while (pos < text.Length)
			{
				var length = 200.LimitTo(0, text.Length - pos);
				list.Add(text.Substring(pos, length));
				pos += length;
			}

			var last = list.Last();
			// Example: 450 characters give blocks of 200, 200 and 50, and the 50 is padded with
			// 150 NULs so every block is exactly 200.
			if (last.Length < 200)
			{
				list[list.Count - 1] = last + new string('\0', 200 - last.Length);
			}

			return list.ToArray();
		}

		/// <summary>
		/// Initializes this instance.
		/// </summary>
		private void Init()
		{
			// Messages which are parsed via standard parser.
			this.CommController.AddMessageParser(WrappedParser.CreateFor(new PrintoutTransferResponseParser()));

			this.CommController.AddCommandProducer<PrintoutTransferCommand>(this.Fsm as IProducer<PrintoutTransferCommand>);
			this.CommController.AddMessageConsumer<PrintoutTransferMessage>(this.Fsm as IConsumer<PrintoutTransferMessage>);
		}
	}
}
