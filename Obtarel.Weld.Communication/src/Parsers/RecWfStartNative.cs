/*
 * Packed struct matching a native header layout. Pack = 1 places the fields back to back: twelve
 * 16-bit fields and one 32-bit length, 28 bytes in all.
 */
using System;
using System.Runtime.InteropServices;


namespace Obtarel.Weld.Communication.Parsers
{
    // This should agree to the structure in recwfstart.h
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct RecWfStartNative
    {
	    public UInt16 cookie;
	    public UInt16 gainU;
	    public UInt16 gainI;
	    public Int16  peakU;
	    public Int16  peakI;
	    public UInt16 peakMs;
	    public Int16  baseU;
	    public Int16  baseI;
	    public UInt16 baseMs;
	    public UInt16 freq;
    	public Int16  trig_I;
	    public UInt16 spare;
	    public UInt32 len;
    };
}
