// Stand-in for Xamarin.Essentials: FileSystem, FileBase/ReadOnlyFile/FileResult, Launcher, Browser, FilePicker, MediaPicker, Permissions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        // Host contract: settable; default a folder under the temp directory.
        public static string AppDataDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "PriteTro", "data");
        public static string CacheDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "PriteTro", "cache");

    }

    public class FileBase
    {
        string contentType;
        public FileBase(string fullPath)
        {
            if (fullPath == null) throw new ArgumentNullException(nameof(fullPath));
            if (string.IsNullOrWhiteSpace(fullPath)) throw new ArgumentException("The file path cannot be an empty string.", nameof(fullPath));
            if (string.IsNullOrWhiteSpace(Path.GetFileName(fullPath))) throw new ArgumentException("The file path must be a file path.", nameof(fullPath));
            FullPath = fullPath;
        }
        public FileBase(string fullPath, string contentType) : this(fullPath) { this.contentType = contentType; }
        public FileBase(FileBase file) { FullPath = file.FullPath; contentType = file.contentType; FileName = file.FileName; }

        public string FullPath { get; }
        public string ContentType
        {
            get => contentType ?? (contentType = GuessType(FullPath));
            set => contentType = value;
        }
        string fileName;
        public string FileName
        {
            get => fileName ?? Path.GetFileName(FullPath);
            set => fileName = value;
        }

        static string GuessType(string path)
        {
            // Only the extensions listed below map to a type in this stub; any other extension, or
            // none, gives application/octet-stream, whereas Xamarin.Essentials asks the platform
            // for the type.
            switch (Path.GetExtension(path)?.ToLowerInvariant())
            {
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                case ".pdf": return "application/pdf";
                case ".txt": return "text/plain";
                case ".htm": case ".html": return "text/html";
                case ".mp4": return "video/mp4";
                default: return "application/octet-stream";
            }
        }
    }

    public class ReadOnlyFile : FileBase
    {
        public ReadOnlyFile(string fullPath) : base(fullPath) { }
        public ReadOnlyFile(string fullPath, string contentType) : base(fullPath, contentType) { }
        public ReadOnlyFile(FileBase file) : base(file) { }
    }

    public class FileResult : FileBase
    {
        public FileResult(string fullPath) : base(fullPath) { }
        public FileResult(string fullPath, string contentType) : base(fullPath, contentType) { }
        public FileResult(FileBase file) : base(file) { }
    }

    public class OpenFileRequest
    {
        public OpenFileRequest() { }
        public OpenFileRequest(string title, ReadOnlyFile file) { Title = title; File = file; }
        public OpenFileRequest(string title, FileBase file) { Title = title; File = new ReadOnlyFile(file); }
        public string Title { get; set; }
        public ReadOnlyFile File { get; set; }
    }

    public static class Launcher
    {
        // Host contract: everything opened (URIs as text, files as their full path).
        public static List<string> Opened { get; } = new List<string>();

        static void Record(string what) { lock (Opened) Opened.Add(what); }

        public static Task OpenAsync(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri)) throw new ArgumentNullException(nameof(uri));
            Record(uri); return Task.CompletedTask;
        }
        public static Task OpenAsync(Uri uri)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            Record(uri.ToString()); return Task.CompletedTask;
        }
        public static Task OpenAsync(OpenFileRequest request)
        {
            if (request?.File == null) throw new ArgumentNullException(nameof(request));
            Record(request.File.FullPath); return Task.CompletedTask;
        }
        /// <summary>
        /// Any non-blank string counts as opened and yields true here, while Xamarin.Essentials
        /// returns false when no app on the device can handle the URI.
        /// </summary>
        public static Task<bool> TryOpenAsync(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri)) return Task.FromResult(false);
            Record(uri); return Task.FromResult(true);
        }
        public static Task<bool> TryOpenAsync(Uri uri)
        {
            if (uri == null) return Task.FromResult(false);
            Record(uri.ToString()); return Task.FromResult(true);
        }
    }

    public enum BrowserLaunchMode { SystemPreferred = 0, External = 1 }

    public class BrowserLaunchOptions
    {
        public BrowserLaunchMode LaunchMode { get; set; }
    }

    public static class Browser
    {
        public static Task OpenAsync(string uri) => OpenAsync(uri, BrowserLaunchMode.SystemPreferred);
        /// <summary>
        /// The launch mode and options are ignored and no browser opens: every overload only
        /// records the URI in Launcher.Opened, unlike Xamarin.Essentials, which shows the page.
        /// </summary>
        public static Task OpenAsync(string uri, BrowserLaunchMode launchMode) => Launcher.OpenAsync(uri);
        public static Task<bool> OpenAsync(string uri, BrowserLaunchOptions options) => Launcher.TryOpenAsync(uri);
        public static Task OpenAsync(Uri uri) => Launcher.OpenAsync(uri);
        public static Task<bool> OpenAsync(Uri uri, BrowserLaunchMode launchMode) => Launcher.TryOpenAsync(uri);
        public static Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Launcher.TryOpenAsync(uri);
    }

    public class FilePickerFileType
    {
        readonly IDictionary<DevicePlatform, IEnumerable<string>> fileTypes;
        protected FilePickerFileType() { fileTypes = new Dictionary<DevicePlatform, IEnumerable<string>>(); }
        public FilePickerFileType(IDictionary<DevicePlatform, IEnumerable<string>> fileTypes) { this.fileTypes = fileTypes; }
        public IEnumerable<string> Value => fileTypes.TryGetValue(DeviceInfo.Platform, out var v) ? v : Enumerable.Empty<string>();
        /// <summary>
        /// These presets carry an Android entry only, so Value is empty once DeviceInfo.Platform is
        /// set to anything else; the Xamarin.Essentials presets list types for each supported
        /// platform.
        /// </summary>
        public static readonly FilePickerFileType Png = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>> { [DevicePlatform.Android] = new[] { "image/png" } });
        public static readonly FilePickerFileType Jpeg = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>> { [DevicePlatform.Android] = new[] { "image/jpeg" } });
    }

    public class PickOptions
    {
        public static PickOptions Default => new PickOptions { PickerTitle = null, FileTypes = null };
        public string PickerTitle { get; set; }
        public FilePickerFileType FileTypes { get; set; }
    }

    public static class FilePicker
    {
        // Host contract: answers a pick (a null result or a null handler = the user cancelled).
        public static Func<PickOptions, Task<FileResult>> PickHandler { get; set; }

        public static Task<FileResult> PickAsync(PickOptions options = null)
            => PickHandler?.Invoke(options ?? PickOptions.Default) ?? Task.FromResult<FileResult>(null);

    }

    public class MediaPickerOptions
    {
        public string Title { get; set; }
    }

    public static class MediaPicker
    {
        // Host contract: answer a photo/video request (a null result or a null handler = the user cancelled).
        public static Func<MediaPickerOptions, Task<FileResult>> PickPhotoHandler { get; set; }
        public static Func<MediaPickerOptions, Task<FileResult>> CapturePhotoHandler { get; set; }
        public static Func<MediaPickerOptions, Task<FileResult>> PickVideoHandler { get; set; }
        public static Func<MediaPickerOptions, Task<FileResult>> CaptureVideoHandler { get; set; }

        static Task<FileResult> Ask(Func<MediaPickerOptions, Task<FileResult>> handler, MediaPickerOptions options)
            => handler?.Invoke(options ?? new MediaPickerOptions()) ?? Task.FromResult<FileResult>(null);

        public static Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null) => Ask(PickPhotoHandler, options);
        public static Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null) => Ask(CapturePhotoHandler, options);
    }

    public enum PermissionStatus { Unknown = 0, Denied = 1, Disabled = 2, Granted = 3, Restricted = 4 }

    public static partial class Permissions
    {
        // Stand-in: the answer every permission check and request gets (settable by the host/tests).
        public static PermissionStatus Answer { get; set; } = PermissionStatus.Granted;

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() => new TPermission().CheckStatusAsync();
        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() => new TPermission().RequestAsync();

        public abstract class BasePermission
        {
            public virtual Task<PermissionStatus> CheckStatusAsync() => Task.FromResult(Answer);
            public virtual Task<PermissionStatus> RequestAsync() => Task.FromResult(Answer);
        }

        public class Camera : BasePermission { }
        public class Microphone : BasePermission { }
        public class Phone : BasePermission { }
        public class Photos : BasePermission { }
        public class StorageRead : BasePermission { }
    }
}
