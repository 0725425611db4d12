/*
 * Holds two thread-safe maps keyed by string: cached image bytes with Failed and Applicable flags,
 * and the Image views registered for each key. Neither map can be replaced from outside.
 */
using System.Collections.Concurrent;
using Xamarin.Forms;

namespace PriteTro.CollectionStuff.Controls
{
  public class ImageCacher
  {
    public class CacherData
    {
      public bool Failed;
      public bool Applicable;
      public byte[] Data;
    }
    public ConcurrentDictionary<string, CacherData> ImagesCache { get; private set; } = new ConcurrentDictionary<string, CacherData>();
    public ConcurrentDictionary<string, ConcurrentBag<Image>> ImagesSubscribers { get; private set; } = new ConcurrentDictionary<string, ConcurrentBag<Image>>();
  }
}
