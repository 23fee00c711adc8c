/*
 * Moves device configuration between the tab page's controls and configuration objects, and shows
 * live device data on them. The WriteToGui overloads load one configuration section each into the
 * controls and mark that group as confirmed. ReadFromGui builds a whole DeviceConfig back from the
 * controls, or returns null and reports the error. The display methods can be called from other
 * threads and marshal themselves onto the UI thread with BeginInvoke. The display methods draw
 * phasors and power values, the LCD image, the rack LCD text and the I/O LEDs.
 */
using System;
using System.Linq;
using System.Net;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Pmu.Remoting;
using Obtarel.Extensions;
using Obtarel.MathExt;
using Obtarel.WinForms.Controls;
using Obtarel.WinForms.Forms;
using System.Net.NetworkInformation;
using System.Globalization;
using System.Collections.Generic;
using Obtarel.Collections;

namespace Obtarel.Pmu.ManagementConsole.Controls
{
	public partial class RemoteConfigTabs : System.Windows.Forms.UserControl
	{
		private void WriteToGui(EthernetConfig eth)
		{
			// A null section leaves the controls unchanged. If any setter throws, the group is not
			// marked confirmed and the error is logged, with a window shown unless NoWindowOnError
			// is set.
			if (eth == null)
				return;
			try
			{
				cbDHCP.SelectedValue = eth.Type;
				cbEthMedium.SelectedValue = eth.Medium;
				tbDeviceIP.Text = eth.Ip?.ToString() ?? "";
				tbDeviceSubnet.Text = eth.Subnet?.ToString() ?? "";
				tbDeviceGateway.Text = eth.Gateway?.ToString() ?? "";
				// The MAC is shown as a hex string of its bytes, the same form that ReadFromGui
				// pads and parses back.
				tbMac.Text = eth.Mac?.GetAddressBytes().ToHexString() ?? "";

				LogMsg("Ethernet settings written to UI");
				SetInputsConfirmed(grpEth, true);
			}
			catch (Exception exp)
			{
				Log.Error(exp);
				if (!NoWindowOnError)
				{
					ErrorMessageForm.Show("Unable to set GUI value", exp.Message, exp.ToString());
				}
			}
		}

		private void WriteToGui(MobileConfig mobile)
		{
			if (mobile == null)
				return;
			try
			{
				tbApn.Text = mobile.Apn;
				tbPin.Text = mobile.Pin;
				tbUsername.Text = mobile.Username;
				tbPassword.Text = mobile.Password;
				// When preferred technology is disabled, the combo is forced to Undefined whatever
				// the device sent.
				if (EnablePreferredMobileTech)
				{
					cbMobileTechType.SelectedValue = mobile.AccessTech;
				}
				else
				{
					cbMobileTechType.SelectedValue = MobileAccessTech.Undefined;
				}

				LogMsg("MOBILE settings written to UI");
				SetInputsConfirmed(grpGprs, true);
			}
			catch (Exception exp)
			{
				Log.Error(exp);
				if (!NoWindowOnError)
				{
					ErrorMessageForm.Show("Unable to set GUI value", exp.Message, exp.ToString());
				}
			}
		}

