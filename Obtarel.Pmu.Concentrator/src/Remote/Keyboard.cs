/*
 * Maps remote-panel buttons between bit flags, display texts, names and Windows Forms key codes.
 * It uses parallel arrays, so index i in every array describes the same button. Each lookup scans
 * linearly and returns the first match. It returns 0 or an empty string when nothing matches.
 * Keyboard lookups try the primary key codes before the alternative set.
 */
using System.Windows.Forms;

namespace Obtarel.Pmu.Concentrator.Remote
{

  public class Keyboard
  {
    private const int LEFT = 0x0001;
    private const int RIGHT = 0x0002;
    private const int UP = 0x0004;
    private const int DOWN = 0x0008;
    private const int F1 = 0x0010;
    private const int F2 = 0x0020;
    private const int F3 = 0x0040;
    private const int F4 = 0x0080;
    private const int MENU = 0x0100;
    private const int ENTER = 0x0200;
    private const int ESC = 0x0400;
    private const int LIGHT = 0x0800;
    private const int ONOFF = 0x1000;
    private const int F5 = 0x2000;
    private const int F6 = 0x4000;
    private const int F7 = 0x8000;
    private const int F8 = 0x0;

    /// <summary>
    /// Holds one bit per button. Its order sets the index shared by every other array, so all
    /// arrays must keep this length and order.
    /// </summary>
    private static int[] values =
    {
      ENTER,
      ESC,
      MENU,
      ONOFF,
      F1,
      F2,
      F3,
      F4,
      UP,
      DOWN,
      LEFT,
      RIGHT,
      F5,
      F6,
      F7,
      LIGHT,
    };


    /// <summary>
    /// Holds display texts with arrow glyphs. GetFlag(string) matches against these, not against
    /// the ANSI texts.
    /// </summary>
    private static string[] buttonTexts =
    {
      "Ent",
      "Esc",
      "Menu",
      "On/Off",
      "F1",
      "F2",
      "F3",
      "F4",
      "↑",
      "↓",
      "←",
      "→",
      "F5",
      "F6",
      "F7",
      "Light",
    };
    /// <summary>
    /// Holds the same texts as buttonTexts, with the arrow glyphs spelled out as words.
    /// </summary>
    private static string[] buttonTextsAnsi =
    {
      "Ent",
      "Esc",
      "Menu",
      "On/Off",
      "F1",
      "F2",
      "F3",
      "F4",
      "Up",
      "Down",
      "Left",
      "Right",
      "F5",
      "F6",
      "F7",
      "Light",
    };

    /// <summary>
    /// Holds the primary keys. Keys.F8 at index 15 maps to the LIGHT flag, not to the F8 constant.
    /// </summary>
    private static Keys[] keyCodes =
    {
      Keys.Enter,
      Keys.Escape,
      Keys.M,
      Keys.O,
      Keys.F1,
      Keys.F2,
      Keys.F3,
      Keys.F4,
      Keys.Up,
      Keys.Down,
      Keys.Left,
      Keys.Right,
      Keys.F5,
      Keys.F6,
      Keys.F7,
      Keys.F8,
    };

    /// <summary>
    /// Holds alternative keys: digits for F1 to F8, W/X/A/D for the arrows, and S for ENTER.
    /// Escape, M and O repeat the primary entries, so the first loop already finds them.
    /// </summary>
    private static Keys[] keyCodesAlt =
    {
      Keys.S, // actually shift
      Keys.Escape,
      Keys.M,
      Keys.O,
      Keys.D1,
      Keys.D2,
      Keys.D3,
      Keys.D4,
      Keys.W, // Keys.Up,
      Keys.X, // Keys.Down,
      Keys.A, // Keys.Left,
      Keys.D, // Keys.Right,
      Keys.D5,
      Keys.D6,
      Keys.D7,
      Keys.D8,
    };

    /// <summary>
    /// Holds the same names as buttonTextsAnsi, except "OnOff" without a slash.
    /// </summary>
    private static string[] keyNames =
    {
      "Ent",
      "Esc",
      "Menu",
      "OnOff",
      "F1",
      "F2",
      "F3",
      "F4",
      "Up",
      "Down",
      "Left",
      "Right",
      "F5",
      "F6",
      "F7",
      "Light",
    };

    /// <summary>
    /// Matches names exactly and case-sensitively. For example, "Light" hits index 15 and returns
    /// 0x0800. The ushort cast cannot overflow, since the largest flag is 0x8000.
    /// </summary>
    public ushort GetKeyByName(string name)
    {
      for (var i = 0; i < keyNames.Length; i++)
      {
        if (name == keyNames[i])
        {
          return (ushort)values[i];
        }
      }
      return 0;
    }

    /// <summary>
    /// Expects a single flag. A combined value such as 0x0003 matches no entry and returns "".
    /// </summary>
    public string GetButtonText(int flag)
    {
      for (var i = 0; i < values.Length; i++)
      {
        if (flag == values[i])
        {
          return buttonTexts[i];
        }
      }
      return "";
    }

    public string GetButtonTextAnsi(int flag)
    {
      for (var i = 0; i < values.Length; i++)
      {
        if (flag == values[i])
        {
          return buttonTextsAnsi[i];
        }
      }
      return "";
    }
    /// <summary>
    /// Matches the glyph texts, so "↑" returns 0x0004 while "Up" returns 0.
    /// </summary>
    public int GetFlag(string p)
    {
      for (var i = 0; i < buttonTexts.Length; i++)
      {
        if (p == buttonTexts[i])
          return values[i];
      }
      return 0;
    }
    public int GetFlag(Keys keyCode)
    {
      for (var i = 0; i < keyCodes.Length; i++)
      {
        if (keyCode == keyCodes[i])
          return values[i];
      }
      // For example, Keys.D misses the primary table, matches index 11 here, and returns RIGHT
      // (0x0002).
      for (var i = 0; i < keyCodesAlt.Length; i++)
      {
        if (keyCode == keyCodesAlt[i])
          return values[i];
      }
      return 0;
    }
  }

}
