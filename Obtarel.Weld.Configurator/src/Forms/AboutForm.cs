/*
 * Shows a borderless about box that any click closes, with a support link that carries the
 * assembly version. In splash mode the constructor hides the close button and starts a timer whose
 * ticks advance a counter. OnPaint reads that counter through GetProgressBarRectangle to draw a
 * thin green bar along the bottom edge, and each tick repaints only that bar's area.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Obtarel.Weld.Configurator.Properties;

namespace Obtarel.Weld.Configurator.Forms
{
    public class AboutForm : Form
    {
        private readonly bool _useAsSplashScreen;
        private readonly string _website = "www.weldmonitor.example";
        private readonly string _websiteLink;
        /// <summary>
        /// Starts below zero, so the bar stays empty for the first 15 ticks and then grows one
        /// percent per tick until it stops at 100.
        /// </summary>
        private decimal _counter = -15;
        private IContainer components;
        private PictureBox _logo;
        private Label label1;
        private Label label2;
        private LinkLabel linkLabel1;
        private Button btnClose;
        private Timer animTimer;

        public AboutForm(bool useAsSplashScreen = false)
        {
            SetStyle(
                ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer,
                true);
            InitializeComponent();

            _useAsSplashScreen = useAsSplashScreen;

            _websiteLink = "http://{0}/".FormatWith(_website);

            linkLabel1.Text = linkLabel1.Text.FormatWith(_website);
            // The link covers exactly the website text inside the formatted label, wherever the
            // format places it.
            linkLabel1.LinkArea = new LinkArea(linkLabel1.Text.IndexOf(_website), _website.Length);

            if (useAsSplashScreen)
            {
                btnClose.Visible = false;
                animTimer.Enabled = true;
            }
        }

        private void ClickAnywhere(object sender, EventArgs e)
        {
            Close();
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start(_websiteLink + "?swcfgtool&r=" + Assembly.GetExecutingAssembly().GetName().Version);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var rect = ClientRectangle;
            // Shrinking by one keeps the right and bottom border lines inside the client area, so
            // a 345 by 305 client gets a 344 by 304 outline.
            rect.Width--;
            rect.Height--;

            e.Graphics.DrawRectangle(Pens.LightGray, rect);

            if (_useAsSplashScreen)
            {
                var progressBarRect = GetProgressBarRectangle();
                e.Graphics.FillRectangle(Brushes.OliveDrab, progressBarRect);
            }

            base.OnPaint(e);
        }

        private Rectangle GetProgressBarRectangle()
        {
            var rect = ClientRectangle;
            if (_counter > 0)
            {
                // Decimal division keeps the fraction until the cast truncates it; at counter 50
                // on a 345-wide client the bar is 172 pixels wide.
                rect.Width = (int)(rect.Width * (_counter / 100));
            }
            else
            {
                rect.Width = 0;
            }
            // The 5-pixel bar starts 3 pixels above the bottom, so only its top 3 rows are
            // visible, drawn over the border line.
            rect.Y = rect.Bottom - 3;
            rect.Height = 5;
            return rect;
        }

        private void animTimer_Tick(object sender, EventArgs e)
        {
            _counter++;
            if (_counter >= 100) 
                _counter = 100;

            // The rectangle is taken after the increment, and because the bar only grows it also
            // covers the previous width.
            Invalidate(GetProgressBarRectangle());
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
            components = new System.ComponentModel.Container();
            _logo = new PictureBox();
            label1 = new Label();
            label2 = new Label();
            linkLabel1 = new LinkLabel();
            btnClose = new Button();
            animTimer = new Timer(components);
            ((System.ComponentModel.ISupportInitialize)(_logo)).BeginInit();
            SuspendLayout();
            // 
            // _logo
            // 
            _logo.Anchor = AnchorStyles.Top;
            _logo.Image = (Image)(Resources.WeldingMonitorLogo);
            _logo.Location = new Point(99, 20);
            _logo.Name = "_logo";
            _logo.Size = new Size(150, 197);
            _logo.SizeMode = PictureBoxSizeMode.AutoSize;
            _logo.TabIndex = 0;
            _logo.TabStop = false;
            _logo.Click += ClickAnywhere;
            // 
            // label1
            // 
            label1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            label1.Font = new Font("Trebuchet MS", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(238)));
            label1.Location = new Point(26, 240);
            label1.Name = "label1";
            label1.Size = new Size(296, 18);
            label1.TabIndex = 1;
            label1.Text = "Example Electronics Ltd.";
            label1.TextAlign = ContentAlignment.MiddleCenter;
            label1.Click += ClickAnywhere;
            // 
            // label2
            // 
            label2.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            label2.Font = new Font("Trebuchet MS", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(238)));
            label2.Location = new Point(43, 222);
            label2.Name = "label2";
            label2.Size = new Size(264, 18);
            label2.TabIndex = 2;
            label2.Text = "OBTAREL Welding Monitor config tool";
            label2.TextAlign = ContentAlignment.MiddleCenter;
            label2.Click += ClickAnywhere;
            // 
            // linkLabel1
            // 
            linkLabel1.Anchor = AnchorStyles.Bottom;
            linkLabel1.DisabledLinkColor = System.Drawing.SystemColors.ControlDarkDark;
            linkLabel1.Font = new Font("Trebuchet MS", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(238)));
            linkLabel1.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            linkLabel1.LinkArea = new LinkArea(6, 3);
            linkLabel1.LinkColor = System.Drawing.SystemColors.ControlDarkDark;
            linkLabel1.Location = new Point(26, 274);
            linkLabel1.Name = "linkLabel1";
            linkLabel1.Size = new Size(293, 19);
            linkLabel1.TabIndex = 3;
            linkLabel1.TabStop = true;
            linkLabel1.Text = "Visit {0} for support information.";
            linkLabel1.TextAlign = ContentAlignment.MiddleCenter;
            linkLabel1.UseCompatibleTextRendering = true;
            linkLabel1.VisitedLinkColor = System.Drawing.SystemColors.ControlDarkDark;
            linkLabel1.LinkClicked += linkLabel1_LinkClicked;
            // 
            // btnClose
            // 
            btnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnClose.BackColor = System.Drawing.Color.Gainsboro;
            btnClose.FlatStyle = FlatStyle.Flat;
            btnClose.Font = new Font("Trebuchet MS", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(238)));
            btnClose.ForeColor = Color.White;
            btnClose.Location = new Point(313, 9);
            btnClose.Name = "btnClose";
            btnClose.Size = new Size(27, 25);
            btnClose.TabIndex = 4;
            btnClose.Text = "X";
            btnClose.UseVisualStyleBackColor = false;
            btnClose.Click += ClickAnywhere;
            // 
            // animTimer
            // 
            animTimer.Interval = 3;
            animTimer.Tick += animTimer_Tick;
            // 
            // AboutForm
            // 
            AutoScaleMode = AutoScaleMode.None;
            BackColor = System.Drawing.Color.White;
            ClientSize = new Size(345, 305);
            Controls.Add(btnClose);
            Controls.Add(linkLabel1);
            Controls.Add(label2);
            Controls.Add(label1);
            Controls.Add(_logo);
            FormBorderStyle = FormBorderStyle.None;
            Icon = Resources.ApplicationIcon;
            Name = "AboutForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "AboutForm";
            Click += ClickAnywhere;
            ((System.ComponentModel.ISupportInitialize)(_logo)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