		private void WriteToGui(MeasConfig meas)
		{
			if (meas == null)
				return;

			try
			{
				cbUrange.SelectedValue = meas.URange;
				cbUwiring.SelectedValue = meas.UWiring;
				tbUnominal.Value = meas.UNominal;

				cbVTenabled.Checked = meas.VTenabled;
				cbVTunits.SelectedValue = meas.VTunits;
				tbVTsecondary.Value = meas.VTsecondary;
				tbVTprimary.Value = meas.VTprimary;

				tbCTprimary.Value = meas.CTprimary;
				cbCTsecondary.SelectedValue = meas.CTsecondary;

				tbCTprimary.Value = meas.CTprimary;

				// Unchecking split core here also means ReadFromGui later reads CTsplitCore as
				// false unless the user checks it again.
				cbSplitCore.Checked = false; //Avoid the checked change to change other stuff.
				cbCTunits.SelectedValue = meas.CTunits;

				cbIRange.SelectedValue = meas.IRange;

				cbFreqCalcAlgorithm.SelectedValue = meas.FreqCalcAlgo;
				cbFreqSyncChannel.SelectedValue = meas.FreqSyncChan;
				// Only a grid of exactly 50 selects the first entry; any other value, such as 60,
				// selects the second.
				cbFreqGrid.SelectedIndex = meas.FreqGrid == 50 ? 0 : 1;


				LogMsg("Meas. setup written to UI");

				SetInputsConfirmed(grpMeasSetupVoltage, true);
				SetInputsConfirmed(grpMeasSetupCurrent, true);
				SetInputsConfirmed(grpMeasSetupFreq, true);
				// Without rewiring support or a full eight-entry table, each combo falls back to
				// its own input, i % 4 (inputs 0 and 4 both map to 0), with no inversion.
				if (!EnableRewiring || meas.DeviceRewiring == null || meas.DeviceRewiring.Length != 8)
				 {
					for (int i = 0; i < _rewireCombos.Length; i++)
						_rewireCombos[i].SelectedIndex = i % 4;
					for (int i = 0; i < _invertCombos.Length; i++)
						_invertCombos[i].SelectedIndex = 0;
				}
				else
				{
					// Each byte holds an inversion flag in bit 0x80 and a 1-based channel in the
					// low nibble, where 0 means the input's default. Example: i = 5 and byte 0x88
					// gives invert = true and channel (8 - 1) % 4 = 3.
					for (int i = 0; i < meas.DeviceRewiring.Length; i++)
					{
						var val = meas.DeviceRewiring[i];
						bool invert = (val & 0x80) == 0x80;
						var ch = (val & 0xf);
						if (ch == 0)
							ch = i % 4;
						else
							ch = (ch - 1) % 4;
						_rewireCombos[i].SelectedIndex = ch;
						_invertCombos[i].SelectedIndex = invert ? 1 : 0;
					}
				}
			}
			catch (Exception exp)
			{
				Log.Error(exp);
				if (!NoWindowOnError)
				{
					ErrorMessageForm.Show("Unable to set GUI value", exp.Message, exp.ToString());
				}
			}
		}


		public void WriteToGui(SerialNoConfig serialNo)
		{
			if (serialNo == null)
				return;
			try
			{
				tbSerialNo.Text = serialNo.SerialNumber;
				LogMsg("Serial no settings written to UI");
				SetInputsConfirmed(grpSerial, true);
			}
			catch (Exception exp)
			{
				Log.Error(exp);
				if (!NoWindowOnError)
				{
					ErrorMessageForm.Show("Unable to set GUI value", exp.Message, exp.ToString());
				}
			}
		}

