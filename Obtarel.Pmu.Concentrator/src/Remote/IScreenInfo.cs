/*
 * Read-only result for one screen: a bitmap, its screen code and its refresh time.
 */
using System;
using System.Drawing;

namespace Obtarel.Pmu.Concentrator.Remote
{
    public interface IScreenInfo
    {
        Bitmap Bitmap { get; }
        ushort ScreenCode { get; }
        DateTime TimeRefreshed { get; }
    }
}
