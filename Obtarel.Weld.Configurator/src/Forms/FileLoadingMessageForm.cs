/*
 * Loads a weld document from a file while showing a marquee dialog. The path constructor stores the
 * file name and creates the worker thread, and OnLoad starts it. The thread reads the protobuf
 * document and goes back through BeginInvoke to close the dialog with OK and LoadedDocument set,
 * or to show an error first.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using log4net;
using Obtarel.Threading;
using Obtarel.Weld.Configurator.Properties;
using Obtarel.Weld.Entities;
using Obtarel.WinForms.Forms;

namespace Obtarel.Weld.Configurator.Forms
{
    public class FileLoadingMessageForm : Form
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FileLoadingMessageForm));
        private readonly string _path;
        private readonly Thread _loadingThread;

        private IContainer components;
        private Label label1;
        private ProgressBar progressBar1;

        /// <summary>
        /// Set on the loading thread; the caller reads it once the dialog has returned OK.
        /// </summary>
        public ObtarelWeldDocument LoadedDocument { get; private set; }

        public FileLoadingMessageForm()
        {
            InitializeComponent();
        }

        public FileLoadingMessageForm(string path)
            : this()
        {
            _path = path;
            // Created here but started only in OnLoad. By then the form's handle exists, so
            // BeginInvoke from the completion methods has a target.
            _loadingThread = ThreadManager.CreateNew(DoLoad);
        }

        private void DoLoad()
        {
            Log.Info("Loading document: " + _path.Coalesce());
            try
            {
                using (var stream = File.OpenRead(_path))
                {
                    LoadedDocument = ProtoBuf.Serializer.Deserialize<ObtarelWeldDocument>(stream);
                }
                Log.Info("Document loaded, " + LoadedDocument.Records.Count + " records");
                FinishedSuccessfully();
            }
            catch (Exception e)
            {
                Log.Error(e);
                FinishedWithError(e);
            }
        }

        /// <summary>
        /// Called on the loading thread. BeginInvoke re-enters on the UI thread, which shows the
        /// error and closes without setting DialogResult, so a modal caller gets Cancel.
        /// </summary>
        private void FinishedWithError(Exception ex)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<Exception>(FinishedWithError), ex);
                return;
            }

            ErrorMessageForm.Show(Resources.UnableToOpenTitle, Resources.UnableToOpenMessage, ex.ToString());
            Close();
        }

        private void FinishedSuccessfully()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(FinishedSuccessfully));
                return;
            }

            // OK tells the caller that LoadedDocument is set.
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void OnLoad(EventArgs e)
        {
            // Starts the load once the handle exists, before the base class raises the Load event.
            _loadingThread.Start();
            base.OnLoad(e);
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
            label1 = new Label();
            progressBar1 = new ProgressBar();
            SuspendLayout();
            // 
            // label1
            // 
            label1.Anchor = (AnchorStyles)(AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
            label1.Location = new System.Drawing.Point(12, 13);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(291, 97);
            label1.TabIndex = 1;
            label1.Text = "Loading document, please wait...";
            label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // progressBar1
            // 
            progressBar1.Location = new System.Drawing.Point(15, 113);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new System.Drawing.Size(288, 20);
            progressBar1.Style = ProgressBarStyle.Marquee;
            progressBar1.TabIndex = 2;
            // 
            // FileLoadingMessageForm
            // 
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new System.Drawing.Size(315, 153);
            Controls.Add(progressBar1);
            Controls.Add(label1);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = Resources.ApplicationIcon;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FileLoadingMessageForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Opening document";
            ResumeLayout(false);
        }
    }
}
