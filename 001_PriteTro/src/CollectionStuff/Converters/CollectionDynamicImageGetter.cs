/*
 * Loads an image column of a DataElement without blocking the binding. It returns a
 * TaskCompletionNotifier over a background task that awaits GetImageStream and copies the result
 * into a byte array when it is a MemoryStream. The task then produces an ImageSource that opens a
 * fresh MemoryStream over those bytes on each request, or a null stream when there are none. A
 * missing element, parameter or column value returns null.
 */
using System;
using System.Globalization;
using System.IO;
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
                var data = (stream as MemoryStream)?.ToArray();
                return ImageSource.FromStream(() =>
                {
                  return data == null ? null : new MemoryStream(data);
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
