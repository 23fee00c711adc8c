namespace Obtarel.Weld.Configurator.Controls
{
    partial class TransferProgressView
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TransferProgressView));
            this._linkStatus = new Obtarel.WinForms.Controls.LinkStatusImage();
            this._devicePicture = new System.Windows.Forms.PictureBox();
            this._pcPicture = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this._devicePicture)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._pcPicture)).BeginInit();
            this.SuspendLayout();
            // 
            // _linkStatus
            // 
            this._linkStatus.Anchor = System.Windows.Forms.AnchorStyles.None;
            this._linkStatus.BackColor = System.Drawing.Color.Transparent;
            this._linkStatus.Location = new System.Drawing.Point(135, 38);
            this._linkStatus.Name = "_linkStatus";
            this._linkStatus.Size = new System.Drawing.Size(314, 47);
            this._linkStatus.Status = Obtarel.WinForms.Controls.LinkStatusImage.LinkStatus.Inactive;
            this._linkStatus.TabIndex = 18;
            this._linkStatus.Text = "linkStatusImage1";
            // 
            // _devicePicture
            // 
            this._devicePicture.Anchor = System.Windows.Forms.AnchorStyles.None;
            this._devicePicture.Image = Obtarel.Weld.Configurator.Properties.Resources.ObtarelWeldDeviceDisconnected;
            this._devicePicture.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this._devicePicture.Location = new System.Drawing.Point(459, 14);
            this._devicePicture.Name = "_devicePicture";
            this._devicePicture.Size = new System.Drawing.Size(100, 91);
            this._devicePicture.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this._devicePicture.TabIndex = 15;
            this._devicePicture.TabStop = false;
            // 
            // _pcPicture
            // 
            this._pcPicture.Anchor = System.Windows.Forms.AnchorStyles.None;
            this._pcPicture.Image = ((System.Drawing.Image)(resources.GetObject("_pcPicture.Image")));
            this._pcPicture.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this._pcPicture.Location = new System.Drawing.Point(6, 4);
            this._pcPicture.Name = "_pcPicture";
            this._pcPicture.Size = new System.Drawing.Size(126, 114);
            this._pcPicture.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this._pcPicture.TabIndex = 16;
            this._pcPicture.TabStop = false;
            // 
            // TransferProgressView
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add(this._linkStatus);
            this.Controls.Add(this._devicePicture);
            this.Controls.Add(this._pcPicture);
            this.Name = "TransferProgressView";
            this.Size = new System.Drawing.Size(565, 123);
            ((System.ComponentModel.ISupportInitialize)(this._devicePicture)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._pcPicture)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private Obtarel.WinForms.Controls.LinkStatusImage _linkStatus;
        private System.Windows.Forms.PictureBox _devicePicture;
        private System.Windows.Forms.PictureBox _pcPicture;
    }
}
