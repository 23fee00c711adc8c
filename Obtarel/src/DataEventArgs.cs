/*
 * Event arguments that carry a block of received bytes.
 */
using System;

namespace Obtarel
{
  public class DataEventArgs : EventArgs
  {
    public DataEventArgs(byte[] buffer)
    {
      Buffer = buffer;
    }

    public byte[] Buffer { get; }
  }
}
