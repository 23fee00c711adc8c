/*
 * Runs a real firmware upload end to end and checks the wizard's step order and remembered file.
 * WithBootloader joins two pseudo-terminals with socat and serves one end with a Bootloader object
 * on a background thread. It hands a FlashLoader, opened on the other end, to the test body, and
 * removes both links afterwards. WriteFirmware and Record build a seeded random Intel HEX file,
 * which the first two tests upload and the first one compares byte by byte with the device memory.
 * The last two tests use StepsManager and the settings store directly, with no serial link.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Obtarel.Connections.Ports.Serial;
using Obtarel.Core;
using Obtarel.Flash;
using Obtarel.Flash.Parsers;
using Obtarel.Flash.Wizard.Controls;
using PmuBootloader;
using Xunit;
using static Obtarel.Connections.SimplePortWrapper;

namespace Obtarel.FirmwareUpload.Tests
{
    /// <summary>
    /// The upload runs as StepStart joins it: FlashLoader with PQLoaderSettings over a serial port,
    /// here one end of a socat pty pair whose other end the boot-loader stand-in answers.
    /// </summary>
    public class FirmwareUploadTests
    {
        /// <summary>
        /// The link name socat creates for the loader's side. The Port opens it by this path, and
        /// the finally block in WithBootloader deletes it.
        /// </summary>
        private const string PortName = "/dev/ttyUSB92";

        [Fact]
        public void UploadWritesEveryByteOfTheFileIntoTheDevicesPages()
        {
            // Each run writes a fresh file with a unique name, so tests never share firmware on
            // disk.
            var file = WriteFirmware();
            string error = null;
            WithBootloader(file, (bootloader, loader) =>
            {
                var started = new ManualResetEventSlim();
                var done = new ManualResetEventSlim();
                bootloader.Started += pages => started.Set();
                loader.Success += (s, e) => done.Set();
                loader.Error += (s, e) => { error = e.Message; done.Set(); };
                loader.LoaderStart();
                // Success or Error sets done, so the wait ends either way. The 30 s limit only
                // catches an upload that hangs.
                Assert.True(done.Wait(30000));
                Assert.Null(error);
                // The boot-loader's Started event must also have fired. Its wait is short because
                // it would already be set by the time the upload has finished.
                Assert.True(started.Wait(1000));
                // Reads the same file again and checks every data byte at its absolute address.
                // Bytes outside the file's regions are not checked.
                var firmware = new IntelHexFileParser(new StreamReader(file)).Parse();
                foreach (var region in firmware.Regions)
                    for (var i = 0; i < region.Data.Length; i++)
                        Assert.Equal(region.Data[i], bootloader.Memory[region.StartAddress + (uint) i]);
            });
        }

        [Fact]
        public void StopWhileBusyEndsTheUploadWithAUserBreakError()
        {
            string error = null;
            var succeeded = false;
            // error and succeeded are read only after WithBootloader returns, so the port and
            // socat are already torn down when they are checked.
            WithBootloader(WriteFirmware(), (bootloader, loader) =>
            {
                var done = new ManualResetEventSlim();
                loader.Success += (s, e) => { succeeded = true; done.Set(); };
                loader.Error += (s, e) => { error = e.Message; done.Set(); };
                loader.LoaderStart();
                // Gives the upload 1.5 s to get under way, so the stop arrives while pages are
                // being written and not before the start.
                Thread.Sleep(1500);
                // A stop must end the upload through Error with the UserBreak text, and Success
                // must not fire.
                loader.LoaderStop();
                Assert.True(done.Wait(10000));
            });
            Assert.False(succeeded);
            Assert.Equal(Properties.Resources.UserBreak, error);
        }

        [Fact]
        public void FileSelectIsSkippedOnlyInModeGoAndNextWaitsForAFileAndTheReadyBox()
        {
            var file = WriteFirmware();
            using (var go = new StepsManager(ProgrammerMode.ModeGo, file))
                Assert.Equal("Prepare", go.Steps[0].NextStep.Name);
            using (var quiet = new StepsManager(ProgrammerMode.Quiet, file))
            {
                var steps = quiet.Steps;
                // In Quiet mode the first step leads to FileSelect, and FileSelect leads on to
                // Prepare while the named file exists.
                Assert.Equal("FileSelect", steps[0].NextStep.Name);
                Assert.Equal("Prepare", steps[1].NextStep.Name);
                ((StepFileSelect) steps[1].StepView).cmbFilename.Text = file + ".missing";
                // Once the name points to a file that is not on disk, FileSelect offers no next
                // step.
                Assert.Null(steps[1].NextStep);
                // Prepare offers no next step until its continue box is checked.
                Assert.Null(steps[2].NextStep);
                ((StepPrepare) steps[2].StepView).cbContinue.Checked = true;
                Assert.Equal("Start", steps[2].NextStep.Name);
            }
        }

        [Fact]
        public void TheFileOfTheLastRunIsOfferedFirstAtTheNextStart()
        {
            var file = WriteFirmware();
            // Points the settings at a new empty temp file, so the test neither reads nor changes
            // the user's settings.
            SettingsHelper<Settings>.Current.SettingsFileName = Path.GetTempFileName();
            using (var manager = new StepsManager(ProgrammerMode.Quiet, file))
                manager.Close();
            SettingsHelper<Settings>.Load(SettingsHelper<Settings>.Current.SettingsFileName);
            // A new file page, built after the settings were loaded again, must show that stored
            // file as its text.
            using (var page = new StepFileSelect(null))
                Assert.Equal(file, page.cmbFilename.Text);
        }

        /// <summary>600 bytes in the internal flash and 300 in the external, both at a range start.</summary>
        private static string WriteFirmware()
        {
            // A fixed seed gives the same bytes on every run.
            var random = new Random(7);
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".hex");
            using (var writer = new StreamWriter(file))
            {
                foreach (var (start, length) in new[] { (0xC00000u, 600), (0x300000u, 300) })
                {
                    // An extended linear address record (type 4) carries the top 16 bits of the
                    // start. For 0xC00000 these are the data bytes 0x00, 0xC0.
                    writer.WriteLine(Record(0, 4, (byte) (start >> 24), (byte) (start >> 16)));
                    // Data goes out in records of at most 16 bytes. The 600 bytes become 37
                    // records of 16 plus one of 8, and the 300 bytes become 18 of 16 plus one of
                    // 12.
                    for (var offset = 0; offset < length; offset += 16)
                    {
                        var data = new byte[Math.Min(16, length - offset)];
                        random.NextBytes(data);
                        // Only the low 16 bits of the address go into the record, through the
                        // ushort cast. Both starts have zero low bits and the lengths stay far
                        // below 64 KiB, so no record crosses into the next segment.
                        writer.WriteLine(Record((ushort) (start + offset), 0, data));
                    }
                }
                // The end-of-file record, which closes the file.
                writer.WriteLine(":00000001FF");
            }
            return file;
        }

        private static string Record(ushort address, byte type, params byte[] data)
        {
            // Assembles byte count, address high byte, address low byte and record type in front
            // of the data.
            var bytes = new[] { (byte) data.Length, (byte) (address >> 8), (byte) address, type }.Concat(data).ToArray();
            // The checksum is the low byte of the negated sum of all bytes before it. For the end
            // record the sum is 1, which gives FF.
            return ":" + string.Concat(bytes.Select(b => b.ToString("X2"))) + ((byte) -bytes.Sum(b => b)).ToString("X2");
        }

        private static void WithBootloader(string file, Action<Bootloader, FlashLoader> test)
        {
            // A unique temp path for socat's second link, the end the boot-loader serves.
            var peerName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pty");
            // Joins two raw pseudo-terminals with echo off and links them at PortName and
            // peerName. Without raw and echo=0, the terminal would alter or echo the binary
            // traffic.
            var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={PortName} pty,raw,echo=0,link={peerName}") { UseShellExecute = false });
            try
            {
                var waited = Stopwatch.StartNew();
                // Polls every 20 ms for up to 5 s until both links exist. If they do not appear in
                // time, the loop simply ends and opening the peer then fails.
                while (!(File.Exists(PortName) && File.Exists(peerName)) && waited.ElapsedMilliseconds < 5000)
                    Thread.Sleep(20);
                // Separate read and write streams open the same pty. FileShare.ReadWrite lets the
                // second open succeed while the first is held.
                using (var input = new FileStream(peerName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var output = new FileStream(peerName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    var bootloader = new Bootloader(input, output);
                    // Runs on a background thread that is never joined. Being a background thread,
                    // it cannot keep the test process alive.
                    new Thread(bootloader.Run) { IsBackground = true }.Start();
                    var port = new Port(new Configuration { PortName = PortName, BaudRate = 115200 });
                    // The loader's file callback always returns the file written for this test.
                    // The dummy listener and map view stand in for the UI.
                    var loader = new FlashLoader(port, DummyCommListener.Instance, DummyMapView.Instance, new PQLoaderSettings(() => file));
                    // The streams stay open for the whole test body and close before socat is
                    // killed in the finally block.
                    test(bootloader, loader);
                }
            }
            finally
            {
                // Kills and waits for socat even when the test fails. Then both links are deleted;
                // File.Delete does not throw if socat has already removed them.
                socat.Kill();
                socat.WaitForExit();
                File.Delete(PortName);
                File.Delete(peerName);
            }
        }
    }
}
