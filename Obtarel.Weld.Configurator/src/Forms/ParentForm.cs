/*
 * The configurator's main window: a dock panel holding one DocumentBrowserForm per open document.
 * File New/Open/Save/Save As and the recent-file list read and write weld documents as protobuf
 * files; the first program argument is a document to open. The device menu starts the download,
 * table and flash dump forms; a downloaded set of records opens as a new, unsaved document. On its
 * first showing the window calls the splash cleanup and runs the periodic cleanup of the binary
 * folder when the last one is a day old.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using log4net;
using Obtarel.Core;
using Obtarel.Extensions;
using Obtarel.Weld.Configurator.Properties;
using Obtarel.Weld.Entities;
using Obtarel.Weld.Files;
using WeifenLuo.WinFormsUI.Docking;

namespace Obtarel.Weld.Configurator.Forms
{
	/// <summary>
	/// Ties the docking host to the file and device commands, with Settings.Current as the state
	/// shared by the recent-file list and the cleanup timestamp. New, Open, the recent list, the
	/// startup argument and a download all end in ShowDocument, which docks a DocumentBrowserForm
	/// as a tab; ActiveDocumentChanged then re-enables Save and Save As. A successful open or save
	/// moves the file to the front of the recent list and saves the settings at once. Startup work
	/// waits for OnShown, so the splash is gone and the main window is visible before any modal
	/// dialog appears.
	/// </summary>
	public class ParentForm : Form
	{
		private const string DocumentFileDialogFilters = "ObtarelWeld documents (*.owd)|*.owd|All files (*.*)|*.*";
		private const int MaxRecentFiles = 10;
		private static readonly ILog Log = LogManager.GetLogger(typeof(ParentForm));
		private readonly string[] _args;
		private readonly Action _splasherCleanup;
		private readonly DockPanel _dockPanel = new DockPanel { Dock = DockStyle.Fill, DocumentStyle = DocumentStyle.DockingWindow, Theme = BaseDocument.CreateTheme() };
		private readonly ToolStripMenuItem _recentFilesMenuItem = new ToolStripMenuItem("Recent files");
		private readonly ToolStripMenuItem _saveMenuItem;
		private readonly ToolStripMenuItem _saveAsMenuItem;

		public ParentForm(string[] args, Action splasherCleanup)
		{
			_args = args;
			_splasherCleanup = splasherCleanup;
			// Settings are loaded before the recent-file, save and cleanup code reads
			// Settings.Current.
			Settings.Load();

			var menu = new MenuStrip();
			var fileMenu = new ToolStripMenuItem("&File");
			// Both commands act on whichever tab ActiveChildForm returns at click time.
			// OnActiveChildFormChanged keeps them disabled while that is null.
			_saveMenuItem = new ToolStripMenuItem("&Save", Resources.Menu_saveHS, (s, e) => SaveDocument(ActiveChildForm, false), Keys.Control | Keys.S);
			_saveAsMenuItem = new ToolStripMenuItem("Save &As...", null, (s, e) => SaveDocument(ActiveChildForm, true));
			fileMenu.DropDownItems.AddRange(new ToolStripItem[] {
				new ToolStripMenuItem("&New", Resources.Menu_newHS, (s, e) => ShowDocument(new DocumentBrowserForm(new ObtarelWeldDocument(), null)), Keys.Control | Keys.N),
				new ToolStripMenuItem("&Open...", Resources.Menu_openHS, (s, e) => OpenDocument(), Keys.Control | Keys.O),
				_saveMenuItem, _saveAsMenuItem, _recentFilesMenuItem, new ToolStripSeparator(),
				new ToolStripMenuItem("E&xit", Resources.Menu_deleteHS, (s, e) => Close()) });
			// The recent list is rebuilt each time the menu opens, so it reflects opens and saves
			// made since.
			fileMenu.DropDownOpening += (s, e) => FillRecentFiles();
			var deviceMenu = new ToolStripMenuItem("&Device");
			deviceMenu.DropDownItems.AddRange(new ToolStripItem[] {
				new ToolStripMenuItem("&Download records...", null, (s, e) => DownloadRecords()),
				new ToolStripMenuItem("&Tables...", null, (s, e) => { using (var f = new EditTablesForm()) f.ShowDialog(this); }),
				new ToolStripMenuItem("&Flash dump...", null, (s, e) => DumpFlash()) });
			var helpMenu = new ToolStripMenuItem("&Help");
			helpMenu.DropDownItems.Add(new ToolStripMenuItem("&About", null, (s, e) => { using (var f = new AboutForm(false)) f.ShowDialog(this); }));
			menu.Items.AddRange(new ToolStripItem[] { fileMenu, deviceMenu, helpMenu });

			_dockPanel.ActiveDocumentChanged += (s, e) => OnActiveChildFormChanged();
			Controls.Add(_dockPanel);
			Controls.Add(menu);
			MainMenuStrip = menu;
			Icon = Resources.ApplicationIcon;
			Text = "OBTAREL Welding Monitor";
			ClientSize = new System.Drawing.Size(1024, 700);
			// Called once here because no document is open yet, which leaves Save and Save As
			// disabled from the start.
			OnActiveChildFormChanged();
		}

		public DocumentBrowserForm ActiveChildForm
		{
			// Under Mono ActiveDocument stays on the first document shown; the pane's content follows the visible tab.
			get { return _dockPanel.ActiveDocumentPane?.ActiveContent as DocumentBrowserForm; }
		}

		protected virtual void OnActiveChildFormChanged()
		{
			_saveMenuItem.Enabled = _saveAsMenuItem.Enabled = ActiveChildForm != null;
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			// The order matters: dismiss the splash, bring this window forward, run the possibly
			// modal cleanup, and only then open the startup file. A first argument naming a
			// missing file is ignored.
			_splasherCleanup();
			Activate();
			RunPeriodicCleanupIfNeeded();
			if (_args != null && _args.Length > 0 && File.Exists(_args[0]))
			{
				OpenDocument(_args[0]);
			}
		}

		private void RunPeriodicCleanupIfNeeded()
		{
			var lastRun = Settings.Current.PeriodicCleanupLastRun;
			// A null value means cleanup has never run, so it runs. Otherwise it runs only once 24
			// hours have passed, measured in local time. A run 23 hours ago is skipped; one 25
			// hours ago runs again.
			if (lastRun != null && DateTime.Now - lastRun.Value < TimeSpan.FromDays(1))
			{
				return;
			}

			// The folder is created first so the cleanup form has a folder to list.
			var binaryFolder = FixedStorage.Instance.Folder.EnsureEnd("\\") + @"Binary\";
			PathHelper.EnsureFolderExistsForFolder(binaryFolder);
			using (var f = new PeriodicMaintenanceMessageForm(binaryFolder))
			{
				// Only OK records the run time. A cancel, or an error (which closes without OK),
				// leaves the old value, so cleanup is offered again at the next start.
				if (f.ShowDialog(this) == DialogResult.OK)
				{
					Settings.Current.PeriodicCleanupLastRun = DateTime.Now;
					Settings.Save();
				}
			}
		}

		private void ShowDocument(DocumentBrowserForm browser)
		{
			browser.Show(_dockPanel, DockState.Document);
		}

		private void OpenDocument()
		{
			using (var dlg = new OpenFileDialog { Filter = DocumentFileDialogFilters })
			{
				if (dlg.ShowDialog(this) == DialogResult.OK)
				{
					OpenDocument(dlg.FileName);
				}
			}
		}

		public void OpenDocument(string fileName)
		{
			// A cancelled or failed load returns early, so no tab opens and the file does not
			// enter the recent list.
			using (var f = new FileLoadingMessageForm(fileName))
			{
				if (f.ShowDialog(this) != DialogResult.OK)
				{
					return;
				}
				ShowDocument(new DocumentBrowserForm(f.LoadedDocument, fileName, true));
			}
			AddRecentFile(fileName);
		}

		public bool SaveDocument(DocumentBrowserForm browser, bool askForFileName)
		{
			var fileName = browser.FileName;
			// A document that has never been saved has no file name, so Save behaves like Save As.
			if (askForFileName || fileName == null)
			{
				// The dialog is pre-filled with the current name. Cancelling returns false before
				// anything is written.
				using (var dlg = new SaveFileDialog { Filter = DocumentFileDialogFilters, FileName = fileName })
				{
					if (dlg.ShowDialog(this) != DialogResult.OK)
					{
						return false;
					}
					fileName = dlg.FileName;
				}
			}

			try
			{
				// File.Create replaces an existing file. Any exception from creating the file or
				// serializing the document is logged and shown, and the method returns false with
				// FileName and IsSaved unchanged.
				using (var stream = File.Create(fileName))
				{
					ProtoBuf.Serializer.Serialize(stream, browser.Document);
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex);
				MessageBox.Show(this, Resources.UnableToSaveFileMessage + ex.Message, Resources.UnableToSaveFileTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			// These are updated only after the write succeeds, so Save As to a new name moves the
			// tab onto that file.
			browser.FileName = fileName;
			browser.IsSaved = true;
			AddRecentFile(fileName);
			return true;
		}

		private void AddRecentFile(string fileName)
		{
			var recentFiles = Settings.Current.RecentFiles;
			// Removing first moves a reopened file to the top instead of listing it twice: [a, b,
			// c] after opening b becomes [b, a, c].
			recentFiles.Remove(fileName);
			recentFiles.Insert(0, fileName);
			// With eleven entries, RemoveRange(10, 1) drops the oldest, keeping ten.
			if (recentFiles.Count > MaxRecentFiles)
			{
				recentFiles.RemoveRange(MaxRecentFiles, recentFiles.Count - MaxRecentFiles);
			}
			Settings.Save();
		}

		private void FillRecentFiles()
		{
			// Each click handler captures its own fileName, so every entry opens its own path.
			_recentFilesMenuItem.DropDownItems.Clear();
			foreach (var fileName in Settings.Current.RecentFiles.ToList())
			{
				_recentFilesMenuItem.DropDownItems.Add(fileName, null, (s, e) => OpenDocument(fileName));
			}
			_recentFilesMenuItem.Enabled = _recentFilesMenuItem.DropDownItems.Count > 0;
		}

		private void DownloadRecords()
		{
			using (var f = new DownloadForm())
			{
				// A download can return OK with no records, and then no tab opens. A new download
				// tab has no name, so its first save asks for one.
				if (f.ShowDialog(this) == DialogResult.OK && f.DownloadedRecords != null)
				{
					ShowDocument(new DocumentBrowserForm(new ObtarelWeldDocument(f.DownloadedRecords), null));
				}
				// This is checked whatever the dialog result, so after a failed download the flash
				// dump form opens once the download form has closed.
				if (f.DownloadError_UserRequestedFlashDump)
				{
					DumpFlash();
				}
			}
		}

		private void DumpFlash()
		{
			using (var f = new FlashDumpForm())
			{
				f.ShowDialog(this);
			}
		}
	}
}
