/*
 * Formats a duration as minutes, seconds and tenths: 125.37 seconds gives "002:05.3".
 */
using System;
using System.Globalization;

namespace GeneralUI {
    public static class GlobalFunctions {
        public static string TimeSpanToStr(TimeSpan duration) {
            return Math.Floor(duration.TotalMinutes).ToString("000") + ":" + duration.Seconds.ToString("00") + "." + (duration.Milliseconds / 100).ToString(CultureInfo.InvariantCulture);
        }
    }
}
