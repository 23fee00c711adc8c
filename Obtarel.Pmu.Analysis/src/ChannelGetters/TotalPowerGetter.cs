/*
 * Builds a total by adding the latest values of one getter list and subtracting those of another.
 * The total is valid only when every input was updated at the requested timestamp.
 */
using System.Collections.Generic;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
	class TotalPowerGetter : IComplexGetterInfo
	{
		private readonly ValueDefinition _def;
		private readonly List<IGetterInfo> _valuesToAdd;
		private readonly List<IGetterInfo> _valuesToSub;
		private readonly int _idx;

		/// <summary>
		/// Both lists must be non-null, and they are stored by reference rather than copied.
		/// </summary>
		public TotalPowerGetter(ValueDefinition def, List<IGetterInfo> powersToAdd, List<IGetterInfo> powersToSubtract, int idx)
		{
			powersToAdd.ThrowIfNull(nameof(powersToAdd));
			powersToSubtract.ThrowIfNull(nameof(powersToSubtract));
			_def = def;
			_valuesToAdd = powersToAdd;
			_valuesToSub = powersToSubtract;
			_idx = idx;
		}

		public int TargetIndex
		{
			get
			{
				return _idx;
			}
		}

		/// <summary>
		/// Any NaN or out-of-sync input makes the whole result empty. With two empty lists the sum
		/// is 0 and still reported as valid, and a valid result always has the GPS flag set.
		/// </summary>
		public NullableDouble GetValue(long timestamp, NullableDouble[] othervalues)
		{
			var sum = 0.0;

			foreach (var valueInfo in _valuesToAdd)
			{
				var value = valueInfo.LastValue;
				if (value.Value.IsNaN() || value.Timestamp != timestamp)
				{
					// failed: the frame was not in sync
					return new NullableDouble { HasValue = false };
				}

				sum += value.Value;
			}

			foreach (var valueInfo in _valuesToSub)
			{
				var value = valueInfo.LastValue;
				if (value.Value.IsNaN() || value.Timestamp != timestamp)
				{
					// failed: the frame was not in sync
					return new NullableDouble { HasValue = false };
				}

				sum -= value.Value;
			}

			return new NullableDouble { Value = sum, HasValue = true, IsGpsValid = true};
		}
	}
}
