/*
 * Lets the user fetch a device's record list, tick records and download them, acting as the view
 * for the RecordDownloadController built in the constructor. The form raises
 * UserRecordListDownloadRequest, UserRecordDownloadRequest and UserCancelRequest, and the
 * controller answers through SetRecordList, StartDownload, SetProgress, Success, Cancel,
 * ShowErrorMessage and FinishDownload, which marshal to the UI thread when called from another
 * thread. The _running flag, set in StartDownload and cleared in FinishDownload, blocks
 * ready-state refreshes and form closing during a transfer. FinishDownload closes the form with OK
 * once DownloadedRecords is set or a flash dump was requested, and a background log watcher
 * streams log text into the troubleshooting tab.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Obtarel.Async;
using Obtarel.Connections;
using Obtarel.Connections.ConfigForms;
using Obtarel.Connections.PortProviders;
using Obtarel.Core;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Log4Net;
using Obtarel.Weld.Configurator.Controllers;
using Obtarel.Weld.Configurator.Controls;
using Obtarel.Weld.Configurator.Model;
using Obtarel.Weld.Configurator.Properties;
using Obtarel.Weld.Entities;
using Obtarel.Weld.Files;
using Obtarel.WinForms.Components;
using Obtarel.WinForms.Forms;
using log4net;
using Obtarel.Connections.Ports;
using Obtarel.Connections.Ports.Ftdi;

namespace Obtarel.Weld.Configurator.Forms
{
	public partial class DownloadForm : Form, IDownloadForm
	{
		public DownloadForm()
		{
			InitializeComponent();
			ConfigurePortDetection();
			// LoadSettings, called inside ConfigurePortDetection, has already restored the
			// troubleshooting check mark, so the advanced tab matches the saved setting.
			ToggleAdvancedTab();
			CommHelper.CheckIfUsbDriverInstalled();

			ConfigureBackgroundLogWatcher();

			_simpleViewTransferControl.StartButtonClicked += TransferForm_StartButtonClicked;
			recListDataGrid.CurrentCellDirtyStateChanged += RecListDataGrid_CurrentCellDirtyStateChanged;
			recListDataGrid.CellValueChanged += RecListDataGrid_CurrentCellDirtyStateChanged; // Mono sets a check box without a dirty state
			recListDataGrid.CellContentClick += (s, e) => recListDataGrid.EndEdit(); // and commits it only when the cell is left

			// Puts the controls into the idle state; DownloadedRecords is still null and the
			// flash-dump flag false here, so FinishDownload does not close the form.
			FinishDownload();

			_controller = new RecordDownloadController(this);
			_mainTabContainer.SelectedTab = tabTransfer;
		}


		/// <summary>
		/// Saved port values are applied first and then replaced by FTDI, the first device name (or
		/// "") and the last listed baud rate; if that lookup throws, the saved values stay and the
		/// error is logged.
		/// </summary>
		private void LoadSettings()
		{
			try
			{
				_portHelper.SelectedPortType = SettingsHelper<Settings>.Current.PortType;
				_portHelper.SelectedPortName = SettingsHelper<Settings>.Current.PortName;
				_portHelper.SelectedBaudRate = SettingsHelper<Settings>.Current.BaudRate;

                _troubleshootingModeToolStripMenuItem.Checked = SettingsHelper<Settings>.Current.TroubleshootingMode;

                _portHelper.SelectedPortType = PortType.FTDI; //always FTDI
                _portHelper.SelectedPortName = Port.GetDeviceNames().FirstOrDefault().Coalesce("");
                _portHelper.SelectedBaudRate = Port.GetBaudRates().Last().ToString();
            }
			catch (Exception ex)
			{
				Log.Error(ex.ToString());
			}
		}

		private void ConfigureBackgroundLogWatcher()
		{
			_backgroundLogWatcher.NewLogsAvailable += NewLogsAvailable;
			_backgroundLogWatcher.Start();
		}

		private void NewLogsAvailable(string s)
		{
			// Without a handle Invoke cannot marshal, so log text arriving before the window
			// exists or after disposal is dropped.
			if (IsDisposed || !IsHandleCreated)
			{
				return;
			}

			if (InvokeRequired)
			{
				Invoke(new Action<string>(NewLogsAvailable), s);
				return;
			}

			try
			{
				// Above 1,048,576 characters the older half is cut at the first newline from the
				// midpoint, e.g. 1,048,600 characters searches from 524,300; with no newline the
				// first half plus one character is removed.
				if (_tbLog.TextLength > LogBufferSize)
				{
					var current = _tbLog.Text;
					int index = current.IndexOf('\n', _tbLog.TextLength / 2);
					if (index < 0)
					{
						index = _tbLog.TextLength / 2;
					}
					_tbLog.Text = current.Substring(index + 1);
				}

				// Appending through the selection adds text without resetting the whole box, and
				// the saved caret is restored when auto-scroll is off.
				int selectionStart = _tbLog.SelectionStart;
				_tbLog.SelectionStart = _tbLog.TextLength;
				_tbLog.SelectedText = s;

				if (_cbAutoScroll.Checked)
				{
					_tbLog.SelectionStart = _tbLog.TextLength;
					_tbLog.ScrollToCaret();
				}
				else
				{
					_tbLog.SelectionStart = selectionStart;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// ToggleReadyStatus runs before LoadSettings so the buttons start in a state that matches
		/// the helper before any saved selection is applied.
		/// </summary>
		private void ConfigurePortDetection()
		{
			var comboConnSel = new ComboConnectionSelector(Container, _cmbConnType, _cmbPortName, _cmbBaudRate, _lblBaud, _tbTcpPort);
			_portHelper = new PortDetectionFormHelper(comboConnSel);
			_portHelper.ReadyToConnectChanged += portDetectionHelper_ReadyToConnectChanged;
			ToggleReadyStatus();
			LoadSettings();
		}

		/// <summary>
		/// Builds a new provider from whatever port type, name and baud rate are selected at the
		/// moment of the call.
		/// </summary>
		public IPortProvider GetPortProvider()
		{
			return PortProviderFactory.GetPortProvider(_portHelper.SelectedPortType,
				_portHelper.SelectedPortName, _portHelper.SelectedBaudRate);
		}

		private void portDetectionHelper_ReadyToConnectChanged(object sender,EventArgs e)
		{
            try
			{
				if (_portHelper.ReadyToConnect && _portHelper.SelectedPortType == PortType.FTDI)
				{
					// With several FTDI devices, the first whose name contains "pq" in any letter
					// case is chosen; if none matches, the selection is left as it is.
					if (Port.GetDeviceNames().Length > 1)
					{
						//if more than one port, then set the default "PQ" port.

						Log.Warn("More than one FTDI port found");
						var pqPort = Port.GetDeviceNames().FirstOrDefault(s => s.ToLower().Contains("pq"));
						if (pqPort != null)
						{
							Log.Info("Auto selected port ", pqPort);
							_portHelper.SelectedPortName = pqPort;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
			
            // Runs even when the port lookup threw, so the buttons still follow ReadyToConnect.
            ToggleReadyStatus();
		}

		private void ToggleReadyStatus()
		{
            // A port change during a transfer must not re-enable the buttons that StartDownload
            // disabled.
            if (_running)
			{
				return;
			}
			var ready = _portHelper.ReadyToConnect;
			
			_simpleViewTransferControl.Ready = ready;
			btnRecListDownload.Enabled = ready;
			btnRecordsDownload.Enabled = _portHelper.ReadyToConnect && IsAtLeastOneRecordSelected;
        }

		private void RecListDataGrid_CurrentCellDirtyStateChanged(object sender, EventArgs e)
		{
			EnableRecDownloadButtonIfAtLeastOneSelectedRecord();
		}

		private void EnableRecDownloadButtonIfAtLeastOneSelectedRecord()
		{
			btnRecordsDownload.Enabled = _portHelper.ReadyToConnect && IsAtLeastOneRecordSelected;
		}

		private bool IsAtLeastOneRecordSelected
		{
			// Reads the list objects rather than the grid; the grid is bound to these same
			// objects, so committed check box edits show up here.
			get { return _records.Any(r => r.IsSelectedForDownload);}
		}

		protected override void OnLoad(EventArgs e)
		{
			if (_portHelper.ReadyToConnect)
			{
				btnRecListDownload_Click(this, EventArgs.Empty);
			}

			base.OnLoad(e);
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// Closing is refused while running and turned into a cancel request; FinishDownload
			// clears _running first, so its own Close passes.
			if (_running)
			{
				UserCancelRequest();
				e.Cancel = true;
				return;
			}

			Log.Info("Saving settings");
			SettingsHelper<Settings>.Current.PortType = _portHelper.SelectedPortType;
			SettingsHelper<Settings>.Current.PortName = _portHelper.SelectedPortName;
			SettingsHelper<Settings>.Current.BaudRate = _portHelper.SelectedBaudRate;
			SettingsHelper<Settings>.Current.TroubleshootingMode = _troubleshootingModeToolStripMenuItem.Checked;
			base.OnFormClosing(e);
		}

		public void SetRecordList(IEnumerable<RecordListInfo> records)
		{
			if (InvokeRequired)
			{
				// BeginInvoke lets the calling thread continue without waiting for the grid to
				// rebind.
				BeginInvoke(new Action<IEnumerable<RecordListInfo>>(SetRecordList), records);
				return;
			}
			_records = records.ToList();
			// Whether extended header columns are shown is decided from the first record alone.
			var hasHeaders = _records.Count > 0 && _records[0].ContainsExtendedHeaderInfo;
			var bindingList = new SortableBindingList<RecordListInfo>(_records);
			var source = new BindingSource { DataSource = bindingList, AllowNew = false };
			recListDataGrid.SetRecordListData(source, hasHeaders);
			btnRecordsDownload.Enabled = false;

			if (_records.Count > 0)
			{
				// For example, 12 records with IDs 3 and 7 incomplete give the message the
				// arguments 12, 2 and "3, 7".
				var unfinished = _records.Where(r => r.RecordFlags.HasFlag(RecordFlags.Incomplete)).Select(r => r.ID).ToList();
				if (unfinished.Count > 0)
				{
					MessageBox.Show(Resources.SomeRecordsUnfinishedMessage.FormatWith(_records.Count, unfinished.Count, string.Join(", ", unfinished)),
						Resources.SomeRecordsUnfinishedTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
			}
		}

		public IEnumerable<IRecordListEntry> GetSelectedRecords()
		{
			// ToList returns a snapshot, so later grid edits do not change what the caller
			// received.
			return _records.Where(r => r.IsSelectedForDownload).Select(r => r.ActualRecordEntry).ToList();
		}

		public void ClearItems()
		{
			if (IsDisposed)
			{
				return;
			}
			if (InvokeRequired)
			{
				Invoke(new Action(ClearItems));
				return;
			}
			recListDataGrid.SetRecordListData(null, false);
		}

		public void StartDownload()
		{
			if (IsDisposed)
			{
				return;
			}
			if (InvokeRequired)
			{
				Invoke(new Action(StartDownload));
				return;
			}
			// Clearing the helper makes SetProgress create a fresh one, so the time estimate
			// starts over for each transfer.
			_progressHelper = null;
			_portHelper.Enabled = false;
			_running = true;
			_btnCancel.Visible = true;
			_advancedViewProgressBar.Visible = true;
			_simpleViewTransferControl.StartTransfer();
			_simpleViewTransferControl.IsButtonVisible = true;
			if (_mainTabContainer.SelectedTab == tabRecordList)
			{
				_mainTabContainer.SelectedTab = tabTransfer;
			}

			// Reset so a flash-dump request from an earlier failed transfer does not close the
			// form after this one.
			DownloadError_UserRequestedFlashDump = false;
			btnRecListDownload.Enabled = false;
			btnRecordsDownload.Enabled = false;
		}

		public void FinishDownload()
		{
			if (IsDisposed)
			{
				return;
			}
			if (InvokeRequired)
			{
				Invoke(new Action(FinishDownload));
				return;
			}
			
			_simpleViewTransferControl.StopTransfer();
			_simpleViewTransferControl.IsButtonVisible = false;
			if (_mainTabContainer.SelectedTab == tabTransfer)
			{
				_mainTabContainer.SelectedTab = tabRecordList;
			}
			_mainTabContainer.SelectedTab.Controls[0].Refresh();
			_btnCancel.Visible = false;
			_advancedViewProgressBar.Visible = false;
			// Must be cleared before ToggleReadyStatus, which returns early while _running is set.
			_running = false;
			_portHelper.Enabled = true;
			ToggleReadyStatus();

			// Success stores records and Cancel clears them, so a cancelled or failed transfer
			// leaves the form open unless a flash dump was requested.
			if (DownloadedRecords != null || DownloadError_UserRequestedFlashDump)
			{
				DialogResult = DialogResult.OK;
				Close();
			}
		}

		public void SetProgress(string message, double progress)
		{
			if (IsDisposed)
			{
				return;
			}
			if (InvokeRequired)
			{
				// Progress is posted without waiting so frequent updates do not stall the transfer
				// thread.
				BeginInvoke(new Action<string, double>(SetProgress), message, progress);
				return;
			}
			var prHelper = _progressHelper ?? (_progressHelper = new ProgressUpdateHelper(1d, 10d));
			// The helper's estimate is fed only when it reports an update is due, but the status
			// text is rewritten on every call; e.g. "Reading" at 42.37 shows "Reading (42.4%)".
			if (prHelper.IsUpdateNecessary)
			{
				prHelper.UpdateProgress(progress);
			}

			_simpleViewTransferControl.SetStatusText("{0} ({1:0.0}%)\r\nTime remaining: {2} ".FormatWith(message, progress, prHelper.TimeRemainingString));
		}

		public void Success(IObtarelWeldRecord[] records)
		{
			if (IsDisposed)
			{
				return;
			}
			if (InvokeRequired)
			{
				Invoke(new Action<IObtarelWeldRecord[]>(Success), new object[] { records });
				return;
			}
			DownloadedRecords = records;
		}

		public void Cancel()
		{
			if (IsDisposed)
			{
				return;
			}
			if (InvokeRequired)
			{
				Invoke(new Action(Cancel));
				return;
			}
			DownloadedRecords = null;
		}

		public void ShowErrorMessage(PRType errorType, string message, string title, string details)
		{
			if (IsDisposed)
			{
				return;
			}
			if (InvokeRequired)
			{
				Invoke(new Action<PRType, string, string, string>(ShowErrorMessage), errorType, message, title, details);
				return;
			}
			ErrorMessageForm.Show(this, title, message + Environment.NewLine
				+ "Error type: '" + errorType + "'" + Environment.NewLine
				+ Resources.ConsiderSendingUsTheFlashDumpNote, details);
			// These four error types also offer a flash dump; answering Yes sets the flag and
			// closes. If the transfer is still marked running, OnFormClosing turns that Close into
			// a cancel request and FinishDownload later closes with OK because the flag is set.
			switch (errorType)
			{
				case PRType.ObtarelWeldICUError:
				case PRType.ConnectionBroken:
				case PRType.ResponseTimeout:
				case PRType.NoFlashHeader:
					if (MessageBox.Show(Resources.UserWantsToDumpFlashMessage, Resources.UserWantsToDumpFlashTitle,
							MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
					{
						DownloadError_UserRequestedFlashDump = true;
						Close();
					}
					break;
			}
		}

		private void TransferForm_StartButtonClicked(object sender, EventArgs e)
		{
			// The simple view's button acts only as a cancel while the controller is running.
			if (_controller.Running)
			{
				UserCancelRequest();
			}
		}

		private void btnRecListDownload_Click(object sender, EventArgs e)
		{
			if (_controller.Running)
			{
				return;
			}
			// The UI is locked by the synchronous StartDownload before the controller hears the
			// request, so a second click sees the disabled buttons.
			StartDownload();
			UserRecordListDownloadRequest();
		}

		private void btnRecordsDownload_Click(object sender, EventArgs e)
		{
			if (_controller.Running)
			{
				return;
			}
			StartDownload();
			UserRecordDownloadRequest();
		}

		/// <summary>
		/// A non-null value together with DialogResult OK tells the caller the download succeeded.
		/// </summary>
		public IObtarelWeldRecord[] DownloadedRecords { get; private set; } = null;
		public bool DownloadError_UserRequestedFlashDump { get; private set; } = false;

		private void _cbAutoScroll_CheckedChanged(object sender, EventArgs e)
		{
			if (_cbAutoScroll.Checked)
			{
				_tbLog.SelectionStart = _tbLog.TextLength;
				_tbLog.ScrollToCaret();
			}
		}

		private void enableTroubleshootingModeToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			_troubleshootingModeToolStripMenuItem.Checked = !_troubleshootingModeToolStripMenuItem.Checked;
			ToggleAdvancedTab();
		}

		private void ToggleAdvancedTab()
		{
			if (_troubleshootingModeToolStripMenuItem.Checked)
			{
				// Checked first so turning the mode on twice cannot add the page twice.
				if (!_mainTabContainer.Contains(tabAdvanced))
				{
					_mainTabContainer.TabPages.Add(tabAdvanced);
				}
			}
			else
			{
				_mainTabContainer.TabPages.Remove(tabAdvanced);
			}
		}

		private void _btnCancel_Click(object sender, EventArgs e)
		{
			UserCancelRequest();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The watcher and controller are stopped before the designer components, so no log
				// text or callback reaches controls being torn down.
				_backgroundLogWatcher.Dispose();
				_controller.Dispose();
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
	}
}
