/*
 * Turns a set of requested value definitions into one SQL query over phasor measurements joined
 * with their packets, then reads the rows back into simple per-device measurements. Vector maps (U
 * and I) and scalar maps each append their columns to the SELECT list and remember where those
 * columns start. The same map objects must therefore be used first to build the query and then to
 * decode each row. Columns 0 and 1 are always the frame ticks and extended flags, which several
 * scalar decoders read directly. Rows are filtered by GPS validity and thinned to a target rate
 * per device before the combined result is sorted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Dapper;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Util;
using Obtarel.Core;
using Obtarel.Data.NHibernate;
using Obtarel.Pmu.Data.Partitioning;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
	partial class MeasurementPacketRepo : BaseRepo<MeasurementPacket>, IMeasurementPacketRepo
	{
		private partial class ScalarChannelMap
		{
			/// <summary>
			/// One database column that a scalar quantity needs; the flag is true for the
			/// QualityInfo, Status and TimeReceived columns set up below and false by default.
			/// </summary>
			public struct ChanInfo
			{
				private readonly bool _measPacketDbOnly;
				private readonly string _chanName;

				public bool MeasPacketDbOnly
				{
					get { return _measPacketDbOnly; }
				}

				public string ChanName
				{
					get { return _chanName; }
				}

				public ChanInfo(string chanName, bool measPacketDb = false)
				{
					_chanName = chanName;
					_measPacketDbOnly = measPacketDb;
				}
			}

			private readonly List<ChanInfo> _channels = new List<ChanInfo>();

			/// <summary>
			/// Picks the column names for the quantity. Quantities not listed here, such as
			/// FreqQualDeprecatedForSearch, get no columns and are decoded only from columns 0 and
			/// 1. The phase number is narrowed to a byte, so values above 255 wrap.
			/// </summary>
			public ScalarChannelMap(QuantityType quantity, int phaseNumber)
			{
				switch (quantity)
				{
					case QuantityType.Freq:
						_channels.Add(new ChanInfo("Freq"));
						break;
					case QuantityType.FreqQual:
					case QuantityType.StatusFlags:
					case QuantityType.FreqFlags:
						_channels.Add(new ChanInfo("NativeFlags"));
						break;
					case QuantityType.TimeQual:
					case QuantityType.FreqGradientQual:
						_channels.Add(new ChanInfo("QualityInfo", true));
						break;
					case QuantityType.StatWithLatency:
						_channels.Add(new ChanInfo("TimeReceived", true));
						break;
					case QuantityType.Stat:
						_channels.Add(new ChanInfo("Status", true));
						_channels.Add(new ChanInfo("TimeReceived", true));
						break;
				}

				_quantity = quantity;
				_phaseNumber = (byte) phaseNumber;
			}

			/// <summary>
			/// Decodes one scalar from the current row, starting at _baseIndex, so its columns must
			/// already be part of the query that produced the reader. Most packed quantities return
			/// 0 when their column is NULL.
			/// </summary>
			public ScalarValue GetValue(IDataReader reader)
			{
				switch (_quantity)
				{
					case QuantityType.FreqQual:
						if (reader.IsDBNull(_baseIndex))
						{
							return new ScalarValue(_quantity, 0, 0);
						}
						var val = reader.GetInt32(_baseIndex);
						// Keeps the upper 16 bits: a stored 0x00050003 yields 5.
						return new ScalarValue(_quantity, 0, (val & 0xFFFF0000) >> 16);
					case QuantityType.TimeQual:
						if (reader.IsDBNull(_baseIndex))
						{
							return new ScalarValue(_quantity, 0, 0);
						}
						var timeQual = reader.GetInt64(_baseIndex);
						// Keeps the low 16 bits of the 64-bit QualityInfo value.
						return new ScalarValue(_quantity, 0, timeQual & 0xFFFF);
					case QuantityType.FreqGradientQual:
						if (reader.IsDBNull(_baseIndex))
						{
							return new ScalarValue(_quantity, 0, 0);
						}
						var gQual = reader.GetInt64(_baseIndex);
						// The upper 32 bits hold the gradient id.
						var gradientId = (int)(gQual >> 32);
						return new ScalarValue(_quantity, 0, gradientId);
					case QuantityType.FreqFlags:
						if (reader.IsDBNull(_baseIndex))
						{
							return new ScalarValue(_quantity, 0, 0);
						}
						var quantityVal = reader.GetInt32(_baseIndex);
						// Takes the low 16 bits scaled by 1/16: a raw 0x0030 (48) gives 3.0.
						return new ScalarValue(_quantity, 0, (quantityVal & 0xFFFF) * 0.0625);
					case QuantityType.StatWithLatency:
						// There is no NULL check here. Latency is receive time minus frame time in
						// seconds, so a gap of 5,000,000 ticks gives 0.5.
						var timeReceived = reader.GetInt64(_baseIndex);
						var packetTime = reader.GetInt64(0); //first always time

						return new ScalarValue(_quantity, 0, (timeReceived - packetTime)/(float)TimeSpan.TicksPerSecond);
					case QuantityType.Stat:
						//extended flag with information about latencies
						var extTmpAux = ExtendedPhasorInfo.FromExtendedFlags(reader.GetInt64(1));
						// A per-frame latency carried in the extended flags takes precedence over
						// the Status/TimeReceived pair.
						if (extTmpAux.PerFrameLatency)
						{
							return new ScalarValue(_quantity, 0, extTmpAux.FrameLatency);
						}

						// When bit 0 of Status is clear, no receive time is used and the value is
						// reported as NaN.
						if ((reader.GetInt32(_baseIndex) & 1) == 0)
						{
							return new ScalarValue(_quantity, 0, Double.NaN);
						}

						// TimeReceived is the column right after Status because the constructor
						// adds them in that order.
						var statTimeReceived = reader.GetInt64(_baseIndex + 1);
						var statPacketTime = reader.GetInt64(0);

						return new ScalarValue(_quantity, 0, (statTimeReceived - statPacketTime)/(float)TimeSpan.TicksPerSecond);
					case QuantityType.FreqQualDeprecatedForSearch:
						// deprecated, for old DB using the last QA
						var extTmp = ExtendedPhasorInfo.FromExtendedFlags(reader.GetInt64(1));
						return new ScalarValue(_quantity, 0, extTmp.IsGpsInvalid ? 1 : 0);
					case QuantityType.StatusFlags:
						if (reader.IsDBNull(_baseIndex))
						{
							return new ScalarValue(_quantity, 0, 0);
						}
						var statFlags = reader.GetInt32(_baseIndex);
						// The cast to short makes flags with bit 15 set negative: 0x8001 becomes
						// -32767.
						return new ScalarValue(_quantity, 0, (short) (statFlags & 0xFFFF));

					case QuantityType.Freq:
						// Frequency validity comes from the extended flags in column 1, not from
						// the Freq column itself.
						var extTmpStat = ExtendedPhasorInfo.FromExtendedFlags(reader.GetInt64(1));
						if (extTmpStat.IsFreqInvalid) //NaN val
						{
							return new ScalarValue(_quantity, 0, Double.NaN);
						}
						return new ScalarValue(_quantity, 0, reader.GetFloat(_baseIndex));
					default:
						// Any other quantity is read as a single float column.
						float val2 = reader.GetFloat(_baseIndex);
						return new ScalarValue(_quantity, 0, val2);
				}
			}
		}

		/// <summary>
		/// Maps a voltage or current phasor to its real and imaginary columns, named from the
		/// quantity and phase. A phase 2 current reads I2real and I2imag, and phase 0 or below uses
		/// N, as in UN.
		/// </summary>
		private class VectorChannelMap
		{
			private readonly QuantityType _quantity;
			private readonly byte _phaseNumber;
			private int _baseIndex;

			private readonly string _chanName;

			public QuantityType Quantity
			{
				get { return _quantity; }
			}

			public byte PhaseNumber
			{
				get { return _phaseNumber; }
			}

			public int BaseIndex
			{
				get { return _baseIndex; }
			}

			/// <summary>
			/// Appends both columns with trailing commas and records where they start. Called with
			/// index 2 for the first map, it writes pm.U1real,pm.U1imag, and returns 4 for the next
			/// map.
			/// </summary>
			public int GetColumnNames(StringBuilder sb, string dbAlias, int index)
			{
				_baseIndex = index;

				sb.Append(dbAlias);
				sb.Append(".");
				sb.Append(_chanName);
				sb.Append("real");
				sb.Append(",");

				sb.Append(dbAlias);
				sb.Append(".");
				sb.Append(_chanName);
				sb.Append("imag");
				sb.Append(",");

				return index + 2;
			}

			public VectorChannelMap(QuantityType quantity, int phaseNumber)
			{
				if (quantity != QuantityType.U && quantity != QuantityType.I)
					throw new NotImplementedException("Unsupported vector map quantity: " + quantity);

				_chanName = (quantity == QuantityType.U ? "U" : "I") + (phaseNumber > 0 ? phaseNumber.ToString() : "N");
				_phaseNumber = (byte) phaseNumber;
				_quantity = quantity;
			}


			public VectorValue GetValue(IDataReader reader)
			{
				// Must follow GetColumnNames, which sets _baseIndex to the position of the real
				// column.
				var real = reader.GetFloat(_baseIndex);
				var imag = reader.GetFloat(_baseIndex + 1);
				return new VectorValue(_quantity, _phaseNumber, real, imag);
			}
		}

		/// <summary>
		/// Reads only the channels asked for, per device and partition, through the vector and
		/// scalar channel maps: column 0 is the frame time, column 1 its extended flags. Frames
		/// with invalid GPS are left out unless IncludeInvalidGps is set. Without fullFps one
		/// frame is kept per 1/targetFps seconds (one a second with no target). Sorted by time,
		/// then device.
		/// </summary>
		public IEnumerable<SimplePmuMeasurement> GetSortedMeasurementsForValueDefinitionsOnly(IEnumerable<int> pmuIds, Obtarel.Collections.Range<long> timeRange, List<SimpleValueDefinition> channels, bool fullFps, FrameExportOptions options, Int32? targetFps = null)
		{
			// Duplicate quantity/phase pairs are merged so each column is selected once. Value
			// order in each measurement follows the order of first appearance.
			var defs = channels.Select(c => new { c.Quantity, c.PhaseNumber }).Distinct().ToList();
			var vectorMaps = defs.Where(d => d.Quantity == QuantityType.U || d.Quantity == QuantityType.I).Select(d => new VectorChannelMap(d.Quantity, d.PhaseNumber)).ToList();
			var scalarMaps = defs.Where(d => d.Quantity != QuantityType.U && d.Quantity != QuantityType.I).Select(d => new ScalarChannelMap(d.Quantity, d.PhaseNumber)).ToList();

			var sb = new StringBuilder("SELECT pm.ReportedTicks, pm.ExtendedFlags0,");
			var index = 2;
			foreach (var map in vectorMaps)
				index = map.GetColumnNames(sb, "pm", index);
			foreach (var map in scalarMaps)
				index = map.GetColumnNames(sb, "pm", "mp", index);
			// Drops the trailing comma left by the last column; with no maps at all it drops the
			// one after ExtendedFlags0.
			sb.Length--;
			sb.Append(" FROM PhasorMeasurement pm JOIN MeasurementPacket mp ON pm.ParentPacket_id = mp.ReportedTicks" +
			          " WHERE pm.ReportedTicks >= @start AND pm.ReportedTicks <= @stop ORDER BY pm.ReportedTicks");

			// Width in ticks of the bucket from which one frame is kept. A targetFps of 25 gives
			// 400,000 ticks (40 ms), while null, 0 or a negative value falls back to one frame a
			// second. With fullFps, each distinct tick value is kept.
			var ticksPerKept = fullFps ? 1 : TimeSpan.TicksPerSecond / Math.Max(1, targetFps ?? 1);
			var result = new List<SimplePmuMeasurement>();
			foreach (var pmuId in pmuIds)
			{
				// Reset per device but carried across that device's partition sessions, so a
				// bucket spanning two sessions still keeps only one frame.
				var lastKept = long.MinValue;
				// The same query text and time bounds run against each session returned for the
				// device and range.
				foreach (var session in _measPartitionHelper.GetSessionsForRange(pmuId, timeRange, true))
				using (var cmd = session.NhSession.Connection.CreateCommand())
				{
					cmd.CommandText = sb.ToString();
					AddParameter(cmd, "start", timeRange.Start);
					AddParameter(cmd, "stop", timeRange.End);
					using (var reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							var ticks = reader.GetInt64(0);
							// The GPS check comes before the bucket update, so a dropped invalid
							// frame does not use up its bucket.
							if (!options.HasFlag(FrameExportOptions.IncludeInvalidGps) && ExtendedPhasorInfo.IsGpsInvalidFlagSet(reader.GetInt64(1)))
								continue;
							// Rows arrive ordered by ticks, so only the first frame in each bucket
							// passes. At 25 fps, ticks 800,000 and 1,100,000 both fall in bucket
							// 2, and the second is skipped.
							if (ticks / ticksPerKept == lastKept)
								continue;
							lastKept = ticks / ticksPerKept;

							var measurement = new SimplePmuMeasurement { PmuId = pmuId, Timestamp = ticks };
							// No digital or computed values are read; empty lists are passed for
							// them.
							measurement.SetValues(vectorMaps.Select(m => m.GetValue(reader)).ToList(), scalarMaps.Select(m => m.GetValue(reader)).ToList(),
								new List<DigitalChannel64x>(), new List<ComputedValue>());
							result.Add(measurement);
						}
					}
				}
			}
			// Results from all devices are held in memory and then interleaved by time, with
			// device id breaking ties.
			return result.OrderBy(m => m.Timestamp).ThenBy(m => m.PmuId).ToList();
		}

		/// <summary>
		/// Builds the parameter through the command's own factory, so it matches whatever
		/// connection the session supplies.
		/// </summary>
		private static void AddParameter(IDbCommand cmd, string name, object value)
		{
			var parameter = cmd.CreateParameter();
			parameter.ParameterName = name;
			parameter.Value = value;
			cmd.Parameters.Add(parameter);
		}

		/// <summary>
		/// Groups packets with the repository session they belong to; the list starts empty and
		/// callers fill it through Packets.
		/// </summary>
		public class SessionPackets<T>
		{
			public IRepositorySession Session
			{
				[DebuggerStepThrough]
				get { return _session; }
			}

			public List<T> Packets
			{
				[DebuggerStepThrough]
				get { return _packets; }
			}

			private readonly IRepositorySession _session;
			private readonly List<T> _packets = new List<T>();

			[DebuggerStepThrough]
			public SessionPackets(IRepositorySession session)
			{
				session.ThrowIfNull("session");
				_session = session;
			}
		}


		/// <summary>
		/// Holds counters for packets inserted, updated and skipped during a save.
		/// </summary>
		private class SaveStats
		{
			public int packetInsertCount;
			public int packetUpdateCount;
			public int packetSkipCount;
		}
	}
}
