/*
 * Converts one column of a DataElement, named by the converter parameter, into the type the bound
 * property expects. Strings pass through and bools are parsed. Other targets trim the value first,
 * then read it as an image source, color, thickness, grid length, nested list, int or double.
 * Thickness and double values may be percentages of the main page size. Any missing input, blank
 * value or failed parse ends at the final return.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using PriteTro.CollectionStuff.Data;
using static PriteTro.CollectionStuff.Data.Collection;
using Xamarin.Forms;

namespace PriteTro.CollectionStuff.Converters
{
  public class CollectionDynamicFieldGetter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (value != null)
      {
        if (value is DataElement cellsData)
        {
          if (parameter is string sColName)
          {
            string sVal = cellsData.GetValue(sColName);

            if (sVal != null)
            {
              if (targetType == typeof(string))
                return sVal;
              else
              if (targetType == typeof(bool))
              {
                // A "setTitle" column bound to a bool property sets the current navigation page's
                // title as a side effect and yields false.
                if (sColName == "setTitle")
                {
                  (App.MainPageInstance.Detail as NavigationPage).CurrentPage.Title = sVal;
                  return false;
                };
                if (bool.TryParse(sVal, out bool val))
                  return val;
                else
                  return false;
              }
              else
              {
                sVal = sVal.Trim();
                if (sVal.Length > 0)
                {
                  if (targetType == typeof(ImageSource) )
                  {
                    // An "@" prefix means a file name, with every "@" removed. Other text goes to
                    // GetImageStream, whose task is waited on synchronously each time the stream
                    // is requested.
                    if(sVal.StartsWith("@"))
                    return ImageSource.FromFile(sVal.Replace("@",""));

                    return ImageSource.FromStream(() =>
                    {
                      return CollectionTools.GetImageStream(sVal).ConfigureAwait(false).GetAwaiter().GetResult();
                    });
                  }
                  else
                  if (targetType == typeof(Color))
                    return sVal == "Transparent" ? Color.Transparent : Color.FromHex(sVal);
                  else
                  if (targetType == typeof(Thickness))
                  {
                    double heightPage = Application.Current.MainPage.Height;
                    double widthPage = Application.Current.MainPage.Width;
                    // Parts are separated by semicolons. One part gives a uniform thickness, two
                    // give horizontal then vertical, and four give left, top, right, bottom.
                    // Horizontal parts scale by page width and vertical ones by height, and other
                    // part counts give zero. Example: "10%;20" on a 400-wide page gives 40 left
                    // and right and 20 top and bottom.
                    var parts = sVal.Split(';');
                    Thickness thickness = new Thickness(0);
                    if (parts.Length == 1)
                      thickness = new Thickness(getValueForDouble(parts[0], widthPage));
                    else
                    if (parts.Length == 2)
                      thickness = new Thickness(getValueForDouble(parts[0], widthPage), getValueForDouble(parts[1], heightPage));
                    else
                    if (parts.Length == 4)
                      thickness = new Thickness(getValueForDouble(parts[0], widthPage)
                      , getValueForDouble(parts[1], heightPage)
                      , getValueForDouble(parts[2], widthPage)
                      , getValueForDouble(parts[3], heightPage));

                    return thickness;
                  }
                  else
                  if (targetType == typeof(GridLength))
                  {
                    if (sVal == "Auto")
                      return GridLength.Auto;
                    else
                    {
                      GridUnitType unitType;
                      // "2*" gives Star 2 and "100" gives 100 absolute units; non-integer text,
                      // including "*" alone or "1.5*", falls back to a length of 1.
                      if (sVal.IndexOf("*") >= 0)
                      {
                        sVal = sVal.Replace("*", "");
                        unitType = GridUnitType.Star;
                      }
                      else
                        unitType = GridUnitType.Absolute;

                      int gridLength;
                      if (!int.TryParse(sVal, out gridLength))
                        gridLength = 1;

                      return new GridLength(gridLength, unitType);
                    }
                  }
                  else
                  if (targetType == typeof(System.Collections.IEnumerable))
                  {
                    JsonDocument json;
                    try
                    {
                      json = JsonDocument.Parse(sVal);
                    }
                    catch
                    {
                      return null;
                    }

                    // Each array element becomes a DataElement in a nested collection that shares
                    // the parent's ID. Non-object elements become empty elements, and a root that
                    // is not an array gives an empty list.
                    var nestedCollection = new Collection(cellsData.Collection.ID, true);
                    if (json.RootElement.ValueKind == JsonValueKind.Array)
                      foreach (JsonElement item in json.RootElement.EnumerateArray())
                      {
                        var val = new DataElement(nestedCollection);
                        if (item.ValueKind == JsonValueKind.Object)
                        {
                          foreach (var citem in item.EnumerateObject())
                          {
                            val.Add(new KeyValuePair<string, BrandedValue>(citem.Name, CollectionTools.JsonPropertyToBrandedValue(citem.Value)));
                          }
                        }
                        nestedCollection.Data.Add(val);
                      }

                    // Each element is wrapped in a CellDynamicBinding, as CollectionCell does, so
                    // templated items bind the same way.
                    var obsColl = new System.Collections.ObjectModel.ObservableCollection<CellDynamicBinding>();
                    nestedCollection.Data.ForEach(d => obsColl.Add(new CellDynamicBinding(d)));
                    return obsColl;
                  }
                  else
                  if (targetType == typeof(int))
                  {
                    int iVal;
                    // An int that fails to parse falls through to the final return, which gives 0.
                    if (int.TryParse(sVal, out iVal))
                      return iVal;
                  }
                  else
                  if (targetType == typeof(double))
                  {
                    // "height:50%" resolves against the page height; any other two-part prefix
                    // resolves against the width. Text without a colon is parsed directly.
                    var parts = sVal.Split(':');
                    if (parts.Length == 2)
                    {
                      double heightPage = Application.Current.MainPage.Height;
                      double widthPage = Application.Current.MainPage.Width;

                      return (parts[0].ToLower() == "height") ? getValueForDouble(parts[1], heightPage) : getValueForDouble(parts[1], widthPage);
                    }
                    else
                    {
                      if (double.TryParse(sVal, out double dVal))
                        return dVal;
                    }
                  }
                }
              }
            }
          }
        }
      }
      // Fallback for every unmatched case: null for reference types, and the default value for
      // structs such as 0, false or an empty Thickness.
      return !targetType.IsValueType ? null : Activator.CreateInstance(targetType);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return null;
    }
    /// <summary>
    /// A colon stands for the decimal mark. The comma form is tried first; if its text length
    /// differs from the parsed number's, the comma was read as a group separator and the dot form
    /// is tried. Under a dot culture, "12:5" becomes "12,5", which parses to 125; the lengths 4 and
    /// 3 differ, so "12.5" gives 12.5. A zero or failed result returns valueDefault.
    /// </summary>
    private double ConvertDouble(string value, double valueDefault)
    {
      var sDoubleStr = value.Replace(':', ',');
      double result = 0;
      if (!double.TryParse(sDoubleStr, out result))
        result = 0;

      if (result != 0 && sDoubleStr.ToString().Length != result.ToString().Length)
      {
        sDoubleStr = value.Replace(':', '.');
        if (!double.TryParse(sDoubleStr, out result))
          result = 0;
      }

      if (result != 0)
        return result;
      else
        return valueDefault;




    }

    private double getPercentWidth(double value)
    {
      double heightPage = Application.Current.MainPage.Height;
      double widthPage = Application.Current.MainPage.Width;

      if (Device.RuntimePlatform == Device.iOS && heightPage < widthPage)
        widthPage -= 90;

      return Math.Round(widthPage * (value / 100), 1);
    }

    /// <summary>
    /// A "%" makes the number a percentage of i, rounded to one decimal, so "50%" with i = 400
    /// gives 200. Without it, the parsed number is returned, or 0 when unparsable.
    /// </summary>
    private double getValueForDouble(string val, double i)
    {

      double result = 0;
      bool prcnt = false;
      if (val.ToString().IndexOf('%') != -1)
      {
        prcnt = true;
        val = val.Replace("%", "");
      }
      result = ConvertDouble(val, 0);
      if (prcnt)
      {
        result = Math.Round(i * (result / 100), 1);
      }
      return result;

    }
  }
}
