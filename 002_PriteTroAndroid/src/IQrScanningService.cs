/*
 * Declares an asynchronous QR scan with top and bottom texts, returning a string.
 */
using System.Threading.Tasks;

namespace PriteTro.Droid
{
    public interface IQrScanningService
    {
        Task<string> ScanAsync(string toptext, string bottomtext);
    }
}
