/*
 * Pictures the PC-to-device link: the device image and the link animation follow Ready, and
 * StartTransfer picks a send or receive animation by direction.
 */
using Obtarel.WinForms.Controls;
using System.Drawing;
using Obtarel.Weld.Configurator.Properties;

namespace Obtarel.Weld.Configurator.Controls {
    public partial class TransferProgressView : System.Windows.Forms.UserControl {

        public TransferProgressView() {
            InitializeComponent();
            TransferDeviceToPC = false;
        }

        bool _transferDeviceToPC = false;
        public bool TransferDeviceToPC {
            get => _transferDeviceToPC; set {
                // Order matters: StopTransfer still sees the old Ready, then Ready = false forces
                // the inactive link and the disconnected device image, so every direction change
                // resets readiness.
                _transferDeviceToPC = value;
                StopTransfer();
                Ready = false;
            }
        }

        public void StartTransfer() {
            _linkStatus.Status = TransferDeviceToPC ? LinkStatusImage.LinkStatus.ReceiveData : LinkStatusImage.LinkStatus.SendData;
        }

        public void StopTransfer() {
            _linkStatus.Status = Ready ? LinkStatusImage.LinkStatus.Active : LinkStatusImage.LinkStatus.Inactive;
        }

        bool _isReady;
        public bool Ready {
            get => _isReady;
            set {
                _isReady = value;

                _devicePicture.Image = value ? Resources.ObtarelWeldDevice : Resources.ObtarelWeldDeviceDisconnected;
                _linkStatus.Status = value ? LinkStatusImage.LinkStatus.Active : LinkStatusImage.LinkStatus.Inactive;

                // Refresh repaints at once, so the new image shows even while the UI thread stays
                // busy.
                Refresh();
            }
        }

    }
}
