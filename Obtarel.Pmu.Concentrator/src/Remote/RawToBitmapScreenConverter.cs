using Obtarel.Pmu.Concentrator.Remote.Messages;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Obtarel.Pmu.Concentrator.Remote
{
  public class RawToBitmapScreenConverter
  {
    // uncompresses the raw screen, flips its rows (top/bottom) and turns it into a 1 bit bitmap
    public IScreenInfo Transform(IRawScreenInfo rawScreen)
    {
      // Raw data is expected as 240 rows of 40 bytes (320 pixels at 1 bit each).
      rawScreen = rawScreen.Uncompress();
      var converted = TransformRawFlipped(rawScreen.Data);

      Bitmap bmp = null;
      using (Bitmap a = new Bitmap(rawScreen.Width, rawScreen.Height, PixelFormat.Format1bppIndexed)) // create empty 1 bit bitmap in memory
      {
        using (var ms = new MemoryStream())
        {
          a.Save(ms, ImageFormat.Bmp); // save as a format

          // 0x3E is where pixel data begins in a 1-bit BMP: 14-byte file header, 40-byte info
          // header and two 4-byte palette entries.
          if (0x3E + (long)rawScreen.Data.Length > ms.Length)
            throw new InvalidDataException(string.Format("Screen data of {0} bytes does not fit a {1}x{2} bitmap",
              rawScreen.Data.Length, rawScreen.Width, rawScreen.Height));

          // GetBuffer returns the backing array, which can be longer than the stream, so the copy
          // lands in the header-plus-pixels image just saved.
          var buffer = ms.GetBuffer(); // get internal byte array
          Array.Copy(converted, 0, buffer, 0x3E, rawScreen.Data.Length); // copy data to the byte array

          // Left undisposed because a GDI+ Bitmap needs its source stream for its whole lifetime.
          var mss = new MemoryStream(buffer); // create memory stream from created bitmap 
          bmp = new Bitmap(mss); // create from memory stream
        }
      }
      return new ScreenInfo(bmp, rawScreen.ScreenCode, rawScreen.TimeRefreshed);
    }

    // keeps the row order, reverses the bytes of each 4 byte group and inverts the bits
    public static byte[] TransformRaw(byte[] input)
    {
      CheckRawLength(input);
      byte[] output = new byte[input.Length];

      int l1 = 40;

      // Loops run down to i = 0, so every row including row 0 is copied.
      for (int i = (240 - 1); i >= 0; i--)
      {
        int o1 = i * l1;
        // reverse the bytes of each 4 byte group and invert them
        for (int j = 0; j < l1; j = j + 4)
        {
          int u = i * l1 + j + 3;
          for (int j1 = 0; j1 < 4; j1++)
          {
            output[o1++] = (byte)~input[u--];
          }
        }
      }
      return output;
    }
    private static void CheckRawLength(byte[] input)
    {
      if (input == null)
        throw new ArgumentNullException("input");
      if (input.Length < 240 * 40)
        throw new InvalidDataException(string.Format("Raw screen data was {0} bytes, expected at least {1}", input.Length, 240 * 40));
    }

    /// <summary>
    /// Output rows go from last to first because BMP pixel rows are stored bottom-up.
    /// </summary>
    public static byte[] TransformRawFlipped(byte[] input)
    {
      CheckRawLength(input);
      byte[] output = new byte[input.Length];

      int k = 0;
      int l1 = 40;

      for (int i = (240 - 1); i >= 0; i--)
      {
        // reverse the bytes of each 4 byte group and invert them
        for (int j = 0; j < l1; j = j + 4)
        {
          int u = i * l1 + j + 3;
          for (int j1 = 0; j1 < 4; j1++)
          {
            output[k++] = (byte)~input[u--];
          }
        }
      }
      return output;
    }
  }

  internal class ScreenInfo : IScreenInfo
  {
    public Bitmap Bitmap { get; private set; }
    public ushort ScreenCode { get; private set; }
    public DateTime TimeRefreshed { get; private set; }

    public ScreenInfo(Bitmap bmp, ushort screenCode, DateTime timeRefreshed)
    {
      Bitmap = bmp;
      ScreenCode = screenCode;
      TimeRefreshed = timeRefreshed;
    }
  }
}
