// Stand-in for Xamarin.Essentials (its Android part): Platform.Init and the permission results an activity hands on.
using System.Collections.Generic;
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static Activity CurrentActivity { get; private set; }

        // The permission results handed on, in order (host-facing).
        public static readonly List<(int RequestCode, string[] Permissions, Permission[] GrantResults)> PermissionResults
            = new List<(int, string[], Permission[])>();

        public static void Init(Activity activity, Bundle bundle) => CurrentActivity = activity;

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            lock (PermissionResults) PermissionResults.Add((requestCode, permissions, grantResults));
        }
    }
}
