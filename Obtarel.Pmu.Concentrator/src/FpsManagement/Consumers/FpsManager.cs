/*
 * Keeps an FPS policy matched to the latest grid frequency and forwards every speed query to it.
 * The policy sits in _baseImpl and is swapped by the GridFrequency setter, which logs and replaces
 * it only when the value differs from the stored one. Real-time packets and PMU state updates both
 * feed that setter, so Increase, Decrease and the validity checks follow whichever source reported
 * a new frequency most recently.
 */
namespace Obtarel.Pmu.Concentrator.FpsManagement.Consumers
{
	using log4net;
	using System.Collections.ObjectModel;
	using Obtarel.Pmu.Concentrator.PmuState.Messages;
	using Obtarel.Pmu.Messages;
	using Obtarel.Pmu.Entities;
	using Obtarel.Threading;

	public class FpsManager : IFpsManager, IConsumer<IRawPacket>, IStoppable, IConsumer<IPmuStateInfo>
	{
		private readonly PmuLog Log;
		/// <summary>
		/// Fallback policy that stays in place while the frequency is still 0, for example when the
		/// constructor is given 0.
		/// </summary>
		private IFpsManager _baseImpl = BaseFpsManager.MinManager;

		private int _frequency;
		private int GridFrequency
		{
			get { return _frequency; }
			set
			{
				if (_frequency != value)
				{
					Log.Info($"Grid frequency changed to {value}Hz");
					_frequency = value;
					SetFpsManager(value);
				}
			}
		}

		public FpsManager(int pmuId, int frequency)
		{
			Log = new PmuLog(pmuId, LogManager.GetLogger( typeof( FpsManager ) ));
			// Log must be assigned first because the setter logs on a change; with frequency 0 the
			// setter does nothing, since _frequency already holds 0.
			GridFrequency = frequency;
		}

		private void SetFpsManager(int frequency)
		{
			_baseImpl = BaseFpsManager.GetByFrequency(frequency);
		}

		public Fps Decrease( Fps speed )
		{
			return _baseImpl.Decrease( speed );
		}

		public Fps Increase( Fps speed )
		{
			return _baseImpl.Increase( speed );
		}

		public bool IsFpsValueValid( int fps )
		{
			return _baseImpl.IsFpsValueValid( fps );
		}

		public bool IsMaxSpeed( Fps speed )
		{
			return _baseImpl.IsMaxSpeed( speed );
		}

		public bool IsMinSpeed( Fps speed )
		{
			return _baseImpl.IsMinSpeed( speed );
		}

		public bool IsFpsValid( Fps speed )
		{
			return _baseImpl.IsFpsValid( speed );
		}

		public Fps Maximum => _baseImpl.Maximum;
        public Fps Minimum => _baseImpl.Minimum;
        public ReadOnlyCollection<int> ValidFPSList => _baseImpl.ValidFPSList;

	    public void ConsumeItem(IRawPacket item)
		{
			// Frequency is taken only from real-time packets.
			if (!item.IsRealTime())
			{
				return;
			}
			if (GridFrequency == item.GridFrequency)
			{
				return;
			}
			GridFrequency = item.GridFrequency;
		}

		public void ConsumeItem(IPmuStateInfo item)
		{
			// State messages without a communication state are skipped before its frequency is
			// read.
			if (item.CommState == null)
			{
				return;
			}
			if (GridFrequency == item.CommState.GridFrequency)
			{
				return;
			}
			GridFrequency = item.CommState.GridFrequency;
		}

		public void Stop()
		{
		}
	}
}
