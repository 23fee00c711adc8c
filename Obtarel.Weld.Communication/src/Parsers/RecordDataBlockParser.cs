/*
 * Parses a fixed-size data block from an IP record into a DataBlock. The block is recognized by
 * one of three 16-bit cookies and laid out like one of two packed structs, chosen once from the
 * record-list settings. One layout is plain and the other adds power and output fields. The base
 * class matches the cookie and checks the trailing CRC, unless the settings say the device
 * computes it wrongly, before the struct is deserialized from the start of the source.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication.Parsers
{
	internal class RecordDataBlockParser : MultipleCookieParserBase<DataBlock, DataBlockType>
	{
		private readonly IRecListEntryParserSettings _settings;
		/// <summary>
		/// Marshalled size of the chosen struct: 40 bytes for RecDataRaw or 48 for RecDataRaw_Power
		/// with Pack = 1. It is both the minimum input and the length consumed.
		/// </summary>
		private readonly int _nativeDataLength;

	    protected override bool EndsWithCRC(TypeCookie<DataBlockType> cookie)
	    {
	        // Inverted so that a device flagged for miscalculating the block CRC skips the check
	        // instead of failing it.
	        return !_settings.Data_DataBlockCrcIsNotCalculatedCorrectly;
	    }

        public RecordDataBlockParser(IRecListEntryParserSettings settings)
	    {
	        _settings = settings;
            if (_settings.Data_DataBlockContainsAdditionalPowerFields)
                _nativeDataLength = Marshal.SizeOf(typeof (RecDataRaw_Power));
            else
                _nativeDataLength = Marshal.SizeOf(typeof (RecDataRaw));
        }

	    public override int Length
	    {
	        get { return _nativeDataLength; }
	    }
        
        public override IEnumerable<TypeCookie<DataBlockType>> GetCookies()
        {
            // Cookies are tried in this order, and each maps to the block type stored in the
            // result.
            return new ListIndexable<TypeCookie<DataBlockType>>(
                new TypeCookie<DataBlockType>(0xB0B0, DataBlockType.ErrorBlock),
                new TypeCookie<DataBlockType>(0xC1CE, DataBlockType.Dumb),
                new TypeCookie<DataBlockType>(0xBEEF, DataBlockType.SurveyBlock)
            );
        }

	    public override IParserResult<DataBlock> ParseWithKnownCookie(TypeCookie<DataBlockType> cookie, IIndexable<byte> source)
	    {
	        DataBlock result = null;
            int length = GetLengthFromCookie(cookie, source);

            if (_settings.Data_DataBlockContainsAdditionalPowerFields)
            {
                // The struct is read from offset 0, so its cookie and CRC fields cover the bytes
                // the base class already matched and checked.
                RecDataRaw_Power raw = RawSerializer.Deserialize<RecDataRaw_Power>(source);
                result = new DataBlock()
                {
                    Type = cookie.Type,
                    Time = new UnixTimeTag(raw.sysTime, raw.msSysTime).ToDateTime(),
                    Length = raw.length,
                    ChannelNumber = raw.phase,
                    NativeFlags = raw.flags,
                    ArcDuration = raw.lenMs,
                    Energy = raw.energy,
                    Power = raw.power,
                    U = new Measurement
                    {
                        Min = raw.minU, Max = raw.maxU, Mean = raw.meanU, RMS = raw.rmsU, Out = raw.outU
                    },
                    I = new Measurement
                    {
                        Min = raw.minI, Max = raw.maxI, Mean = raw.meanI, RMS = raw.rmsI, Out = raw.outI
                    }
                };
            }
            else
            {
                // Without the power layout, Power and the Out values of both measurements are left
                // unset.
                RecDataRaw raw = RawSerializer.Deserialize<RecDataRaw>(source);
                result = new DataBlock()
                {
                    Type = cookie.Type,
                    Time = new UnixTimeTag(raw.sysTime, raw.msSysTime).ToDateTime(),
                    Length = raw.length,
                    ChannelNumber = raw.phase,
                    NativeFlags = raw.flags,
                    ArcDuration = raw.lenMs,
                    Energy = raw.energy,
                    U = new Measurement()
                    {
                        Min = raw.minU, Max = raw.maxU, Mean = raw.meanU, RMS = raw.rmsU
                    },
                    I = new Measurement()
                    {
                        Min = raw.minI, Max = raw.maxI, Mean = raw.meanI, RMS = raw.rmsI
                    }
                };
            }

	        return ParserResult.Success(result, length);
	    }

	    /// <summary>
	    /// Every cookie yields the same length, since neither layout has a variable part.
	    /// </summary>
	    public override int GetLengthFromCookie(TypeCookie<DataBlockType> cookie, IIndexable<byte> source)
	    {
	        return Length;
	    }

        /// <summary>
        /// Field order and widths define the wire format. With Pack = 1 there is no padding, so
        /// sysTime sits at offset 2, energy at 18 and CRC at 38.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct RecDataRaw
        {
            public UInt16 cookie;
            public UInt32 sysTime;
            public UInt16 msSysTime;
            public UInt16 length;
            public UInt16 phase;
            public UInt16 flags;
            public UInt32 lenMs;
            public UInt32 energy;
            public UInt16 rmsU;
            public UInt16 meanU;
            public UInt16 minU;
            public UInt16 maxU;
            public UInt16 rmsI;
            public UInt16 meanI;
            public UInt16 minI;
            public UInt16 maxI;
            public UInt16 CRC;
        }

        /// <summary>
        /// Like RecDataRaw, but power follows energy and outU/outI follow the means. This shifts
        /// rmsU to offset 26 and the CRC to 46.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct RecDataRaw_Power
        {
            public UInt16 cookie;
            public UInt32 sysTime;
            public UInt16 msSysTime;
            public UInt16 length;
            public UInt16 phase;
            public UInt16 flags;
            public UInt32 lenMs;
            public UInt32 energy;
            public UInt32 power;
            public UInt16 rmsU;
            public UInt16 meanU;
            public UInt16 outU;
            public UInt16 minU;
            public UInt16 maxU;
            public UInt16 rmsI;
            public UInt16 meanI;
            public UInt16 outI;
            public UInt16 minI;
            public UInt16 maxI;
            public UInt16 CRC;
        }
    }
}
