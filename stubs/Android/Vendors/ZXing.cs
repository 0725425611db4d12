// Stand-in for ZXing.Net.Mobile: MobileBarcodeScanner (the scan's result comes from the host), ZXing.Result from ZXing.Net.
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
