/*
 * Configuration enums, several with alias members that share another member's number, so both
 * names compare and serialize as one value.
 */
using ProtoBuf;


namespace Obtarel.Pmu.Remoting.DTOs
{
	public enum AlvedexLinkType
	{
		Gprs = 0,
		Ethernet = 1,
		/// <summary>
		/// Ppp equals Gprs (0), so ToString on 0 may print either name.
		/// </summary>
		Ppp = Gprs,
	}

	public enum UnitsConfig
	{
		Mili = 0,
		None = 1,
		Kilo = 2,
		Mega = 3,
		/// <summary>
		/// kPrimary is Kilo (2), not a separate scale.
		/// </summary>
		kPrimary = Kilo,
	}

	public enum WiringConfig
	{
		ThreeWire = 0,
		FourWire = 1,
		Delta_ln = ThreeWire,
	}

	public enum FreqCalcAlgo
	{
		/// <summary>
		/// No explicit values: Symmetrical is 0 and SinglePhase 1, so reordering renumbers them.
		/// </summary>
		Symmetrical,
		SinglePhase
	}

	public enum CTSecondaryMode
	{
		Secondary1A = 0,
		Secondary5A = 1,
		C1A = Secondary1A,
		C5A = Secondary5A
	}

	public enum FreqSyncChan
	{
		Voltage,
		Current
	}

	public enum URange
	{
		Range1000 = 0,
		Range300 = 1,
		Range150 = 2,
		/// <summary>
		/// BNC_200V is 1 and Univ_RJ45 is 2, the same as Range300 and Range150.
		/// </summary>
		BNC_200V = Range300,
		Univ_RJ45 = Range150,
	}

	public enum IRange
	{
		Range10Perc = 0,
		Range100Perc = 1,
		_3A = Range10Perc,
		_5A = Range100Perc
	}

	public enum DhcpType
	{
		StaticIP = 0,
		DHCP = 1
	}

	public enum MediumType
	{
		Copper = 0,
		FX = 1
	}

	public enum C37118ConnType
	{
		Disabled = 0,
		TcpCfgTcpData = 1,
		TcpCfgUdpData = 2,
		UdpCfgUdpData = 3,
		None = Disabled,
	}

	public enum MobileAccessTech
	{
		GSM_2G = 0x00,
		GSM_compact = 0x01,
		UTRAN_3G = 0x02,
		GSM_w_egprs = 0x03,
		UTRAN_w_hsdpa = 0x04,
		UTRAN_w_hsupa = 0x05,
		UTRAN_w_hsdpa_and_hsupa = 0x06,
		EUTRAN_4G = 0x07,
		/// <summary>
		/// Auto and Undefined both equal 0xFF, apart from the 0x00 to 0x07 run.
		/// </summary>
		Auto = 0xFF,
		Undefined = Auto,
	}

	public enum DigitalOutputAlarmConfig
	{
		AlvedexControlled = 0,
		PMUStatusSignal = 1,
		Normal = AlvedexControlled,
		DigitalClosedOnAlarm = PMUStatusSignal
	}
}
