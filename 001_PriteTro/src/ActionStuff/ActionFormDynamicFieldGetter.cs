/*
 * Converts entries of a field dictionary into typed binding values, and writes edited values back
 * into it. Convert looks up the entry named by the converter parameter and turns its value's text
 * into a string, bool, image, color, int or double, depending on the target type. When that fails
 * it returns the target type's default, or null. Convert also remembers the dictionary it was
 * given. ConvertBack writes only into that remembered dictionary, so it changes nothing until
 * Convert has run with a dictionary holding the same key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Timers;
using PriteTro.CollectionStuff.Data;
using PriteTro.ViewModels;
using Xamarin.Forms;

namespace PriteTro.ActionStuff
{
    public class ActionFormDynamicFieldGetter : IValueConverter
    {
        /// <summary>
        /// Holds the dictionary from the most recent Convert call. ConvertBack writes into it, so a
        /// converter instance shared by several bindings writes into whichever dictionary it
        /// converted last.
        /// </summary>
        Dictionary<String, ActionFormViewModel.FieldsPayload> dataElem;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && value is Dictionary<string, ActionFormViewModel.FieldsPayload> dict)
            {
                if (parameter is string cellName)
                {
                    dataElem = dict;
                    if (dict.TryGetValue(cellName, out ActionFormViewModel.FieldsPayload field))
                    {
                        // A null Value gives a null sVal, which falls through to the default
                        // result at the end.
                        String sVal = field.Value?.ToString();
                        if (sVal is object)
                        {
                            // String and bool are checked before trimming. Strings are returned
                            // untrimmed, even when empty, and unparsable bool text such as "yes"
                            // gives false.
                            if (targetType == typeof(string))
                            {
                                return sVal;
                            }
                            if (targetType == typeof(bool))
                            {
                                if (bool.TryParse(sVal, out bool res))
                                {
                                    return res;
                                }
                                return false;
                            }
                            // Text that is only whitespace trims to empty, so it skips every case
                            // below and gets the default.
                            sVal = sVal.Trim();
                            if (sVal.Length > 0)
                            {
                                if (targetType == typeof(ImageSource))
                                {
                                    // The stream is fetched only when the image source asks for
                                    // it, and that fetch blocks until GetImageStream's task
                                    // completes.
                                    return ImageSource.FromStream(() =>
                                        {
                                            return CollectionTools.GetImageStream(sVal, 0).ConfigureAwait(false).GetAwaiter().GetResult();
                                        });
                                }
                                if (targetType == typeof(Color))
                                {
                                    return Color.FromHex(sVal);
                                }
                                // If parsing fails, this falls to the default, so "12.5" bound to
                                // an int gives 0. Both parses use the thread's current culture,
                                // not the culture argument.
                                if (targetType == typeof(int))
                                {
                                    if (int.TryParse(sVal, out int res))
                                        return res;
                                }
                                else
                                if (targetType == typeof(double))
                                {
                                    if (Double.TryParse(sVal, out double res))
                                        return res;
                                }
                            }
                        }
                    }
                }
            }
            // For value types this returns the type's default instance, such as 0, false or a
            // default Color. Reference types get null.
            if (targetType.IsValueType)
            {
                return Activator.CreateInstance(targetType);
            }
            return null;
        }

        ~ActionFormDynamicFieldGetter()
        {
            dataElem = null;
        }
        /// <summary>
        /// Stores the value in the entry named by the parameter and always returns null. Strings,
        /// bools, ints, doubles and DateTimes are stored as they are. Any other type is stored as
        /// null.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (dataElem is object)
            {
                if (parameter is string cellName &&
                    !string.IsNullOrEmpty(cellName) &&
                    dataElem.ContainsKey(cellName))
                {
                    if (!(value is string))
                    {
                        if (value is bool b)
                        {
                            b = (bool)value;
                        }
                        else
                        if (value is int i)
                        {
                            i = (int)value;
                        }
                        else
                        if (value is double d)
                        {
                            d = (double)value;
                        }
                        else
                        if (value is DateTime dt)
                        {
                            dt = (DateTime)value;
                        }
                        else
                        {
                            value = null;
                        }
                    }
                    dataElem[cellName].Value = value;
                }
            }
            return null;
        }
    }
}
