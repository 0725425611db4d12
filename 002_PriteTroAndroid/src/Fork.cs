/*
 * Android side of a shared-code service, registered through the Xamarin.Forms dependency attribute
 * below. It reads the installed package's version, shows toasts, returns the app-data folder,
 * opens URIs in other apps and forwards badge counts. Each call that needs a context uses the
 * application context, so none of them needs a visible activity.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Widget;
using System;
using System.Threading.Tasks;
using PriteTro.Droid;
using Application           = Android.App.Application;

[assembly: Xamarin.Forms.Dependency(typeof(Fork))]
namespace PriteTro.Droid
{
    public class Fork : IFork
    {
        public void SetUpHub(bool Subscribe, string token, string[] tags)
        {
        }
        
        /// <summary>
        /// Returns two strings: the version name, then the version code as text. From API 28 (Pie)
        /// the 64-bit LongVersionCode is read; below that, only the older int VersionCode exists.
        /// </summary>
        public string[] GetVersion()
        {
            var context = Application.Context;
            var packageManager = context.PackageManager;
            var packageInfo = packageManager.GetPackageInfo(context.PackageName, 0);
            return new string[]
            {
                packageInfo.VersionName,
                (Build.VERSION.SdkInt >= BuildVersionCodes.P ? packageInfo.LongVersionCode.ToString() : packageInfo.VersionCode.ToString())
            };
        }

        public void Toast(string message, bool linger = false, string image = null)
        {
            Context context = Application.Context;
            Toast toast = global::Android.Widget.Toast.MakeText(context, message, linger ? ToastLength.Long : ToastLength.Short);
            toast.Show();
        }

        public string LocalFolderPath()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        }

        /// <summary>
        /// Any exception from parsing or starting the activity, for example when no app handles the
        /// URI, becomes a false result instead of propagating. The returned task is already
        /// completed.
        /// </summary>
        public Task<bool> LaunchAlienApp(string url)
        {
            bool reply;
            try
            {
                global::Android.Net.Uri navUri = global::Android.Net.Uri.Parse(url);
                Intent intent = new Intent(Intent.ActionView, navUri);
                intent.AddFlags(ActivityFlags.NewTask);  // started from the application context, not from an activity
                Application.Context.StartActivity(intent);
                reply = true;
            }
            catch (Exception)
            {
                reply = false;
            }
            return Task.FromResult(reply);
        }

        public string Support()
        {
            return "";
        }

        public void SetBadge(int i)
        {
            // The null-conditional call does nothing when no badge implementation has been set.
            PriteTro.Droid.Badge.Badge.Implementation?.SetBadge(i);
        }
    }
}
