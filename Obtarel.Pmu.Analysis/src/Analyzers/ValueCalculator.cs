/*
 * Builds an ordered calculation list from value definitions. Every parent definition is placed
 * ahead of the definitions derived from it, and each definition appears only once. Parents reached
 * through a chain are marked as having dependencies. Each entry also carries a LastValue slot that
 * starts empty.
 */
using System.Collections.Generic;
using Obtarel.Pmu.Analysis.ChannelGetters;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Analyzers
{
	public class ValueCalculator
	{
		private readonly List<ValueDefinition> _requestedDefs = new List<ValueDefinition>();
		private readonly List<ValueCalculationInfo> _calcInfos = new List<ValueCalculationInfo>();
		/// <summary>
		/// Maps a definition to its position in _calcInfos, so a definition shared by several
		/// chains is added only once.
		/// </summary>
		private readonly Dictionary<ValueDefinition, int> _calcInfoIndexByValueDef = new Dictionary<ValueDefinition, int>();

		public ValueCalculator( List<ValueDefinition> defs )
		{
			_requestedDefs.AddRange( defs );

			CreateCalculationPipeline( defs );
		}

		private void CreateCalculationPipeline( List<ValueDefinition> defs )
		{
			foreach ( var def in defs )
			{
				AddToCalcInfos( def );
			}
		}

		/// <summary>
		/// The search is depth-first: the parent is added before the current definition takes the
		/// next index. For a chain where C's parent is B and B's parent is A, requesting C gives A
		/// index 0, B index 1 and C index 2. The method returns the definition's index.
		/// </summary>
		private int AddToCalcInfos( ValueDefinition def, bool hasDependencies = false )
		{
			int index;

			if ( !_calcInfoIndexByValueDef.TryGetValue( def, out index ) )
			{
				if ( def.ParentValue != null )
				{
					AddToCalcInfos( def.ParentValue, true );
				}

				index = _calcInfos.Count;
				_calcInfos.Add( new ValueCalculationInfo( def ) );

				_calcInfoIndexByValueDef[def] = index;
			}

			// The flag is set even when the definition was already present. A definition first
			// requested directly and later reached as a parent is still marked.
			if ( hasDependencies )
			{
				_calcInfos[index].HasDependencies = true;
			}

			return index;
		}

		private class ValueCalculationInfo
		{
			private readonly ValueDefinition _def;

			public int PmuId
			{
				get { return _def.PmuId; }
			}

			public ValueDefinition Def
			{
				get { return _def; }
			}

			public bool HasDependencies = false;

			public NullableDouble LastValue;

			public ValueCalculationInfo( ValueDefinition def )
			{
				_def = def;

				LastValue = new NullableDouble();
			}
		}
	}
}
