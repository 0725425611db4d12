/*
 * When the entry loses focus, typed hours and minutes are parsed into Time. Empty text changes
 * nothing. Text that cannot be parsed sets BadColor and keeps the old Time.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace PriteTro.Controls
{
    public partial class TimeEntry
    {
        // Typed "HH:mm" (or "H:mm") -> Time; bad text marks the entry with BadColor.
        private void TimeEntry_Unfocused(object sender, FocusEventArgs e)
        {
            var text = entry.Text?.Trim();
            if (string.IsNullOrEmpty(text)) return;
            var parts = text.Split(':');
            // Exactly one colon, digits only (no signs or spaces), hours under 24 and minutes
            // under 60. "7:05" becomes 07:05 and "7:5" becomes 07:05, while "24:00" and "1:2:3"
            // are rejected.
            if (parts.Length == 2 && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var h)
                && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var m) && h < 24 && m < 60)
            {
                entry.BackgroundColor = Color.Default;
                Time = new TimeSpan(h, m, 0);
                updateTime(Time, false);
            }
            else entry.BackgroundColor = BadColor;
        }
    }
}
