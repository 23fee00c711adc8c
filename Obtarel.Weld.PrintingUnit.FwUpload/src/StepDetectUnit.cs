/*
 * A wizard step control that finds printing units by UDP broadcast ping, lists each one as it
 * answers, and reports the unit the user picks. OnShown clears the selection and the list, opens a
 * fresh broadcast port and starts the ping procedure without blocking. OnHidden cancels that
 * procedure. Each answering unit is added to the list on the UI thread, and the first one is
 * selected automatically. A selection change raises SelectedUnitChanged, and a double-click on a
 * unit raises UnitDoubleClicked. A port provider exists only for the length of one ping run.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using log4net;
using Obtarel.Async;
using Obtarel.Collections;
using Obtarel.Connections.PortProviders;
using Obtarel.Core;
using Obtarel.Weld.Communication;
using Obtarel.Weld.Entities;
using Obtarel.Weld.PrintingUnit.FwUpload.Procedures;
using Obtarel.WinForms.Forms;
using Localization = Obtarel.Weld.Communication.Localization;

namespace Obtarel.Weld.PrintingUnit.FwUpload
{
	public class StepDetectUnit : UserControl
	{
        #region Fields

        private IPortProvider _portProvider;
	    /// <summary>
	    /// Holds the procedure from the latest ping run so that StopPinging and Dispose can cancel
	    /// it.
	    /// </summary>
	    private ICancellable _currentWorker;
        /// <summary>
        /// Snapshot of every unit in the last run's final result, written to the log after the run.
        /// </summary>
        private IIndexable<PrinterUnitInfo> _printers;        
        private PrinterUnitInfo _selectedUnit;
        private IContainer components;
        private Label lblMessage;
        private Label lblTitle;
        private PictureBox pictureBox3;
        private ProgressBar uxWait;            
        private ListView _unitListView;
        private ColumnHeader unitName;
	    private ColumnHeader serialNo;
	    private ColumnHeader bootFwBuild;
	    private Label label1;
	    private ColumnHeader fwBuild;

	    #endregion
        #region Constructors & Destructors

        public StepDetectUnit()
		{
		    this.Font = System.Drawing.SystemFonts.MessageBoxFont;
            InitializeComponent();

            lblTitle.Font = Fonts.Title;
            // Text is the system size plus 1, so subtracting 1 gives the system size again. For a
            // 9 pt message-box font, Text is 10 pt and this label is 9 pt.
            lblMessage.Font = new System.Drawing.Font(Fonts.Text.FontFamily, Fonts.Text.Size - 1F, System.Drawing.FontStyle.Regular);
		}

        #endregion
        #region Methods

        public void OnShown()
        {
            // Clearing the selection first raises SelectedUnitChanged if a unit was chosen, so
            // listeners see no unit while the new search runs.
            SelectedUnit = null;
            _unitListView.Items.Clear();
            StartPinging();
        }

        public void OnHidden()
        {
            StopPinging();
        }

        private void StopPinging()
        {
            if (_currentWorker != null)
                _currentWorker.Cancel();
        }

	    private void StartPinging()
	    {
	        // Any earlier provider is disposed before a new one is created, so only one broadcast
	        // port is open at a time.
	        CloseCurrentPortProvider();
            // RunPingingProcedure is async void, so exceptions it raises go to the UI
            // synchronization context instead of this catch. The handler therefore deals with
            // failures while creating the port.
            try
	        {
                CreateNewPortProvider();
                RunPingingProcedure();
	        }
	        catch (Exception e)
	        {
			    Log.Error(e);
	            ErrorMessageForm.Show(Resource.ErrorWhileOpeningPort, Resource.ErrorWhileOpeningPortMessage + " " + e.Message, e.ToString());
            }
        }

        private void CreateNewPortProvider()
        {
            // The broadcast port number comes from the settings loaded when the form built its
            // steps manager.
            _portProvider = PortProviderFactory.GetPortProvider(Obtarel.Connections.Ports.PortType.UdpBroadcast,
                SettingsHelper<Settings>.Current.UdpBroadcastDefaultPort.ToString(), "");
        }

        private void CloseCurrentPortProvider()
        {
            if (_portProvider != null)
            {
                _portProvider.Dispose();
                _portProvider = null;
            }
        }

        /// <summary>
        /// Shows the wait bar, collects responders through NewUnitResponded until the procedure's
        /// result arrives, logs them, shows an error for any outcome other than Ok or Cancelled,
        /// then hides the bar and releases the port.
        /// </summary>
        private async void RunPingingProcedure()
	    {
            Log.Info("Pinging printers...");
            GuiStateStarted();
            using (var proc = new PrinterUnitPingProcedure(_portProvider, 2000, 100))
            {
                _currentWorker = proc;

                proc.NewUnitResponded += OnNewUnitFound;
                var result = await proc.GetResultAsync();
                // The handler is detached before the using block disposes the procedure.
                proc.NewUnitResponded -= OnNewUnitFound;
                // The control may have been disposed while awaiting, so the method returns before
                // touching its child controls.
                if (Disposing || IsDisposed)
                    return;

                if (result.Value != null)
                {
                    // When the result carries no list, _printers keeps the value from the previous
                    // run.
                    _printers = result.Value.ToArray().AsIndexable();
                    Log.Info("Connected units:");
                    foreach (var x in _printers)
                        Log.Info(" - unit " + x.ToString());
                }

                Log.Info("Pinging procedure finished with result: " + result.Type.ToString());
                // A Cancelled result, caused by StopPinging or Dispose, shows no error, just as Ok
                // does.
                if (result.Type != PRType.Ok && result.Type != PRType.Cancelled)
                {
                    var dt = new Localization().GetProcedureResult(result.Type, result.ErrorInfo);
                    ErrorMessageForm.Show("Unable to detect any printing units: " + dt.Title, dt.Message, result.ErrorInfo.GetDescription());
                }
            }

            GuiStateFinished();

            CloseCurrentPortProvider();
        }

        private void OnNewUnitFound(PrinterUnitInfo unit)
        {
            // NewUnitResponded may fire off the UI thread. Invoke re-enters this method on the UI
            // thread and waits for it to finish.
            if (InvokeRequired)
            {
                Invoke(new Action<PrinterUnitInfo>(OnNewUnitFound), unit);
                return;
            }

            Log.Info("Unit responded to ping: [ {0} ]".FormatWith(unit.ToString()));
            var item = new ListViewItem(new string[] {
                "SWPU v1.0",
                unit.SerialNumber,
                "v1.0." + unit.GetFullVersionString(),
                "rev." + unit.BootloaderFW }, 0)
            {
                Tag = unit
            };
            _unitListView.Items.Add(item);

            // Only the first responder is focused and selected. That fires SelectedIndexChanged,
            // which sets SelectedUnit.
            if (_unitListView.Items.Count == 1)
            {
                _unitListView.Focus();
                _unitListView.Items[0].Selected = true;
            }
        }

        #endregion
        #region Properties & Events

        public PrinterUnitInfo SelectedUnit
        {
            get { return _selectedUnit; }
            private set
            {
                // Setting the same value again, including null over null, raises no event.
                if (_selectedUnit == value)
                    return;

                _selectedUnit = value;
                OnSelectedUnitChanged();
            }
        }

        protected virtual void OnSelectedUnitChanged()
        {
            var handler = SelectedUnitChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public event EventHandler SelectedUnitChanged;

        #endregion
        #region Helpers

        private void GuiStateStarted()
	    {
            uxWait.Visible = true;
        }

        private void GuiStateFinished()
	    {
            uxWait.Visible = false;
        }

        #region Events

        private void _unitListView_DoubleClick(Object sender, EventArgs e)
        {
            // MultiSelect is off, so at most one item is selected. The unit is read from that
            // item's Tag.
            var selectedItem = _unitListView.SelectedItems.Cast<ListViewItem>().FirstOrDefault();
            SelectedUnit = selectedItem.Coalesce(i => i.Tag as PrinterUnitInfo);
            if (SelectedUnit != null)
            {
                OnUnitDoubleClicked(SelectedUnit);
            }
        }

        protected virtual void OnUnitDoubleClicked(PrinterUnitInfo unit)
        {
            // Callers only reach this with a non-null unit.
            if (UnitDoubleClicked != null)
            {
                UnitDoubleClicked(unit);
            }
        }
        
        public event Action<PrinterUnitInfo> UnitDoubleClicked;

	    private void _unitListView_SelectedIndexChanged(object sender, EventArgs e)
	    {
	        var selectedItem = _unitListView.SelectedItems.Cast<ListViewItem>().FirstOrDefault();
	        SelectedUnit = selectedItem.Coalesce(i => i.Tag as PrinterUnitInfo);
        }

        #endregion
        #endregion


	    protected override void Dispose(bool disposing)
	    {
	        if (disposing)
	        {
	            // Cancelling during disposal is best-effort, so any exception it throws is
	            // ignored.
	            if (_currentWorker != null)
	            {
	                try
	                {
	                    _currentWorker.Cancel();
	                }
	                catch { }
	            }

	            if (components != null)
	            {
	                components.Dispose();
	            }
	        }
	        base.Dispose(disposing);
	    }

	    private void InitializeComponent()
	    {
	        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StepDetectUnit));
	        this.lblMessage = new System.Windows.Forms.Label();
	        this.lblTitle = new System.Windows.Forms.Label();
	        this.pictureBox3 = new System.Windows.Forms.PictureBox();
	        this.uxWait = new System.Windows.Forms.ProgressBar();
	        this._unitListView = new System.Windows.Forms.ListView();
	        this.unitName = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
	        this.serialNo = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
	        this.fwBuild = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
	        this.bootFwBuild = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
	        this.label1 = new System.Windows.Forms.Label();
	        ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
	        this.SuspendLayout();
            // 
            // lblMessage
            // 
	        resources.ApplyResources(this.lblMessage, "lblMessage");
	        this.lblMessage.Name = "lblMessage";
            // 
            // lblTitle
            // 
	        resources.ApplyResources(this.lblTitle, "lblTitle");
	        this.lblTitle.Name = "lblTitle";
            // 
            // pictureBox3
            // 
	        this.pictureBox3.BackColor = System.Drawing.Color.White;
	        this.pictureBox3.Image = global::Obtarel.Weld.PrintingUnit.FwUpload.Resource.ObtarelWeldLogo;
	        resources.ApplyResources(this.pictureBox3, "pictureBox3");
	        this.pictureBox3.Name = "pictureBox3";
	        this.pictureBox3.TabStop = false;
            // 
            // uxWait
            // 
	        resources.ApplyResources(this.uxWait, "uxWait");
	        this.uxWait.MarqueeAnimationSpeed = 75;
	        this.uxWait.Name = "uxWait";
	        this.uxWait.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            // 
            // _unitListView
            // 
	        this._unitListView.Activation = System.Windows.Forms.ItemActivation.OneClick;
	        this._unitListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.unitName,
            this.serialNo,
	        this.fwBuild,
            this.bootFwBuild});
	        this._unitListView.FullRowSelect = true;
	        this._unitListView.GridLines = true;
	        this._unitListView.HideSelection = false;
	        resources.ApplyResources(this._unitListView, "_unitListView");
	        this._unitListView.MultiSelect = false;
	        this._unitListView.Name = "_unitListView";
	        this._unitListView.UseCompatibleStateImageBehavior = false;
	        this._unitListView.View = System.Windows.Forms.View.Details;
	        this._unitListView.SelectedIndexChanged += new System.EventHandler(this._unitListView_SelectedIndexChanged);
	        this._unitListView.DoubleClick += new System.EventHandler(this._unitListView_DoubleClick);
            // 
            // unitName
            // 
	        resources.ApplyResources(this.unitName, "unitName");
            // 
            // serialNo
            // 
	        resources.ApplyResources(this.serialNo, "serialNo");
            // 
            // fwBuild
            // 
	        resources.ApplyResources(this.fwBuild, "fwBuild");
            // 
            // bootFwBuild
            // 
	        resources.ApplyResources(this.bootFwBuild, "bootFwBuild");
            // 
            // label1
            // 
	        resources.ApplyResources(this.label1, "label1");
	        this.label1.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
	        this.label1.Name = "label1";
            // 
            // StepDetectUnit
            // 
	        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
	        this.BackColor = System.Drawing.Color.White;
	        this.Controls.Add(this._unitListView);
	        this.Controls.Add(this.uxWait);
	        this.Controls.Add(this.label1);
	        this.Controls.Add(this.lblMessage);
	        this.Controls.Add(this.lblTitle);
	        this.Controls.Add(this.pictureBox3);
	        this.Name = "StepDetectUnit";
	        resources.ApplyResources(this, "$this");
	        ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
	        this.ResumeLayout(false);
	    }

	    private static readonly ILog Log = LogManager.GetLogger(typeof(StepDetectUnit));
	}
}
