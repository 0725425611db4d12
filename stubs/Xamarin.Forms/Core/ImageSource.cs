// Stand-in for Xamarin.Forms: ImageSource, FileImageSource, UriImageSource, StreamImageSource.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    [TypeConverter(typeof(ImageSourceConverter))]
    public abstract class ImageSource : Element
    {
        protected ImageSource() { }

        public virtual bool IsEmpty => false;

        public static ImageSource FromFile(string file) => new FileImageSource { File = file };
        public static ImageSource FromUri(Uri uri)
        {
            if (!uri.IsAbsoluteUri) throw new ArgumentException("uri is relative");
            return new UriImageSource { Uri = uri };
        }
        public static ImageSource FromStream(Func<Stream> stream) => new StreamImageSource { Stream = token => Task.Run(stream, token) };
        public static ImageSource FromStream(Func<CancellationToken, Task<Stream>> stream) => new StreamImageSource { Stream = stream };

        public static implicit operator ImageSource(string source)
            => source == null ? null : Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.Scheme != "file" ? FromUri(uri) : FromFile(source);

        public static implicit operator ImageSource(Uri uri)
        {
            if (uri == null) return null;
            if (!uri.IsAbsoluteUri) throw new ArgumentException("uri is relative");
            return FromUri(uri);
        }

        /// <summary>
        /// This stub tracks no load, so it always completes with false and cancels nothing;
        /// Xamarin.Forms cancels a load in progress and then answers true.
        /// </summary>
        public virtual Task<bool> Cancel() => Task.FromResult(false);

        public event EventHandler SourceChanged;
        protected void OnSourceChanged() => SourceChanged?.Invoke(this, EventArgs.Empty);
    }

    [TypeConverter(typeof(FileImageSourceConverter))]
    public sealed class FileImageSource : ImageSource
    {
        public static readonly BindableProperty FileProperty = BindableProperty.Create(nameof(File), typeof(string), typeof(FileImageSource), null,
            propertyChanged: (b, o, n) => ((FileImageSource)b).OnSourceChanged());
        public override bool IsEmpty => string.IsNullOrEmpty(File);
        public string File { get => (string)GetValue(FileProperty); set => SetValue(FileProperty, value); }
        public static implicit operator FileImageSource(string file) => (FileImageSource)FromFile(file);
        public static implicit operator string(FileImageSource file) => file?.File;
        public override string ToString() => "File: " + File;
    }

    public class FileImageSourceConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value) => value == null ? null : (FileImageSource)ImageSource.FromFile(value);
    }

    public sealed class UriImageSource : ImageSource
    {
        /// <summary>
        /// No value check here, so a relative Uri set on this property is stored; Xamarin.Forms
        /// rejects it, since its validation accepts only null or an absolute Uri.
        /// </summary>
        public static readonly BindableProperty UriProperty = BindableProperty.Create(nameof(Uri), typeof(Uri), typeof(UriImageSource), null,
            propertyChanged: (b, o, n) => ((UriImageSource)b).OnSourceChanged());
        public override bool IsEmpty => Uri == null;
        public Uri Uri { get => (Uri)GetValue(UriProperty); set => SetValue(UriProperty, value); }
        public override string ToString() => "Uri: " + Uri;
    }

    public class StreamImageSource : ImageSource
    {
        public static readonly BindableProperty StreamProperty = BindableProperty.Create(nameof(Stream), typeof(Func<CancellationToken, Task<Stream>>), typeof(StreamImageSource), null,
            propertyChanged: (b, o, n) => ((StreamImageSource)b).OnSourceChanged());
        public override bool IsEmpty => Stream == null;
        public virtual Func<CancellationToken, Task<Stream>> Stream { get => (Func<CancellationToken, Task<Stream>>)GetValue(StreamProperty); set => SetValue(StreamProperty, value); }
        public override string ToString() => "Stream";
    }
}
