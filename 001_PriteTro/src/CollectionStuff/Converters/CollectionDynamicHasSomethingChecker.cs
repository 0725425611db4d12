/*
 * For a bool target, returns HasValue unchanged, so it is true only for a non-blank column value.
 * Other targets get null or their default, and ConvertBack returns null.
 */
using System;
using System.Globalization;

namespace PriteTro.CollectionStuff.Converters
{
  public class CollectionDynamicHasSomethingChecker : CollectionDynamicValueChecker
  {
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (targetType == typeof(bool))
        return HasValue(value, parameter);
      else
        return !targetType.IsValueType ? null : Activator.CreateInstance(targetType);
    }

    public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return null;
    }
  }
}
