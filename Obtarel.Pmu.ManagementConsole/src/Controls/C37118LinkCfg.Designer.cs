namespace Obtarel.Pmu.ManagementConsole.Controls
{
    partial class C37118LinkCfg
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

        private void InitializeComponent()
        {
            this.tbC37dataPort = new System.Windows.Forms.NumericUpDown();
            this.tbC37cfgPort = new System.Windows.Forms.NumericUpDown();
            this.tbC37pmuId = new System.Windows.Forms.NumericUpDown();
            this.cbC37framerate = new System.Windows.Forms.ComboBox();
            this.tbC37udpDestIp = new System.Windows.Forms.TextBox();
            this.cbC37type = new System.Windows.Forms.ComboBox();
            this.label27 = new System.Windows.Forms.Label();
            this.label26 = new System.Windows.Forms.Label();
            this.label21 = new System.Windows.Forms.Label();
            this.label52 = new System.Windows.Forms.Label();
            this.label24 = new System.Windows.Forms.Label();
            this.label25 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.tbC37dataPort)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tbC37cfgPort)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tbC37pmuId)).BeginInit();
            this.SuspendLayout();
            // 
            // tbC37dataPort
            // 
            this.tbC37dataPort.Location = new System.Drawing.Point(111, 95);
            this.tbC37dataPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.tbC37dataPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.tbC37dataPort.Name = "tbC37dataPort";
            this.tbC37dataPort.Size = new System.Drawing.Size(201, 21);
            this.tbC37dataPort.TabIndex = 14;
            this.tbC37dataPort.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.tbC37dataPort.Value = new decimal(new int[] { 4712, 0, 0, 0 });
            // 
            // tbC37cfgPort
            // 
            this.tbC37cfgPort.Location = new System.Drawing.Point(111, 124);
            this.tbC37cfgPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.tbC37cfgPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.tbC37cfgPort.Name = "tbC37cfgPort";
            this.tbC37cfgPort.Size = new System.Drawing.Size(201, 21);
            this.tbC37cfgPort.TabIndex = 15;
            this.tbC37cfgPort.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.tbC37cfgPort.Value = new decimal(new int[] { 4712, 0, 0, 0 });
            // 
            // tbC37pmuId
            // 
            this.tbC37pmuId.Location = new System.Drawing.Point(111, 37);
            this.tbC37pmuId.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.tbC37pmuId.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.tbC37pmuId.Name = "tbC37pmuId";
            this.tbC37pmuId.Size = new System.Drawing.Size(201, 21);
            this.tbC37pmuId.TabIndex = 12;
            this.tbC37pmuId.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.tbC37pmuId.Value = new decimal(new int[] { 210, 0, 0, 0 });
            // 
            // cbC37framerate
            // 
            this.cbC37framerate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbC37framerate.FormattingEnabled = true;
            this.cbC37framerate.Location = new System.Drawing.Point(112, 153);
            this.cbC37framerate.Name = "cbC37framerate";
            this.cbC37framerate.Size = new System.Drawing.Size(200, 26);
            this.cbC37framerate.TabIndex = 16;
            // 
            // tbC37udpDestIp
            // 
            this.tbC37udpDestIp.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.tbC37udpDestIp.Location = new System.Drawing.Point(111, 66);
            this.tbC37udpDestIp.Name = "tbC37udpDestIp";
            this.tbC37udpDestIp.Size = new System.Drawing.Size(201, 21);
            this.tbC37udpDestIp.TabIndex = 13;
            // 
            // cbC37type
            // 
            this.cbC37type.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbC37type.FormattingEnabled = true;
            this.cbC37type.Location = new System.Drawing.Point(112, 4);
            this.cbC37type.Name = "cbC37type";
            this.cbC37type.Size = new System.Drawing.Size(200, 26);
            this.cbC37type.TabIndex = 5;
            // 
            // label27
            // 
            this.label27.AutoSize = true;
            this.label27.Location = new System.Drawing.Point(3, 156);
            this.label27.Name = "label27";
            this.label27.Size = new System.Drawing.Size(72, 18);
            this.label27.TabIndex = 6;
            this.label27.Text = "Frame rate:";
            // 
            // label26
            // 
            this.label26.AutoSize = true;
            this.label26.Location = new System.Drawing.Point(3, 98);
            this.label26.Name = "label26";
            this.label26.Size = new System.Drawing.Size(63, 18);
            this.label26.TabIndex = 7;
            this.label26.Text = "Data Port:";
            // 
            // label21
            // 
            this.label21.AutoSize = true;
            this.label21.Location = new System.Drawing.Point(3, 127);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(73, 18);
            this.label21.TabIndex = 8;
            this.label21.Text = "Config Port:";
            // 
            // label52
            // 
            this.label52.AutoSize = true;
            this.label52.Location = new System.Drawing.Point(2, 69);
            this.label52.Name = "label52";
            this.label52.Size = new System.Drawing.Size(80, 18);
            this.label52.TabIndex = 9;
            this.label52.Text = "UDP Dest. IP:";
            // 
            // label24
            // 
            this.label24.AutoSize = true;
            this.label24.Location = new System.Drawing.Point(3, 7);
            this.label24.Name = "label24";
            this.label24.Size = new System.Drawing.Size(38, 18);
            this.label24.TabIndex = 10;
            this.label24.Text = "Type:";
            // 
            // label25
            // 
            this.label25.AutoSize = true;
            this.label25.Location = new System.Drawing.Point(3, 40);
            this.label25.Name = "label25";
            this.label25.Size = new System.Drawing.Size(51, 18);
            this.label25.TabIndex = 11;
            this.label25.Text = "PMU ID:";
            // 
            // C37118LinkCfg
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.tbC37dataPort);
            this.Controls.Add(this.tbC37cfgPort);
            this.Controls.Add(this.tbC37pmuId);
            this.Controls.Add(this.cbC37framerate);
            this.Controls.Add(this.tbC37udpDestIp);
            this.Controls.Add(this.cbC37type);
            this.Controls.Add(this.label27);
            this.Controls.Add(this.label26);
            this.Controls.Add(this.label21);
            this.Controls.Add(this.label52);
            this.Controls.Add(this.label24);
            this.Controls.Add(this.label25);
            this.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "C37118LinkCfg";
            this.Size = new System.Drawing.Size(316, 182);
            ((System.ComponentModel.ISupportInitialize)(this.tbC37dataPort)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tbC37cfgPort)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tbC37pmuId)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.NumericUpDown tbC37dataPort;
        private System.Windows.Forms.NumericUpDown tbC37cfgPort;
        private System.Windows.Forms.NumericUpDown tbC37pmuId;
        private System.Windows.Forms.ComboBox cbC37framerate;
        private System.Windows.Forms.TextBox tbC37udpDestIp;
        private System.Windows.Forms.ComboBox cbC37type;
        private System.Windows.Forms.Label label27;
        private System.Windows.Forms.Label label26;
        private System.Windows.Forms.Label label21;
        private System.Windows.Forms.Label label52;
        private System.Windows.Forms.Label label24;
        private System.Windows.Forms.Label label25;
    }
}
