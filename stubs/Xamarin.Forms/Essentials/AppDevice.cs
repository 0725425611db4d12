// Stand-in for Xamarin.Essentials: AppInfo, DeviceInfo, DeviceDisplay, Connectivity, MainThread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        // Settable by the host (the real values come from the app package).
        public static string PackageName { get; set; } = "com.mirirel.pritetro";
        public static string Name { get; set; } = "PriteTro";
        public static string VersionString { get; set; } = "1.0";
        public static Version Version => Version.TryParse(VersionString, out var v) ? v : new Version(1, 0);
        public static string BuildString { get; set; } = "1";
        /// <summary>
        /// Always Light in this stub, whatever the host or OS uses; Xamarin.Essentials reports the
        /// theme the system currently requests.
        /// </summary>
        public static AppTheme RequestedTheme => AppTheme.Light;

        // Stand-in: counts the requests to open the OS settings page of the app.
        public static int SettingsUIShown { get; private set; }
        public static void ShowSettingsUI() => SettingsUIShown++;
    }

    public enum AppTheme { Unspecified, Light, Dark }

    public enum DeviceType { Unknown = 0, Physical = 1, Virtual = 2 }

    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        readonly string name;
        DevicePlatform(string name) { this.name = name; }
        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");
        public static DevicePlatform UWP { get; } = new DevicePlatform("UWP");
        public static DevicePlatform Unknown { get; } = new DevicePlatform("Unknown");
        public static DevicePlatform Create(string devicePlatform) => new DevicePlatform(devicePlatform);
        public bool Equals(DevicePlatform other) => string.Equals(name, other.name, StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is DevicePlatform p && Equals(p);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public override string ToString() => name ?? string.Empty;
        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);
        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    public readonly struct DeviceIdiom : IEquatable<DeviceIdiom>
    {
        readonly string name;
        DeviceIdiom(string name) { this.name = name; }
        public static DeviceIdiom Phone { get; } = new DeviceIdiom("Phone");
        public static DeviceIdiom Tablet { get; } = new DeviceIdiom("Tablet");
        public static DeviceIdiom Desktop { get; } = new DeviceIdiom("Desktop");
        public static DeviceIdiom TV { get; } = new DeviceIdiom("TV");
        public static DeviceIdiom Watch { get; } = new DeviceIdiom("Watch");
        public static DeviceIdiom Unknown { get; } = new DeviceIdiom("Unknown");
        public static DeviceIdiom Create(string deviceIdiom) => new DeviceIdiom(deviceIdiom);
        public bool Equals(DeviceIdiom other) => string.Equals(name, other.name, StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is DeviceIdiom p && Equals(p);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public override string ToString() => name ?? string.Empty;
        public static bool operator ==(DeviceIdiom left, DeviceIdiom right) => left.Equals(right);
        public static bool operator !=(DeviceIdiom left, DeviceIdiom right) => !left.Equals(right);
    }

    /// <summary>
    /// Every value here is a settable default, a virtual Android phone unless the host changes it,
    /// whereas Xamarin.Essentials reads these read-only values from the device it runs on.
    /// </summary>
    public static class DeviceInfo
    {
        public static string Model { get; set; } = "Linux";
        public static string Manufacturer { get; set; } = "Stand-in";
        public static string Name { get; set; } = Environment.MachineName;
        public static string VersionString { get; set; } = "10";
        public static Version Version => Version.TryParse(VersionString, out var v) ? v : new Version(10, 0);
        public static DevicePlatform Platform { get; set; } = DevicePlatform.Android;
        public static DeviceIdiom Idiom { get; set; } = DeviceIdiom.Phone;
        public static DeviceType DeviceType { get; set; } = DeviceType.Virtual;
    }

    public enum DisplayOrientation { Unknown, Portrait, Landscape }
    public enum DisplayRotation { Unknown, Rotation0, Rotation90, Rotation180, Rotation270 }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density, DisplayOrientation orientation, DisplayRotation rotation)
        {
            Width = width; Height = height; Density = density; Orientation = orientation; Rotation = rotation;
        }
        public double Width { get; }
        public double Height { get; }
        public double Density { get; }
        public DisplayOrientation Orientation { get; }
        public DisplayRotation Rotation { get; }
    }

    public enum NetworkAccess { Unknown = 0, None = 1, Local = 2, ConstrainedInternet = 3, Internet = 4 }
    public enum ConnectionProfile { Unknown = 0, Bluetooth = 1, Cellular = 2, Ethernet = 3, WiFi = 4 }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access, IEnumerable<ConnectionProfile> connectionProfiles)
        {
            NetworkAccess = access; ConnectionProfiles = connectionProfiles;
        }
        public NetworkAccess NetworkAccess { get; }
        public IEnumerable<ConnectionProfile> ConnectionProfiles { get; }
        public override string ToString() => $"{nameof(NetworkAccess)}: {NetworkAccess}, {nameof(ConnectionProfiles)}: [{string.Join(", ", ConnectionProfiles)}]";
    }

    public static class Connectivity
    {
        /// <summary>
        /// The state never changes and ConnectivityChanged is never raised in this stub, so callers
        /// always see Internet over WiFi; Xamarin.Essentials reports the live network state and
        /// raises the event when it changes.
        /// </summary>
        static NetworkAccess access = NetworkAccess.Internet;
        static List<ConnectionProfile> profiles = new List<ConnectionProfile> { ConnectionProfile.WiFi };

        public static NetworkAccess NetworkAccess => access;
        public static IEnumerable<ConnectionProfile> ConnectionProfiles => profiles.ToList();
        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
    }

    public static class MainThread
    {
        public static bool IsMainThread => Xamarin.Forms.Device.IsOnMainThread;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread && Xamarin.Forms.Device.MainThreadContext != null && Thread.CurrentThread.ManagedThreadId == Xamarin.Forms.Device.MainThreadId) action();
            else Xamarin.Forms.Device.BeginInvokeOnMainThread(action);
        }

        public static Task InvokeOnMainThreadAsync(Action action) => Xamarin.Forms.Device.InvokeOnMainThreadAsync(action);
        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func) => Xamarin.Forms.Device.InvokeOnMainThreadAsync(func);
        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) => Xamarin.Forms.Device.InvokeOnMainThreadAsync(funcTask);
        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) => Xamarin.Forms.Device.InvokeOnMainThreadAsync(funcTask);
    }
}
