/*
 * When the entry loses focus, its trimmed text is parsed into Date. Empty text changes nothing,
 * not even an earlier bad-color mark.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace PriteTro.Controls
{
    public partial class DateEntry
    {
        // Typed text -> Date (in Format, else any date form); bad text marks the entry with BadColor.
        private void DateEntry_Unfocused(object sender, FocusEventArgs e)
        {
            var text = entry.Text?.Trim();
            if (string.IsNullOrEmpty(text)) return;
            // With no Format, any date form of the current culture is accepted. Otherwise the text
            // must match Format exactly.
            bool ok = string.IsNullOrEmpty(Format)
                ? DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var date)
                : DateTime.TryParseExact(text, Format, CultureInfo.CurrentCulture, DateTimeStyles.None, out date);
            if (ok)
            {
                // Clears a BadColor mark left by an earlier failed attempt.
                entry.BackgroundColor = Color.Default;
                Date = date;
                updateDate(date, false);
            }
            else entry.BackgroundColor = BadColor;
        }
    }
}
