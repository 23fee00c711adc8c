/*
 * Builds the ASCII "FC" request that gives the device a current frame rate, a flash frame rate and
 * a range of item numbers, with a CCITT CRC appended. GetCommandTextImpl formats the fields and
 * logs the request. OnlyCurrentFps builds a request with the flash rate stopped.
 */
using System;
using System.Collections.Generic;
using log4net;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PacketTracking.Commands
{
	public class MissingItemsRequestCommand : AsciiCommand
	{
    private static readonly ILog Log = LogManager.GetLogger(typeof(MissingItemsRequestCommand));
    private readonly Fps _currentFps;
    private readonly Fps _flashFps;
    private readonly Range<uint> _range;

    public MissingItemsRequestCommand(Fps currentSpeed, Fps flashSpeed, Range<uint> itemsToCollect)
    {
      _currentFps = currentSpeed;
      _flashFps = flashSpeed;
      _range = itemsToCollect;
    }

    protected override string GetCommandTextImpl()
    {
      // Each rate becomes two hex digits and each range end eight, e.g. current 50, flash 10,
      // range 5..9 gives "FC320A0000000500000009" before the CRC.
      string command = "FC{0:X2}{1:X2}{2:X8}{3:X8}"
        .FormatWith(_currentFps.Value, _flashFps.Value, _range.Start, _range.End)
        .AppendCrcCCITT();

      // A flash value of zero is logged as stopped, without the range.
      if (_flashFps.Value != 0)
      {
        Log.Debug("Sending REQUEST: Current=", _currentFps.Value, ", Flash=", _flashFps.Value, ", Range=", _range,
          " [", command, "]");
      }
      else
      {
        Log.Debug("Sending REQUEST: Current=", _currentFps.Value, ", Flash=Stopped (received all)");
      }

      return command;
    }

	  /// <summary>
	  /// Sets current speed only, stops flash speed.
	  /// </summary>
	  /// <param name="currentSpeed">Selected current speed</param>
	  public static MissingItemsRequestCommand OnlyCurrentFps(Fps currentSpeed)
    {
      // Both range ends are set to uint.MaxValue because the range has no meaning once the flash
      // rate is stopped.
      return new MissingItemsRequestCommand(currentSpeed,Fps.Stopped, new Range<uint>(uint.MaxValue, uint.MaxValue));
    }

    public override IEnumerable<IPortCommandOption> Options
    {
      get
      {
				// The only option yielded lets the command go out before the device's
				// functionality is known.
				yield return Watchdog.CommandOptions.CanSendBeforeFunctionalityKnown;
      }
    }
  }
}
