/*
 * The wizard page that asks the user to get the device ready for the boot loader. The continue
 * box is public: the steps manager opens Next only once it is checked.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Obtarel.FirmwareUpload
{
    public class StepPrepare : UserControl
    {
        private IContainer components;
        private Label lblMessage;
        private Label lblTitle;
        private PictureBox pictureBox1;
        public CheckBox cbContinue;

        public StepPrepare()
        {
            // Set first so that the child controls, none of which sets its own font, inherit it;
            // the two labels then get their own.
            Font = SystemFonts.MessageBoxFont;
            InitializeComponent();
            lblTitle.Font = Fonts.Title;
            lblMessage.Font = Fonts.Text;
        }

        /// <summary>
        /// components stays null because InitializeComponent never creates it, so only the base
        /// dispose runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// AutoScaleMode.None keeps these pixel positions and sizes unchanged at any DPI.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblMessage = new Label();
            this.lblTitle = new Label();
            this.pictureBox1 = new PictureBox();
            this.cbContinue = new CheckBox();
            ((ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // lblMessage
            // 
            this.lblMessage.Location = new Point(190, 60);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new Size(390, 200);
            this.lblMessage.Text = "Switch the device off and connect it to this computer with the programming cable. " +
                "Then switch it on again, so that it waits in its boot loader.";
            // 
            // lblTitle
            // 
            this.lblTitle.Location = new Point(190, 20);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(390, 30);
            this.lblTitle.Text = "Prepare the device";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = Properties.Resources.Prepare;
            this.pictureBox1.Location = new Point(12, 12);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(160, 346);
            this.pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabStop = false;
            // 
            // cbContinue
            // 
            this.cbContinue.Location = new Point(190, 300);
            this.cbContinue.Name = "cbContinue";
            this.cbContinue.Size = new Size(390, 24);
            this.cbContinue.Text = "The device waits in its boot loader";
            this.cbContinue.UseVisualStyleBackColor = true;
            // 
            // StepPrepare
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = Color.White;
            this.Controls.Add(this.cbContinue);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.pictureBox1);
            this.Name = "StepPrepare";
            this.Size = new Size(600, 370);
            ((ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
