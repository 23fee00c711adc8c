namespace Obtarel.Weld.Configurator.Controls
{
    partial class TransferControlView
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
            this._lblSimpleStatusInfo = new System.Windows.Forms.Label();
            this._btnStartSimple = new System.Windows.Forms.Button();
            this._progressView = new Obtarel.Weld.Configurator.Controls.TransferProgressView();
            this.SuspendLayout();
            // 
            // _lblSimpleStatusInfo
            // 
            this._lblSimpleStatusInfo.Anchor = System.Windows.Forms.AnchorStyles.None;
            this._lblSimpleStatusInfo.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this._lblSimpleStatusInfo.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this._lblSimpleStatusInfo.Location = new System.Drawing.Point(129, 10);
            this._lblSimpleStatusInfo.Name = "_lblSimpleStatusInfo";
            this._lblSimpleStatusInfo.Size = new System.Drawing.Size(341, 62);
            this._lblSimpleStatusInfo.TabIndex = 17;
            this._lblSimpleStatusInfo.Text = "Status";
            this._lblSimpleStatusInfo.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            // 
            // _btnStartSimple
            // 
            this._btnStartSimple.Anchor = System.Windows.Forms.AnchorStyles.None;
            this._btnStartSimple.Font = new System.Drawing.Font("Trebuchet MS", 9.75F);
            this._btnStartSimple.Image = global::Obtarel.Weld.Configurator.Properties.Resources.Start_64;
            this._btnStartSimple.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this._btnStartSimple.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this._btnStartSimple.Location = new System.Drawing.Point(187, 144);
            this._btnStartSimple.Name = "_btnStartSimple";
            this._btnStartSimple.Size = new System.Drawing.Size(219, 50);
            this._btnStartSimple.TabIndex = 13;
            this._btnStartSimple.Text = " Start transfer to device";
            this._btnStartSimple.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this._btnStartSimple.UseVisualStyleBackColor = true;
            this._btnStartSimple.Click += new System.EventHandler(this.BtnStartStop_Click);
            // 
            // _progressView
            // 
            this._progressView.Anchor = System.Windows.Forms.AnchorStyles.None;
            this._progressView.Location = new System.Drawing.Point(6, 45);
            this._progressView.Name = "_progressView";
            this._progressView.Ready = false;
            this._progressView.Size = new System.Drawing.Size(565, 123);
            this._progressView.TabIndex = 18;
            this._progressView.TransferDeviceToPC = false;
            // 
            // TransferControlView
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add(this._lblSimpleStatusInfo);
            this.Controls.Add(this._btnStartSimple);
            this.Controls.Add(this._progressView);
            this.Name = "TransferControlView";
            this.Size = new System.Drawing.Size(577, 208);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label _lblSimpleStatusInfo;
        private System.Windows.Forms.Button _btnStartSimple;
        private TransferProgressView _progressView;
    }
}
