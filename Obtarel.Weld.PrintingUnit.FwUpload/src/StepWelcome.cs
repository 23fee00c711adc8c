/*
 * Welcome page of the upload wizard: a white user control that takes the text and layout of its
 * title, message and logo from its localized resources, and its logo image from a shared resource.
 */
namespace Obtarel.Weld.PrintingUnit.FwUpload
{
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class StepWelcome : UserControl
    {
        private IContainer components;

        private Label lblMessage;
        private Label lblTitle;
        private PictureBox pictureBox3;

        public StepWelcome()
        {
            // The control font is set before the child labels exist. Both labels then get their
            // own fonts after initialization, which replaces any font set up during it.
            this.Font = SystemFonts.MessageBoxFont;
            this.InitializeComponent();
            this.lblTitle.Font = Fonts.Title;
            this.lblMessage.Font = Fonts.Text;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(StepWelcome));
            this.lblMessage = new System.Windows.Forms.Label();
            this.lblTitle = new System.Windows.Forms.Label();
            this.pictureBox3 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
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
            this.pictureBox3.BackColor = System.Drawing.Color.White;
            this.pictureBox3.Image = ((System.Drawing.Image)(Resource.ObtarelWeldLogo));
            resources.ApplyResources(this.pictureBox3, "pictureBox3");
            this.pictureBox3.Name = "pictureBox3";
            this.pictureBox3.TabStop = false;
            //
            // StepWelcome
            //
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.pictureBox3);
            this.Name = "StepWelcome";
            resources.ApplyResources(this, "$this");
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
