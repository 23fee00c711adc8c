/*
 * A wizard page where the user picks a firmware file from a combo box. The combo box is filled
 * from the recent-files list in the settings, and a button opens a file dialog to browse for one.
 * The constructor that takes a filename puts that name first and selects it. FileName reads the
 * combo box text directly on the UI thread; on any other thread it returns the copy that the
 * TextChanged handler keeps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Obtarel.Core;

namespace Obtarel.FirmwareUpload
{
    public partial class StepFileSelect : UserControl
    {
        /// <summary>
        /// Last known combo box text, so FileName can return it without touching the control from
        /// another thread.
        /// </summary>
        string _filename = "";

        public StepFileSelect()
        {
            Font = SystemFonts.MessageBoxFont;//same font as other message boxes
            InitializeComponent();
            lblTitle.Font = Fonts.Title;
            lblMessage.Font = label1.Font = Fonts.Text;
            // Keeps _filename current on every edit, selection or browse, because FileName cannot
            // refresh it off the UI thread.
            cmbFilename.TextChanged += cmbFilename_TextChanged;
        }

        private void cmbFilename_TextChanged(object sender, EventArgs e)
        {
            _filename = cmbFilename.Text;
        }

        public string FileName
        {
            get 
            {
                // When the call comes from another thread the control is not read, and the value
                // cached by cmbFilename_TextChanged is returned instead.
                if (!cmbFilename.InvokeRequired)
                {
                    _filename = cmbFilename.Text;
                }

                return _filename;
            }
        }

        public StepFileSelect(string filename)
            : this()
        {
            LoadFilenameCombo(cmbFilename, filename);
        }

        /// <summary>
        /// Rebuilds the list from scratch and skips empty saved entries. The given filename is
        /// moved to index 0 and selected, so it never appears twice: recent [a.hex, b.hex] with
        /// filename b.hex gives [b.hex, a.hex] with b.hex selected. With no entries and no
        /// filename, nothing is selected.
        /// </summary>
        public static void LoadFilenameCombo(ComboBox combo, string filename)
        {
            combo.Items.Clear();

            var s = SettingsHelper<FirmwareUpload.Settings>.Current;
            foreach (string file in s.RecentFiles)
            {
                if (!string.IsNullOrEmpty(file))
                {
                    combo.Items.Add(file);
                }
            }

            if (!string.IsNullOrEmpty(filename))
            {
                if (combo.Items.Contains(filename))
                {
                    combo.Items.Remove(filename);
                }

                combo.Items.Insert(0, filename);
            }

            if (combo.Items.Count > 0)
            {
                combo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Cancelling the dialog leaves the combo box untouched; otherwise setting Text raises
        /// TextChanged, which updates the cached name and any other listeners.
        /// </summary>
        public static void BrowseForFile(ComboBox combo)
        {
            using (var openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Filter = "Intel Hex files (*.hex)|*.hex|All files (*.*)|*.*";
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    if (!combo.Items.Contains(openFileDialog.FileName))
                    {
                        combo.Items.Add(openFileDialog.FileName);
                    }

                    combo.Text = openFileDialog.FileName;
                }
            }
        }

        private void openButton_Click(object sender, EventArgs e)
        {
            BrowseForFile(this.cmbFilename);
        }
    }
}
