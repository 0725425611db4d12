// Stand-in for ZXing.Net.Mobile: MobileBarcodeScanner (the camera is the host: a text, or an image file that ZXing.Net decodes), ZXing.Result from ZXing.Net.
using System.Threading.Tasks;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public bool? TryHarder { get; set; }
        public bool? AutoRotate { get; set; }
        public System.Collections.Generic.List<BarcodeFormat> PossibleFormats { get; set; } = new System.Collections.Generic.List<BarcodeFormat>();
    }

    public class MobileBarcodeScanner
    {
        private TaskCompletionSource<Result> pending;

        // The scanner whose camera screen is open now (host-facing), or null.
        public static MobileBarcodeScanner Scanning { get; private set; }

        public string TopText { get; set; }
        public string BottomText { get; set; }
        public MobileBarcodeScanningOptions Options { get; private set; }

        public Task<Result> Scan() => Scan(new MobileBarcodeScanningOptions());

        public Task<Result> Scan(MobileBarcodeScanningOptions options)
        {
            Options = options;
            pending = new TaskCompletionSource<Result>();
            Scanning = this;
            return pending.Task;
        }

        // Host entry: the camera read this text.
        public void Deliver(string text) => Finish(new Result(text, null, null, BarcodeFormat.QR_CODE));

        // Host entry: the camera sees this image file; ZXing.Net decodes it. False (the scan goes on) when it holds no code.
        public bool DeliverImage(string path)
        {
            using (var bitmap = SkiaSharp.SKBitmap.Decode(path))
            using (var rgba = bitmap?.Copy(SkiaSharp.SKColorType.Rgba8888))
            {
                if (rgba == null) return false;
                var reader = new BarcodeReaderGeneric();
                reader.Options.TryHarder = Options?.TryHarder ?? true;
                if (Options?.PossibleFormats?.Count > 0) reader.Options.PossibleFormats = Options.PossibleFormats;
                var result = reader.Decode(new RGBLuminanceSource(rgba.Bytes, rgba.Width, rgba.Height, RGBLuminanceSource.BitmapFormat.RGBA32));
                if (result == null) return false;
                Finish(result);
                return true;
            }
        }

        // The user left the camera screen: the scan ends with null.
        public void Cancel() => Finish(null);

        private void Finish(Result result)
        {
            if (Scanning == this) Scanning = null;
            var p = pending;
            pending = null;
            p?.TrySetResult(result);
        }
    }
}
