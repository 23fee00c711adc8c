/*
 * Shows the wizard's static welcome page, a title, a message and a logo laid out from resources,
 * with the title and message fonts taken from the shared Fonts class.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Obtarel.Core;

namespace Obtarel.FirmwareUpload
{
    public class StepWelcome : UserControl
    {
        private IContainer components;
        private Label lblMessage;
        private Label lblTitle;
        private PictureBox pictureBox3;

        public StepWelcome()
        {
            // The base font is set before InitializeComponent lays out the controls; the title and
            // message fonts are replaced afterwards.
            Font = SystemFonts.MessageBoxFont;
            InitializeComponent();
            lblTitle.Font = Fonts.Title;
            lblMessage.Font = Fonts.Text;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(StepWelcome));
            this.lblMessage = new Label();
            this.lblTitle = new Label();
            this.pictureBox3 = new PictureBox();
            ((ISupportInitialize)(this.pictureBox3)).BeginInit();
            this.SuspendLayout();
            // 
            // lblMessage
            // 
            resources.ApplyResources(this.lblMessage, "lblMessage");
            this.lblMessage.Name = "lblMessage";
            // 
            // lblTitle
            // 
            resources.ApplyResources(this.lblTitle, "lblTitle");
            this.lblTitle.Name = "lblTitle";
            // 
            // pictureBox3
            // 
            this.pictureBox3.BackColor = Color.White;
            this.pictureBox3.Image = Properties.Resources.ObtarelWeldLogo;
            resources.ApplyResources(this.pictureBox3, "pictureBox3");
            this.pictureBox3.Name = "pictureBox3";
            this.pictureBox3.TabStop = false;
            // 
            // StepWelcome
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = Color.White;
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.pictureBox3);
            this.Name = "StepWelcome";
            resources.ApplyResources(this, "$this");
            ((ISupportInitialize)(this.pictureBox3)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
