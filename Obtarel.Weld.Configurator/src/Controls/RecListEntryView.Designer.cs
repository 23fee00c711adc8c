namespace Obtarel.Weld.Configurator.Controls
{
    partial class RecListEntryView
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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this._recImage = new System.Windows.Forms.PictureBox();
            this._recordIDLabel = new System.Windows.Forms.Label();
            this.startTimeViewLabel = new System.Windows.Forms.Label();
            this.durationViewLabel = new System.Windows.Forms.Label();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this._recDescriptionLabel = new System.Windows.Forms.Label();
            this.projectViewLabel = new System.Windows.Forms.Label();
            this.welderViewLabel = new System.Windows.Forms.Label();
            this._timeStartedLabel = new System.Windows.Forms.Label();
            this._durationLabel = new System.Windows.Forms.Label();
            this._projectLabel = new System.Windows.Forms.Label();
            this._welderLabel = new System.Windows.Forms.Label();
            this.labelTimeRemaining = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            ((System.ComponentModel.ISupportInitialize)(this._recImage)).BeginInit();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // _recImage
            // 
            this._recImage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this._recImage.BackgroundImage = global::Obtarel.Weld.Configurator.Properties.Resources.WeldReport;
            this._recImage.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this._recImage.Location = new System.Drawing.Point(12, 11);
            this._recImage.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._recImage.Name = "_recImage";
            this._recImage.Size = new System.Drawing.Size(90, 97);
            this._recImage.TabIndex = 0;
            this._recImage.TabStop = false;
            // 
            // _recordIDLabel
            // 
            this._recordIDLabel.AutoSize = true;
            this._recordIDLabel.Font = new System.Drawing.Font("Trebuchet MS", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this._recordIDLabel.Location = new System.Drawing.Point(3, 0);
            this._recordIDLabel.Margin = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this._recordIDLabel.Name = "_recordIDLabel";
            this._recordIDLabel.Size = new System.Drawing.Size(98, 22);
            this._recordIDLabel.TabIndex = 1;
            this._recordIDLabel.Text = "Record {0}.";
            // 
            // startTimeViewLabel
            // 
            this.startTimeViewLabel.AutoSize = true;
            this.startTimeViewLabel.Location = new System.Drawing.Point(115, 44);
            this.startTimeViewLabel.Name = "startTimeViewLabel";
            this.startTimeViewLabel.Size = new System.Drawing.Size(67, 16);
            this.startTimeViewLabel.TabIndex = 1;
            this.startTimeViewLabel.Text = "Started at: ";
            // 
            // durationViewLabel
            // 
            this.durationViewLabel.AutoSize = true;
            this.durationViewLabel.Location = new System.Drawing.Point(115, 60);
            this.durationViewLabel.Name = "durationViewLabel";
            this.durationViewLabel.Size = new System.Drawing.Size(59, 16);
            this.durationViewLabel.TabIndex = 1;
            this.durationViewLabel.Text = "Duration: ";
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.Controls.Add(this._recordIDLabel, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this._recDescriptionLabel, 1, 0);
            this.tableLayoutPanel1.Location = new System.Drawing.Point(109, 16);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(501, 26);
            this.tableLayoutPanel1.TabIndex = 2;
            // 
            // _recDescriptionLabel
            // 
            this._recDescriptionLabel.AutoSize = true;
            this._recDescriptionLabel.Font = new System.Drawing.Font("Trebuchet MS", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this._recDescriptionLabel.Location = new System.Drawing.Point(101, 0);
            this._recDescriptionLabel.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this._recDescriptionLabel.Name = "_recDescriptionLabel";
            this._recDescriptionLabel.Size = new System.Drawing.Size(159, 22);
            this._recDescriptionLabel.TabIndex = 1;
            this._recDescriptionLabel.Text = "Basic welding record";
            // 
            // projectViewLabel
            // 
            this.projectViewLabel.AutoSize = true;
            this.projectViewLabel.Location = new System.Drawing.Point(115, 76);
            this.projectViewLabel.Name = "projectViewLabel";
            this.projectViewLabel.Size = new System.Drawing.Size(53, 16);
            this.projectViewLabel.TabIndex = 1;
            this.projectViewLabel.Text = "Project: ";
            // 
            // welderViewLabel
            // 
            this.welderViewLabel.AutoSize = true;
            this.welderViewLabel.Location = new System.Drawing.Point(115, 92);
            this.welderViewLabel.Name = "welderViewLabel";
            this.welderViewLabel.Size = new System.Drawing.Size(50, 16);
            this.welderViewLabel.TabIndex = 1;
            this.welderViewLabel.Text = "Welder: ";
            // 
            // _timeStartedLabel
            // 
            this._timeStartedLabel.AutoSize = true;
            this._timeStartedLabel.Location = new System.Drawing.Point(188, 44);
            this._timeStartedLabel.Name = "_timeStartedLabel";
            this._timeStartedLabel.Size = new System.Drawing.Size(27, 16);
            this._timeStartedLabel.TabIndex = 1;
            this._timeStartedLabel.Text = "N/A";
            // 
            // _durationLabel
            // 
            this._durationLabel.AutoSize = true;
            this._durationLabel.Location = new System.Drawing.Point(188, 60);
            this._durationLabel.Name = "_durationLabel";
            this._durationLabel.Size = new System.Drawing.Size(27, 16);
            this._durationLabel.TabIndex = 1;
            this._durationLabel.Text = "N/A";
            // 
            // _projectLabel
            // 
            this._projectLabel.AutoSize = true;
            this._projectLabel.Location = new System.Drawing.Point(188, 76);
            this._projectLabel.Name = "_projectLabel";
            this._projectLabel.Size = new System.Drawing.Size(30, 16);
            this._projectLabel.TabIndex = 1;
            this._projectLabel.Text = "N/A ";
            // 
            // _welderLabel
            // 
            this._welderLabel.AutoSize = true;
            this._welderLabel.Location = new System.Drawing.Point(188, 92);
            this._welderLabel.Name = "_welderLabel";
            this._welderLabel.Size = new System.Drawing.Size(27, 16);
            this._welderLabel.TabIndex = 1;
            this._welderLabel.Text = "N/A";
            // 
            // labelTimeRemaining
            // 
            this.labelTimeRemaining.AutoSize = true;
            this.labelTimeRemaining.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelTimeRemaining.Location = new System.Drawing.Point(112, 91);
            this.labelTimeRemaining.Name = "labelTimeRemaining";
            this.labelTimeRemaining.Size = new System.Drawing.Size(158, 16);
            this.labelTimeRemaining.TabIndex = 6;
            this.labelTimeRemaining.Text = "Estimated Time Remaining: 5 s";
            this.labelTimeRemaining.Visible = false;
            // 
            // progressBar
            // 
            this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar.Location = new System.Drawing.Point(113, 68);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(489, 21);
            this.progressBar.TabIndex = 5;
            this.progressBar.Visible = false;
            // 
            // RecListEntryView
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.White;
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Controls.Add(this.labelTimeRemaining);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this._welderLabel);
            this.Controls.Add(this.welderViewLabel);
            this.Controls.Add(this._projectLabel);
            this.Controls.Add(this.projectViewLabel);
            this.Controls.Add(this._durationLabel);
            this.Controls.Add(this._timeStartedLabel);
            this.Controls.Add(this.durationViewLabel);
            this.Controls.Add(this.startTimeViewLabel);
            this.Controls.Add(this._recImage);
            this.Font = new System.Drawing.Font("Trebuchet MS", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "RecListEntryView";
            this.Size = new System.Drawing.Size(643, 119);
            ((System.ComponentModel.ISupportInitialize)(this._recImage)).EndInit();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.PictureBox _recImage;
        private System.Windows.Forms.Label _recordIDLabel;
        private System.Windows.Forms.Label startTimeViewLabel;
        private System.Windows.Forms.Label durationViewLabel;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Label _recDescriptionLabel;
        private System.Windows.Forms.Label projectViewLabel;
        private System.Windows.Forms.Label welderViewLabel;
        private System.Windows.Forms.Label _timeStartedLabel;
        private System.Windows.Forms.Label _durationLabel;
        private System.Windows.Forms.Label _projectLabel;
        private System.Windows.Forms.Label _welderLabel;
        private System.Windows.Forms.Label labelTimeRemaining;
        private System.Windows.Forms.ProgressBar progressBar;
    }
}