		/// <summary>
		/// Builds every enabled section from the controls. Any parse or validation failure aborts
		/// the whole read, and the method returns null instead of a partial config, so callers must
		/// check for null.
		/// </summary>
		public DeviceConfig ReadFromGui()
		{
			var cfg = DeviceConfig.CreateEmpty();

			try
			{
				#region Mobile
				if (EnableGPRSSettings)
				{
					cfg.Mobile = new MobileConfig
					{
						Apn = tbApn.Text,
						Pin = tbPin.Text,
						Username = tbUsername.Text,
						Password = tbPassword.Text,
					};
					if (EnablePreferredMobileTech)
					{
						cfg.Mobile.AccessTech = GetValueOrDefault(cbMobileTechType.SelectedValue, MobileAccessTech.Undefined);
					}
					else
					{
						cfg.Mobile.AccessTech = MobileAccessTech.Undefined;
					}
				}
				#endregion

				#region ALVEDEX
				if (EnableAlvedexSettings || EnableWamLinkType)
				{
					// The host must be at least five characters and a name or address that
					// Uri.CheckHostName recognises. The ushort.Parse calls below also throw on
					// empty text or values above 65535.
					if (tbWamPdcIp.Text.Length < 5 || Uri.CheckHostName(tbWamPdcIp.Text) == UriHostNameType.Unknown)
						throw new ArgumentException("Invalid value for the Alvedex pdc host: " + tbWamPdcIp.Text);
					cfg.Alvedex = new AlvedexConfig
					{
						Type = GetValueOrDefault(cbWamLinkType.SelectedValue, default(AlvedexLinkType)),
						PmuId = ushort.Parse(tbWamPmuId.Text),
						Host = tbWamPdcIp.Text,
						GprsPort = ushort.Parse(tbWamGprsPort.Text),
						EthernetPort = ushort.Parse(tbWamEthPort.Text),
					};
					if (EnableAlvedexSettings)
					{
						// The serial number travels with the Alvedex section and is read only when
						// Alvedex settings themselves are enabled, not for the WAM link type
						// alone.
						cfg.SerialNo = new SerialNoConfig()
						{
							SerialNumber = tbSerialNo.Text
						};
					}
				}
				#endregion

				#region Digital bits
				if (EnableDigitals)
				{
					cfg.Digitals = new DigitalsConfig();
					// The four statuses are added in fixed order dig1 to dig4, so list position
					// identifies the output.
					cfg.Digitals.DigitalStatuses.Add(GetValueOrDefault(cbDig1.SelectedValue, default(DigitalOutputAlarmConfig)));
					cfg.Digitals.DigitalStatuses.Add(GetValueOrDefault(cbDig2.SelectedValue, default(DigitalOutputAlarmConfig)));
					cfg.Digitals.DigitalStatuses.Add(GetValueOrDefault(cbDig3.SelectedValue, default(DigitalOutputAlarmConfig)));
					cfg.Digitals.DigitalStatuses.Add(GetValueOrDefault(cbDig4.SelectedValue, default(DigitalOutputAlarmConfig)));
				}
				#endregion

				#region Ethernet
				// The Ethernet section is always built. Empty or malformed address text makes
				// IPAddress.Parse throw, which fails the whole read.
				cfg.Ethernet = new EthernetConfig
				{
					Type = GetValueOrDefault(cbDHCP.SelectedValue, default(DhcpType)),
					Medium = GetValueOrDefault(cbEthMedium.SelectedValue, default(MediumType)),
					Ip = IPAddress.Parse(tbDeviceIP.Text.Trim()),
					Subnet = IPAddress.Parse(tbDeviceSubnet.Text.Trim()),
					Gateway = IPAddress.Parse(tbDeviceGateway.Text.Trim()),
					Mac = PhysicalAddress.Parse(tbMac.Text.PadRight(12, '0')),
				};
				#endregion

				#region Meas
				// The box is cleared before the values are read, so CTsplitCore below is read
				// after this reset.
				if (cbSplitCore.Checked)
					cbSplitCore.Checked = false;
				cfg.Meas = new MeasConfig
				{
					URange = GetValueOrDefault(cbUrange.SelectedValue, default(URange)),
					UNominal = tbUnominal.Value,
					UWiring = GetValueOrDefault(cbUwiring.SelectedValue, default(WiringConfig)),
					VTenabled = cbVTenabled.Checked,
					VTprimary = tbVTprimary.Value,
					VTsecondary = tbVTsecondary.Value,
					VTunits = GetValueOrDefault(cbVTunits.SelectedValue, default(UnitsConfig)),
					CTprimary = (int)tbCTprimary.Value,
					CTsecondary = GetValueOrDefault(cbCTsecondary.SelectedValue, default(CTSecondaryMode)),
					CTsplitCore = cbSplitCore.Checked,
					CTunits = GetValueOrDefault(cbCTunits.SelectedValue, default(UnitsConfig)),
					IRange = GetValueOrDefault(cbIRange.SelectedValue, default(IRange)),
					FreqCalcAlgo = GetValueOrDefault(cbFreqCalcAlgorithm.SelectedValue, default(FreqCalcAlgo)),
					FreqSyncChan = GetValueOrDefault(cbFreqSyncChannel.SelectedValue, default(FreqSyncChan)),
					FreqGrid = cbFreqGrid.SelectedIndex == 0 ? 50 : 60,

				};

				if (EnableRewiring)
				{
					// Inverse of the decoding in WriteToGui. Selecting the input's default writes
					// 0; any other choice writes index + 1, plus 4 for inputs 4 to 7. Example: i =
					// 5 with index 3 gives 8, or 0x88 when inverted.
					cfg.Meas.DeviceRewiring = new byte[8];
					for (int i = 0; i < cfg.Meas.DeviceRewiring.Length; i++)
					{
						int ch = _rewireCombos[i].SelectedIndex;
                            if (ch ==  (i % 4))
                                ch = 0;
							else
							{
								ch++;
								if (i >= 4)
									ch += 4;
							}
						if (_invertCombos[i].SelectedIndex == 1)
							ch |= 0x80;
						cfg.Meas.DeviceRewiring[i] = (byte)ch;
					}
				}
				else
				{
					cfg.Meas.DeviceRewiring = null;
				}
				#endregion

				#region 37.118
				cfg.C37118 = new C37118Config();
				// One link is added per panel, in panel order.
				foreach (C37118LinkCfg panel in _linkCfgPanels)
				{
					cfg.C37118.Links.Add(panel.Config);
				}
				#endregion
			}
			catch (Exception exp)
			{
				Log.Error(exp);
				if (!NoWindowOnError)
				{
					ErrorMessageForm.Show("Invalid parameter", exp.Message, exp.ToString());
				}
				return null;
			}
			return cfg;
		}

