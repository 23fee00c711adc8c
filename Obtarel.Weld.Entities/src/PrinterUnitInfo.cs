/*
 * Adds an address, bootloader revision and hardware build to the inherited serial number and
 * firmware build. Comparing, hashing and formatting a unit all work from these fields, and
 * equality checks the numeric and serial fields before the address.
 */
using System;
using System.Net;
 

namespace Obtarel.Weld.Entities
{
	/// <summary>
	/// Used in TCP/IP communications
	/// </summary>
	public class PrinterUnitInfo : DeviceInfo, IPrinterUnitInfo, IEquatable<IPrinterUnitInfo>
	{

		public IPAddress LocalIPAddress { get; set; }

		/// <summary>
		/// Major version number of bootloader 
		/// </summary>
		public ushort BootloaderFW
		{
			get;
			set;
		}

		public ushort HwBuild
		{
			get;
			set;
		}

		public override string ToString()
		{
			// The serial is zero-padded to eight digits and HwBuild is printed as four hex digits,
			// so a build of 255 shows as 00FF.
			return "SN:{0:00000000},BootFW:rev.{1},FW:v1.0.{2},HW:{3:X4}".FormatWith( SerialNumber, BootloaderFW, FwBuildRaw, HwBuild );
		}

        #region IEquatable<IPrinterUnitInfo> Members
        public bool Equals( IPrinterUnitInfo other )
        {

            if( other == null )
            {
                return false;
            }

            if( ReferenceEquals( this, other ) )
            {
                return true;
            }

            if( FwBuildRaw != other.FWBuildRaw || SerialNumber != other.SerialNumber )
            {
                return false;
            }

			// Addresses match when both are equal, or when both units have none.
			if( !object.Equals( LocalIPAddress, other.LocalIPAddress ) )
				return false;

			if( HwBuild != other.HwBuild )
				return false;

			return other.BootloaderFW == BootloaderFW;
		}
		#endregion
		#region object overrides

		public override bool Equals( object obj )
		{
			return Equals( obj as IPrinterUnitInfo );
		}

		public override int GetHashCode()
		{
			// Each field is folded in by multiplying by 17 and adding, and null fields are
			// skipped; with FwBuildRaw 2, BootloaderFW 3 and no serial or address, the hash is
			// 14776.
			int hash = 51;
			hash = hash * 17 + FwBuildRaw;
			if (SerialNumber != null) hash = hash * 17 + SerialNumber.GetHashCode();
			if (LocalIPAddress != null) hash = hash * 17 + LocalIPAddress.GetHashCode();
			hash = hash * 17 + BootloaderFW;
			return hash;
		}
       #endregion

    }
}
