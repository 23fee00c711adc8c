/*
 * Deletes .bin files last written more than 14 days ago from one folder while showing a marquee
 * dialog. The path constructor stores the folder and creates the worker thread, and OnLoad starts
 * it. DoCleanup runs on that thread and then goes back through BeginInvoke to close the dialog
 * with OK, or to show an error first. Cancelling aborts the thread and closes the dialog with
 * Cancel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using log4net;
using Obtarel.Threading;
using Obtarel.Weld.Communication;
using Obtarel.Weld.Configurator.Properties;
using Obtarel.Weld.Entities;
using Obtarel.Weld.Files;
using Obtarel.WinForms.Forms;

namespace Obtarel.Weld.Configurator.Forms
{         
    // This form starts a "Maintenance" thread
    // that checks the given data folder for files that are older than 2 weeks
    // and removes them 


    public class PeriodicMaintenanceMessageForm : Form
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FileLoadingMessageForm));
        private readonly string _path;

        private readonly Thread _loadingThread;

        private IContainer components;
        private Label label1;
        private ProgressBar progressBar1;
        
        public ObtarelWeldDocument LoadedDocument { get; private set; }

        public PeriodicMaintenanceMessageForm()
        {
            InitializeComponent();
        }
        
        public PeriodicMaintenanceMessageForm(string path)
            : this()
        {
            _path = path;
            // The thread is created here but only started in OnLoad, so the form exists before the
            // worker can call back into it.
            _loadingThread = ThreadManager.CreateNew(DoCleanup);
        }

        private void DoCleanup()
        {
            Log.Info("Started cleanup: " + _path.Coalesce());
            Thread.Sleep(500);

            try
            {
                // Find files older than 2 weeks in folder "_path"
                
                var maxDateTime = DateTime.Now - TimeSpan.FromDays(14);

                List<string> filesToDelete = new List<string>();
                                
                // Only the folder's top level is searched, and a missing folder throws, which
                // leads to the error dialog.
                foreach(var file in Directory.GetFiles(_path, "*.bin"))
                {
                    FileInfo fileInfo = new FileInfo(file);
                    if (fileInfo.LastWriteTime < maxDateTime)
                    {
                        filesToDelete.Add(file);
                    }
                }

                // Delete them

                foreach (var fileToDelete in filesToDelete)
                {
                    try
                    {
                        // A file that cannot be deleted is skipped, and the loop goes on with the
                        // rest.
                        File.Delete(fileToDelete);
                    }
                    catch
                    {
                    }
                }

                // The count is of files selected for deletion, including any whose delete failed.
                Log.Info("Cleanup finished successfully, " + filesToDelete.Count + " files deleted");
                FinishedSuccessfully();
            }
            catch (ThreadAbortException e)
            {
                // Reached when Cancel aborts the thread; the runtime rethrows the abort after this
                // block, so no result callback runs and the cancel handler closes the form.
                Log.Error(e.Message);
            }
            catch (Exception e)
            {
                Log.Error(e);
                FinishedWithError(e);
            }
        }

        private void FinishedWithError(string title, string message, Exception ex)
        {
            if (InvokeRequired)
            {
                // BeginInvoke queues the call on the UI thread without blocking the worker.
                BeginInvoke(new Action<string, string, Exception>(FinishedWithError), title, message, ex);
                return;
            }

            ErrorMessageForm.Show(title, message, ex.ToString());

            Close();
        }

        private void FinishedWithError(Exception ex)
        {
            FinishedWithError(Resources.UnableToOpenTitle, Resources.UnableToOpenMessage, ex);
        }

        private void FinishedSuccessfully()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(FinishedSuccessfully));
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void OnLoad(EventArgs e)
        {
            _loadingThread.Start();

            // Processes pending window messages before the base load handler runs.
            Application.DoEvents();

            base.OnLoad(e);
        }
                
        private void btnCancel_Click(object sender, EventArgs e)
        {
            if (_loadingThread != null && _loadingThread.IsAlive)
            {
                _loadingThread.Abort();
            }

            DialogResult = DialogResult.Cancel;
            Close();
        }
        
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_loadingThread != null && _loadingThread.IsAlive)
            {
                _loadingThread.Abort();
            }

            base.OnFormClosed(e);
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PeriodicMaintenanceMessageForm));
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
            label1.Text = resources.GetString("label1.Text");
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
            // PeriodicMaintenanceMessageForm
            // 
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new System.Drawing.Size(315, 153);
            Controls.Add(progressBar1);
            Controls.Add(label1);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = Resources.ApplicationIcon;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "PeriodicMaintenanceMessageForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Performing periodic cleanup";
            ResumeLayout(false);
        }
    }
}
