/*
 * Shows a ZXing camera scanner with the given top and bottom text and returns the decoded text. It
 * returns null when the scan ends without a result or throws; exceptions are reported through
 * Tools.DisplayError.
 */
using System;
using System.Threading.Tasks;
using PriteTro.Services;
using Xamarin.Essentials;
using ZXing.Mobile;

[assembly: Xamarin.Forms.Dependency(typeof(PriteTro.Droid.QrScanningService))]
namespace PriteTro.Droid
{
    internal class QrScanningService : IQrScanningService
    {
        public async Task<string> ScanAsync(string toptext, string bottomtext)
        {
            try
            {
                var optionsCustom = new MobileBarcodeScanningOptions();

                var scanner = new MobileBarcodeScanner()
                {
                    TopText = toptext,
                    BottomText = bottomtext
                };

                var scanResult = await scanner.Scan(optionsCustom);

                return scanResult?.Text;
            }
            catch (Exception e)
            {
                Tools.DisplayError("ScanAsync error occured: " + e.Message);
                return null;
            }
        }
    }
}
