/*
 * Turns timestamped PMU measurements into chart channels and graphs. A pluggable formatter turns
 * each measurement's running index and timestamp ticks into the chart x value, and a selector
 * supplies the y value. Angle series are unwrapped against the previous valid angle using
 * PhasorCalculator, so plotted phase stays continuous. The three-phase path keeps separate
 * amplitude and phase channels per phase and yields one amplitude graph and three angle graphs per
 * quantity. The static overloads build a value getter from a value definition, apply offset and
 * unit prefix, and label the channel using the device's last measurement group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Analysis.Analyzers;
using Obtarel.Pmu.Analysis.Preprocessing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.MathExt;

namespace Obtarel.Pmu.Analysis.Trends
{
	public class MeasToGraphConverter
	{
		/// <summary>
		/// Receives the zero-based position of the measurement in its sequence and its timestamp
		/// ticks, and returns the x coordinate.
		/// </summary>
		private readonly Func<int, long, double> _jsTimeFormatter;

		private static readonly IProfiler Profile = Profiler.GetProfiler(typeof(MeasToGraphConverter));

		public MeasToGraphConverter(Func<int, long, double> jsTimeFormatter = null)
		{
			// A null argument falls back to GetJsTime, which ignores the index and converts only
			// the ticks.
			_jsTimeFormatter = jsTimeFormatter ?? GetJsTime;
		}

		public static double GetJsTime(int idx, long ticks)
		{
			return JsTimeHelper.GetJavascriptTimestamp(ticks);
		}


		private Channel GetChannel<T>(
			string name,
			IEnumerable<ConvMeasurement<T>> measurements,
			Func<T, double> valueFunc)
			where T : ITimestamped
		{
			var ch = new Channel(name);

			// One point per measurement, in input order; the selector's value is stored as
			// returned, including NaN.
			foreach (ConvMeasurement<T> meas in measurements)
			{
				double val = valueFunc(meas.Measurement);
				ch.AddPoint(new Point(meas.JsTime, val));
			}
			return ch;
		}

		private Channel GetAngleChannel<T>(
			string name,
			IEnumerable<ConvMeasurement<T>> measurements,
			Func<T, double> angleFunc)
			where T : ITimestamped
		{
			// NaN means no valid angle seen yet: the first valid angle is normalized, and every
			// later one is unwrapped relative to the previous valid one.
			double lastAngle = Double.NaN;
			var ch = new Channel(name);
			foreach (ConvMeasurement<T> meas in measurements)
			{
				double angle = angleFunc(meas.Measurement);
				// NaN or infinite angles are still added as points but leave lastAngle unchanged,
				// so the next valid angle unwraps across the gap.
				if (!angle.IsNaNOrInfinite())
				{
					if (!Double.IsNaN(lastAngle))
					{           //unwrap the angle
						angle = PhasorCalculator.UnwrapAngle(lastAngle, angle);
					}
					else
					{
						angle = PhasorCalculator.NormalizeAngle(angle);
					}

					lastAngle = angle;
				}
				ch.AddPoint(new Point(meas.JsTime, angle));
			}
			return ch;
		}

		public Channel GetChannel<T>(
			string name,
			IEnumerable<T> measurements,
			Func<T, double> valueFunc)
			where T : ITimestamped
		{
			// ConvMeasurement.Create wraps the input lazily, so the formatter receives indexes
			// starting at 0 each time the sequence is walked.
			return GetChannel(name, ConvMeasurement<T>.Create(measurements, _jsTimeFormatter), valueFunc);
		}

		public Channel GetAngleChannel<T>(
			string name,
			IEnumerable<T> measurements,
			Func<T, double> valueFunc)
			where T : ITimestamped
		{
			return GetAngleChannel(name, ConvMeasurement<T>.Create(measurements, _jsTimeFormatter), valueFunc);
		}

		private Tuple<Channel, Channel> GetVectorChannel<T>(
			string name,
			IEnumerable<ConvMeasurement<T>> measurements,
			Func<T, VectorValue> vectorFunc)
			where T : ITimestamped
		{
			// The same sequence is enumerated once for each of the two channels.
			var absChannel = GetChannel(name + "abs \\u005BV\\u005D", measurements, m => vectorFunc(m).Amplitude);
			var angChannel = GetAngleChannel(name + "phase \\u005Bdeg\\u005D", measurements, m => vectorFunc(m).Angle);

			return new Tuple<Channel, Channel>(absChannel, angChannel);
		}

		public IEnumerable<IGraph> Get3PhaseVectorGraphs(QuantityType quantity, string symbol, string unit, IEnumerable<IMeasurement> measurements)
		{
			var absChannels = CreateChannelsByPhase(symbol + "{0}abs \\u005B" + unit + "\\u005D");
			var phaseChannels = CreateChannelsByPhase(symbol + "{0}phase \\u005B\\u00B0\\u005D");

			// Incremented once per measurement, not per vector, so all phases of one measurement
			// get the same index and timestamp.
			int timestampCounter = 0;
			// One slot per phase, indexed by PhaseNumber - 1.
			var lastAngles = new[] { Double.NaN, Double.NaN, Double.NaN };
			foreach (IMeasurement measurement in measurements)
			{
				IEnumerable<VectorValue> vectors = measurement.Vectors.Where(v => v.Quantity == quantity);

				foreach (VectorValue vector in vectors)
				{
					// Vectors with phase number 0 are skipped; the rest are expected to be 1 to 3,
					// matching the three channels and angle slots.
					if (vector.PhaseNumber == 0)
					{
						continue;
					}
					double jsTime = _jsTimeFormatter(timestampCounter, ((ITimestamped)measurement).Timestamp);

					var vectorValue = new Vector((double)vector.Real, (double)vector.Imag);

					double ampl = vectorValue.Abs;
					double angle = Double.NaN;
					// Below an amplitude of 5.0 the phase point is NaN and the slot is reset to
					// NaN. The next valid angle is then normalized afresh instead of unwrapped,
					// unlike GetAngleChannel, which keeps the last angle across gaps.
					if (vectorValue.Abs > 5.0)
					{
						// Radians to degrees, e.g. PI/2 gives 90.
						angle = vectorValue.Angle / System.Math.PI * 180.0;
						double lastAngle = lastAngles[vector.PhaseNumber - 1];
						if (!Double.IsNaN(lastAngle))
						{
							//unwrap the angle
							angle = PhasorCalculator.UnwrapAngle(lastAngle, angle);
						}
						else
						{
							angle = PhasorCalculator.NormalizeAngle(angle);
						}
					}
					lastAngles[vector.PhaseNumber - 1] = angle;

					absChannels[vector.PhaseNumber - 1].AddPoint(new Point(jsTime, ampl));
					phaseChannels[vector.PhaseNumber - 1].AddPoint(new Point(jsTime, angle));
				}

				timestampCounter++;
			}

			// Runs only when the result is enumerated. Names join the enum name with a suffix,
			// e.g. Voltage gives VoltageAbs and VoltageAngle1; the amplitude graph holds all three
			// channels, each angle graph one.
			yield return new Graph(quantity + "Abs", absChannels.Cast<IChannel>());
			yield return new Graph(quantity + "Angle1", phaseChannels[0].AsSingleEnumerable().Cast<IChannel>());
			yield return new Graph(quantity + "Angle2", phaseChannels[1].AsSingleEnumerable().Cast<IChannel>());
			yield return new Graph(quantity + "Angle3", phaseChannels[2].AsSingleEnumerable().Cast<IChannel>());
		}

		public IEnumerable<IGraph> GetVoltageGraphs(IEnumerable<IMeasurement> history)
		{
			return Get3PhaseVectorGraphs(QuantityType.Voltage, "U", "V", history);
		}

		public IEnumerable<IGraph> GetAllGraphs(IEnumerable<IMeasurement> history)
		{
			// The history is enumerated separately for each quantity; the four voltage graphs come
			// before the four current graphs.
			return Get3PhaseVectorGraphs(QuantityType.Voltage, "U", "V", history)
				.Concat(Get3PhaseVectorGraphs(QuantityType.Current, "I", "A", history));
		}

		private static List<Channel> CreateChannelsByPhase(string p)
		{
			var freq = new List<Channel>();
			for(int i = 1; i <= 3; i++)
			{
				// {0} in the pattern becomes the phase number, e.g. "U{0}abs..." gives "U1abs...".
				freq.Add(new Channel(string.Format(p, i)));
			}
			return freq;
		}

		public static Channel GetChannel(IRepoFactory repoFactory,
			Func<string, IEnumerable<IMeasurement>, Func<IMeasurement, double>, Channel> channelGetter,
			ValueDefinition valueDefinition,
			UnitPrefixInfo unitPrefix,
			IEnumerable<IMeasurement> measurements,
			double channelOffset,
			bool setFreqToNullWhenVoltageIsLow,
			bool c37useNeutralForPosSym)
		{
			int pmuId = valueDefinition.PmuId;
			var lastMeasGroup = repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>()
				.GetLastMeasurementGroupForDevice(pmuId);
			var valDef = valueDefinition;
			// Only with the option set, a positive-sequence definition and the flag on the
			// device's last measurement group, a cloned definition is read as L1 with phase 0.
			if (c37useNeutralForPosSym &&
			    valDef.VectorType == AnalysisVectorType.SymPositive &&
			    lastMeasGroup.PmuProperties.IsFlagSet(PmuProperties.C37_HasPhaseSideNeutralVoltage))
			{
				//we have special case for c37.118 input
				valDef = valDef.Clone();
				valDef.VectorType = AnalysisVectorType.L1;
				valDef.PhaseNumber = 0;

				if (valDef.ParentValue != null && valDef.ParentValue.VectorType == AnalysisVectorType.SymPositive)
				{
					valDef.ParentValue.VectorType = AnalysisVectorType.L1;
					valDef.ParentValue.PhaseNumber = 0;
				}
			}

			// The getter uses the possibly rewritten valDef, but labelling below uses the caller's
			// valueDefinition, so the channel keeps the requested name and Id.
			IValueGetter valueGetter = ValueGetter.CreateFor(valDef);
			var setupRepo = repoFactory.GetSelfManagedRepo<ICachedMeasurementSetupRepo>();
			// Each frame is preprocessed with the last group's grid frequency and the setup valid
			// at its own timestamp. GPS status is derived from IsTimestampValid.
			var framePreprocessor = new FramePreprocessor(lastMeasGroup.GridFreq,
				timestamp => setupRepo.GetMeasurementSetupForTimestamp(pmuId, timestamp), setFreqToNullWhenVoltageIsLow);

			return GetChannel(repoFactory, channelGetter, valueDefinition, unitPrefix, measurements,
				m => valueGetter.GetValue(framePreprocessor.Process(m,
					m.IsTimestampValid ? GpsStatus.NormalOperationLockedTime : GpsStatus.BadOrNoReceiver)),
				channelOffset);
		}

		public static Channel GetChannel<T>(
			IRepoFactory repoFactory,
			Func<string, IEnumerable<T>, Func<T, double>, Channel> channelGetter,
			ValueDefinition valueDefinition,
			UnitPrefixInfo unitPrefix,
			IEnumerable<T> measurements,
			Func<T, double> valueGetter,
			double channelOffset = 0,
			string unit = null,
			string customPmuName = null,
			string customChannelName = null) where T : ITimestamped
		{
			// The name is left empty because SetChannelInfo sets it. The offset is added before
			// scaling: value 230, offset 10, multiplier 0.001 gives 0.24.
			var channel = channelGetter("",
				measurements,
				m => (valueGetter(m) + channelOffset) * unitPrefix.Multiplier);
			SetChannelInfo(repoFactory, channel, valueDefinition, unitPrefix, unit, channelOffset, customPmuName,
				customChannelName);
			return channel;
		}

		public static void SetChannelInfo(IRepoFactory repoFactory, Channel c, ValueDefinition valueDefinition, UnitPrefixInfo unitPrefix,
			string unit = null, double? channelOffset = null, string customName = null, string customChannelName = null)
		{
			c.Info = GraphChannelInfo.FromValDef(valueDefinition);
			unit = unit ?? valueDefinition.GetUnit();
			int pmuId = valueDefinition.PmuId;
			// The default name is "PMU", the converted id and the escaped, quoted name of the
			// device's last measurement group.
			string name = customName ?? ("PMU" + PmuIdHelper.ConvertToString(pmuId)
				+ StringHelper.Escape(" \"" + repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>().GetLastMeasurementGroupForDevice(pmuId).Name + "\""));
			customChannelName = customChannelName ?? valueDefinition.GetSymbolPhase();
			string nameAndPhase = "{0} {1} \\u005B{2}{3}\\u005D".FormatWith(name, customChannelName, unitPrefix.Symbol, unit);
			// The suffix is added only for an offset not close to zero: -2.345 appends " - 2.3"
			// and the unit. The default offset 0 adds nothing.
			if (channelOffset != null && !channelOffset.Value.IsAlmostEqualTo(0))
			{
				nameAndPhase += channelOffset > 0 ? " + " : " - ";
				nameAndPhase += System.Math.Round(System.Math.Abs(channelOffset.Value), 1) + unit;
			}
			if (valueDefinition.Processing == AnalysisProcessing.LowPassFilter)
			{
				// Tau defaults to 5.0 and is formatted invariantly, giving " (low-pass,tau=5.0s)".
				nameAndPhase += " (low-pass,tau={0:0.0}s)".FormatWith(CultureInfo.InvariantCulture, valueDefinition.ProcessingParams.GetOrDefault("tau", 5.0));
			}
			c.Id = valueDefinition.GetValueDefinitionInfo();
			c.Name = nameAndPhase;
			c.YAxis.Unit = unitPrefix.Symbol + unit;
			c.YAxis.ChName = ValueDefNameHelper.GetChannelNameFromDefinition(valueDefinition);
			c.YAxis.PmuId = pmuId;
			c.YAxis.PmuName = name;
			c.YAxis.Symbol = customChannelName;
			c.XAxis.Unit = "datetime";
			c.XAxis.Symbol = "t";
			c.XAxis.ChName = "Timestamp";
		}

		/// <summary>
		/// Pairs a measurement with its x value, so the formatter runs once per item for each
		/// enumeration.
		/// </summary>
		private class ConvMeasurement<T>
			where T : ITimestamped
		{
			private readonly double _jsTime;
			private readonly T _measurement;

			public T Measurement
			{
				get { return _measurement; }
			}

			public double JsTime
			{
				get { return _jsTime; }
			}

			public ConvMeasurement(T meas, double jsTime)
			{
				_measurement = meas;
				_jsTime = jsTime;
			}

			public static IEnumerable<ConvMeasurement<T>> Create(IEnumerable<T> measurements,
				Func<int, long, double> jsTimeFormatter)
			{
				// Restarts at 0 on every enumeration of the lazy sequence.
				int idx = 0;
				foreach (T meas in measurements)
				{
					yield return new ConvMeasurement<T>(meas, jsTimeFormatter(idx++, meas.Timestamp));
				}
			}
		}
	}
}
