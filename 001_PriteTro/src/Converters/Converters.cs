/*
 * Value converters for Xamarin.Forms bindings. Two truthiness converters treat null, blank
 * strings, empty sequences and zero as false, one of them negated. A pass-through hands strings to
 * the app's image lookup. Date and hours:minutes formatters can also parse text back. MathField
 * turns a parameter string into sizes or thicknesses given as percentages of the main page. No
 * class shares state with another, and MathField reads Application.Current.MainPage sizes at the
 * moment it is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;


namespace PriteTro.Converters
{
    /// <summary>
    /// Returns true for values that count as empty or false: null, blank strings, sequences whose
    /// first element is missing or null, and primitives that convert to false. Any other object
    /// gives false.
    /// </summary>
    public class NotBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return true;
            Type valueType;
            // The string check must come before the IEnumerable check, because a string is also a
            // sequence of chars and would otherwise be judged by its first character.
            if ((valueType = value.GetType()) == typeof(string))
            {
                return string.IsNullOrWhiteSpace((string)value);
            }
            else if (value is IEnumerable)
            {
                // Only the first element is read, so a lazy sequence is not fully enumerated. A
                // list whose first item is null counts as empty.
                return ((IEnumerable)value).Cast<object>().FirstOrDefault() == null;
            }
            else if (valueType.IsPrimitive)
            {
                // Example: 0 converts to false and returns true, and 5 returns false. A primitive
                // that Convert.ToBoolean cannot handle, such as char, throws.
                return !System.Convert.ToBoolean(value);
            }
            else return false;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Negates the incoming value and converts it to the target type. A value that is not a
            // bool throws on the cast.
            return System.Convert.ChangeType(!(bool)value, targetType);
        }
    }

    /// <summary>
    /// Mirror of NotBoolConverter with the results inverted: null, blank strings and empty
    /// sequences give false, and other non-primitive objects give true.
    /// </summary>
    public class BoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return false;
            Type valueType;
            if ((valueType = value.GetType()) == typeof(string))
            {
                return !string.IsNullOrWhiteSpace((string)value);
            }
            else if (value is IEnumerable)
            {
                return ((IEnumerable)value).Cast<object>().FirstOrDefault() != null;
            }
            else if (valueType.IsPrimitive)
            {
                return System.Convert.ToBoolean(value);
            }
            else return true;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ChangeType((bool)value, targetType);
        }
    }


    // Image Source(docs) > ImageSource(Xamarin class)
    public class ImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a string or null, or the cast throws. The flag and the nodoc.png
            // name are passed unchanged to Storage.GetImageSource.
            return Data.Storage.GetImageSource((string)value, true, "nodoc.png");
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only, because binding back throws.
            throw new System.NotImplementedException();
        }
    }


    //Работа читается с датой - конвертирует в дату для устройства
    public class DateDisplayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && value is DateTime date)
            {
                // A non-string parameter gives a null format, which DateTime.ToString treats as
                // the current culture's general date and time format. The culture argument is not
                // used.
                string format = parameter is string ? parameter.ToString() : null;
                return date.ToString(format);
            }
            // Anything that is not a DateTime, including null, yields null.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value throws here. An empty string maps to the current time, and text that
            // DateTime.TryParse rejects yields null.
            var strvalue = value.ToString();
            DateTime parsed;
            if (string.IsNullOrEmpty(strvalue))
            {
                parsed = DateTime.Now;
            }
            else if (!DateTime.TryParse(strvalue, out parsed))
            {
                return null;
            }
            return parsed;
        }
    }


    // Work with timespan
    // Конвертирует в int из DP или в TimeSpan из string
    public class TimeDisplayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            TimeSpan span = default(TimeSpan);
            if (value != null)
            {
                // Ints are read as seconds, and any other type leaves span at zero.
                if (value is int)
                    span = TimeSpan.FromSeconds((int)value);
                else if (value is TimeSpan)
                    span = (TimeSpan)value;
                // A zero span, such as 0 seconds, returns null rather than "00:00". Example: 93784
                // seconds is 26 h 3 min 4 s, and since hours come from TotalHours, days fold into
                // them and the result is "26:03".
                if (span != default(TimeSpan))
                    return ((int)span.TotalHours).ToString().PadLeft(2, '0') + ":" + span.Minutes.ToString().PadLeft(2, '0');
            }
            return null;

        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string)
            {
                // Example: "7:05" gives 425 minutes. Hours have no upper bound, minutes must be 0
                // to 59, and a seconds part or a missing colon gives null.
                var parts = ((string)value).Split(':');
                if (parts.Length == 2 &&
                    int.TryParse(parts[0], out int hours) &&
                    int.TryParse(parts[1], out int mins) &&
                    hours >= 0 && mins >= 0 && mins < 60)
                    return TimeSpan.FromMinutes(hours * 60 + mins);
            }
            return null;

        }
    }

    // не берутся уравнения - used in V3 resources lack of features
    public class MathField : IValueConverter
    {
        /// <summary>
        /// Reads the parameter as lowercased tokens split on underscores. "height_50" gives 50% of
        /// the main page height and "width_25" gives 25% of its width. "padding_a_b_c_d" or
        /// "margin_a_b_c_d" gives a Thickness whose sides are each a percent of the width. Anything
        /// unmatched returns an empty string.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            if (parameter != null && parameter.ToString().IndexOf('_') != -1)
            {
                var field = parameter.ToString().Trim().ToLower().Split('_');
                if (field.Length > 0)
                    if (field[0] == "height")
                    {
                        // field[1] always exists here, because the parameter contains an
                        // underscore.
                        return Application.Current.MainPage.Height * (ConvertDouble(field[1], 0) / 100d);

                    }
                    else if (field[0] == "width")
                    {
                        // Width defaults to 1 percent when its number is missing, zero or
                        // unparseable, while height and thickness parts default to 0.
                        return getPercentWidth(ConvertDouble(field[1], 1));
                    }
                    else if (field[0] == "padding" || field[0] == "margin")
                    {
                        if (field.Length == 5)
                        {
                            return new Thickness(
                                getPercentWidth(ConvertDouble(field[1], 0)),
                                getPercentWidth(ConvertDouble(field[2], 0)),
                                getPercentWidth(ConvertDouble(field[3], 0)),
                                getPercentWidth(ConvertDouble(field[4], 0))
                            );
                        }
                        else if (field.Length == 3 || field.Length == 4)
                        {
                            // With two or three numbers, only the first two are used, as the
                            // horizontal and vertical sizes of a uniform Thickness.
                            return new Thickness(
                                getPercentWidth(ConvertDouble(field[1], 0)),
                                getPercentWidth(ConvertDouble(field[2], 0))
                            );
                        }

                    }
            }
            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        /// <summary>
        /// A colon stands for the decimal mark in parameters. The first try uses a comma in the
        /// current culture. If the parsed number prints with a different length, the comma was
        /// taken as a group separator, so the text is parsed again with a period. Example in en-US:
        /// "12:5" becomes "12,5" and parses as 125, whose text "125" is shorter, so "12.5" is tried
        /// and gives 12.5.
        /// </summary>
        private double ConvertDouble(string value, double valueDefault)
        {
            var v = value.Replace(':', ',');
            double y = 0;
            if (!double.TryParse(v, out y)) y = 0;
            if (y != 0 && v.Length != y.ToString().Length)
            {
                v = value.Replace(':', '.');
                if (!double.TryParse(v, out y)) y = 0;

            }
            // A result of 0 cannot be told apart from a failure, so both return the default.
            if (y != 0) return y;
            else return valueDefault;
        }

        private double getPercentWidth(double value)
        {
            var h = Application.Current.MainPage.Height;
            var w = Application.Current.MainPage.Width;
            // On iOS in landscape, where height is less than width, 90 is taken off the width
            // before the percentage. Example: width 800 at 25% gives 177.5 rather than 200.
            if (Device.RuntimePlatform == Device.iOS && h < w) w -= 90;
            return Math.Round(w * (value / 100d), 1);
        }

    }
}
