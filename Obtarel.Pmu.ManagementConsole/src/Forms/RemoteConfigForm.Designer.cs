namespace Obtarel.Pmu.ManagementConsole.Forms
{
    partial class RemoteConfigForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.statusPollTimer = new System.Windows.Forms.Timer(this.components);
            this.btnRead = new System.Windows.Forms.Button();
            this.btnWrite = new System.Windows.Forms.Button();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.lblStatus = new System.Windows.Forms.Label();
            this.lblError = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.remoteCfg = new Obtarel.Pmu.ManagementConsole.Controls.RemoteConfigTabs();
            this.cbAllowAlvedex = new System.Windows.Forms.CheckBox();
            this.lblWarn = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // statusPollTimer
            // 
            this.statusPollTimer.Interval = 1000;
            this.statusPollTimer.Tick += new System.EventHandler(this.statusPollTimer_Tick);
            // 
            // btnRead
            // 
            this.btnRead.Enabled = false;
            this.btnRead.Font = new System.Drawing.Font("Trebuchet MS", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnRead.ForeColor = System.Drawing.Color.DarkGreen;
            this.btnRead.Location = new System.Drawing.Point(646, 12);
            this.btnRead.Name = "btnRead";
            this.btnRead.Size = new System.Drawing.Size(306, 49);
            this.btnRead.TabIndex = 1;
            this.btnRead.Text = "Read Configuration";
            this.btnRead.UseVisualStyleBackColor = true;
            this.btnRead.Click += new System.EventHandler(this.btnRead_Click);
            // 
            // btnWrite
            // 
            this.btnWrite.Enabled = false;
            this.btnWrite.Font = new System.Drawing.Font("Trebuchet MS", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnWrite.ForeColor = System.Drawing.Color.OrangeRed;
            this.btnWrite.Location = new System.Drawing.Point(646, 74);
            this.btnWrite.Name = "btnWrite";
            this.btnWrite.Size = new System.Drawing.Size(306, 49);
            this.btnWrite.TabIndex = 1;
            this.btnWrite.Text = "Write Configuration";
            this.btnWrite.UseVisualStyleBackColor = true;
            this.btnWrite.Click += new System.EventHandler(this.btnWrite_Click);
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(646, 156);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(306, 25);
            this.progressBar.TabIndex = 2;
            this.progressBar.Visible = false;
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new System.Drawing.Point(646, 138);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(47, 16);
            this.lblStatus.TabIndex = 3;
            this.lblStatus.Text = "Status: ";
            this.lblStatus.Visible = false;
            // 
            // lblError
            // 
            this.lblError.AutoSize = true;
            this.lblError.ForeColor = System.Drawing.Color.Maroon;
            this.lblError.Location = new System.Drawing.Point(646, 194);
            this.lblError.Name = "lblError";
            this.lblError.Size = new System.Drawing.Size(47, 16);
            this.lblError.TabIndex = 3;
            this.lblError.Text = "ERROR: ";
            this.lblError.Visible = false;
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.panel1.AutoScroll = true;
            this.panel1.Controls.Add(this.remoteCfg);
            this.panel1.Location = new System.Drawing.Point(3, 3);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(637, 753);
            this.panel1.TabIndex = 4;
            // 
            // remoteCfg
            // 
            this.remoteCfg.AdminMode = true;
            this.remoteCfg.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.remoteCfg.AutoScroll = true;
            this.remoteCfg.DimmedScreen = false;
            this.remoteCfg.Enable3WSettings = false;
            this.remoteCfg.EnableDigitals = true;
            this.remoteCfg.EnableEthernetMedium = false;
            this.remoteCfg.EnableGPRSSettings = true;
            this.remoteCfg.EnablePreferredMobileTech = true;
            this.remoteCfg.EnableRewiring = true;
            this.remoteCfg.EnableWamLinkType = false;
            this.remoteCfg.EnableAlvedexSettings = true;
            this.remoteCfg.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.remoteCfg.HighlightedScreen = false;
            this.remoteCfg.Location = new System.Drawing.Point(3, 3);
            this.remoteCfg.MinimumSize = new System.Drawing.Size(413, 720);
            this.remoteCfg.Name = "remoteCfg";
            this.remoteCfg.NoWindowOnError = false;
            this.remoteCfg.ShowStatusTab = true;
            this.remoteCfg.ShowWelcomeTab = true;
            this.remoteCfg.Size = new System.Drawing.Size(631, 747);
            this.remoteCfg.TabIndex = 0;
            this.remoteCfg.UseOldScreenPanel = false;
            this.remoteCfg.VerboseLogging = false;
            // 
            // cbAllowAlvedex
            // 
            this.cbAllowAlvedex.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cbAllowAlvedex.AutoSize = true;
            this.cbAllowAlvedex.Location = new System.Drawing.Point(646, 725);
            this.cbAllowAlvedex.Name = "cbAllowAlvedex";
            this.cbAllowAlvedex.Size = new System.Drawing.Size(279, 20);
            this.cbAllowAlvedex.TabIndex = 5;
            this.cbAllowAlvedex.Text = "GPRS/Alvedex settings can be changed over GPRS";
            this.cbAllowAlvedex.UseVisualStyleBackColor = true;
            this.cbAllowAlvedex.CheckedChanged += new System.EventHandler(this.cbAllowAlvedex_CheckedChanged);
            // 
            // lblWarn
            // 
            this.lblWarn.BackColor = System.Drawing.Color.Yellow;
            this.lblWarn.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblWarn.Font = new System.Drawing.Font("Trebuchet MS", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblWarn.ForeColor = System.Drawing.Color.Maroon;
            this.lblWarn.Location = new System.Drawing.Point(649, 568);
            this.lblWarn.Name = "lblWarn";
            this.lblWarn.Size = new System.Drawing.Size(302, 139);
            this.lblWarn.TabIndex = 6;
            this.lblWarn.Text = "WARNING!";
            this.lblWarn.Visible = false;
            // 
            // RemoteConfigForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(966, 758);
            this.Controls.Add(this.lblWarn);
            this.Controls.Add(this.cbAllowAlvedex);
            this.Controls.Add(this.lblError);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.btnWrite);
            this.Controls.Add(this.btnRead);
            this.Controls.Add(this.panel1);
            this.Font = new System.Drawing.Font("Trebuchet MS", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Name = "RemoteConfigForm";
            this.Text = "Remote Configuration Tool";
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private Obtarel.Pmu.ManagementConsole.Controls.RemoteConfigTabs remoteCfg;
        private System.Windows.Forms.Timer statusPollTimer;
        private System.Windows.Forms.Button btnRead;
        private System.Windows.Forms.Button btnWrite;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Label lblError;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.CheckBox cbAllowAlvedex;
        private System.Windows.Forms.Label lblWarn;
    }
}
