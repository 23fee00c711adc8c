/*
 * Builds the hover text and draws the cell for each counter in a packet status map, working from a
 * PacketInfo's status flags, speed and request state. GetDescription writes into one StringBuilder
 * field that it clears on every call, so each call's text exists only in the string it returns.
 * Render picks a single fill style by flag priority, scales bar height by frame rate through
 * Shrink, then outlines internal-memory packets.
 */
using System;
using System.Drawing;
using System.Text;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.WinForms.Controls;

namespace Obtarel.Pmu.ManagementConsole.Controls
{
	public class PacketMapRenderer : IStatusRenderer<PacketInfo>
	{
		/// <summary>
		/// The low four status bits mean "received": if any of them is set, the packet counts as
		/// received.
		/// </summary>
		private const PacketStatus ReceivedMask = (PacketStatus)0x0F;

		public string GetDescription(PacketInfo status, IMapStatus mapStatus)
		{
			// Clearing the length lets the one builder be reused on every call instead of
			// allocating a new one.
			sb.Length = 0;
			sb.Append("Counter no. ");
			sb.Append(mapStatus.HoveredBlock);
			// The counter is shown in decimal and hex, so 255 gives "Counter no. 255 (0xFF)".
			sb.AppendFormat(" (0x{0:X})", mapStatus.HoveredBlock);

			// A null status returns only the counter text, before any member of status is read.
			if (status == null)
			{
				return sb.ToString();
			}

			sb.Append(", ");

			var received = (status.Status & ReceivedMask) != 0;
			// A status counts as valid only when no receiving-error bit and no Invalid bit is set.
			var validStatus = (status.Status & (PacketStatus.ReceivingErrorsMask | PacketStatus.Invalid)) == 0;

			if (received)
			{
				if (validStatus)
				{
					sb.AppendFormat("{0:yyyy-MM-dd HH:mm:ss} UTC, ", status.GetUtcPacketTime(mapStatus.HoveredBlock));

					if ((status.Status & PacketStatus.SystemFrameMask) > 0)
					{
						sb.Append("SYSTEM FRAME (");
						switch (status.Status & PacketStatus.SystemFrameMask)
						{
							case PacketStatus.DevicePowerOn: sb.Append("device powered on"); break;
							case PacketStatus.DevicePowerOffByUser: sb.Append("device powered off manually"); break;
							case PacketStatus.DevicePowerOffByLowBattery: sb.Append("device powered off due to low battery voltage"); break;
							case PacketStatus.DevicePowerOffByUpdate: sb.Append("device powered off due to firmware update"); break;
							default: sb.AppendFormat("0x{0:X8}", (int)status.Status); break;
						}
						sb.Append("), ");
					}

					if ((status.Status & PacketStatus.InternalMemory) > 0)
					{
						sb.Append("[INTERNAL FLASH], ");
					}
					else if ((status.Status & PacketStatus.MicroSdCard) > 0)
					{
						sb.Append("[SD CARD], ");
					}
					else
					{
						sb.Append("[from memory], ");
					}

					if ((status.Status & PacketStatus.Valid) > 0)
					{
						sb.Append("Received on time, ");
					}

					if ((status.Status & PacketStatus.Requested) > 0)
					{
						sb.Append("Received on request, ");
					}

					if ((status.Status & PacketStatus.Invalid) > 0)
					{
						sb.Append("INVALID (");
						sb.Append(GetInvalidReasons(status.Status & PacketStatus.ReceivingErrorsMask));
						sb.Append("), ");
					}

					sb.Append("Speed: ");
					sb.Append(status.Speed.ToString());
					sb.Append(", ");
				}
				else
				{
					sb.Append("Received as invalid (");
					sb.Append(GetInvalidReasons(status.Status & PacketStatus.ReceivingErrorsMask));
					sb.Append("), ");
				}

				if ((status.Status & PacketStatus.InternalMultipleReceiving) > 0 ||
					(status.Status & PacketStatus.SdMultipleReceiving) > 0)
				{
					sb.Append("[Received more than once!], ");
				}

				// Every fragment above ends with ", ", so the last separator is cut off here.
				if (sb.EndsWith(", "))
				{
					sb.Length -= 2;
				}
			}

			if (status.IsRequestActive)
			{
				sb.Append(" (REQUESTED at ");
				sb.Append(status.RequestSpeed.ToString());
				sb.Append(")");
			}

			return sb.ToString();
		}

