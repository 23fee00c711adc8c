/*
 * Holds a configuration frame: a data rate, a timebase, continuation info and an ordered list of
 * cells, each with its own source and channels. New frames start with a 1000000 timebase and the
 * default continuation. ToType and Clone build copies stamped with the current time; ToType adds
 * the same cell entries, while Clone calls Clone on each cell. ConfigurationSameAs lets callers
 * detect a changed configuration by comparing the data rate, source, timebase and the cells in
 * order. It ignores timestamps, continuation and frame type.
 */
using System;
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Extensions;
using ProtoBuf;

namespace Obtarel.Pmu.C37_118.Messages
{
	/// <summary>
	/// Configuration that specifies which data channels are transmitted in the data frame. 
	/// This includes phasor, analog, digital and frequency related channels. 
	/// </summary>
	[ProtoContract( ImplicitFields = ImplicitFields.AllFields )]
	public class ConfigurationFrame : FrameBase
	{
		public uint Timebase { get; set; }

		public int DataRate { get; set; }
		public FrameContinuationInfo Continuation { get; set; }

		private readonly List< ConfigurationFrameCell > _configurationCells = new List< ConfigurationFrameCell >();

		public IList< ConfigurationFrameCell > ConfigurationCells
		{
			get { return _configurationCells; }
		}

		#region creation

		public ConfigurationFrame( VersionedFrameType frameType , ushort sourceId , Timestamp timestamp)
			: base( frameType , sourceId , timestamp )
		{
			Continuation = FrameContinuationInfo.Default;
			// With a timebase of 1000000, TimestampSerializer counts fractions of a second in
			// microseconds when timestamps are serialized with this configuration.
			Timebase = 1000000;
		}

		//required for xml parsing
		[Obsolete( "Used for xml serialization only" , true )]
		public ConfigurationFrame()
			: base( default( VersionedFrameType ) , 0 , Timestamp.UtcNow )
		{
		}

		public static ConfigurationFrame CreateDefault( ushort pmuId )
		{
			// The frame starts as a V2_2011 transmitted-data frame with no cells and DataRate 0,
			// so IsInvalid returns true until a rate and cells are set.
			return new ConfigurationFrame( new VersionedFrameType( FrameType.CfgFrame2_TransmittedData, ProtocolVersion.V2_2011 ), pmuId,
				new Timestamp( TimeProvider.UtcNow ) );

		}

		#endregion /creation
		#region Ilogger

		public override string ToString()
		{
			return "ConfigurationFrame[id:{0},timestamp:{1},cellCount:{2}]".FormatWith( SourceId , Timestamp.ToString() , ConfigurationCells.Count );
		}
		
		#endregion /Ilogger

		/// <summary>
		/// True if no or an out-of-range data rate was received, or 0 cells.
		/// </summary>
		public bool IsInvalid()
		{
			// Valid rates run from 1 to 120: DataRate 50 with one cell passes, while a rate of 0
			// or 150, or an empty cell list, fails.
			return ( DataRate == 0 ) || ( DataRate > 120 ) || ( ConfigurationCells.Count == 0 );
		}

		public ConfigurationFrame ToType(VersionedFrameType cfgType)
		{
			var c = new ConfigurationFrame( cfgType , SourceId ,new Timestamp( TimeProvider.UtcNow ) )
				{
					Continuation = this.Continuation,
					DataRate = this.DataRate,
					Timebase = this.Timebase,
				};
			c.ConfigurationCells.AddRange( this.ConfigurationCells );
			return c;
		}

		public ConfigurationFrame Clone()
		{
			var c = new ConfigurationFrame( this.VersionedFrameType , SourceId , new Timestamp( TimeProvider.UtcNow ) )
			{
				Continuation = this.Continuation ,
				DataRate = this.DataRate ,
				Timebase = this.Timebase ,
			};
			foreach ( var cfgCell in ConfigurationCells )
			{
				c.ConfigurationCells.Add( cfgCell.Clone() );
			}
			return c;
		}

		/// <summary>
		/// Compares everything but metadata and versioned type
		/// </summary>
		public bool ConfigurationSameAs( ConfigurationFrame previous )
		{
			if ( previous == null )
				return false;

			if ( this == previous )
				return true;

			if ( ( this.DataRate != previous.DataRate ) ||
				( this.SourceId != previous.SourceId )
				|| ( this.Timebase != previous.Timebase ) ||
				( this.ConfigurationCells.Count != previous.ConfigurationCells.Count )
				)
			{
				return false;
			}

			// Compare each cfg cells if all the rest equals
			for ( int i = 0 ; i < ConfigurationCells.Count ; i++ )
			{
				// Cells must match position by position, so the same cells in a different order
				// count as a changed configuration.
				if ( ConfigurationCells[ i ].ConfigurationSameAs( previous.ConfigurationCells[ i ] ) == false )
					return false;
			}

			return true;
		}


	}
}