		/// <summary>
		/// Unboxes the combo's selected value to T. A null selection yields the default, and a
		/// value of another type throws InvalidCastException, which the callers' try blocks catch.
		/// </summary>
		private T GetValueOrDefault<T>(object comboValue, T defaultValue = default)
		{
			if (comboValue == null)
				return defaultValue;
			return (T)comboValue;
		}

		public void DisplayOldScreenData(byte[] data)
		{
			// TransformRaw returns null for input shorter than 9600 bytes, and that null is passed
			// straight to the screen control.
			data = TransformRaw(data);
			lcdScreen.DisplayData(data);
			SetLastRefreshTime();
		}

		void SetLastRefreshTime()
        {
			// Re-posts itself to the UI thread so it can be called from any thread. The time is
			// the local clock in 24-hour form.
			if (InvokeRequired)
            {
				BeginInvoke(new Action(SetLastRefreshTime));
				return;
            }
			lblLastTimeRefreshed.Text = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }

		public void DisplayRackLcdData(string[] lines)
		{
			// Always posts to the UI thread, even when already on it, so the text changes after
			// the current message is handled.
			this.BeginInvoke((Action)(() =>
			{
				rackLcd.Text = string.Join("\n", lines);
			}));
		}

		public void DisplayVectors(long timestamp, bool gpsValid, IList<VectorValue> vectors, IEnumerable<ScalarValue> scalars)
        {
			// The posted call gets a ToList copy, so the rotation below changes that copy. A
			// direct call on the UI thread rotates the caller's list in place.
			if (this.InvokeRequired)
            {
				BeginInvoke(new Action<long, bool, IList<VectorValue>, IEnumerable<ScalarValue>>(DisplayVectors), timestamp, gpsValid, vectors.ToList(), scalars);
				return;
            }
            // The two axes are created on the first call only and reused afterwards. Every call
            // clears them before adding new vectors.
            if (_voltage == null)
            {
				_voltage = new VectorDiagram.Axis("Voltage") { TextFormat = "0\u2009V" };
				_current = new VectorDiagram.Axis("Current") { TextFormat = "0\u2009A" };
				vectorDiagram.Axes.Add(_voltage);
				vectorDiagram.Axes.Add(_current);
            }

			foreach (var axis in vectorDiagram.Axes)
            {
				axis.Clear();
				axis.Max = 0;
            }
			vectorDiagram.VectorTable.Clear();

			VectorValue[] positiveU = new VectorValue[4];
			VectorValue[] positiveI = new VectorValue[4];
			// Slots are indexed by phase number 0 to 3. A missing phase leaves the FirstOrDefault
			// result in its slot.
			for (int i = 0; i <= 3; i++)
			{
				positiveU[i] = vectors.FirstOrDefault(v => v.Quantity == QuantityType.Voltage && v.PhaseNumber == i);
				positiveI[i] = vectors.FirstOrDefault(v => v.Quantity == QuantityType.Current && v.PhaseNumber == i);
			}
			// The unit prefix comes from the largest finite, positive amplitude, or from 0 when
			// there is none, so every label and vector on an axis shares one prefix.
			var voltagePrefix = Units.GetPrefixFor(positiveU.Where(v => !v.Amplitude.IsNaNOrInfinite() && v.Amplitude > 0).Select(v => v.Amplitude).DefaultIfEmpty(0).Max(), true);
			var currentPrefix = Units.GetPrefixFor(positiveI.Where(v => !v.Amplitude.IsNaNOrInfinite() && v.Amplitude > 0).Select(v => v.Amplitude).DefaultIfEmpty(0).Max(), true);
            _voltage.TextFormat = string.Format("0\u2009{0}V", voltagePrefix.Symbol);
            _current.TextFormat  = string.Format("0\u2009{0}A", currentPrefix.Symbol);

			// All vectors are rotated by minus the angle of voltage phase 1, so U1 becomes the 0°
			// reference for the diagram, labels and power values.
			var rotateAngle = vectors.FirstOrDefault(v => v.Quantity == QuantityType.Voltage && v.PhaseNumber == 1).Angle;
			for (int i = 0; i < positiveU.Length; i++)
			{
				positiveU[i] = positiveU[i].Rotate(-rotateAngle);
			}
			for (int i = 0; i < positiveI.Length; i++)
			{
				positiveI[i] = positiveI[i].Rotate(-rotateAngle);
			}
			for (int i = 0; i < vectors.Count; i++)
			{
				vectors[i] = vectors[i].Rotate(-rotateAngle);
			}

			foreach (var dv in vectors)
			{
				if (dv.PhaseNumber == 0)
					continue;

				var phaseName = dv.Quantity == QuantityType.Voltage ? "U" : "I";
					phaseName += dv.PhaseNumber.ToString();
				// Phase-0 vectors are skipped. The rest are turned a further quarter turn for
				// drawing, scaled into the chosen prefix and coloured by phase number.
				var v = new Vector(dv.Real, dv.Imag, phaseName).Rotate(Math.PI / 2);
				if (dv.Quantity == QuantityType.Voltage)
					v *= voltagePrefix.Multiplier;
				else
					v *= currentPrefix.Multiplier;

				var displayVector = new DisplayVector(v, _colorsByPhase[dv.PhaseNumber]);
				if (dv.Quantity == QuantityType.Voltage)
                {
					_voltage.Add(displayVector);
				}
				else
                {
					_current.Add(displayVector);
				}
			}

			vectorDiagram.Invalidate();

			lblUtc.Text = timestamp.ToDateTimeUtc().ToString("yyyy-MM-dd HH:mm:ss");
			lblUtc.ForeColor = gpsValid ? Color.Black : Color.Red;
			lblSync.Text = gpsValid ? "SYNCHRONIZED" : "NOT SYNCHRONIZED";
			lblSync.ForeColor = gpsValid ? Color.Green : Color.Red;

			double P = 0, Q = 0;
			// Power is summed over phases 1 to 3 as |U||I| cos and sin of the angle difference.
			// Example: 230 V, 5 A and 0.5 rad give P ≈ 1009 W and Q ≈ 551 VAr.
			for (int i = 1; i <= 3; i++)
            {
				var u = positiveU[i];
				var c = positiveI[i];
				var angle = u.Angle - c.Angle;
				var prod = u.Amplitude * c.Amplitude;
				P += prod * Math.Cos(angle);
				Q += prod * Math.Sin(angle);
			}

			// Labels with an amplitude below one tenth of the prefix's Factor are drawn grey.
			SetVectorText(lblU1, positiveU[1], "V", voltagePrefix, voltagePrefix.Factor / 10);
			SetVectorText(lblU2, positiveU[2], "V", voltagePrefix, voltagePrefix.Factor / 10);
			SetVectorText(lblU3, positiveU[3], "V", voltagePrefix, voltagePrefix.Factor / 10);

			SetVectorText(lblI1, positiveI[1], "A", currentPrefix, currentPrefix.Factor / 10);
			SetVectorText(lblI2, positiveI[2], "A", currentPrefix, currentPrefix.Factor / 10);
			SetVectorText(lblI3, positiveI[3], "A", currentPrefix, currentPrefix.Factor / 10);

			// P and Q share one prefix, chosen from the larger of the two.
			var powerUnitPrefix = Units.GetPrefixFor(new[] { P, Q }.Max(), false);
			lblP.Text = GetScalarString(P, "W", powerUnitPrefix);
			lblQ.Text = GetScalarString(Q, "VAr", powerUnitPrefix);
			lblFreq.Text = string.Format("{0:0.000} Hz", scalars.FirstOrDefault(s => s.Quantity == QuantityType.Frequency).Value);

			// The pos and neg results weight phases 2 and 3 by _a and _aa, swapped between the
			// two, and divide by 3. The zero result is the plain mean of the three phases.
			var uPos = (positiveU[1] + _a * positiveU[2] + _aa * positiveU[3]) / 3f;
			var uNeg = (positiveU[1] + _aa * positiveU[2] + _a * positiveU[3]) / 3f;
			var uZero = (positiveU[1] + positiveU[2] + positiveU[3]) / 3f;
			var iPos = (positiveI[1] + _a * positiveI[2] + _aa * positiveI[3]) / 3f;
			var iNeg = (positiveI[1] + _aa * positiveI[2] + _a * positiveI[3]) / 3f;
			var iZero = (positiveI[1] + positiveI[2] + positiveI[3]) / 3f;
			SetVectorText(lblUpos, uPos, "V", voltagePrefix, voltagePrefix.Factor / 10);
			SetVectorText(lblUneg, uNeg, "V", voltagePrefix, voltagePrefix.Factor / 10);
			SetVectorText(lblUzero, uZero, "V", voltagePrefix, voltagePrefix.Factor / 10);
			SetVectorText(lblIpos, iPos, "A", currentPrefix, currentPrefix.Factor / 10);
			SetVectorText(lblIneg, iNeg, "A", currentPrefix, currentPrefix.Factor / 10);
			SetVectorText(lblIzero, iZero, "A", currentPrefix, currentPrefix.Factor / 10);
		}

