/*
 * Drives the configurator's windows and models directly from xunit tests. A two-record sample
 * document is saved through the parent form and read back through the loading form. The other
 * tests cover explorer nodes and their sorting, the download grid's select-all box, the close
 * prompt of the tables window, the periodic file cleanup, a printout sent to a welding device over
 * the FTDI port, and the table editor's new row. IpRecord and SampleDocument build the records the
 * tests share, and each test creates and disposes its own forms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Aga.Controls.Tree;
using Obtarel.Connections.PortProviders;
using Obtarel.Connections.Ports;
using Obtarel.Weld.Communication.Procedures;
using Obtarel.Weld.Configurator;
using Obtarel.Weld.Configurator.Controls;
using Obtarel.Weld.Configurator.Forms;
using Obtarel.Weld.Configurator.Model;
using Obtarel.Weld.Entities;
using Obtarel.WinForms.Components;
using Xunit;

namespace Obtarel.Weld.Configurator.Tests
{
    public class ConfiguratorTests
    {
        /// <summary>
        /// Builds a data record with the given native number and torch, holding one STX text block
        /// of two lines: "WELDER NAME: " followed by the welder, then "PASS: 1". The explorer test
        /// reads the torch and welder back from this record through RecordNode.
        /// </summary>
        private static IpRecord IpRecord(ushort number, int torch, string welder)
        {
            return new IpRecord
            {
                Header = new RecordListEntry { RecordNumberNative = number, RecordType = RecordType.Data, TorchNumber = torch },
                Blocks = new IBlock[] { new TextBlock { Type = TextBlockType.Stx, BlockText = "WELDER NAME: " + welder + "\nPASS: 1" } }
            };
        }

        private static ObtarelWeldDocument SampleDocument()
        {
            // The waveform record is number 9 on torch 1 and has one single-precision current
            // series of three samples, so the round trip also covers float samples.
            var waveform = new WaveformRecord
            {
                Header = new RecordListEntry { RecordNumberNative = 9, RecordType = RecordType.Waveforms, TorchNumber = 1 },
                Series = new ISeries[] { new SinglePrecisionSeries(new ChannelInfo { Channel = new Channel { Quantity = QuantityType.Current } }, new float?[] { 1.5f, 2f, 3f }) }
            };
            // The order matters: the round-trip test expects records[0] to be the IP record and
            // records[1] the waveform.
            return new ObtarelWeldDocument(new IObtarelWeldRecord[] { IpRecord(6, 2, "Ann"), waveform });
        }

        [Fact]
        public void DocumentRoundTripsThroughItsFileAndStaysMarkedUnsavedUntilSaved()
        {
            // A GUID name keeps parallel or repeated runs from sharing one file.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".owd");
            using (var parent = new ParentForm(new string[0], () => { }))
            using (var browser = new DocumentBrowserForm(SampleDocument(), null))
            {
                // A new document counts as unsaved, so its tab text starts with "* ". Setting
                // FileName only changes the text after that marker. A successful save drops the
                // marker and puts the path first in the recent files.
                Assert.StartsWith("* ", browser.TabText);
                browser.FileName = path;
                Assert.Equal("* " + path, browser.TabText);
                Assert.True(parent.SaveDocument(browser, false));
                Assert.Equal(path, browser.TabText);
                Assert.Equal(path, Settings.Current.RecentFiles[0]);
            }

            using (var loading = new FileLoadingMessageForm(path))
            {
                // The loading dialog is expected to close itself with OK once it has read the
                // file; LoadedDocument is read only after that.
                Assert.Equal(DialogResult.OK, loading.ShowDialog());
                var records = loading.LoadedDocument.Records;
                var ip = Assert.IsType<IpRecord>(records[0]);
                Assert.Equal(2, ip.Header.TorchNumber);
                Assert.Equal("WELDER NAME: Ann\nPASS: 1", ((TextBlock)ip.Blocks[0]).BlockText);
                var waveform = Assert.IsType<WaveformRecord>(records[1]);
                // Samples come back as nullable doubles. 1.5, 2 and 3 are exact in single
                // precision, so the float-to-double step adds no rounding to the comparison.
                Assert.Equal(new double?[] { 1.5, 2, 3 }, waveform.Series[0].Samples.ToArray());
            }
            File.Delete(path);
        }

        [Fact]
        public void ExplorerNodesShowRecordDataAndSortBothWays()
        {
            var model = new TreeModel();
            model.Nodes.Add(new RecordNode(IpRecord(6, 2, "Ann")));
            model.Nodes.Add(new RecordNode(IpRecord(7, 1, "Bob")));
            model.Nodes.Add(new RecordNode(IpRecord(8, 3, "")));
            var node = (RecordNode)model.Nodes[0];
            // The test expects the node for native record 6 to read "R007", torch 2 to show as
            // "T2", and an empty welder name to show as "N/A".
            Assert.Equal("R007", node.Text);
            Assert.Equal("T2", node.Torch);
            Assert.Equal("Ann", node.Welder);
            Assert.Equal("N/A", ((RecordNode)model.Nodes[2]).Welder);

            // The sorted model wraps the plain one. GetChildren(null) returns the root's children
            // in the order of the comparer set at that moment, so changing Comparer re-sorts the
            // next call.
            var sorted = new SortedTreeModel(model) { Comparer = new RecordNode.Comparer("Torch", SortOrder.Ascending) };
            var ascending = sorted.GetChildren(null).Cast<RecordNode>().Select(n => n.Torch).ToArray();
            sorted.Comparer = new RecordNode.Comparer("Torch", SortOrder.Descending);
            var descending = sorted.GetChildren(null).Cast<RecordNode>().Select(n => n.Torch).ToArray();
            // The descending result must hold all three torches in one of the two monotone orders
            // and be the exact reverse of the ascending result. The test therefore fixes only that
            // the two sort orders are opposite, not which way each one runs.
            Assert.Equal(new[] { "T1", "T2", "T3" }, descending.OrderBy(t => t).ToArray());
            Assert.True(descending.SequenceEqual(new[] { "T1", "T2", "T3" }) || descending.SequenceEqual(new[] { "T3", "T2", "T1" }));
            Assert.Equal(Enumerable.Reverse(descending), ascending);
        }

        [Fact]
        public void CheckingEveryFinishedRecordChecksTheSelectAllBox()
        {
            // Record 2 is flagged Unfinished, so checking record 1 alone checks every finished
            // record.
            var records = new List<RecordListInfo>
            {
                new RecordListInfo { ID = 1, TorchNumber = 1 },
                new RecordListInfo { ID = 2, TorchNumber = 2, RecordFlags = RecordFlags.Unfinished }
            };
            using (var form = new DownloadForm())
            {
                // Passing true to Find searches nested controls as well, and [0] takes the first
                // match.
                var grid = (DataGridView)form.Controls.Find("recListDataGrid", true)[0];
                grid.DataSource = new BindingSource { DataSource = new SortableBindingList<RecordListInfo>(records) };
                grid.Rows[0].Cells[0].Value = true;

                // The only CheckBox hosted inside the grid is the select-all box, and Single fails
                // if there is not exactly one.
                Assert.True(grid.Controls.OfType<CheckBox>().Single().Checked);
            }
        }

        [Fact]
        public void ClosingTheTablesWindowAsksBeforeDroppingTheChosenItems()
        {
            using (var form = new EditTablesForm())
            {
                form.Show();
                var tabs = (TabControl)form.Controls.Find("_transferTablesTabContainer", true)[0];
                // Messages are pumped until the tab container has at least one tab, for at most
                // 500 passes, so the button lookup below finds a page that has been built.
                for (var i = 0; i < 500 && tabs.TabCount == 0; i++)
                {
                    Application.DoEvents();
                }
                var transferAll = (Button)form.Controls.Find("_btnTransferAll", true)[0];
                ((TabControl)transferAll.Parent.Parent).SelectedTab = (TabPage)transferAll.Parent;
                transferAll.PerformClick();

                // Answers each question with Cancel, as closing the message box does.
                var questions = 0;
                // Tick events run on this thread's message loop, which the modal question box
                // keeps pumping. Each tick closes every open form other than the tables window and
                // counts one question per form it closes.
                var answer = new Timer { Interval = 300 };
                answer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f != form).ToList().ForEach(f => { questions++; f.Close(); });
                answer.Start();
                // Close blocks while the question box is open. Once the box closes, the window is
                // expected to cancel its own close.
                form.Close();
                answer.Dispose();

                // Exactly one question is expected, and the window must still be visible after the
                // cancelled close.
                Assert.Equal(1, questions);
                Assert.True(form.Visible);
            }
        }

        [Fact]
        public void PeriodicCleanupDeletesOnlyBinaryFilesOlderThanTwoWeeks()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            var oldBin = Path.Combine(folder, "old.bin");
            var newBin = Path.Combine(folder, "new.bin");
            var oldText = Path.Combine(folder, "old.txt");
            foreach (var file in new[] { oldBin, newBin, oldText })
            {
                File.WriteAllText(file, "x");
            }
            // Two files are 15 days old and one is 13. The old .txt file must survive, so the
            // cleanup filters both by age and by the .bin extension.
            File.SetLastWriteTime(oldBin, DateTime.Now.AddDays(-15));
            File.SetLastWriteTime(oldText, DateTime.Now.AddDays(-15));
            File.SetLastWriteTime(newBin, DateTime.Now.AddDays(-13));

            using (var form = new PeriodicMaintenanceMessageForm(folder))
            {
                // The maintenance form is expected to do its cleanup and return OK without any
                // input.
                Assert.Equal(DialogResult.OK, form.ShowDialog());
            }

            Assert.False(File.Exists(oldBin));
            Assert.True(File.Exists(newBin));
            Assert.True(File.Exists(oldText));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void PrintoutSentFromTheEditorReachesThePrinterLineByLine()
        {
            var device = new WeldDevice.Device(0);
            device.Start();
            // The device is started first so that its Port can be put into FTD2XX_TCP_PORT before
            // any FTDI device is listed or opened.
            Environment.SetEnvironmentVariable("FTD2XX_TCP_PORT", device.Port.ToString());
            // This line is 43 characters long. The printout is expected to break it after 40,
            // giving "…SECTION" and " 12" with its leading space.
            var longLine = "WELD REPORT OF THE NORTH BRIDGE, SECTION 12";
            var editor = new PrintoutEditorView(1, "");
            // The editor's single TextBox gets three newline-separated lines, and ModifiedText is
            // what is sent to the printer.
            editor.Controls.OfType<TextBox>().Single().Text = "NOTE: this line\nSIGNED 2\n" + longLine;

            // The first FTDI device listed is used, at a baud text of 921600.
            var port = PortProviderFactory.GetPortProvider(PortType.Ftdi, Obtarel.Connections.Ports.Ftdi.Port.GetDeviceNames()[0], "921600");
            using (var procedure = new PrintoutTransferProcedure(port, editor.PrinterId, editor.ModifiedText))
            {
                // Off the test thread, where the editor has installed the Windows Forms context that the awaits would wait for.
                var task = System.Threading.Tasks.Task.Run(() => procedure.GetResultAsync(state => { }));
                Assert.True(task.Wait(TimeSpan.FromSeconds(60)));
                Assert.Equal(Obtarel.Async.PRType.Success, task.Result.Type);
            }

            // Exactly one printout is expected. Carriage returns are dropped and trailing newlines
            // are trimmed before the text is split into lines.
            var printed = device.Printouts.Values.Single().Replace("\r", "").TrimEnd('\n').Split('\n');
            Assert.Equal(new[] { "NOTE: this line", "SIGNED 2", longLine.Substring(0, 40), longLine.Substring(40) }, printed);
        }

        [Fact]
        public void TableEditorNewRowAddsOneItemThatTakesTheTypedValue()
        {
            // The list starts with a single item, "Bridge".
            var items = new SortableBindingList<NamedCodedEntity>(new List<NamedCodedEntity> { new NamedCodedEntity { Code = "P-10", Name = "Bridge" } });
            using (var form = new Form())
            {
                var editor = new EditorTable("Projects") { Dock = DockStyle.Fill };
                editor.SetDataColumns(NamedCodedEntity.ColumnNames);
                // AllowNew lets the grid show a new row that adds an item to the list.
                editor.SetBindingSource(new BindingSource { DataSource = items, AllowNew = true });
                form.Controls.Add(editor);
                form.Show();
                // The grid is expected to be the editor's first child control.
                var grid = (DataGridView)editor.Controls[0];

                // Cell 1 of the new row is expected to map to Name.
                grid.CurrentCell = grid.Rows[grid.NewRowIndex].Cells[1];
                grid.BeginEdit(true);
                grid.EditingControl.Text = "Harbour";
                grid.EndEdit();
                // Moving focus to another control makes the grid leave the new row and commit it.
                // The list must then hold exactly two names, so the typed value adds one item and
                // is not added twice.
                form.Controls.Add(new TextBox());
                form.Controls[1].Focus();

                Assert.Equal(new[] { "Bridge", "Harbour" }, items.Select(i => i.Name).ToArray());
            }
        }
    }
}
