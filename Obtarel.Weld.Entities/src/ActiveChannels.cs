/*
 * Records which of exactly four channels are active, built from a four-element bool array or from
 * the low four bits of a byte. It answers for one channel by index, or lists the active indices in
 * ascending order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Weld.Entities
{
  public class ActiveChannels
  {
    private readonly bool[] _isActive;

    public ActiveChannels(bool[] activeFlags)
    {
      activeFlags.ThrowIfNull("activeFlags");
      if (activeFlags.Length != 4)
      {
        throw new ArgumentOutOfRangeException("activeFlags", "Input array must have length = 4");
      }
      // The flags are copied, so later changes to the caller's array do not alter this object.
      _isActive = activeFlags.ToArray();
    }

    public ActiveChannels(byte activeFlags)
    {
      var mask = 1;
      _isActive = new bool[4];
      for (var i = 0; i < 4; ++i)
      {
        // Bit i marks channel i. For 0x05, bits 0 and 2 are set, so channels 0 and 2 are active;
        // bits above the fourth are ignored.
        if ((activeFlags & mask) == mask)
        {
          _isActive[i] = true;
        }
        mask <<= 1;
      }
    }

    public IEnumerable<int> GetActiveChannels()
    {
      for (var chan = 0; chan < 4; ++chan)
      {
        if (_isActive[chan])
        {
          yield return chan;
        }
      }
    }

    public bool IsChannelActive(int channelId)
    {
      // An index outside 0 to 3 fails on the array access.
      return _isActive[channelId];
    }
  }
}