		/// <summary>
		/// Scales into the prefix and prints one decimal place, for example "12.3 kW".
		/// </summary>
		static string GetScalarString(double v, string symbol, UnitPrefixInfo unitprefix)
        {
			var vm = v * unitprefix.Multiplier;
			return $"{vm:0.0} {unitprefix.Symbol}{symbol}";
        }

		static void SetVectorText(Label lbl, VectorValue v, string symbol, UnitPrefixInfo unitprefix, double? dimThreshold = null)
        {
			lbl.Text = GetVectorString(v, symbol, unitprefix);
			if (dimThreshold != null && v.Amplitude < dimThreshold)
            {
				lbl.ForeColor = System.Drawing.Color.Gray;
            }
			else
            {
				lbl.ForeColor = System.Drawing.SystemColors.ControlText;
            }
        }

		/// <summary>
		/// Prints amplitude and angle to two decimals in the form "231.00 V &lt;-120.00°".
		/// </summary>
		static string GetVectorString(VectorValue v, string symbol, UnitPrefixInfo unitprefix, double? dimThreshold = null)
        {
			var vmag = v.Amplitude * unitprefix.Multiplier;
			return $"{vmag:0.00} {unitprefix.Symbol}{symbol} <{v.AngleDegrees:0.00}°";
        }

