namespace Obtarel.Pmu.ManagementConsole.Controls
{
  partial class C37118StatusPanel
  {
    /// <summary> 
    /// Variable nécessaire au concepteur.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    #region Code généré par le Concepteur de composants

    /// <summary> 
    /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas 
    /// le contenu de cette méthode avec l'éditeur de code.
    /// </summary>
    private void InitializeComponent()
    {
      this._deviceIdLbl = new System.Windows.Forms.Label();
      this._dataChan = new System.Windows.Forms.Label();
      this.label1 = new System.Windows.Forms.Label();
      this.label3 = new System.Windows.Forms.Label();
      this._cfgChan = new System.Windows.Forms.Label();
      this._dataRx = new System.Windows.Forms.Label();
      this._cfgRx = new System.Windows.Forms.Label();
      this._cellsLbl = new System.Windows.Forms.Label();
      this._dataTx = new System.Windows.Forms.Label();
      this._cfgTx = new System.Windows.Forms.Label();
      this.SuspendLayout();
      // 
      // _deviceIdLbl
      // 
      this._deviceIdLbl.BackColor = System.Drawing.Color.LightGray;
      this._deviceIdLbl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this._deviceIdLbl.Font = new System.Drawing.Font("Tahoma", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
      this._deviceIdLbl.Location = new System.Drawing.Point(4, 6);
      this._deviceIdLbl.Name = "_deviceIdLbl";
      this._deviceIdLbl.Size = new System.Drawing.Size(283, 38);
      this._deviceIdLbl.TabIndex = 1;
      this._deviceIdLbl.Text = "65535";
      this._deviceIdLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      this._deviceIdLbl.UseCompatibleTextRendering = true;
      // 
      // _dataChan
      // 
      this._dataChan.AutoEllipsis = true;
      this._dataChan.BackColor = System.Drawing.Color.White;
      this._dataChan.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this._dataChan.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
      this._dataChan.Location = new System.Drawing.Point(5, 88);
      this._dataChan.Name = "_dataChan";
      this._dataChan.Size = new System.Drawing.Size(282, 34);
      this._dataChan.TabIndex = 3;
      this._dataChan.Text = "Local: ---\r\nRemote: ---";
      this._dataChan.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this._dataChan.UseCompatibleTextRendering = true;
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Font = new System.Drawing.Font("Trebuchet MS", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
      this.label1.Location = new System.Drawing.Point(2, 73);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(82, 16);
      this.label1.TabIndex = 4;
      this.label1.Text = "Data channel:";
      // 
      // label3
      // 
      this.label3.AutoSize = true;
      this.label3.Font = new System.Drawing.Font("Trebuchet MS", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
      this.label3.Location = new System.Drawing.Point(2, 197);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(93, 16);
      this.label3.TabIndex = 4;
      this.label3.Text = "Config channel:";
      // 
      // _cfgChan
      // 
      this._cfgChan.AutoEllipsis = true;
      this._cfgChan.BackColor = System.Drawing.Color.White;
      this._cfgChan.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this._cfgChan.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
      this._cfgChan.Location = new System.Drawing.Point(5, 213);
      this._cfgChan.Name = "_cfgChan";
      this._cfgChan.Size = new System.Drawing.Size(282, 34);
      this._cfgChan.TabIndex = 3;
      this._cfgChan.Text = "Local: ---\r\nRemote: ---";
      this._cfgChan.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this._cfgChan.UseCompatibleTextRendering = true;
      // 
      // _dataRx
      // 
      this._dataRx.AutoEllipsis = true;
      this._dataRx.BackColor = System.Drawing.Color.White;
      this._dataRx.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this._dataRx.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
      this._dataRx.Location = new System.Drawing.Point(5, 121);
      this._dataRx.Name = "_dataRx";
      this._dataRx.Size = new System.Drawing.Size(282, 34);
      this._dataRx.TabIndex = 3;
      this._dataRx.Text = "RX:";
      this._dataRx.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this._dataRx.UseCompatibleTextRendering = true;
      // 
      // _cfgRx
      // 
      this._cfgRx.AutoEllipsis = true;
      this._cfgRx.BackColor = System.Drawing.Color.White;
      this._cfgRx.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this._cfgRx.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
      this._cfgRx.Location = new System.Drawing.Point(5, 246);
      this._cfgRx.Name = "_cfgRx";
      this._cfgRx.Size = new System.Drawing.Size(282, 34);
      this._cfgRx.TabIndex = 3;
      this._cfgRx.Text = "RX: ---";
      this._cfgRx.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this._cfgRx.UseCompatibleTextRendering = true;
      // 
      // _cellsLbl
      // 
      this._cellsLbl.AutoEllipsis = true;
      this._cellsLbl.BackColor = System.Drawing.Color.White;
      this._cellsLbl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this._cellsLbl.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
      this._cellsLbl.Location = new System.Drawing.Point(4, 43);
      this._cellsLbl.Name = "_cellsLbl";
      this._cellsLbl.Size = new System.Drawing.Size(283, 21);
      this._cellsLbl.TabIndex = 3;
      this._cellsLbl.Text = "Cells: #75, #76, #77, #78";
      this._cellsLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      this._cellsLbl.UseCompatibleTextRendering = true;
      // 
      // _dataTx
      // 
      this._dataTx.AutoEllipsis = true;
      this._dataTx.BackColor = System.Drawing.Color.White;
      this._dataTx.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this._dataTx.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
      this._dataTx.Location = new System.Drawing.Point(5, 154);
      this._dataTx.Name = "_dataTx";
      this._dataTx.Size = new System.Drawing.Size(282, 34);
      this._dataTx.TabIndex = 3;
      this._dataTx.Text = "TX:";
      this._dataTx.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this._dataTx.UseCompatibleTextRendering = true;
      // 
      // _cfgTx
      // 
      this._cfgTx.AutoEllipsis = true;
      this._cfgTx.BackColor = System.Drawing.Color.White;
      this._cfgTx.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this._cfgTx.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
      this._cfgTx.Location = new System.Drawing.Point(5, 279);
      this._cfgTx.Name = "_cfgTx";
      this._cfgTx.Size = new System.Drawing.Size(282, 34);
      this._cfgTx.TabIndex = 3;
      this._cfgTx.Text = "TX: ---";
      this._cfgTx.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this._cfgTx.UseCompatibleTextRendering = true;
      // 
      // C37118StatusPanel
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 16F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.BackColor = System.Drawing.Color.White;
      this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.Controls.Add(this._cfgChan);
      this.Controls.Add(this._cfgTx);
      this.Controls.Add(this._cfgRx);
      this.Controls.Add(this._dataTx);
      this.Controls.Add(this._dataRx);
      this.Controls.Add(this._cellsLbl);
      this.Controls.Add(this._dataChan);
      this.Controls.Add(this._deviceIdLbl);
      this.Controls.Add(this.label3);
      this.Controls.Add(this.label1);
      this.Font = new System.Drawing.Font("Trebuchet MS", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
      this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
      this.Name = "C37118StatusPanel";
      this.Size = new System.Drawing.Size(292, 327);
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion

    private System.Windows.Forms.Label _deviceIdLbl;
    private System.Windows.Forms.Label _dataChan;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.Label _cfgChan;
    private System.Windows.Forms.Label _dataRx;
    private System.Windows.Forms.Label _cfgRx;
    private System.Windows.Forms.Label _cellsLbl;
    private System.Windows.Forms.Label _dataTx;
    private System.Windows.Forms.Label _cfgTx;
  }
}
