using System;
using System.Globalization;
using System.Threading.Tasks;
using PriteTro.CollectionStuff.Data;
using static PriteTro.CollectionStuff.Data.Collection;
using Xamarin.Forms;

namespace PriteTro.CollectionStuff.Converters
{
  public class CollectionDynamicImageGetter : IValueConverter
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
              return new TaskCompletionNotifier<ImageSource>(Task.Run(async () =>
              {
                var stream = await CollectionTools.GetImageStream(sVal).ConfigureAwait(false);
                return ImageSource.FromStream(() =>
                {
                  return stream;
                });
              }));
            }
          }
        }
      }
      return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return null;
    }
  }
}