		public bool DimmedScreen 
		{ 
			get => lcdScreen.Dimmed; 
			set => lcdScreen.Dimmed = value; 
		}
		public bool HighlightedScreen 
		{ 
			get => lcdScreen.Highlighted; 
			set => lcdScreen.Highlighted = value; 
		}

		/// <summary>
		/// Rows are 40 bytes, and 240 rows make the 9600-byte minimum. Within each row, every group
		/// of four bytes is reversed in order and bit-inverted; rows keep their position. Bytes
		/// past 9600 are left zero.
		/// </summary>
		private static byte[] TransformRaw(byte[] input)
		{
			if (input.Length < 9600)
				return null;
			var output = new byte[input.Length];

			const int WIDTH = (2 * 2 * 2 * 5);
			const int HEIGHT = 240;
			const int bytesPerScan = WIDTH;

			for (var r = HEIGHT - 1; r >= 0; r--)
			{

				var to = r * bytesPerScan;
				for (int g = 0; g < bytesPerScan; g += 4)
				{
					var from = r * bytesPerScan + g + 3;
					for (int h = 0; h < 4; h++)
						output[to++] = (byte)(~input[from--]);
				}
			}

			return output;
		}
		public void CaptureScreen()
		{
			lcdScreen.CaptureScreen();
		}

