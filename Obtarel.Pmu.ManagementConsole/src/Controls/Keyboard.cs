/*
 * Maps the console's front-panel button flags, one bit each in a ushort, to names, button captions
 * and Windows Forms key codes, and back again. Six parallel arrays, matched by index, are read
 * once by the static constructor into lookup dictionaries. The internal getters only read those
 * dictionaries, so every table is filled before any lookup runs.
 */
using Obtarel.Extensions;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Obtarel.Pmu.ManagementConsole.Controls
{
    public class Keyboard
    {
        /// <summary>
        /// Each button is a single bit, so several buttons can be combined in one mask; F8 is zero
        /// and does not appear in the values table.
        /// </summary>
        public const int LEFT = 0x0001;
        public const int RIGHT = 0x0002;
        public const int UP = 0x0004;
        public const int DOWN = 0x0008;
        public const int F1 = 0x0010;
        public const int F2 = 0x0020;
        public const int F3 = 0x0040;
        public const int F4 = 0x0080;
        public const int MENU = 0x0100;
        public const int ENTER = 0x0200;
        public const int ESC = 0x0400;
        public const int LIGHT = 0x0800;
        public const int ONOFF = 0x1000;
        public const int F5 = 0x2000;
        public const int F6 = 0x4000;
        public const int F7 = 0x8000;
        public const int F8 = 0x0000;

        #region Static Members

        /// <summary>
        /// The six arrays below share this order: entry i of each describes the flag values[i], so
        /// a new button must be added at the same index in every array. The int constants convert
        /// to ushort because each fits in 16 bits.
        /// </summary>
        private static ushort[] values = { ENTER, ESC, MENU, ONOFF, F1, F2, F3, F4, UP, DOWN, LEFT, RIGHT, F5, F6, F7, LIGHT };
        private static string[] buttonTexts = { "Ent", "Esc", "Menu", "On/Off", "F1", "F2", "F3", "F4", "↑", "↓", "←", "→", "F5", "F6", "F7", "Light" };
        private static string[] buttonTextsAnsi = { "Ent", "Esc", "Menu", "On/Off", "F1", "F2", "F3", "F4", "Up", "Down", "Left", "Right", "F5", "F6", "F7", "Light" };
        /// <summary>
        /// Index 15 binds Keys.F8 to the LIGHT flag rather than to the F8 constant.
        /// </summary>
        private static Keys[] keyCodes = { Keys.Enter, Keys.Escape, Keys.M, Keys.O, Keys.F1, Keys.F2, Keys.F3, Keys.F4, Keys.Up, Keys.Down, Keys.Left, Keys.Right, Keys.F5, Keys.F6, Keys.F7, Keys.F8 };
        /// <summary>
        /// Alternate bindings for the same flags: for example, W gives UP (0x0004) just as the
        /// arrow key does, while Escape, M and O repeat the primary codes.
        /// </summary>
        private static Keys[] keyCodesAlt = { Keys.S, Keys.Escape, Keys.M, Keys.O,  Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.W, Keys.X, Keys.A, Keys.D, Keys.D5, Keys.D6, Keys.D7, Keys.D8 };
        private static string[] keyNames = { "Ent", "Esc", "Menu", "OnOff", "F1", "F2", "F3", "F4", "Up", "Down", "Left", "Right", "F5", "F6", "F7", "Light" };

        private static readonly Dictionary<string, ushort> _keysByName = new Dictionary<string, ushort>();
        private static readonly Dictionary<string, ushort> _keysByButtonText = new Dictionary<string, ushort>();
        private static readonly Dictionary<string, ushort> _keysByButtonTextAnsi = new Dictionary<string, ushort>();
        private static readonly Dictionary<Keys, ushort> _keysByKeyCode = new Dictionary<Keys, ushort>();
        private static readonly Dictionary<ushort, string> _buttonTextsByKey = new Dictionary<ushort, string>();
        private static readonly Dictionary<ushort, string> _buttonTextsAnsiByKey = new Dictionary<ushort, string>();
        private static readonly Dictionary<ushort, string> _keysByFlag = new Dictionary<ushort, string>();

        /// <summary>
        /// Fills the lookup tables from the arrays. keyCodes and keyCodesAlt both write into
        /// _keysByKeyCode, so a key listed in both rows stores the same flag twice, and the later
        /// write wins if the two rows disagree.
        /// </summary>
        static Keyboard()
        {
            for (int i = 0; i < values.Length; i++)
            {
                _keysByName[keyNames[i]] = values[i];
                _keysByFlag[values[i]] = keyNames[i];
                _keysByButtonText[buttonTexts[i]] = values[i];
                _keysByButtonTextAnsi[buttonTextsAnsi[i]] = values[i];
                _buttonTextsByKey[values[i]] = buttonTexts[i];
                _buttonTextsAnsiByKey[values[i]] = buttonTextsAnsi[i];
                _keysByKeyCode[keyCodes[i]] = values[i];
                _keysByKeyCode[keyCodesAlt[i]] = values[i];
            }
        }

        /// <summary>
        /// Uses the indexer, so any name not in keyNames, such as "On/Off" instead of "OnOff",
        /// throws KeyNotFoundException.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static ushort GetKeyByName(string name) => _keysByName[name];

        /// <summary>
        /// Arrow flags give symbols here, for example UP gives "↑"; a flag whose lookup yields null
        /// gives "N/A".
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static string GetButtonText(ushort flag) => _buttonTextsByKey.GetOrDefault(flag) ?? "N/A";

        /// <summary>
        /// Same as GetButtonText but with words for the arrows, for example UP gives "Up".
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static string GetButtonTextAnsi(ushort flag) => _buttonTextsAnsiByKey.GetOrDefault(flag) ?? "N/A";

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static ushort GetFlagByButtonText(string text) => _keysByButtonText.GetOrDefault(text);

        /// <summary>
        /// Accepts either binding row, so both Keys.Up and Keys.W give UP (0x0004).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static ushort GetFlagByKeyCode(Keys keyCode) => _keysByKeyCode.GetOrDefault(keyCode);

        /// <summary>
        /// Returns the keyNames spelling, for example ONOFF (0x1000) gives "OnOff".
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static string GetKeyNameByFlag(ushort flag) => _keysByFlag.GetOrDefault(flag);
        #endregion
    }
}
