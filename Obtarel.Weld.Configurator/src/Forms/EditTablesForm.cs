/*
 * Runs the table editor window for the welding device: master tables loaded from fixed storage are
 * edited in grids, rows are picked for transfer, and the picks are written to the device over a
 * port or saved to a file. Each master table has one SortableBindingList, which is shared by its
 * editor grid and its transfer picker and is also kept by name in _bindingLists. Loading a
 * transfer file matches its rows against those lists and can add unknown rows to them. A transfer
 * runs WriteTableProcedure on the selected port. The _running and _stopping flags keep start and
 * cancel apart, and CancelTransfer tears down the port and resets the controls. On closing, the
 * form asks about unsaved transfer selections and changed master tables, then writes the port
 * choice back to the settings object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using log4net;
using log4net.Core;
using Obtarel.Async;
using Obtarel.Collections;
using Obtarel.Connections;
using Obtarel.Connections.ConfigForms;
using Obtarel.Connections.PortProviders;
using Obtarel.Connections.Ports;
using Obtarel.Connections.Ports.Ftdi;
using Obtarel.Core;
using Obtarel.Extensions;
using Obtarel.Log4Net;
using Obtarel.Weld.Communication;
using Obtarel.Weld.Communication.Procedures;
using Obtarel.Weld.Configurator.Controls;
using Obtarel.Weld.Configurator.Properties;
using Obtarel.Weld.Entities;
using Obtarel.Weld.Files;
using Obtarel.WinForms;
using Obtarel.WinForms.Components;
using Obtarel.WinForms.Forms;

namespace Obtarel.Weld.Configurator.Forms
{
	public class EditTablesForm : Form
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(EditTablesForm));
		/// <summary>
		/// One live list per master table, keyed by table name. GetCurrentTables reads it for the
		/// current master data, and LoadTransferTables casts it back to a typed list to append
		/// imported rows.
		/// </summary>
		private readonly Dictionary<string, IEnumerable<IConvertibleToTableRow>> _bindingLists =
					 new Dictionary<string, IEnumerable<IConvertibleToTableRow>>();
		private readonly BackgroundLogWatcher _backgroundLogWatcher =
					 new BackgroundLogWatcher(500, Level.Debug);
		private PortDetectionFormHelper _portHelper;
		/// <summary>
		/// Null means the selections have never been saved or loaded, so SaveOrSaveAs falls back to
		/// a Save As dialog.
		/// </summary>
		private string _currentFilename;
		private string[] _startupArgs = new string[0];
		/// <summary>
		/// Set only when LoadTablesAsync ends; until then OnFormClosing refuses to close, because
		/// the tab pages and binding lists may not exist yet.
		/// </summary>
		private volatile bool _initFinished;
		/// <summary>
		/// Raised only while the Exit menu calls Close, so OnFormClosing does not ask about unsaved
		/// selections a second time.
		/// </summary>
		private bool _saveConfirmed;
		/// <summary>
		/// Once the log box holds more than this many characters, about the older half of the text
		/// is dropped before new text is appended.
		/// </summary>
		private const int LogBufferSize = 1048576; // 1024 * 1024 = 1 mB

		/// <summary>
		/// Only the first argument is used, as the path of a transfer file to open once the tables
		/// have loaded.
		/// </summary>
		public EditTablesForm(string[] programArgs)
			: this()
		{
			_startupArgs = programArgs;
		}
		public EditTablesForm()
		{
			InitializeComponent();
			// The designer title holds a {0} placeholder, which is filled here with the product
			// version.
			Text = Text.FormatWith(Application.ProductVersion);
			_tableTransferProgressView.IsButtonVisible = true;
		}

		/// <summary>
		/// The order matters: ConfigurePortDetection restores the saved troubleshooting flag, so
		/// ToggleAdvancedTab must run after it. The main tabs stay hidden and the cursor stays busy
		/// until LoadTablesAsync finishes.
		/// </summary>
		private void MainForm_Load(object sender, EventArgs e)
		{
			ConfigurePortDetection();
			ToggleAdvancedTab();
			CommHelper.CheckIfUsbDriverInstalled();
			ConfigureBackgroundLogWatcher();
			_mainTabContainer.Visible = false;
			Cursor = Cursors.WaitCursor;
			BeginInvoke(new Action(LoadTablesAsync)); // Mono may raise Load before the form knows its thread, so a task's InvokeRequired can miss
		}

		private void LoadFileIfStartedWithArguments()
		{
			if (_startupArgs.Length != 0)
			{
				var filename = _startupArgs[0];
				LoadTransferTables(filename);
			}
		}

		/// <summary>
		/// Restores the saved port, baud and troubleshooting flag. The port type is then forced to
		/// FTDI and the baud rate to the last entry of Port.GetBaudRates, so only the saved port
		/// name survives. Any error is logged and the defaults stay in place.
		/// </summary>
		private void LoadSettings()
		{
			try
			{
				_portHelper.SelectedPortType = SettingsHelper<Settings>.Current.PortType;
				_portHelper.SelectedPortName = SettingsHelper<Settings>.Current.PortName;
				_portHelper.SelectedBaudRate = SettingsHelper<Settings>.Current.BaudRate;
				_troubleshootingModeToolStripMenuItem.Checked =
							 SettingsHelper<Settings>.Current.TroubleshootingMode;

				// Override
				_portHelper.SelectedPortType = PortType.Ftdi;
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

		/// <summary>
		/// Called from the log watcher's thread. It hops to the UI thread, and it returns quietly
		/// once the form is disposed or has no handle yet.
		/// </summary>
		private void NewLogsAvailable(string s)
		{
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
				// Trims at the first line break found after the midpoint, so the kept text starts
				// on a whole line. For example, a length of 1,048,600 starts the search at
				// 524,300. With no later break, the cut falls at the exact midpoint.
				if (_tbLog.TextLength > LogBufferSize)
				{
					var text = _tbLog.Text;
					var index = text.IndexOf('\n', _tbLog.TextLength / 2);
					if (index < 0)
					{
						index = _tbLog.TextLength / 2;
					}
					_tbLog.Text = text.Substring(index + 1);
				}

				// The text is appended at the end of the box. When auto scroll is off, the caret
				// goes back to where the user left it, so reading is not disturbed.
				var currentCaret = _tbLog.SelectionStart;
				_tbLog.SelectionStart = _tbLog.TextLength;
				_tbLog.SelectedText = s;
				if (_cbAutoScroll.Checked)
				{
					_tbLog.SelectionStart = _tbLog.TextLength;
					_tbLog.ScrollToCaret();
				}
				else
				{
					_tbLog.SelectionStart = currentCaret;
				}
			}
			catch { }
		}

		private void ConfigurePortDetection()
		{
			// The combo boxes and the TCP port box are handed to the selector, which fills them.
			// The helper raises ReadyToConnectChanged whenever a connectable choice appears or
			// goes away.
			var portDetection = new ComboConnectionSelector(
					 Container, _cmbConnType, _cmbPortName, _cmbBaudRate, _lblBaud, _tbTcpPort);
			_portHelper = new PortDetectionFormHelper(portDetection);
			_portHelper.ReadyToConnectChanged += portDetectionHelper_ReadyToConnectChanged;
			ToggleReadyStatus();
			LoadSettings();
		}

		private IPortProvider GetPortProvider()
		{
			return PortProviderFactory.GetPortProvider(
				 _portHelper.SelectedPortType, _portHelper.SelectedPortName, _portHelper.SelectedBaudRate);
		}

		/// <summary>
		/// When several FTDI devices are present, the first device whose name contains "pq"
		/// (compared in lower case) is picked. If none matches, the helper's own choice stays.
		/// </summary>
		private void portDetectionHelper_ReadyToConnectChanged(object sender, EventArgs e)
		{
			try
			{
				if (_portHelper.ReadyToConnect
							 && _portHelper.SelectedPortType == PortType.Ftdi
							 && Port.GetDeviceNames().Length > 1)
				{
					Log.Warn("More than one FTDI port found");
					var pqPort = Port.GetDeviceNames().FirstOrDefault(s => s.ToLower().Contains("pq"));
					if (pqPort != null)
					{
						Log4NetExt.Info(Log, "Auto selected port ", pqPort);
						_portHelper.SelectedPortName = pqPort;
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
			ToggleReadyStatus();
		}

		/// <summary>
		/// Does nothing while a transfer runs, so the start button stays enabled and usable as the
		/// stop button.
		/// </summary>
		private void ToggleReadyStatus()
		{
			if (_running)
			{
				return;
			}
			var isReady = _portHelper.ReadyToConnect;
			_btnStart.Enabled = isReady;
			_tableTransferProgressView.Ready = isReady;
		}

		/// <summary>
		/// Keeps the inner table tabs of steps 1 and 2 on the same table. Switching between those
		/// two pages copies the other page's inner tab index. This relies on both inner TabControls
		/// holding one page per table in the same order, which CreateTabPages ensures. Step 3
		/// (index 2 and above) is ignored.
		/// </summary>
		private void KeepChildTabsSynchronized()
		{
			_tableStepsTabContainer.SelectedIndexChanged += (s, args) =>
			{
				if (_tableStepsTabContainer.SelectedIndex > 1)
				{
					return;
				}
				var selectedTab = _tableStepsTabContainer.SelectedTab;
				var otherTab = _tableStepsTabContainer.TabPages.Cast<TabPage>().First(t => t != selectedTab);
				var selectedTabContainer = GetChildControl<TabControl>(selectedTab);
				var otherTabContainer = GetChildControl<TabControl>(otherTab);
				selectedTabContainer.SelectedIndex = otherTabContainer.SelectedIndex;
			};
		}

		/// <summary>
		/// Looks only at direct children and returns the first one of type T. It throws when none
		/// exists, so every page passed in must contain such a control.
		/// </summary>
		private T GetChildControl<T>(Control parent) where T : Control
		{
			foreach (var control in parent.Controls)
			{
				if (control is T)
				{
					return (T)control;
				}
			}
			throw new InvalidOperationException("There are no child controls of type {0} inside this tab control".FormatWith(typeof(T)));
		}

		/// <summary>
		/// Despite its name, the work runs synchronously on the UI thread, and the method re-posts
		/// itself if it is called from elsewhere. The finally block lets the form close even when
		/// loading fails.
		/// </summary>
		private void LoadTablesAsync()
		{
			if (InvokeRequired)
			{
				BeginInvoke(new Action(LoadTablesAsync));
				return;
			}
			try
			{
				// Lets the hidden layout and the wait cursor paint before the blocking table load.
				Application.DoEvents();
				LoadTables();
				KeepChildTabsSynchronized();
				// Must follow LoadTables, because matching a file's rows needs the binding lists
				// and transfer pages.
				LoadFileIfStartedWithArguments();
				_mainTabContainer.Visible = true;
			}
			finally
			{
				_initFinished = true;
				Cursor = Cursors.Default;
			}
		}

		/// <summary>
		/// Creates one editor page and one transfer page per master table, choosing the generic
		/// type from the runtime list type. A table whose entities are neither kind gets no pages.
		/// Layout is suspended on every affected container while the pages are added.
		/// </summary>
		private void LoadTables()
		{
			Log.Info("Loading tables...");
			var tables = FixedStorage.Instance.LoadTables();
			var allWindows = new Control[] { this, _editTablesTabContainer, _mainTabContainer, _tableStepsTabContainer, _transferTablesTabContainer };
			allWindows.ForEach(c => c.SuspendLayout());
			foreach (var tab in tables.AllTables)
			{
				if (tab.Entities is IList<NamedCodedEntity>)
				{
					CreateTabPages<NamedCodedEntity>(tab);
				}
				else if (tab.Entities is IList<NamedEntity>)
				{
					CreateTabPages<NamedEntity>(tab);
				}
			}
			allWindows.ForEach(c => c.ResumeLayout());
			Log.Info("Tables loaded");
		}

		/// <summary>
		/// The close has three gates in order: startup still running, unsaved transfer selections,
		/// and master tables that differ from what fixed storage holds now. After these, the port
		/// choice and troubleshooting flag are copied into the current settings.
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (!_initFinished)
			{
				e.Cancel = true;
				return;
			}
			if (!_saveConfirmed && DataModified && UserCanceledSave)
			{
				e.Cancel = true;
				return;
			}
			var localTables = GetCurrentTables();
			var originalTables = FixedStorage.Instance.LoadTables();
			var changed = false;
			var comparer = new TableComparer();
			// Tables are paired by position, since both sets come from the same Tables layout. The
			// first difference found is enough to prompt.
			for (var i = 0; i < localTables.AllTables.Length; i++)
			{
				var localTable = localTables.AllTables[i];
				var originalTable = originalTables.AllTables[i];
				if (!localTable.AsTable.ContainsSameItemsAs(originalTable.AsTable, comparer))
				{
					changed = true;
					break;
				}
			}
			if (changed)
			{
				var result = MessageBox.Show(
					 "At least one master table has been changed. Do you want to save these changes to disk? Press Yes to save, No to skip saving, or Cancel to cancel closing this form.",
							"Master table data changed", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
				if (result == DialogResult.Cancel)
				{
					e.Cancel = true;
					return;
				}
				if (result == DialogResult.Yes)
				{
					Log.Info("Saving tables");
					FixedStorage.Instance.SaveTables(localTables);
				}
				else
				{
					Log.Info("User does not want to save master tables");
				}
			}

			Log.Info("Saving settings");
			SettingsHelper<Settings>.Current.PortType = _portHelper.SelectedPortType;
			SettingsHelper<Settings>.Current.PortName = _portHelper.SelectedPortName;
			SettingsHelper<Settings>.Current.BaudRate = _portHelper.SelectedBaudRate;
			SettingsHelper<Settings>.Current.TroubleshootingMode = _troubleshootingModeToolStripMenuItem.Checked;

			base.OnFormClosing(e);
		}

		/// <summary>
		/// Builds a fresh Tables and fills each table from its live binding list. Rows whose cells
		/// are all null or empty are skipped, such as the blank row a grid keeps for new entries.
		/// </summary>
		private Tables GetCurrentTables()
		{
			var tables = new Tables();
			foreach (var table in tables.AllTables)
			{
				foreach (var item in _bindingLists[table.Name].Where(s => s.AsTableRow.Any(row => !row.IsNullOrEmpty())))
				{
					table.Entities.Add(item);
				}
			}
			return tables;
		}

		/// <summary>
		/// Reads the selected side of each transfer picker. The tab at index i is paired with
		/// AllTables[i], so there must be one transfer page per table in that order.
		/// </summary>
		private Tables GetTablesForTransfer()
		{
			var tables = new Tables();
			for (var i = 0; i < tables.AllTables.Length; i++)
			{
				var tabPage = _transferTablesTabContainer.TabPages[i];
				var dragDropTablePair = GetChildControl<DragDropTablePair>(tabPage);
				var selectedItems = dragDropTablePair.SelectedItems;
				var newTable = tables.AllTables[i];
				newTable.AsTable = selectedItems.Select(c => c.AsTableRow).AsIndexable();
			}
			return tables;
		}


		private void CreateTabPages<T>(IEntityTable table) where T : IConvertibleToTableRow
		{
			// The same typed list backs both the editor (through the BindingSource) and the
			// transfer picker, so grid edits show up as choices in step 2.
			var typedList = new SortableBindingList<T>(table.Entities as IEnumerable<T>);
			var data = new BindingSource { DataSource = typedList, AllowNew = true };
			_bindingLists[table.Name] = typedList.Cast<IConvertibleToTableRow>();

			var editTablePage = CreateEditorTabPage<T>(table, data);
			_editTablesTabContainer.TabPages.Add(editTablePage);

			var transferTablePage = CreateTransferTabPage<T>(table, typedList, data);
			_transferTablesTabContainer.TabPages.Add(transferTablePage);
		}

		private TabPage CreateTransferTabPage<T>(IEntityTable table, IBindingList bindingList, BindingSource data)
		{
			var page = new TabPage(GetFriendlyName(table.Name))
			{
				Padding = new Padding(5, 5, 5, 5)
			};
			var transferControl = new DragDropTablePair(GetMaxNumbersOfItemsForTransfer(table.Name));
			transferControl.SetDataColumns(table.ColumnNames);
			transferControl.SetBindingSource<T>(bindingList);
			transferControl.SelectedItemsChanged += TransferControl_SelectedItemsChanged;
			page.Controls.Add(transferControl);
			transferControl.Dock = DockStyle.Fill;
			return page;
		}

		/// <summary>
		/// Sets the selection limit of each picker. A case-insensitive match on welders or
		/// procedures allows 20 items, and any other table allows 5.
		/// </summary>
		private int GetMaxNumbersOfItemsForTransfer(string name)
		{
			name = name.ToLowerInvariant();
			if (name == "welders" || name == "procedures")
			{
				return 20;
			}
			return 5;
		}

		/// <summary>
		/// Splits CamelCase names into words, so "FillerMetals" becomes "Filler Metals". An
		/// all-lower-case name stays as it is, apart from electrodes, which is shown as
		/// Consumables.
		/// </summary>
		private string GetFriendlyName(string name)
		{
			if (name == "electrodes" || name == "Electrodes")
			{
				return "Consumables";
			}
			return Regex.Replace(name, "([A-Z]+[a-z]*)", " $1", RegexOptions.Compiled).Trim();
		}

		private TabPage CreateEditorTabPage<T>(IEntityTable table, BindingSource data)
		{
			var page = new TabPage(GetFriendlyName(table.Name));
			var editorControl = new EditorTable(table.Name);
			editorControl.SetDataColumns(table.ColumnNames);
			editorControl.SetBindingSource(data);
			page.Controls.Add(editorControl);
			editorControl.Dock = DockStyle.Fill;
			return page;
		}

		/// <summary>
		/// The flag is cleared after Close returns, so if the close is cancelled later, a future
		/// close still asks about unsaved selections.
		/// </summary>
		private void exitToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (DataModified && UserCanceledSave)
			{
				return;
			}
			_saveConfirmed = true;
			Close();
			_saveConfirmed = false;
		}

		private void BtnStart_Click(object sender, EventArgs e)
		{
			if (_running)
			{
				CancelTransfer();
				return;
			}
			StartTransfer();
		}

		private volatile bool _running;
		private volatile bool _stopping;
		private WriteTableProcedure _writeTableProcedure;
		private IPortProvider _portProvider;

		/// <summary>
		/// The _stopping flag stops a second cancel while one is running. The port provider and the
		/// procedure are stopped and disposed on a pool thread so the UI does not freeze. The
		/// controls are then restored on the UI thread. Both flags end up cleared even if the UI
		/// reset throws.
		/// </summary>
		private async void CancelTransfer()
		{
			if (_stopping)
			{
				return;
			}
			if (_running)
			{
				Log.Info("Stop transfer requested");
				try
				{
					_stopping = true;
					await Task.Factory.StartNew(
						() =>
						{
							try
							{
								if (_portProvider != null)
								{
									_portProvider.Stop();
									_portProvider.Dispose();
									_portProvider = null;
								}

								if (_writeTableProcedure != null)
								{
									_writeTableProcedure.Cancel();
									_writeTableProcedure.Dispose();
									_writeTableProcedure = null;
								}
							}
							catch (Exception ex)
							{
								Log.Error(ex);
							}
						});
					_transferProgressBar.Visible = false;
					_btnStart.Image = Resources.Start_64;
					_btnStart.Text = " " + Resources.StartTransfer;
					_tableTransferProgressView.StopTransfer();
					_portHelper.Enabled = true;
					ToggleReadyStatus();
				}
				finally
				{
					_stopping = false;
					_running = false;
				}
			}
		}

		/// <summary>
		/// The UI is switched to its running state first, and DoEvents repaints it before the port
		/// is opened. Tables with no entities are not sent. Progress updates are marshalled through
		/// SetProgress. The finally block calls CancelTransfer while _running is still true, so it
		/// really tears down the port and the procedure. The result dialog follows. An exception
		/// leaves the result null, which is reported as an unknown error.
		/// </summary>
		private async void StartTransfer()
		{
			if (_stopping || _running)
			{
				return;
			}
			Log.Info("Start transfer requested");
			ProcedureResult<WTProcedureResult> result = null;
			try
			{
				_portHelper.Enabled = false;
				_running = true;
				_btnStart.Image = Resources.Cancel_64;
				_btnStart.Text = " " + Resources.StopTransfer;
				_transferProgressBar.Visible = true;
				_tableTransferProgressView.StartTransfer();
				Application.DoEvents();

				_portProvider = GetPortProvider();
				var tables = GetTablesForTransfer();
				var transferTables = tables.AllTables
										  .Where(t => t.Entities.Count > 0)
										  .Select(t => new Entities.Table(t.Id, t.AsTable))
										  .ToArray();
				await new Func<Task>(
					async () =>
					{
						_writeTableProcedure = new WriteTableProcedure(transferTables, _portProvider);
						result = await _writeTableProcedure.GetResultAsync(
							info =>
							{
								SetProgress(info.Name, info.Progress);
							});
						Log4NetExt.Info(Log, "FINISHED: ", result.ToString());
					}).Invoke();
			}
			catch (Exception ex)
			{
				Log.Error(ex);
				result = null;
			}
			finally
			{
				CancelTransfer();
				_running = false;
			}
			ShowInfo(result);
		}

		/// <summary>
		/// Two levels of outcome: first the procedure status, whose error text comes from the
		/// localization helper; then, on success, the table-writing result itself.
		/// </summary>
		private void ShowInfo(ProcedureResult<WTProcedureResult> result)
		{
			if (result == null)
			{
				ErrorMessageForm.Show(this,
					 Resources.UnknownErrorTitle,
					 Resources.UnknownError,
					 "Procedure result was null");
				return;
			}
			if (result.Type != PRType.Success)
			{
				var errorText = new Communication.Localization().GetProcedureResult(result.Type, result.ErrorInfo);
				ErrorMessageForm.Show(this,
					 errorText.Title,
					 errorText.Message,
					 result.ErrorInfo.GetDescription());
				return;
			}

			ShowInfo(result.Value);
		}

		private void ShowInfo(WTProcedureResult result)
		{
			if (result == WTProcedureResult.Success)
			{
				MessageBox.Show(
					 Resources.AllTableTransfered,
					 Resources.AllTableTransferedTitle,
					 MessageBoxButtons.OK,
					 MessageBoxIcon.Information);
				return;
			}
			ErrorMessageForm.Show(this,
				 Resources.UnknownErrorTitle,
				 Resources.UnknownError,
				 "Procedure result was success, but WTProcedureResult was " + result.ToString());
		}

		/// <summary>
		/// Can be called from the procedure's thread. BeginInvoke posts the update without making
		/// the caller wait. Only the message text is shown.
		/// </summary>
		public void SetProgress(string message, decimal progress)
		{
			if (IsDisposed)
			{
				return;
			}
			if (InvokeRequired)
			{
				BeginInvoke(new Action<string, decimal>(SetProgress), message, progress);
				return;
			}
			_tableTransferProgressView.SetStatusText(message);
		}

		private void _cbAutoScroll_CheckedChanged(object sender, EventArgs e)
		{
			if (_cbAutoScroll.Checked)
			{
				_tbLog.SelectionStart = _tbLog.TextLength;
				_tbLog.ScrollToCaret();
			}
		}
		private bool _dataModified;
		/// <summary>
		/// Changing the flag adds " *" to the window title, or removes it when the title ends with
		/// it. Setting the same value again does nothing.
		/// </summary>
		public bool DataModified
		{
			get { return _dataModified; }
			set
			{
				if (_dataModified == value)
				{
					return;
				}
				_dataModified = value;
				if (_dataModified)
				{
					Text = Text.EnsureEnd(" *");
				}
				else
				{
					if (Text.EndsWith(" *"))
					{
						Text = Text.RemoveCharactersFromEnd(2);
					}
				}
			}
		}

		private void TransferControl_SelectedItemsChanged()
		{
			DataModified = true;
		}

		/// <summary>
		/// Reading this property shows a dialog. Cancel returns true. Yes saves first and returns
		/// true only if the save fails. No returns false, so the caller goes on and discards the
		/// changes.
		/// </summary>
		private bool UserCanceledSave
		{
			get
			{
				if (!DataModified)
				{
					return false;
				}
				var result = MessageBox.Show(
					 Resources.WarningTablesModifiedMessage,
					 Resources.WarningTablesModifiedTitle,
					 MessageBoxButtons.YesNoCancel,
					 MessageBoxIcon.Information,
					 MessageBoxDefaultButton.Button3);
				if (result == DialogResult.Cancel)
				{
					return true;
				}
				if (result == DialogResult.Yes)
				{
					if (!SaveOrSaveAs())
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Returns false only when the dialog is cancelled. Otherwise it remembers the chosen path
		/// before saving.
		/// </summary>
		private bool TrySaveAs()
		{
			using (var dlg = new SaveFileDialog())
			{
				dlg.Filter = Resources.TableConfigFileDialogFilters;
				if (dlg.ShowDialog() == DialogResult.Cancel)
				{
					return false;
				}
				_currentFilename = dlg.FileName;
				SaveTransferTables(_currentFilename);
				return true;
			}
		}

		/// <summary>
		/// Loading an empty file clears the selected items in every transfer picker. The filename
		/// is cleared afterwards, so the next save asks for a path.
		/// </summary>
		private void NewTransferTables()
		{
			var newFile = new ObtarelWeldTablesFile();
			LoadTransferTables(newFile);
			_currentFilename = null;
		}

		private void OpenExistingTables()
		{
			using (var dlg = new OpenFileDialog())
			{
				dlg.Filter = Resources.TableConfigFileDialogFilters;
				if (dlg.ShowDialog() == DialogResult.Cancel)
				{
					return;
				}
				LoadTransferTables(dlg.FileName);
			}
		}

		/// <summary>
		/// Saves the current transfer selections. On failure the user may retry, which calls this
		/// method again with the same path. The result tells callers such as UserCanceledSave
		/// whether the data reached disk.
		/// </summary>
		private bool SaveTransferTables(string path)
		{
			try
			{
				var file = ObtarelWeldTablesFile.CreateFrom(GetTablesForTransfer());
				file.Save(path);
				DataModified = false;
				_currentFilename = path;
				return true;
			}
			catch (Exception ex)
			{
				Log.Error(ex);
				var result = MessageBox.Show(
					 Resources.UnableToSaveFileMessage + ex.Message,
					 Resources.UnableToSaveFileTitle,
					 MessageBoxButtons.RetryCancel,
					 MessageBoxIcon.Error);
				if (result == DialogResult.Retry)
				{
					return SaveTransferTables(path);
				}
				return false;
			}
		}

		/// <summary>
		/// A null, empty or missing path is ignored silently. Any error while reading clears the
		/// filename and offers a retry, which repeats the whole load.
		/// </summary>
		private void LoadTransferTables(string path)
		{
			if (path.IsNullOrEmpty())
			{
				return;
			}
			try
			{
				if (!File.Exists(path))
				{
					return;
				}
				var loadedFile = ObtarelWeldTablesFile.LoadFrom(path);
				LoadTransferTables(loadedFile);
				_currentFilename = path;
				DataModified = false;
			}
			catch (Exception ex)
			{
				_currentFilename = null;
				Log.Error(ex);
				var result = MessageBox.Show(
					 Resources.UnableToLoadFileMessage + ex.Message,
					 Resources.UnableToLoadFileTitle,
					 MessageBoxButtons.RetryCancel,
					 MessageBoxIcon.Error);
				if (result == DialogResult.Retry)
				{
					LoadTransferTables(path);
				}
			}
		}

		/// <summary>
		/// For each master table, a map from row to entity is built with TableComparer, pairing
		/// AsTable rows with Entities by index. File rows found in the map become selections, and
		/// unknown rows are collected. For example, if the master holds (A1, Alpha) and the file
		/// holds (A1, Alpha) and (B2, Beta), the first is selected and the second is offered for
		/// import.
		/// </summary>
		private void LoadTransferTables(ObtarelWeldTablesFile loadedFile)
		{
			var loadedItems = loadedFile.SelectedItems;
			var currentTables = GetCurrentTables();
			var comparer = new TableComparer();
			DialogResult global = DialogResult.None;
			var askAboutImport = true;
			for (var i = 0; i < currentTables.AllTables.Length; i++)
			{
				var table = currentTables.AllTables[i];
				var dictionary = new Dictionary<IIndexable<string>, IConvertibleToTableRow>(comparer);
				var actualItems = table.AsTable;
				var actual = table.Entities;
				for (var j = 0; j < actualItems.Length; j++)
				{
					dictionary[actualItems[j]] = actual[j] as IConvertibleToTableRow;
				}
				var loadedTable = loadedItems.FirstOrDefault(s => s.Id == table.Id);
				var selectedItems = new List<IConvertibleToTableRow>();
				var newItems = new List<IIndexable<string>>();
				if (loadedTable != null)
				{
					foreach (var loadedItemsRow in loadedTable.Rows.Select(r => r.AsIndexable()))
					{
						var existing = dictionary.GetOrDefault(loadedItemsRow);
						if (existing != null)
						{
							selectedItems.Add(existing);
						}
						else
						{
							newItems.Add(loadedItemsRow);
						}
					}
				}
				if (newItems.Count > 0)
				{
					// Once the user ticks "do not ask again", the dialog is skipped and the last
					// answer in global is reused for every later table.
					if (askAboutImport)
					{
						using (var dialog = new ImportTablesDialog(table, newItems))
						{
							global = dialog.ShowDialog();
							askAboutImport = !dialog.DoNotAskAgain;
						}
					}
				}
				var doImport = global == DialogResult.Yes;
				var tabPage = _transferTablesTabContainer.TabPages[i];
				var control = GetChildControl<DragDropTablePair>(tabPage);
				if (doImport)
				{
					var actuals = _bindingLists[table.Name];
					// Imported rows are turned into entities by column position: code then name
					// for coded entities, or name alone. They are added to the master list and to
					// the selection.
					if (actuals.GetType().GetGenericArguments()[0] == typeof(NamedCodedEntity))
					{
						var actuals_ = actuals as IList<NamedCodedEntity>;
						var newTables = newItems.Select(r => new NamedCodedEntity { Code = r[0], Name = r[1] }).ToList();
						actuals_.AddRange(newTables);
						selectedItems.AddRange(newTables);
					}
					else
					{
						var actuals_ = actuals as IList<NamedEntity>;
						var newTables = newItems.Select(r => new NamedEntity { Name = r[0] }).ToList();
						actuals_.AddRange(newTables);
						selectedItems.AddRange(newTables);
					}
				}
				control.SelectedItems = selectedItems;
			}
		}

		/// <summary>
		/// Moves every item of every table to the selected side, each picker applying its own
		/// logic.
		/// </summary>
		private void TransferAll_Click(object sender, EventArgs e)
		{
			foreach (TabPage tabPage in _transferTablesTabContainer.TabPages)
			{
				var dragDropTablePair = GetChildControl<DragDropTablePair>(tabPage);
				dragDropTablePair.TransferAllItems();
			}
		}

		private void newToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (DataModified && UserCanceledSave)
			{
				return;
			}
			NewTransferTables();
		}

		private void openToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (DataModified && UserCanceledSave)
			{
				return;
			}
			OpenExistingTables();
		}

		private void saveToolStripMenuItem_Click(object sender, EventArgs e)
		{
			SaveOrSaveAs();
		}

		/// <summary>
		/// Without a known filename the user is asked for one. Returns whether the save succeeded.
		/// </summary>
		private bool SaveOrSaveAs()
		{
			if (_currentFilename == null)
			{
				return TrySaveAs();
			}
			return SaveTransferTables(_currentFilename);
		}

		private void saveAsToolStripMenuItem_Click(object sender, EventArgs e)
		{
			TrySaveAs();
		}

		private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
		{
			using (var aboutForm = new AboutForm(false))
			{
				aboutForm.ShowDialog(this);
			}
		}

		private void enableTroubleshootingModeToolStripMenuItem_Click(object sender, EventArgs e)
		{
			_troubleshootingModeToolStripMenuItem.Checked = !_troubleshootingModeToolStripMenuItem.Checked;
			ToggleAdvancedTab();
		}

		/// <summary>
		/// Adds the troubleshooting page only if it is not already there, so toggling the option
		/// repeatedly never adds it twice.
		/// </summary>
		private void ToggleAdvancedTab()
		{
			if (_troubleshootingModeToolStripMenuItem.Checked)
			{
				if (!_mainTabContainer.Contains(advancedTransferTables))
				{
					_mainTabContainer.TabPages.Add(advancedTransferTables);
				}
			}
			else
			{
				_mainTabContainer.TabPages.Remove(advancedTransferTables);
			}
		}

		private void openFolderContainingTablesToolStripMenuItem_Click(object sender, EventArgs e)
		{

			// Backslashes are turned into the platform separator. On non-Windows platforms
			// xdg-open opens the folder, and a failure to start it is shown to the user.
			var folder = FixedStorage.Instance.Folder.Replace('\\', Path.DirectorySeparatorChar);
			var opener = Environment.OSVersion.Platform == PlatformID.Win32NT ? "explorer.exe" : "xdg-open";
			try
			{
				System.Diagnostics.Process.Start(opener, folder);
			}
			catch (Win32Exception ex)
			{
				MessageBox.Show(this, "Unable to open the folder " + folder + " with " + opener + ": " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// The log watcher is disposed here so it no longer posts new log text to this form.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_backgroundLogWatcher.Dispose();
				if (components != null)
				{
					components.Dispose();
				}
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the control tree. The advanced page is added to the main tabs here, and
		/// MainForm_Load removes it again unless troubleshooting mode is on.
		/// </summary>
		private void InitializeComponent()
		{
			var resources = new System.ComponentModel.ComponentResourceManager(typeof(EditTablesForm));
			_tableStepsTabContainer = new System.Windows.Forms.TabControl();
			editTablesTabPage = new System.Windows.Forms.TabPage();
			_editTablesTabContainer = new System.Windows.Forms.TabControl();
			prepareTransferTabPage = new System.Windows.Forms.TabPage();
			_btnTransferAll = new Button();
			_transferTablesTabContainer = new System.Windows.Forms.TabControl();
			simpleTransferTables = new System.Windows.Forms.TabPage();
			_tableTransferProgressView = new Controls.TransferControlView();
			advancedTransferTables = new System.Windows.Forms.TabPage();
			_tbLog = new System.Windows.Forms.RichTextBox();
			label1 = new System.Windows.Forms.Label();
			_cbAutoScroll = new System.Windows.Forms.CheckBox();
			_transferProgressBar = new System.Windows.Forms.ProgressBar();
			_btnStart = new System.Windows.Forms.Button();
			_groupBox1 = new System.Windows.Forms.GroupBox();
			_lblConn = new System.Windows.Forms.Label();
			_tbTcpPort = new System.Windows.Forms.TextBox();
			_cmbConnType = new System.Windows.Forms.ComboBox();
			_lblBaud = new System.Windows.Forms.Label();
			_cmbPortName = new System.Windows.Forms.ComboBox();
			_lblPort = new System.Windows.Forms.Label();
			_cmbBaudRate = new System.Windows.Forms.ComboBox();
			_mainMenu = new System.Windows.Forms.MenuStrip();
			fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			newToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
			saveToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			saveAsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
			exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			_optionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			_troubleshootingModeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			openFolderContainingTablesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			_mainTabContainer = new System.Windows.Forms.TabControl();
			_tablesTab = new TabPage();
			_tableStepsTabContainer.SuspendLayout();
			this.editTablesTabPage.SuspendLayout();
			this.prepareTransferTabPage.SuspendLayout();
			this.simpleTransferTables.SuspendLayout();
			advancedTransferTables.SuspendLayout();
			_groupBox1.SuspendLayout();
			_mainMenu.SuspendLayout();
			_mainTabContainer.SuspendLayout();
			_tablesTab.SuspendLayout();
			SuspendLayout();
			// 
			// _tableStepsTabContainer
			// 
			_tableStepsTabContainer.Controls.Add(this.editTablesTabPage);
			_tableStepsTabContainer.Controls.Add(this.prepareTransferTabPage);
			_tableStepsTabContainer.Controls.Add(simpleTransferTables);
			_tableStepsTabContainer.Dock = System.Windows.Forms.DockStyle.Fill;
			_tableStepsTabContainer.ItemSize = new System.Drawing.Size(58, 30);
			_tableStepsTabContainer.Location = new System.Drawing.Point(3, 3);
			_tableStepsTabContainer.Name = "_tableStepsTabContainer";
			_tableStepsTabContainer.SelectedIndex = 0;
			_tableStepsTabContainer.Size = new System.Drawing.Size(895, 618);
			_tableStepsTabContainer.TabIndex = 1;
			// 
			// editTablesTabPage
			// 
			this.editTablesTabPage.Controls.Add(this._editTablesTabContainer);
			this.editTablesTabPage.Location = new System.Drawing.Point(4, 34);
			this.editTablesTabPage.Name = "editTablesTabPage";
			this.editTablesTabPage.Padding = new System.Windows.Forms.Padding(3);
			this.editTablesTabPage.Size = new System.Drawing.Size(887, 580);
			this.editTablesTabPage.TabIndex = 2;
			this.editTablesTabPage.Text = "STEP 1: Edit tables";
			this.editTablesTabPage.UseVisualStyleBackColor = true;
			// 
			// _editTablesTabContainer
			// 
			this._editTablesTabContainer.Dock = System.Windows.Forms.DockStyle.Fill;
			this._editTablesTabContainer.ItemSize = new System.Drawing.Size(62, 30);
			this._editTablesTabContainer.Location = new System.Drawing.Point(3, 3);
			this._editTablesTabContainer.Name = "_editTablesTabContainer";
			this._editTablesTabContainer.SelectedIndex = 0;
			this._editTablesTabContainer.Size = new System.Drawing.Size(881, 574);
			this._editTablesTabContainer.TabIndex = 0;
			// 
			// prepareTransferTabPage
			// 
			this.prepareTransferTabPage.Controls.Add(_btnTransferAll);
			this.prepareTransferTabPage.Controls.Add(this._transferTablesTabContainer);
			this.prepareTransferTabPage.Location = new System.Drawing.Point(4, 34);
			this.prepareTransferTabPage.Name = "prepareTransferTabPage";
			this.prepareTransferTabPage.Padding = new System.Windows.Forms.Padding(3);
			this.prepareTransferTabPage.Size = new System.Drawing.Size(887, 580);
			this.prepareTransferTabPage.TabIndex = 0;
			this.prepareTransferTabPage.Text = "STEP 2: Select items for transfer";
			this.prepareTransferTabPage.UseVisualStyleBackColor = true;
			// 
			// _btnTransferAll
			// 
			_btnTransferAll.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Right))));
			_btnTransferAll.Location = new System.Drawing.Point(681, 542);
			_btnTransferAll.Name = "_btnTransferAll";
			_btnTransferAll.Size = new System.Drawing.Size(202, 34);
			_btnTransferAll.TabIndex = 2;
			_btnTransferAll.Text = "Transfer all items / all tables";
			_btnTransferAll.UseVisualStyleBackColor = true;
			_btnTransferAll.Click += new EventHandler(TransferAll_Click);
			// 
			// _transferTablesTabContainer
			// 
			this._transferTablesTabContainer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
									| System.Windows.Forms.AnchorStyles.Left)
									| System.Windows.Forms.AnchorStyles.Right)));
			this._transferTablesTabContainer.ItemSize = new System.Drawing.Size(62, 30);
			this._transferTablesTabContainer.Location = new System.Drawing.Point(3, 3);
			this._transferTablesTabContainer.Name = "_transferTablesTabContainer";
			this._transferTablesTabContainer.SelectedIndex = 0;
			this._transferTablesTabContainer.Size = new System.Drawing.Size(881, 535);
			this._transferTablesTabContainer.TabIndex = 1;
			// 
			// simpleTransferTables
			// 
			simpleTransferTables.Controls.Add(_tableTransferProgressView);
			simpleTransferTables.Location = new System.Drawing.Point(4, 34);
			simpleTransferTables.Name = "simpleTransferTables";
			simpleTransferTables.Padding = new System.Windows.Forms.Padding(3);
			simpleTransferTables.Size = new System.Drawing.Size(887, 580);
			simpleTransferTables.TabIndex = 3;
			simpleTransferTables.Text = "STEP 3. Transfer to device";
			simpleTransferTables.UseVisualStyleBackColor = true;
			// 
			// _tableTransferProgressView
			// 
			_tableTransferProgressView.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.None)));
			_tableTransferProgressView.ButtonStartFromDeviceImage = ((System.Drawing.Bitmap)
							(resources.GetObject("_tableTransferProgressView.ButtonStartFromDeviceImage")));
			_tableTransferProgressView.ButtonStartToDeviceImage = ((System.Drawing.Bitmap)
							(resources.GetObject("_tableTransferProgressView.ButtonStartToDeviceImage")));
			_tableTransferProgressView.ButtonStartTransferFromDeviceText = "Start transfer from device";
			_tableTransferProgressView.ButtonStartTransferToDeviceText = "Start transfer to device";
			_tableTransferProgressView.ButtonStopImage = ((System.Drawing.Bitmap)
							(resources.GetObject("_tableTransferProgressView.ButtonStopImage")));
			_tableTransferProgressView.ButtonStopTransferText = "Cancel transfer";
			_tableTransferProgressView.IsButtonVisible = false;
			_tableTransferProgressView.Location = new System.Drawing.Point(163, 167);
			_tableTransferProgressView.Name = "_tableTransferProgressView";
			_tableTransferProgressView.NotReadyToStartText = "Device is disconnected. Please plug the device into your PC using the provided USB cable.";
			_tableTransferProgressView.Ready = false;
			_tableTransferProgressView.ReadyToStartText = "Device is connected. Click the button below to transfer the data.";
			_tableTransferProgressView.Size = new System.Drawing.Size(568, 205);
			_tableTransferProgressView.TabIndex = 0;
			_tableTransferProgressView.TransferActive = false;
			_tableTransferProgressView.TransferDeviceToPC = false;
			_tableTransferProgressView.TransferFromDeviceInProgress = "Please wait while the data is downloaded from the device.";
			_tableTransferProgressView.TransferToDeviceInProgress = "Please wait while the data is transferred to your device.";
			_tableTransferProgressView.StartButtonClicked += new EventHandler(BtnStart_Click);
			// 
			// advancedTransferTables
			// 
			advancedTransferTables.Controls.Add(_tbLog);
			advancedTransferTables.Controls.Add(label1);
			advancedTransferTables.Controls.Add(_cbAutoScroll);
			advancedTransferTables.Controls.Add(_transferProgressBar);
			advancedTransferTables.Controls.Add(_btnStart);
			advancedTransferTables.Controls.Add(_groupBox1);
			advancedTransferTables.Location = new System.Drawing.Point(4, 34);
			advancedTransferTables.Name = "advancedTransferTables";
			advancedTransferTables.Padding = new System.Windows.Forms.Padding(3);
			advancedTransferTables.Size = new System.Drawing.Size(901, 624);
			advancedTransferTables.TabIndex = 1;
			advancedTransferTables.Text = "[Troubleshooting mode]";
			advancedTransferTables.UseVisualStyleBackColor = true;
			// 
			// _tbLog
			// 
			_tbLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
												 | System.Windows.Forms.AnchorStyles.Left)
												 | System.Windows.Forms.AnchorStyles.Right)));
			_tbLog.BackColor = System.Drawing.Color.GhostWhite;
			_tbLog.BorderStyle = System.Windows.Forms.BorderStyle.None;
			_tbLog.ForeColor = System.Drawing.Color.SteelBlue;
			_tbLog.Location = new System.Drawing.Point(343, 48);
			_tbLog.Name = "_tbLog";
			_tbLog.Size = new System.Drawing.Size(523, 552);
			_tbLog.TabIndex = 20;
			_tbLog.Text = "";
			// 
			// label1
			// 
			label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			label1.ForeColor = System.Drawing.Color.DarkRed;
			label1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			label1.Location = new System.Drawing.Point(10, 529);
			label1.Name = "label1";
			label1.Size = new System.Drawing.Size(317, 71);
			label1.TabIndex = 10;
			label1.Text = "PLEASE NOTE: This page should be used only for troubleshooting. Modifying the conn" +
							"ection parameters might prevent this tool from connecting to the device.";
			label1.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// _cbAutoScroll
			// 
			_cbAutoScroll.AutoSize = true;
			_cbAutoScroll.Checked = true;
			_cbAutoScroll.CheckState = System.Windows.Forms.CheckState.Checked;
			_cbAutoScroll.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			_cbAutoScroll.Location = new System.Drawing.Point(343, 20);
			_cbAutoScroll.Name = "_cbAutoScroll";
			_cbAutoScroll.Size = new System.Drawing.Size(150, 22);
			_cbAutoScroll.TabIndex = 9;
			_cbAutoScroll.Text = "Auto scroll to last line";
			_cbAutoScroll.UseVisualStyleBackColor = true;
			_cbAutoScroll.CheckedChanged += new System.EventHandler(_cbAutoScroll_CheckedChanged);
			// 
			// _transferProgressBar
			// 
			_transferProgressBar.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			_transferProgressBar.Location = new System.Drawing.Point(13, 216);
			_transferProgressBar.Name = "_transferProgressBar";
			_transferProgressBar.Size = new System.Drawing.Size(315, 25);
			_transferProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
			_transferProgressBar.TabIndex = 7;
			_transferProgressBar.Visible = false;
			// 
			// _btnStart
			// 
			_btnStart.Font = new System.Drawing.Font("Trebuchet MS", 9.75F);
			_btnStart.Image = Resources.Start_64;
			_btnStart.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
			_btnStart.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			_btnStart.Location = new System.Drawing.Point(13, 157);
			_btnStart.Name = "_btnStart";
			_btnStart.Size = new System.Drawing.Size(316, 53);
			_btnStart.TabIndex = 6;
			_btnStart.Text = " Start transfer to device";
			_btnStart.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
			_btnStart.UseVisualStyleBackColor = true;
			_btnStart.Click += BtnStart_Click;
			// 
			// _groupBox1
			// 
			_groupBox1.Controls.Add(_lblConn);
			_groupBox1.Controls.Add(_tbTcpPort);
			_groupBox1.Controls.Add(_cmbConnType);
			_groupBox1.Controls.Add(_lblBaud);
			_groupBox1.Controls.Add(_cmbPortName);
			_groupBox1.Controls.Add(_lblPort);
			_groupBox1.Controls.Add(_cmbBaudRate);
			_groupBox1.Location = new System.Drawing.Point(13, 13);
			_groupBox1.Name = "_groupBox1";
			_groupBox1.Size = new System.Drawing.Size(316, 136);
			_groupBox1.TabIndex = 5;
			_groupBox1.TabStop = false;
			_groupBox1.Text = "Connection parameters";
			// 
			// _lblConn
			// 
			_lblConn.AutoSize = true;
			_lblConn.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			_lblConn.Location = new System.Drawing.Point(15, 29);
			_lblConn.Name = "_lblConn";
			_lblConn.Size = new System.Drawing.Size(106, 18);
			_lblConn.TabIndex = 2;
			_lblConn.Text = "Connection Type:";
			// 
			// _tbTcpPort
			// 
			_tbTcpPort.Location = new System.Drawing.Point(133, 61);
			_tbTcpPort.MaxLength = 5;
			_tbTcpPort.Name = "_tbTcpPort";
			_tbTcpPort.Size = new System.Drawing.Size(163, 21);
			_tbTcpPort.TabIndex = 3;
			// 
			// _cmbConnType
			// 
			_cmbConnType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			_cmbConnType.FormattingEnabled = true;
			_cmbConnType.Location = new System.Drawing.Point(133, 26);
			_cmbConnType.Name = "_cmbConnType";
			_cmbConnType.Size = new System.Drawing.Size(163, 26);
			_cmbConnType.TabIndex = 0;
			// 
			// _lblBaud
			// 
			_lblBaud.AutoSize = true;
			_lblBaud.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			_lblBaud.Location = new System.Drawing.Point(15, 95);
			_lblBaud.Name = "_lblBaud";
			_lblBaud.Size = new System.Drawing.Size(68, 18);
			_lblBaud.TabIndex = 2;
			_lblBaud.Text = "Baud Rate:";
			// 
			// _cmbPortName
			// 
			_cmbPortName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			_cmbPortName.FormattingEnabled = true;
			_cmbPortName.Location = new System.Drawing.Point(133, 59);
			_cmbPortName.Name = "_cmbPortName";
			_cmbPortName.Size = new System.Drawing.Size(163, 26);
			_cmbPortName.TabIndex = 0;
			// 
			// _lblPort
			// 
			_lblPort.AutoSize = true;
			_lblPort.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			_lblPort.Location = new System.Drawing.Point(15, 62);
			_lblPort.Name = "_lblPort";
			_lblPort.Size = new System.Drawing.Size(94, 18);
			_lblPort.TabIndex = 2;
			_lblPort.Text = "Port Name/No.:";
			// 
			// _cmbBaudRate
			// 
			_cmbBaudRate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			_cmbBaudRate.FormattingEnabled = true;
			_cmbBaudRate.Location = new System.Drawing.Point(133, 92);
			_cmbBaudRate.Name = "_cmbBaudRate";
			_cmbBaudRate.Size = new System.Drawing.Size(163, 26);
			_cmbBaudRate.TabIndex = 0;
			// 
			// _mainMenu
			// 
			_mainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
						_optionsToolStripMenuItem,
            this.aboutToolStripMenuItem});
			_mainMenu.Location = new System.Drawing.Point(0, 0);
			_mainMenu.Name = "_mainMenu";
			_mainMenu.Size = new System.Drawing.Size(916, 24);
			_mainMenu.TabIndex = 2;
			_mainMenu.Text = "menuStrip1";
			// 
			// fileToolStripMenuItem
			// 
			fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            newToolStripMenuItem,
						openToolStripMenuItem,
						toolStripMenuItem1,
						saveToolStripMenuItem,
						saveAsToolStripMenuItem,
						toolStripMenuItem2,
						exitToolStripMenuItem});
			fileToolStripMenuItem.Name = "fileToolStripMenuItem";
			fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
			fileToolStripMenuItem.Text = "&File";
			// 
			// newToolStripMenuItem
			// 
			newToolStripMenuItem.Image = ((System.Drawing.Image)(Resources.Menu_newHS));
			newToolStripMenuItem.Name = "newToolStripMenuItem";
			newToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.N)));
			newToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
			newToolStripMenuItem.Text = "&New";
			newToolStripMenuItem.Click += new EventHandler(newToolStripMenuItem_Click);
			// 
			// openToolStripMenuItem
			// 
			openToolStripMenuItem.Image = ((System.Drawing.Image)(Resources.Menu_openHS));
			openToolStripMenuItem.Name = "openToolStripMenuItem";
			openToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.O)));
			openToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
			openToolStripMenuItem.Text = "&Open";
			openToolStripMenuItem.Click += new EventHandler(openToolStripMenuItem_Click);
			// 
			// toolStripMenuItem1
			// 
			toolStripMenuItem1.Name = "toolStripMenuItem1";
			toolStripMenuItem1.Size = new System.Drawing.Size(177, 6);
			// 
			// saveToolStripMenuItem
			// 
			saveToolStripMenuItem.Image = ((System.Drawing.Image)(Resources.Menu_saveHS));
			saveToolStripMenuItem.Name = "saveToolStripMenuItem";
			saveToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S)));
			saveToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
			saveToolStripMenuItem.Text = "&Save";
			saveToolStripMenuItem.Click += new EventHandler(saveToolStripMenuItem_Click);
			// 
			// saveAsToolStripMenuItem
			// 
			saveAsToolStripMenuItem.Name = "saveAsToolStripMenuItem";
			saveAsToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.F12)));
			saveAsToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
			saveAsToolStripMenuItem.Text = "Save &As";
			saveAsToolStripMenuItem.Click += new EventHandler(saveAsToolStripMenuItem_Click);
			// 
			// toolStripMenuItem2
			// 
			toolStripMenuItem2.Name = "toolStripMenuItem2";
			toolStripMenuItem2.Size = new System.Drawing.Size(177, 6);
			// 
			// exitToolStripMenuItem
			// 
			exitToolStripMenuItem.Image = ((System.Drawing.Image)(Resources.Menu_deleteHS));
			exitToolStripMenuItem.Name = "exitToolStripMenuItem";
			exitToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.F4)));
			exitToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
			exitToolStripMenuItem.Text = "&Exit";
			exitToolStripMenuItem.Click += new EventHandler(exitToolStripMenuItem_Click);
			// 
			// optionsToolStripMenuItem
			// 
			_optionsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            _troubleshootingModeToolStripMenuItem,
						openFolderContainingTablesToolStripMenuItem});
			_optionsToolStripMenuItem.Name = "_optionsToolStripMenuItem";
			_optionsToolStripMenuItem.Size = new System.Drawing.Size(61, 20);
			_optionsToolStripMenuItem.Text = "&Options";
			// 
			// _troubleshootingModeToolStripMenuItem
			// 
			_troubleshootingModeToolStripMenuItem.Name = "_troubleshootingModeToolStripMenuItem";
			_troubleshootingModeToolStripMenuItem.Size = new System.Drawing.Size(304, 22);
			_troubleshootingModeToolStripMenuItem.Text = "Enable &troubleshooting mode";
			_troubleshootingModeToolStripMenuItem.Click += new EventHandler(enableTroubleshootingModeToolStripMenuItem_Click);
			// 
			// openFolderContainingTablesToolStripMenuItem
			// 
			openFolderContainingTablesToolStripMenuItem.Image = ((System.Drawing.Image)(Resources.Menu_openHS));
			openFolderContainingTablesToolStripMenuItem.Name = "openFolderContainingTablesToolStripMenuItem";
			openFolderContainingTablesToolStripMenuItem.Size = new System.Drawing.Size(304, 22);
			openFolderContainingTablesToolStripMenuItem.Text = "Browse to the &folder where tables are stored";
			openFolderContainingTablesToolStripMenuItem.Click += new EventHandler(openFolderContainingTablesToolStripMenuItem_Click);
			// 
			// aboutToolStripMenuItem
			// 
			aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
			aboutToolStripMenuItem.Size = new System.Drawing.Size(52, 20);
			aboutToolStripMenuItem.Text = "&About";
			aboutToolStripMenuItem.Click += new System.EventHandler(aboutToolStripMenuItem_Click);
			// 
			// mainTabContainer
			// 
			_mainTabContainer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
									| System.Windows.Forms.AnchorStyles.Left)
									| System.Windows.Forms.AnchorStyles.Right)));
			_mainTabContainer.Controls.Add(_tablesTab);
			_mainTabContainer.Controls.Add(advancedTransferTables);
			_mainTabContainer.ItemSize = new System.Drawing.Size(62, 30);
			_mainTabContainer.Location = new System.Drawing.Point(4, 29);
			_mainTabContainer.Name = "_mainTabContainer";
			_mainTabContainer.SelectedIndex = 0;
			_mainTabContainer.Size = new System.Drawing.Size(909, 662);
			_mainTabContainer.TabIndex = 3;
			// 
			// tablesTab
			// 
			_tablesTab.Controls.Add(_tableStepsTabContainer);
			_tablesTab.Location = new Point(4, 34);
			_tablesTab.Name = "_tablesTab";
			_tablesTab.Padding = new Padding(3);
			_tablesTab.Size = new Size(901, 624);
			_tablesTab.TabIndex = 1;
			_tablesTab.Text = "Tables";
			_tablesTab.UseVisualStyleBackColor = true;
			// 
			// EditTablesForm
			// 
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			ClientSize = new System.Drawing.Size(916, 694);
			Controls.Add(_mainTabContainer);
			Controls.Add(_mainMenu);
			Font = new System.Drawing.Font("Trebuchet MS", 9F);
			Icon = Resources.ApplicationIcon;
			MinimumSize = new System.Drawing.Size(400, 300);
			Name = "EditTablesForm";
			StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			Text = "OBTAREL Welding Monitor [Table editor tool v{0}]";
			Load += new EventHandler(MainForm_Load);
			_tableStepsTabContainer.ResumeLayout(false);
			this.editTablesTabPage.ResumeLayout(false);
			this.prepareTransferTabPage.ResumeLayout(false);
			this.simpleTransferTables.ResumeLayout(false);
			advancedTransferTables.ResumeLayout(false);
			advancedTransferTables.PerformLayout();
			_groupBox1.ResumeLayout(false);
			_groupBox1.PerformLayout();
			_mainMenu.ResumeLayout(false);
			_mainMenu.PerformLayout();
			_mainTabContainer.ResumeLayout(false);
			_tablesTab.ResumeLayout(false);
			ResumeLayout(false);
			PerformLayout();
		}

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.TabControl _tableStepsTabContainer;
		private System.Windows.Forms.TabPage prepareTransferTabPage;
		private System.Windows.Forms.TabPage advancedTransferTables;
		private System.Windows.Forms.MenuStrip _mainMenu;
		private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem newToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem openToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem saveToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem saveAsToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
		private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
		private System.Windows.Forms.TabPage editTablesTabPage;
		private System.Windows.Forms.TabControl _editTablesTabContainer;
		private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
		/// <summary>
		/// Its tab pages are added in Tables.AllTables order, and several methods index them by
		/// table position.
		/// </summary>
		private System.Windows.Forms.TabControl _transferTablesTabContainer;
		private System.Windows.Forms.GroupBox _groupBox1;
		private System.Windows.Forms.Label _lblConn;
		private System.Windows.Forms.TextBox _tbTcpPort;
		private System.Windows.Forms.ComboBox _cmbConnType;
		private System.Windows.Forms.Label _lblBaud;
		private System.Windows.Forms.ComboBox _cmbPortName;
		private System.Windows.Forms.Label _lblPort;
		private System.Windows.Forms.ComboBox _cmbBaudRate;
		private System.Windows.Forms.ProgressBar _transferProgressBar;
		private System.Windows.Forms.Button _btnStart;
		private System.Windows.Forms.CheckBox _cbAutoScroll;
		private System.Windows.Forms.TabPage simpleTransferTables;
		private System.Windows.Forms.ToolStripMenuItem _optionsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem _troubleshootingModeToolStripMenuItem;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TabControl _mainTabContainer;
		private System.Windows.Forms.TabPage _tablesTab;
		/// <summary>
		/// The step 3 view, whose start button is wired to the same BtnStart_Click handler as the
		/// troubleshooting page's button.
		/// </summary>
		private Controls.TransferControlView _tableTransferProgressView;
		/// <summary>
		/// Receives log output through NewLogsAvailable and is trimmed when it exceeds
		/// LogBufferSize.
		/// </summary>
		private System.Windows.Forms.RichTextBox _tbLog;
		private System.Windows.Forms.ToolStripMenuItem openFolderContainingTablesToolStripMenuItem;
		private System.Windows.Forms.Button _btnTransferAll;
	}
}
