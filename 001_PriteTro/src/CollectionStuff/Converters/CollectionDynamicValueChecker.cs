/*
 * Base for the has-something and has-nothing converters. HasValue is true only when the value is a
 * DataElement, the parameter is a string column id, and that column's value is neither null nor
 * whitespace. A value of "  " therefore counts as empty. Convert and ConvertBack are left to the
 * subclasses.
 */
using System;
using System.Globalization;
using static PriteTro.CollectionStuff.Data.Collection;
using Xamarin.Forms;

namespace PriteTro.CollectionStuff.Converters
{
  public abstract class CollectionDynamicValueChecker : IValueConverter
  {
    public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);
    public abstract object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);

    protected bool HasValue(object value, object parameter)
    {
      var result = false;
      if (value != null)
      {
        if (value is DataElement cellsData)
        {
          if (parameter is string sColName)
          {
            var _str = cellsData.GetValue(sColName);
            if (_str != null && !string.IsNullOrWhiteSpace(_str))
            {
                result = true;
            }
          }
        }
      }
      return result;
    }
  }
}
