/*
 * Turns a parameter of the form kind_value into a size measured against the main page; the bound
 * value is ignored. "height_25" gives 25% of the page height and "width_50" gives 50% of the page
 * width. "padding_a_b_c_d" or "margin_a_b_c_d" gives a Thickness whose four sides are all width
 * percentages; with three or four parts, only the first two numbers are used, as horizontal and
 * vertical. A colon inside a number is read as the decimal mark, and anything unmatched returns an
 * empty string.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace PriteTro.CollectionStuff.Converters
{
  public class MathField : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (parameter != null && parameter.ToString().IndexOf('_') != -1)
      {
        string[] parts = parameter.ToString().Trim().ToLower().Split('_');
        if (parts.Length != 0)
        {
          if (parts[0] == "height")
          {
            double heightPage = Application.Current.MainPage.Height;
            return heightPage * (ConvertDouble(parts[1], 0) / 100);
          }
          else
          if (parts[0] == "width")
          {
            // Width defaults to 1 percent when the number is zero or unparsable; height defaults
            // to 0.
            return getPercentWidth(ConvertDouble(parts[1], 1));
          }
          else
          if (parts[0] == "padding" || parts[0] == "margin")
          {
            if (parts.Length == 5)
              return new Thickness(getPercentWidth(ConvertDouble(parts[1], 0)), getPercentWidth(ConvertDouble(parts[2], 0)), getPercentWidth(ConvertDouble(parts[3], 0)), getPercentWidth(ConvertDouble(parts[4], 0)));
            else
            {
              if (parts.Length == 3 || parts.Length == 4)
              {
                return new Thickness(getPercentWidth(ConvertDouble(parts[1], 0)), getPercentWidth(ConvertDouble(parts[2], 0)));
              }
            }
          }
        }
      }

      return "";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return null;
    }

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

      // In iOS landscape, when height is below width, 90 is subtracted from the width first. On an
      // 800-wide landscape screen, 10 gives round(710 × 0.1, 1) = 71.
      if (Device.RuntimePlatform == Device.iOS && heightPage < widthPage)
        widthPage -= 90;

      return Math.Round(widthPage * (value / 100), 1);
    }
  }
}