		public event Action AdminActivationReq;
		/// <summary>
		/// Marshals to the UI thread, then updates the input and output LED groups.
		/// </summary>
		public void SetIOLeds(IIndexable<SwitchState> inputs, IIndexable<SwitchState> outputs)
        {
			if (InvokeRequired)
			{
				BeginInvoke(new Action<IIndexable<SwitchState>, IIndexable<SwitchState>>(SetIOLeds), inputs, outputs);
				return;
			}
			SetIoLeds(groupDigInputs, inputs, "di");
			SetIoLeds(groupDigOutputs, outputs, "do");
		}
		/// <summary>
		/// Each index i drives a pair of controls named, for example, "di3_1" and "di3_0". A closed
		/// switch lights the "_1" control and an open one lights "_0".
		/// </summary>
		public void SetIoLeds(Control parent, IIndexable<SwitchState> switchState,string prefix)
		{
			for (int i = 0; i < switchState.Length; i++)
			{
				var v = switchState[i] == SwitchState.Closed;
				var name = (i + 1).ToString();
				SetState(parent.Controls[prefix + name + "_1"], v);
				SetState(parent.Controls[prefix + name + "_0"], !v);
			}
		}
		void SetState(Control control, bool on)
		{
			// A lit control ending in "1" turns salmon, and its partner turns light green; an
			// unlit control turns light grey.
			var activeOn = control.Name.EndsWith("1", StringComparison.Ordinal);
			control.BackColor = on ? (activeOn ? Color.Salmon : Color.LightGreen) : Color.LightGray;
		}
		void btnReset_Click(object sender, EventArgs e)
		{
			SetDefaultRewiring();
		}

		void btnFoto_Click(object sender, EventArgs e)
		{
			CaptureScreen();
		}

		void btnActivateAdmin_Click(object sender, EventArgs e)
		{
			AdminActivationReq?.Invoke();
		}

		private void grpMeasurements_Enter(object sender, EventArgs e)
		{

		}

		public event Action PmuLogEnableReq;
		private void btnPmuLogEnable_Click(object sender, EventArgs e)
		{
			PmuLogEnableReq?.Invoke();
		}

		private void tabStatus_Click(object sender, EventArgs e)
		{

		}

		private void linkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// Opens the downloads page in the default handler and passes the SvnInfo revision in
			// the query string.
			string query = "cfgtool=" + SvnInfo.SvnRevision + "&" + "x";
			Process.Start(@"http://www.pmu-tools.example/w2/software/downloads?" + query);
		}

		private void btnEnableLogging_Click(object sender, EventArgs e)
		{
			PmuLogEnableReq?.Invoke();
		}

		/// <summary>
		/// Disposes the designer components and the font loader only when disposing explicitly,
		/// then the base control.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				components?.Dispose();
				_fontLoader?.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
