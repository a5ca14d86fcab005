/*
 * Flags choosing which meter parts to draw; All combines every part.
 */
using System;

namespace DaldaRa
{
    [Flags]
    public enum MeterDrawingParts
    {
        MeterLeft = 0x1,
        MeterRight = 0x2,
        Scales = 0x4,
        All = MeterLeft | MeterRight | Scales
    }
}
