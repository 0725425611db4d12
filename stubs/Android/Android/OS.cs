// Stand-in for Mono.Android: Android.OS (Build, Environment, Bundle) and Android.Net.Uri.
using System;
using System.Collections.Generic;

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        Lollipop = 21, M = 23, N = 24, O = 26, P = 28, Q = 29, R = 30, S = 31, Tiramisu = 33
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// This is settable and defaults to Tiramisu here, while on Android it is read-only and
            /// reports the device's API level.
            /// </summary>
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.Tiramisu;
        }
    }

    public static class Environment
    {
        public const string DirectoryDownloads = "Download";
    }

    public class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public ICollection<string> KeySet() => values.Keys;
        public bool ContainsKey(string key) => values.ContainsKey(key);
        public void Remove(string key) => values.Remove(key);
        public void PutString(string key, string value) => values[key] = value;
        public void PutInt(string key, int value) => values[key] = value;
        public void PutLong(string key, long value) => values[key] = value;
        public void PutBoolean(string key, bool value) => values[key] = value;
        public string GetString(string key) => values.TryGetValue(key, out var v) ? v as string : null;
        public int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public long GetLong(string key, long defaultValue = 0) => values.TryGetValue(key, out var v) && v is long l ? l : defaultValue;
        public bool GetBoolean(string key, bool defaultValue = false) => values.TryGetValue(key, out var v) && v is bool b ? b : defaultValue;
        public object Get(string key) => values.TryGetValue(key, out var v) ? v : null;
        internal void PutAll(Bundle other) { foreach (var kv in other.values) values[kv.Key] = kv.Value; }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        private readonly string text;
        private readonly System.Uri parsed;

        private Uri(string text)
        {
            this.text = text ?? "";
            System.Uri.TryCreate(this.text, UriKind.Absolute, out parsed);
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public string Scheme => parsed?.Scheme ?? (text.IndexOf(':') > 0 ? text.Substring(0, text.IndexOf(':')) : null);
        public string Authority => parsed == null || string.IsNullOrEmpty(parsed.Authority) ? null
            : (parsed.IsDefaultPort || parsed.Port < 0 ? parsed.Host : parsed.Host + ":" + parsed.Port);
        public string Host => parsed?.Host;
        public string Path => parsed?.AbsolutePath;
        public string Query => parsed == null || parsed.Query.Length == 0 ? null : parsed.Query.Substring(1);
        public override string ToString() => text;
        public override bool Equals(object obj) => obj is Uri u && u.text == text;
        public override int GetHashCode() => text.GetHashCode();
    }
}
