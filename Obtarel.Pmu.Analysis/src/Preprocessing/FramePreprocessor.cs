/*
 * Converts each raw measurement into a frame of filtered values. Process scales voltage phasors by
 * the reference voltage from the setup provider, then feeds per-phase and symmetrical-component
 * vectors into persistent vector preprocessors. It computes per-phase and total active and
 * reactive power when both voltage and current carry all three phases, and filters the frequency,
 * battery voltage, CPU temperature and frame delay scalars. All preprocessors keep state between
 * calls, so one instance must receive measurements in time order; the time elapsed since the
 * previous call drives every filter.
 */
using System;
using System.Linq;
using log4net;
using Obtarel.MathExt.Filters;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Preprocessing
{
	public class FramePreprocessor
	{
		/// <summary>
		/// Unit vectors at 2π/3 and 4π/3, the rotation operators a and a² used for the symmetrical
		/// components.
		/// </summary>
		private static readonly VectorValue _a = VectorValue.CreateUnitVector(QuantityType.Voltage, 0, 2.0943951023931953);
		private static readonly VectorValue _aa = VectorValue.CreateUnitVector(QuantityType.Voltage, 0, 4.1887902047863905);

		/// <summary>
		/// Built once per type; when no provider is given, it is returned for every timestamp.
		/// </summary>
		private static readonly MeasurementSetup _defaultMeasSetup = new MeasurementSetup(1, DateTime.UtcNow)
		{
			NominalVoltage = new FixedDecimal3(1000d, null),
		};

		/// <summary>
		/// Index 0 holds voltage and index 1 holds current; the same indexing is used for
		/// _usedPhases and _containsThreePhases.
		/// </summary>
		private readonly QuantityData[] _data = new QuantityData[2];
		/// <summary>
		/// Indexed by phase number; entries 1 to 3 are cleared on each call and decide whether a
		/// full three-phase set arrived.
		/// </summary>
		private readonly bool[][] _usedPhases = new bool[2][];
		private readonly bool[] _containsThreePhases = new bool[2];

		private readonly FramePreprocessor.PowerQuantityData _activePower;
		private readonly FramePreprocessor.PowerQuantityData _reactivePower;

		private readonly ValuePreprocessor _measFrequencyPreprocessor = new ValuePreprocessor();
		private readonly ValuePreprocessor _batteryVoltagePreprocessor = new ValuePreprocessor();
		private readonly ValuePreprocessor _cpuTempPreprocessor = new ValuePreprocessor();
		private readonly ValuePreprocessor _frameDelayPreprocessor = new ValuePreprocessor();

		private IPreprocessedFrame _previousFrame;
		/// <summary>
		/// Zero means no measurement has been processed yet.
		/// </summary>
		private long _previousTime;
		private readonly bool  _setFreqToNullWhenVoltageIsLow;
		private readonly int _gridFreq;
		private readonly System.Func<long, MeasurementSetup> _measSetupProvider;

		public int GridFrequency => _gridFreq;
		private static MeasurementSetup DefaultMeasSetupProvider(long dummyTimestamp) => _defaultMeasSetup;

		public FramePreprocessor(int gridFrequency, Func<long, MeasurementSetup> measSetupProvider = null, bool setFreqToNullWhenVoltageIsLow = true)
		{
			_data[0] = new QuantityData((QuantityType.Voltage), gridFrequency);
			_data[1] = new QuantityData(QuantityType.Current, gridFrequency);

			_usedPhases[0] = new bool[4];
			_usedPhases[1] = new bool[4];
			
			_activePower = new PowerQuantityData();
			_reactivePower = new PowerQuantityData();

			_setFreqToNullWhenVoltageIsLow = setFreqToNullWhenVoltageIsLow;
			_gridFreq = gridFrequency;
			_measSetupProvider = measSetupProvider ?? DefaultMeasSetupProvider;
		}

		public IPreprocessedFrame Process(IMeasurement measurement, GpsStatus status = GpsStatus.Locked)
		{
			// Before any previous measurement, a full day (86 400 s) is used as the elapsed time.
			double secondsElapsed = 60 * 60 * 24;
			if (_previousTime != 0)
				secondsElapsed = (measurement.Timestamp - _previousTime) / (double) TimeSpan.TicksPerSecond;

			// 230 is the fallback when the provider returns null.
			double nominalVoltage = 230;
			var performanceMeasSetup = _measSetupProvider(measurement.Timestamp);
			if (performanceMeasSetup != null)
				nominalVoltage = (float)performanceMeasSetup.ReferenceVoltage;

			for (int dataIndex = 0; dataIndex < _data.Length; dataIndex++)
			{
				QuantityData quantityData = _data[dataIndex];
				bool[] usedPhase = _usedPhases[dataIndex];

				_containsThreePhases[dataIndex] = false;
				usedPhase[1] = false; usedPhase[2] = false; usedPhase[3] = false;

				QuantityType quantity = quantityData.Quantity;

				// Only voltages are scaled. For example, a 230 V phasor with a reference of 230
				// becomes 1.0 before filtering.
				double scaling = quantity == QuantityType.Voltage ? nominalVoltage : 1;

				// Phases missing from this measurement keep their earlier raw vector, and their
				// preprocessors are not fed on this call.
				foreach (var vector in measurement.Vectors.Where(v => v.Quantity.Equals(quantity)))
				{
					int phaseNumber = vector.PhaseNumber;

					usedPhase[phaseNumber] = true;
					quantityData.RawVectors[phaseNumber] = vector;
					quantityData.Vectors[phaseNumber].Process(measurement.Timestamp, vector / scaling);
				}

				_containsThreePhases[dataIndex] = usedPhase[1] && usedPhase[2] && usedPhase[3];

				VectorValue posSymmComponent;
				VectorValue negSymmComponent;
				VectorValue zeroSymmComponent;

				if (_containsThreePhases[dataIndex])
				{
					// Computed from the unscaled raw vectors and scaled only when filtered below.
					// A balanced set 1∠0°, 1∠−120°, 1∠120° gives a positive component of 1 and
					// zero negative and zero-sequence components.
					posSymmComponent = (quantityData.RawVectors[1] + _a * quantityData.RawVectors[2] + _aa * quantityData.RawVectors[3]) / 3;
					negSymmComponent = (quantityData.RawVectors[1] + _aa * quantityData.RawVectors[2] + _a * quantityData.RawVectors[3]) / 3;
					zeroSymmComponent = (quantityData.RawVectors[1] + quantityData.RawVectors[2] + quantityData.RawVectors[3]) / 3;
				}
				else
				{
					// Without all three phases, every component is fed as a zero vector.
					posSymmComponent = new VectorValue(quantity, 0, 0, 0);
					negSymmComponent = posSymmComponent;
					zeroSymmComponent = negSymmComponent;
				}

				quantityData.PosSymm.Process(measurement.Timestamp, posSymmComponent / scaling);
				quantityData.NegSymm.Process(measurement.Timestamp, negSymmComponent / scaling);
				quantityData.ZeroSymm.Process(measurement.Timestamp, zeroSymmComponent / scaling);
			}

			QuantityData voltages = _data[0];
			QuantityData currents = _data[1];

			double sumActiveEnergy = 0;
			double sumReactiveEnergy = 0;

			// Per-phase power preprocessors are fed only when both quantities are complete.
			if (_containsThreePhases[0] && _containsThreePhases[1])
			{
				for (int n = 1; n <= 3; n++)
				{
					VectorValue u = voltages.RawVectors[n];
					VectorValue i = currents.RawVectors[n];

					float phiU_i = u.Angle - i.Angle;

					// P = U·I·cos φ and Q = U·I·sin φ, using unscaled amplitudes, so the result is
					// in the product of the measured units.
					double activeEnergy = u.Amplitude * i.Amplitude * Math.Cos(phiU_i);
					double reactiveEnergy = u.Amplitude * i.Amplitude * Math.Sin(phiU_i);

					_activePower.Phases[n].Process(activeEnergy, secondsElapsed);
					_reactivePower.Phases[n].Process(reactiveEnergy, secondsElapsed);

					sumActiveEnergy += activeEnergy;
					sumReactiveEnergy += reactiveEnergy;
				}
			}

			// Totals are fed on every call and receive 0 when power was not computed.
			_activePower.Total.Process(sumActiveEnergy, secondsElapsed);
			_reactivePower.Total.Process(sumReactiveEnergy, secondsElapsed);

			double measFreq = double.NaN;
			// With suppression on, frequency is NaN when phase 1 voltage is below 5 % of the
			// reference, for example below 11.5 at 230.
			if (!_setFreqToNullWhenVoltageIsLow || voltages.RawVectors[1].Amplitude >= nominalVoltage * 0.05f)
			{
				measFreq = measurement.Scalars.FirstOrDefault(s => s.Quantity.Equals(QuantityType.Frequency)).Coalesce(s => s.Value, double.NaN);
			}
			_measFrequencyPreprocessor.Process(measFreq, secondsElapsed);

			// A missing scalar falls back to NaN through Coalesce, and NaN is still fed to the
			// filter.
			double battVoltage = measurement.Scalars.FirstOrDefault(s => s.Quantity.Equals(QuantityType.BatteryVoltage)).Coalesce(s => s.Value, double.NaN);
			_batteryVoltagePreprocessor.Process(battVoltage, secondsElapsed);

			double cpuTemp = measurement.Scalars.FirstOrDefault(s => s.Quantity.Equals(QuantityType.CpuTemperature)).Coalesce(s => s.Value, double.NaN);
			_cpuTempPreprocessor.Process(cpuTemp, secondsElapsed);

			double frameDelay = measurement.Scalars.FirstOrDefault(s => s.Quantity.Equals(QuantityType.FrameDelay)).Coalesce(s => s.Value, double.NaN);
			_frameDelayPreprocessor.Process(frameDelay, secondsElapsed);

			// _previousTime still holds the prior timestamp here, so it is 0 for the first frame.
			_previousFrame = new PreprocessedFrame(measurement.Timestamp, _previousTime, GetFlags(status),
				new PreprocessedValues(voltages.Vectors.Select(v => v.Value), voltages.PosSymm.Value, voltages.NegSymm.Value, voltages.ZeroSymm.Value),
				new PreprocessedValues(currents.Vectors.Select(v => v.Value), currents.PosSymm.Value, currents.NegSymm.Value, currents.ZeroSymm.Value),
				new PreprocessedPowerValues(_activePower.Phases.Select(v => v.Preprocessed), _activePower.Total.Preprocessed),
				new PreprocessedPowerValues(_reactivePower.Phases.Select(v => v.Preprocessed), _reactivePower.Total.Preprocessed),
				_measFrequencyPreprocessor.Preprocessed,
				_batteryVoltagePreprocessor.Preprocessed,
				_cpuTempPreprocessor.Preprocessed,
				_frameDelayPreprocessor.Preprocessed);

			_previousTime = measurement.Timestamp;

			return _previousFrame;
		}

		/// <summary>
		/// Any GPS status other than Locked marks the frame with TimeMismatch.
		/// </summary>
		private static ProcessingFlags GetFlags(GpsStatus status)
		{
			if (status != GpsStatus.Locked)
				return ProcessingFlags.TimeMismatch;

			return ProcessingFlags.None;
		}

		/// <summary>
		/// Per-quantity state with four slots indexed by phase number: the latest raw vectors,
		/// their preprocessors, and one preprocessor per symmetrical component.
		/// </summary>
		private class QuantityData
		{
			private readonly QuantityType _q;
			private readonly VectorPreprocessor[] _vectors;
			private readonly VectorPreprocessor _posSymm;
			private readonly VectorPreprocessor _negSymm;
			private readonly VectorPreprocessor _zeroSymm;
			private readonly VectorValue[] _rawVectors; 

			public QuantityType Quantity => _q;
			public VectorPreprocessor[] Vectors => _vectors;
			public VectorPreprocessor PosSymm => _posSymm;
			public VectorPreprocessor NegSymm => _negSymm;
			public VectorPreprocessor ZeroSymm => _zeroSymm;
			public VectorValue[] RawVectors => _rawVectors;

			public QuantityData(QuantityType q, double gridFrequency)
			{
				_q = q;
				_rawVectors = new VectorValue[4];
				_vectors = new VectorPreprocessor[4];
				for (int i = 0; i < 4; i++)
				{
					_vectors[i] = new VectorPreprocessor(gridFrequency);
				}
				_posSymm = new VectorPreprocessor(gridFrequency);
				_negSymm = new VectorPreprocessor(gridFrequency);
				_zeroSymm = new VectorPreprocessor(gridFrequency);
			}
		}

		/// <summary>
		/// One value preprocessor per phase slot plus one for the total; Process only feeds slots 1
		/// to 3.
		/// </summary>
		private class PowerQuantityData
		{
			private readonly ValuePreprocessor[] _phases;
			private readonly ValuePreprocessor _total;

			public ValuePreprocessor[] Phases => _phases;
			public ValuePreprocessor Total => _total;

			public PowerQuantityData()
			{
				_phases = new ValuePreprocessor[4];
				for (int i = 0; i < 4; i++)
				{
					_phases[i] = new ValuePreprocessor();
				}
				_total = new ValuePreprocessor();
			}
		}

	}
}
