/*
 * Tests shared WinForms pieces under Mono. The port detection helper must offer a serial device
 * that appears and drop it when it goes. BlockMap must paint status ranges onto its grid of blocks
 * through a renderer that only records the calls. ErrorMessageForm must reveal its details on
 * request. PumpUntil pumps the message loop with a 5-second limit, and the two private classes
 * expose what the map paints.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Obtarel.Collections;
using Obtarel.Connections.ConfigForms;
using Obtarel.Connections.Ports;
using Obtarel.WinForms.Controls;
using Obtarel.WinForms.Forms;
using Xunit;

namespace Obtarel.WinForms.Tests
{
  // One class, so the window tests run one after another.
  public class ControlsTests
  {
    [Fact]
    public void PortDetectionOffersASerialPortThatAppearsAndDropsItWhenItGoes()
    {
      // Mono lists /dev/ttyUSB* entries as serial ports; a link to /dev/null plays the device.
      const string port = "/dev/ttyUSB97";
      // Any leftover link is removed so the port starts out absent.
      File.Delete(port);
      var portNames = new ComboBox();
      var selector = new ComboConnectionSelector(new Container(), new ComboBox(), portNames, new ComboBox(), new Label(), new TextBox());
      // Only Serial is offered, so it is the selected port type from the start.
      var helper = new PortDetectionFormHelper(selector, new[] { PortType.Serial });
      Assert.Equal(PortType.Serial, helper.SelectedPortType);
      Assert.DoesNotContain(port, portNames.Items.Cast<string>());
      try
      {
        // WaitForExit makes sure the link exists before polling starts.
        Process.Start("ln", "-s /dev/null " + port).WaitForExit();
        Assert.True(PumpUntil(() => portNames.Items.Contains(port)), "the new port was not offered");
        helper.SelectedPortName = port;
        Assert.Equal(port, helper.SelectedPortName);
      }
      finally
      {
        // The finally block removes the link even when an assert fails.
        File.Delete(port);
      }
      Assert.True(PumpUntil(() => !portNames.Items.Contains(port)), "the removed port is still offered");
      // Once the port is gone, the selection must move off it.
      Assert.NotEqual(port, helper.SelectedPortName);
    }

    [Fact]
    public void BlockMapDrawsEachStatusRangeOnItsBlocks()
    {
      var renderer = new RecordingRenderer();
      // 200 px wide: 20 blocks of 10 px a row; the bottom 20 px hold the description.
      using (var map = new PaintableBlockMap(renderer) { Size = new Size(200, 120) })
      using (var bitmap = new Bitmap(200, 120))
      using (var g = Graphics.FromImage(bitmap))
      {
        var view = new RangeMap<int>();
        // Block n sits in row n/20 and column n%20, each 10 px square. Blocks 25 to 27 get status
        // 7 at x 50 to 70 in row 1. Block 40 gets status 9 at (0, 20).
        view.ChangeStatus(new Range<uint>(25, 27), 7);
        view.ChangeStatus(new Range<uint>(40, 40), 9);
        map.MapView = view;

        map.PaintOn(g);

        // Blocks with no status are not passed to the renderer, so only four calls are expected.
        Assert.Equal(new[]
        {
          Tuple.Create(7, new Rectangle(50, 10, 10, 10)),
          Tuple.Create(7, new Rectangle(60, 10, 10, 10)),
          Tuple.Create(7, new Rectangle(70, 10, 10, 10)),
          Tuple.Create(9, new Rectangle(0, 20, 10, 10)),
        }, renderer.Rendered);
        // Point (65, 15) falls in column 6 of row 1, which is block 26.
        Assert.Equal(26, map.GetCounterAtMousePosition(new Point(65, 15)));
      }
    }

    [Fact]
    public void ErrorMessageFormShowsItsDetailsOnRequest()
    {
      const string details = "System.IO.IOException: The port is closed.\r\n   at Obtarel.Upload()";
      bool hiddenFirst = false, shownAfterClick = false;
      string shownText = null;
      // The tick runs inside the modal loop of ErrorMessageForm.Show. It waits until the form is
      // visible, then stops the timer so it acts only once.
      var timer = new System.Windows.Forms.Timer { Interval = 100 };
      timer.Tick += (sender, e) =>
      {
        var form = Application.OpenForms.OfType<ErrorMessageForm>().FirstOrDefault();
        if (form == null || !form.Visible)
          return;
        timer.Stop();
        var box = form.Controls.OfType<TextBox>().Single();
        hiddenFirst = !box.Visible;
        form.Controls.OfType<Button>().Single(b => b.Text.StartsWith("Details")).PerformClick();
        // The box must be visible and end inside the client area, which means the form grew to fit
        // it.
        shownAfterClick = box.Visible && box.Bottom <= form.ClientSize.Height;
        shownText = box.Text;
        form.Close();
      };
      timer.Start();

      // Show blocks until the tick closes the form.
      ErrorMessageForm.Show("Upload failed", "The port is closed.", details);

      timer.Dispose();
      Assert.True(hiddenFirst);
      Assert.True(shownAfterClick);
      Assert.Equal(details, shownText);
    }

    /// <summary>
    /// Pumps messages and checks the condition every 20 ms. Returns true as soon as the condition
    /// holds, or false after 5 seconds.
    /// </summary>
    private static bool PumpUntil(Func<bool> condition)
    {
      var watch = Stopwatch.StartNew();
      while (watch.ElapsedMilliseconds < 5000)
      {
        Application.DoEvents();
        if (condition())
          return true;
        Thread.Sleep(20);
      }
      return false;
    }

    private class RecordingRenderer : IStatusRenderer<int>
    {
      /// <summary>
      /// Each Render call is recorded with its status and rectangle, in call order.
      /// </summary>
      public readonly List<Tuple<int, Rectangle>> Rendered = new List<Tuple<int, Rectangle>>();

      public void Render(int status, Graphics g, Rectangle r) => Rendered.Add(Tuple.Create(status, r));

      public string GetDescription(int status, IMapStatus mapStatus) => null;
    }

    private class PaintableBlockMap : BlockMap<int>
    {
      public PaintableBlockMap(IStatusRenderer<int> renderer) : base(renderer) { }

      /// <summary>
      /// Calls the protected OnPaint with the map's client rectangle, so the test can paint into a
      /// bitmap without showing the control.
      /// </summary>
      public void PaintOn(Graphics g) => OnPaint(new PaintEventArgs(g, ClientRectangle));
    }
  }
}
