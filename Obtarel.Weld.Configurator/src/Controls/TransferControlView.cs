/*
 * Drives the transfer panel from two flags, Ready and TransferActive, plus the TransferDeviceToPC
 * direction, and mirrors them onto the start/stop button, the status label and the embedded
 * TransferProgressView. Every refresh method moves itself onto the UI thread with Invoke, so the
 * owner may set these flags from a worker thread, which then blocks until the update is done. The
 * button only raises StartButtonClicked; the owner decides whether to start or stop and reports
 * back through TransferActive.
 */
using System;
using Obtarel.Weld.Configurator.Properties;

namespace Obtarel.Weld.Configurator.Controls {

    public partial class TransferControlView : System.Windows.Forms.UserControl {

        public TransferControlView() {
            InitializeComponent();

            ReadyToStartText = Resources.ReadyToStartTransfer;
            NotReadyToStartText = Resources.NotReadyToStartTransfer;
            TransferFromDeviceInProgress = Resources.TransferFromDeviceInProgress;
            TransferToDeviceInProgress = Resources.TransferToDeviceInProgress;
            ButtonStartTransferToDeviceText = Resources.StartTransfer;
            ButtonStartTransferFromDeviceText = Resources.StartDownload;
            ButtonStopTransferText = Resources.StopTransfer;
            ButtonStartToDeviceImage = Resources.Start_64;
            ButtonStartFromDeviceImage = Resources.Start_Right_64;
            ButtonStopImage = Resources.Cancel_64;
            // Both values equal the field defaults, so these setters return early; the
            // RefreshStatus call below is what first applies the not-ready text and the to-device
            // start button.
            TransferDeviceToPC = false;
            Ready = false;
            RefreshStatus();
        }

        public string ReadyToStartText { get; set; }
        public string NotReadyToStartText { get; set; }
        public string TransferFromDeviceInProgress { get; set; }
        public string TransferToDeviceInProgress { get; set; }
        public string ButtonStartTransferToDeviceText { get; set; }
        public string ButtonStartTransferFromDeviceText { get; set; }
        public string ButtonStopTransferText { get; set; }
        public System.Drawing.Bitmap ButtonStartToDeviceImage { get; set; }
        public System.Drawing.Bitmap ButtonStartFromDeviceImage { get; set; }
        public System.Drawing.Bitmap ButtonStopImage { get; set; }

        public void RefreshStatus() {
            RefreshTransferStatus();
            RefreshReadyStatus();
        }

        bool _transferDeviceToPC = false;
        public bool TransferDeviceToPC { get => _transferDeviceToPC; set {
            if (_transferDeviceToPC == value) {
                return;
            }

            _transferDeviceToPC = value;
            // The progress view's setter also clears its own Ready flag; when no transfer is
            // active, the refresh below reaches RefreshReadyStatus through StopTransfer and
            // restores that flag from _isReady.
            _progressView.TransferDeviceToPC = value;

            RefreshTransferStatus();
        } }

        bool _transferActive = false;
        public bool TransferActive { get => _transferActive; set {
            if (_transferActive == value) {
                return;
            }

            _transferActive = value;
            RefreshTransferStatus();
        } }

        void RefreshTransferStatus() {

            if (InvokeRequired) {
                Invoke(new Action(RefreshTransferStatus));
                return;
            }

            // The active flag picks the button face and the link animation; the public
            // StartTransfer and StopTransfer can also be called directly without changing
            // _transferActive.
            if (_transferActive) {
                StartTransfer();
            } else {
                StopTransfer();
            }

        }

        public bool IsButtonVisible { get => _btnStartSimple.Visible; set => _btnStartSimple.Visible = value; }

        void RefreshReadyStatus() {

            if (InvokeRequired) {
                Invoke(new Action(RefreshReadyStatus));
                return;
            }

            // Button enabled state and the device picture follow _isReady, and so do the label
            // text and colour while no transfer is active; for example, ready gives an enabled
            // button and the ready text in dark green.
            _btnStartSimple.Enabled = _isReady;
            if (!_transferActive) {
                _lblSimpleStatusInfo.Text = _isReady ? ReadyToStartText : NotReadyToStartText;
                _lblSimpleStatusInfo.ForeColor = _isReady ? System.Drawing.Color.DarkGreen : System.Drawing.Color.DarkRed;
            }
            _progressView.Ready = _isReady;
        }

        public void StartTransfer() {

            if (InvokeRequired) {
                Invoke(new Action(StartTransfer));
                return;
            }

            _btnStartSimple.Image = ButtonStopImage;
            _btnStartSimple.Text = " " + ButtonStopTransferText;
            // Direction picks the in-progress text: device-to-PC shows
            // TransferFromDeviceInProgress, otherwise TransferToDeviceInProgress.
            _lblSimpleStatusInfo.Text = TransferDeviceToPC ? TransferFromDeviceInProgress : TransferToDeviceInProgress;
            _progressView.StartTransfer();
        }

        public void StopTransfer() {

            if (InvokeRequired) {
                Invoke(new Action(StopTransfer));
                return;
            }

            _btnStartSimple.Image = TransferDeviceToPC ? ButtonStartFromDeviceImage : ButtonStartToDeviceImage;
            _btnStartSimple.Text = " " + (TransferDeviceToPC ? ButtonStartTransferFromDeviceText : ButtonStartTransferToDeviceText);

            // RefreshReadyStatus below replaces this with the ready or not-ready text and colour,
            // so the label ends up matching _isReady.
            _lblSimpleStatusInfo.Text = ReadyToStartText;
            _progressView.StopTransfer();
            RefreshReadyStatus();
        }

        public void SetStatusText(string msg) {

            if (InvokeRequired) {
                Invoke(new Action<string>(SetStatusText), msg);
                return;
            }

            // Overwrites whatever status text is showing; the next ready, start or stop refresh
            // replaces it again.
            _lblSimpleStatusInfo.Text = msg;
        }

        bool _isReady;
        public bool Ready {
            get => _isReady;
            set {
                if (_isReady == value) {
                    return;
                }
                _isReady = value;
                RefreshReadyStatus();
            }
        }

        private void BtnStartStop_Click(object sender, EventArgs e) {
            StartButtonClicked?.Invoke(this, e);
        }

        public event EventHandler StartButtonClicked;
    }
}
