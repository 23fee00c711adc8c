/*
 * The wizard's last page, shown after a successful upload: it tells the user to restart the
 * device so that the new firmware runs.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Obtarel.FirmwareUpload
{
    public class StepReinit : UserControl
    {
        private IContainer components;
        private Label lblMessage;
        private Label lblTitle;
        private PictureBox pictureBox1;

        public StepReinit()
        {
            // Set before the controls are built so that those without their own font inherit it;
            // both labels then override it.
            Font = SystemFonts.MessageBoxFont;
            InitializeComponent();
            lblTitle.Font = Fonts.Title;
            lblMessage.Font = Fonts.Text;
        }

        /// <summary>
        /// With components never assigned, only the base Dispose does any work.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// With AutoScaleMode.None the 600 by 370 layout stays in fixed pixels at any DPI.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblMessage = new Label();
            this.lblTitle = new Label();
            this.pictureBox1 = new PictureBox();
            ((ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // lblMessage
            // 
            this.lblMessage.Location = new Point(190, 60);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new Size(390, 200);
            this.lblMessage.Text = "The firmware has been written. Switch the device off and on again to start it, " +
                "then press Finish.";
            // 
            // lblTitle
            // 
            this.lblTitle.Location = new Point(190, 20);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(390, 30);
            this.lblTitle.Text = "Restart the device";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = Properties.Resources.Final;
            this.pictureBox1.Location = new Point(12, 12);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(160, 346);
            this.pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabStop = false;
            // 
            // StepReinit
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = Color.White;
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.pictureBox1);
            this.Name = "StepReinit";
            this.Size = new Size(600, 370);
            ((ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
