/*
 * Asks whether unknown rows found in a file should be imported into a table. The caller reads the
 * answer from the dialog result and from DoNotAskAgain, which follows the checkbox. Import gives
 * Yes, while Skip or Escape gives No.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Weld.Configurator.Properties;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Configurator.Forms
{
    /// <summary>
    /// Returns a yes-or-no import decision plus a flag the caller can keep. The parameterless
    /// constructor only builds the controls. The table-and-rows constructor chains to it first, so
    /// the label and buttons exist before it formats the label and moves focus. Both buttons close
    /// the dialog through their DialogResult properties, so they need no click handlers. The
    /// checkbox handler copies every change into DoNotAskAgain.
    /// </summary>
    public class ImportTablesDialog : Form
    {
        private IContainer components;
        private CheckBox doNotAskAgainCb;
        private Button btnSkip;
        private Button btnImport;
        private PictureBox pictureBox1;
        private Label infoLabel;

        public ImportTablesDialog()
        {
            InitializeComponent();
        }

        public ImportTablesDialog(IEntityTable table, IList<Collections.IIndexable<string>> newRows)
            : this()
        {
            // Quotes the last cell of up to three rows, so rows ending in A, B, C and D give "A",
            // "B", "C" followed by " (...)".
            var sample =
                newRows.AsIndexable().Limit(3)
                    .Select(i => "\"" + i.Last().Coalesce() + "\"")
                    .StringJoin(", ");
            // The marker shows only when rows were left out: four rows give three quoted cells
            // plus " (...)", while exactly three rows give none.
            if (newRows.Count > 3)
            {
                sample += " (...)";
            }

            // The label's resource text receives the row count, table name and sample as format
            // arguments 0, 1 and 2.
            infoLabel.Text = infoLabel.Text.FormatWith(newRows.Count, table.Name, sample);

            // Focus starts on the import button, so pressing Enter imports, while Escape still
            // maps to Skip through CancelButton.
            ActiveControl = btnImport;
        }

        /// <summary>
        /// Starts false. Setting it from code does not move the checkbox, so a value the caller
        /// sets is overwritten by the next toggle.
        /// </summary>
        public bool DoNotAskAgain { get; set; }

        private void doNotAskAgainCb_CheckedChanged(object sender, EventArgs e)
        {
            DoNotAskAgain = doNotAskAgainCb.Checked;
        }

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ImportTablesDialog));
            doNotAskAgainCb = new System.Windows.Forms.CheckBox();
            btnSkip = new System.Windows.Forms.Button();
            btnImport = new System.Windows.Forms.Button();
            pictureBox1 = new System.Windows.Forms.PictureBox();
            infoLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(pictureBox1)).BeginInit();
            SuspendLayout();
            // 
            // doNotAskAgainCb
            // 
            doNotAskAgainCb.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            doNotAskAgainCb.AutoSize = true;
            doNotAskAgainCb.Location = new System.Drawing.Point(14, 204);
            doNotAskAgainCb.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            doNotAskAgainCb.Name = "doNotAskAgainCb";
            doNotAskAgainCb.Size = new System.Drawing.Size(182, 22);
            doNotAskAgainCb.TabIndex = 0;
            doNotAskAgainCb.Text = "Do not ask again for this file";
            doNotAskAgainCb.UseVisualStyleBackColor = true;
            doNotAskAgainCb.CheckedChanged += doNotAskAgainCb_CheckedChanged;
            // 
            // btnSkip
            // 
            btnSkip.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            btnSkip.DialogResult = System.Windows.Forms.DialogResult.No;
            btnSkip.Location = new System.Drawing.Point(13, 231);
            btnSkip.Name = "btnSkip";
            btnSkip.Size = new System.Drawing.Size(212, 41);
            btnSkip.TabIndex = 1;
            btnSkip.Text = "&Skip (do not import)";
            btnSkip.UseVisualStyleBackColor = true;
            // 
            // btnImport
            // 
            btnImport.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            btnImport.DialogResult = System.Windows.Forms.DialogResult.Yes;
            btnImport.Location = new System.Drawing.Point(236, 231);
            btnImport.Name = "btnImport";
            btnImport.Size = new System.Drawing.Size(214, 41);
            btnImport.TabIndex = 1;
            btnImport.Text = "&Import into the master table";
            btnImport.UseVisualStyleBackColor = true;
            // 
            // pictureBox1
            // 
            pictureBox1.Image = (System.Drawing.Image)Obtarel.Weld.Configurator.Properties.Resources.Cancel_64;
            pictureBox1.Location = new System.Drawing.Point(13, 13);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new System.Drawing.Size(35, 34);
            pictureBox1.TabIndex = 2;
            pictureBox1.TabStop = false;
            // 
            // infoLabel
            // 
            infoLabel.Anchor = (System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right);
            infoLabel.Location = new System.Drawing.Point(54, 11);
            infoLabel.Name = "infoLabel";
            infoLabel.Size = new System.Drawing.Size(396, 191);
            infoLabel.TabIndex = 3;
            infoLabel.Text = resources.GetString("infoLabel.Text");
            // 
            // ImportTablesDialog
            // 
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            CancelButton = btnSkip;
            ClientSize = new System.Drawing.Size(462, 284);
            Controls.Add(infoLabel);
            Controls.Add(pictureBox1);
            Controls.Add(btnImport);
            Controls.Add(btnSkip);
            Controls.Add(doNotAskAgainCb);
            Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            Icon = Obtarel.Weld.Configurator.Properties.Resources.ApplicationIcon;
            Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            MaximizeBox = false;
            Name = "ImportTablesDialog";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "File contains unknown table entries";
            ((System.ComponentModel.ISupportInitialize)(pictureBox1)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
