/*
 * Shows one output source's status in a panel: its id, its cells, the data stream's ports and the
 * last RX/TX command of the data and config streams. The constructor stores the status and timer,
 * draws once, then subscribes to the timer so each tick redraws from the last stored status.
 * SetStatus does not redraw by itself, so new data appears on the next tick. Dispose unsubscribes
 * from the timer.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using log4net;
using Obtarel.Extensions;
using Obtarel.Pmu.Remoting.DTOs;

namespace Obtarel.Pmu.ManagementConsole.Controls
{
  public partial class C37118StatusPanel : UserControl
  {
    readonly ILog Log = LogManager.GetLogger(typeof(C37118StatusPanel));

    C37118OutputChannelsStatusDTO _currentStatus;
    IUpdateTimer _updateTimer;

    /// <summary>
    /// Last command time seen per label, compared on each redraw to detect a new command.
    /// </summary>
    long _previousDataRxTime = 0;
    long _previousDataTxTime = 0;
    long _previousCfgRxTime = 0;
    long _previousCfgTxTime = 0;


    public C37118StatusPanel() { InitializeComponent(); }

    public C37118StatusPanel(C37118OutputChannelsStatusDTO status, IUpdateTimer updatetimer) : this()
    {
      _currentStatus = status;
      _updateTimer = updatetimer;
      UpdateGui();
      Attach();
    }


    void Attach()
    {
      if (_updateTimer != null)
        _updateTimer.Tick += UpdateTimer_Tick;
    }

    void Detach()
    {
      if (_updateTimer != null)
        _updateTimer.Tick -= UpdateTimer_Tick;
    }

    void UpdateTimer_Tick(object sender, EventArgs e) { UpdateGui(); }

    void UpdateGui()
    {
      var s = _currentStatus;
      if (s == null) return;

      _deviceIdLbl.Text = s.SourceId.ToString();
      _cellsLbl.Text = "Cells: " + s.Devices.Select(i => "#" + i).StringJoin(", ");

      if (s.Connected)
      {
        if (s.LastTimeConnected.ToDateTimeUtc().SecondsElapsed() < 3)
        {
          // Within 3 seconds of connecting, the colour alternates between Lime and Green on each
          // redraw, making the id blink. After that it stays Lime.
          _deviceIdLbl.BackColor = _deviceIdLbl.BackColor != Color.Lime ? Color.Lime : Color.Green;
        }
        else
        {
          _deviceIdLbl.BackColor = Color.Lime;
        }
      }
      else
      {
        if (s.LastTimeDisconnected.ToDateTimeUtc().SecondsElapsed() < 3)
        {
          // Within 3 seconds of disconnecting, the id blinks between dark and light grey. After
          // that it turns white.
          _deviceIdLbl.BackColor = _deviceIdLbl.BackColor != SystemColors.ControlDarkDark ? SystemColors.ControlDarkDark : SystemColors.Control;
        }
        else
        {
          _deviceIdLbl.BackColor = Color.White;
        }
      }

      _dataChan.Text = "LOC: " + s.DataStream.LocalPort + Environment.NewLine +
                       "REM: " + s.DataStream.RemotePort;

      SetRxTx("RX", _dataRx, s.DataStream.Rx, s.DataStream.LastRxTime, ref _previousDataRxTime);
      SetRxTx("TX", _dataTx, s.DataStream.Tx, s.DataStream.LastTxTime, ref _previousDataTxTime);

      SetRxTx("RX", _cfgRx, s.CfgStream.Rx, s.CfgStream.LastRxTime, ref _previousCfgRxTime);
      SetRxTx("TX", _cfgTx, s.CfgStream.Tx, s.CfgStream.LastTxTime, ref _previousCfgTxTime);
    }

    void SetRxTx(string prefix, Label lbl, string command, long timeSent, ref long prevTimeSent)
    {
      if (!command.IsNullOrEmpty())
      {
        var durs = TimeProvider.UtcNow - timeSent.ToDateTimeUtc();
        lbl.Text = prefix + ": " + command + " (" + durs.ToDurationString(false) + " ago)";
        // Turquoise lasts only one redraw per new time. For example, times 100, 100 give
        // turquoise, then white.
        if (timeSent != prevTimeSent) { lbl.BackColor = Color.Turquoise; prevTimeSent = timeSent; } else { lbl.BackColor = Color.White; }
      }
      else lbl.Text = prefix + ": ---";
    }

    public void SetStatus(C37118OutputChannelsStatusDTO status) { _currentStatus = status; }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Unsubscribe so later ticks no longer call UpdateGui on the disposed control.
        Detach();
        if (components != null) components.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
