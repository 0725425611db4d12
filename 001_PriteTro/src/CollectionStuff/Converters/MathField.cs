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
        string[] smth = parameter.ToString().Trim().ToLower().Split('_');
        if (smth.Length != 0)
        {
          if (smth[0] == "height")
          {
            double heightPage = Application.Current.MainPage.Height;
            return heightPage * (double.Parse(smth[1]) / 100);
          }
          else
          if (smth[0] == "width")
          {
            return getPercentWidth(ConvertDouble(smth[1].ToString(), 1));
          }
          else
          if (smth[0] == "padding" || smth[0] == "margin")
          {
            if (smth.Length == 5)
              return new Thickness(getPercentWidth(ConvertDouble(smth[1].ToString(), 0)), getPercentWidth(ConvertDouble(smth[2].ToString(), 0)), getPercentWidth(ConvertDouble(smth[3].ToString(), 0)), getPercentWidth(ConvertDouble(smth[4].ToString(), 0)));
            else
            {
              if (smth.Length == 3 || smth.Length == 4)
              {
                return new Thickness(getPercentWidth(ConvertDouble(smth[1].ToString(), 0)), getPercentWidth(ConvertDouble(smth[2].ToString(), 0)));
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

      if (Device.RuntimePlatform == Device.iOS && heightPage < widthPage)
        widthPage -= 90;

      return Math.Round(widthPage * (value / 100), 1);
    }
  }
}
