/*
 * Shows an IP record as a printout tab and lets the user edit and send that printout. The printout
 * view's edit request opens an editor tab. The editor either sends the text through a modal
 * transfer dialog or cancels. Both paths end in RemoveEditor, which unhooks the editor's handlers
 * and disposes its tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Obtarel.Async;
using Obtarel.Connections.PortProviders;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Communication.Procedures;
using Obtarel.Weld.Configurator.Controls;
using Obtarel.Weld.Configurator.Properties;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Configurator.Forms
{
	internal class IpRecordViewForm : RecordViewForm
	{

		private readonly IpRecord _ipRecord;
		public IpRecordViewForm (IpRecord record) : base (record)
		{
			this._ipRecord = record;
		}

		protected override IEnumerable<TabPage> CreateTabPages ()
		{
			// The `as` cast turns blocks that are not TextBlock into null, and the Where drops
			// them, so only text blocks reach the view.
			var printoutView = new PrintoutView(_ipRecord.Header.TorchNumber, _ipRecord.Blocks.Select(b => b as TextBlock).Where(b => b != null));
			AttachPrintoutViewHandlers(printoutView);

			var printoutPage = new TabPage(Resources.Printout) {ImageIndex = 0};
			printoutPage.Controls.Add(printoutView);
			printoutView.Dock = DockStyle.Fill;

			// This is an iterator, so the page is built only when the caller enumerates the
			// result.
			yield return printoutPage;
		}

		private void AttachPrintoutViewHandlers (PrintoutView printoutView)
		{
			printoutView.UserEditRequest += PrintoutView_UserEditRequest;
		}

		private void PrintoutView_UserEditRequest (PrintoutView view)
		{
			// Each edit request adds another editor tab seeded with the printer id and full text.
			var editView = new PrintoutEditorView(view.PrinterId, view.EntireText);
			AttachPrintoutEditorHandlers(editView);

			var editorPage = new TabPage(Resources.PrintoutEditor) { ImageIndex = 0 };
			editorPage.Controls.Add(editView);
			editView.Dock = DockStyle.Fill;

			TabPages.Add(editorPage);
			MainTabContainer.SelectedTab = editorPage;
		}

		private void AttachPrintoutEditorHandlers (PrintoutEditorView printoutEditor)
		{
			printoutEditor.SendRequested += printoutEditor_SendRequested;
			printoutEditor.CancelRequested += printoutEditor_CancelRequested;
		}

		private void DetachPrintoutEditorHandlers (PrintoutEditorView printoutEditor)
		{
			printoutEditor.SendRequested -= printoutEditor_SendRequested;
			printoutEditor.CancelRequested -= printoutEditor_CancelRequested;
		}

		private void printoutEditor_CancelRequested (PrintoutEditorView obj)
		{
			RemoveEditor(obj);
		}

		private void RemoveEditor(PrintoutEditorView editorView )
		{
			DetachPrintoutEditorHandlers(editorView);
			// The tab is found by the control it holds; if none matches, the handlers are still
			// detached.
			var tab = TabPages.Cast<TabPage>().FirstOrDefault(t => t.Controls.Contains(editorView));
			if (tab != null)
			{
				MainTabContainer.SelectedIndex = 0; // Mono keeps a removed selected tab's index
				TabPages.Remove(tab);
				tab.Dispose();
			}
		}

		private void printoutEditor_SendRequested (PrintoutEditorView obj)
		{
			string modifiedText = obj.ModifiedText;
			int printerId = obj.PrinterId;
			// The transfer input arrives as object and is cast back to the Tuple<int, string>
			// built by inputProducer, with Item1 as the printer id and Item2 as the text.
			Func<IPortProvider, object, Async.ICancellableFSM<object>> procedureInvoker = (p, input) =>
				new PrintoutTransferProcedure(p, ((Tuple<int, string>) input).Item1,
					((Tuple<int, string>) input).Item2).CastFSMResult<PrintoutTransferMessage, object>();

			Func<object> inputProducer = () => Tuple.Create(printerId, modifiedText);

			using (var loadForm = new TransferForm(procedureInvoker, inputProducer))
			{
				loadForm.ShowDialog();
			}

			// This runs after the dialog closes, whatever the transfer's outcome.
			RemoveEditor(obj);
		}
	}
}