		private string GetInvalidReasons(PacketStatus packetStatus)
		{
			if (packetStatus == 0)
			{
				return "unknown reason (0x0)";
			}

			// The hex part is the error bits shifted right by 8, so flags of 0x0300 show as
			// "(0x03)".
			return "{0} (0x{1:X2})".FormatWith(packetStatus, ((int)packetStatus) >> 8);
		}

		public void Render(PacketInfo status, Graphics g, Rectangle r)
		{
			var baseRect = r;

			// Only the first matching branch fills the cell, in this order: system frame, active
			// request, errors, requested, valid.
			if ((status.Status & PacketStatus.SystemFrameMask) > 0)
			{
				var specRect = r;
				// Below 50 fps the yellow system-frame bar is inset 2 px at the top and bottom.
				if (status.Speed.Value < 50)
				{
					specRect = new Rectangle(r.X, r.Y + 2, r.Width, r.Height - 4);
				}
				g.FillRectangle(Brushes.Yellow, specRect);
			}
			else if (status.IsRequestActive)
			{
				baseRect = Shrink(baseRect, status.RequestSpeed);
				g.FillRectangle(b3, baseRect);
				g.DrawRectangle(p3, baseRect);
			}
			else if ((status.Status & (PacketStatus.ReceivingErrorsMask | PacketStatus.Invalid)) > 0)
			{
				g.FillRectangle(b4, baseRect);
				g.DrawRectangle(p4, baseRect);
			}
			else if ((status.Status & PacketStatus.Requested) > 0)
			{
				baseRect = Shrink(baseRect, status.Speed);
				g.FillRectangle(b2, baseRect);
			}
			else if ((status.Status & PacketStatus.Valid) > 0)
			{
				baseRect = Shrink(baseRect, status.Speed);
				g.FillRectangle(b1, baseRect);
				g.DrawRectangle(p1, baseRect);
			}

			// The orange double border uses the full cell r, not the shrunk rectangle; Inflate(-1,
			// -1) moves the second border one pixel inward.
			if (status.Status.IsFlagSet(PacketStatus.InternalMemory) &&
				status.Status.IsAnyFlagSet(PacketStatus.Valid | PacketStatus.Requested))
			{
				g.DrawRectangle(System.Drawing.Pens.Orange, r);
				r.Inflate(-1, -1);
				g.DrawRectangle(System.Drawing.Pens.Orange, r);
			}
		}

		/// <summary>
		/// Height shrinks by fps band (≥50 full, ≥20 /1.5, ≥5 /2, else /8) and the result is
		/// centred vertically, never below 2 px unless the cell is shorter; for h=12 at 3 fps,
		/// 12/8=1 rises to 2 and Y moves down 5.
		/// </summary>
		private Rectangle Shrink(Rectangle r, Fps fps)
		{
			var h = r.Height;
			var minH = 2;
			if (h < minH)
			{
				minH = h;
			}

			if (fps.Value < 50)
			{
				if (fps.Value >= 20)
				{
					h = (int)(h / 1.5);
				}
				else if (fps.Value >= 5)
				{
					h = (int)(h / 2.0);
				}
				else
				{
					h = h / 8;
				}
			}

			if (h < minH)
			{
				h = minH;
			}

			return new Rectangle(r.X, r.Y + (r.Height - h) / 2, r.Width, h);
		}

		/// <summary>
		/// Numbering matches the Render branches: 1 valid, 2 requested, 3 active request, 4 errors;
		/// requested has no outline pen.
		/// </summary>
		Brush b1 = System.Drawing.Brushes.DarkGreen;
		Brush b2 = System.Drawing.Brushes.PowderBlue;
		Brush b3 = System.Drawing.Brushes.Orange;
		Brush b4 = System.Drawing.Brushes.Red;

		Pen p1 = System.Drawing.Pens.DarkGreen;
		Pen p3 = System.Drawing.Pens.Orange;
		Pen p4 = System.Drawing.Pens.Red;

		StringBuilder sb = new StringBuilder();
	}
}
