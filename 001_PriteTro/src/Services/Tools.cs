/*
 * Gathers UI helpers that hop to the main thread with Device.BeginInvokeOnMainThread, so
 * background code can call them. They cover toasts through the platform IFork, error alerts on the
 * topmost page, opening the browser, HTML picture placeholders and permission checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using PriteTro.Data;
using PriteTro.Models;
using PriteTro.Resources;

namespace PriteTro.Services
{
    // Small UI helpers, safe to call from any thread.
    public static class Tools
    {
        public static void Toast(string message, bool linger = false) =>
            Device.BeginInvokeOnMainThread(() => DependencyService.Get<IFork>()?.Toast(message, linger));

        public static void DisplayError(string message) => Device.BeginInvokeOnMainThread(async () =>
        {
            var main = Application.Current?.MainPage;
            // The last modal page is used because an alert on the main page would sit behind an
            // open modal; with no modal open, the main page is used.
            var page = main?.Navigation.ModalStack.LastOrDefault() ?? main;
            if (page != null) await page.DisplayAlert(Language.Error, message, Language.OK);
        });

        public static void OpenInBrowser(string url) => Device.BeginInvokeOnMainThread(async () =>
        {
            try { await Browser.OpenAsync(url); }
            catch (Exception e) { DisplayError(e.Message); }
        });

        /// <summary>
        /// Only word characters may sit between the triple brackets, so [[[a-b]]] is not a
        /// placeholder.
        /// </summary>
        static readonly Regex rxPicture = new Regex(@"\[\[\[(?<fn>\w+)\]\]\]", RegexOptions.Multiline);

        // [[[resId]]] -> the local file of the resource, or a data URI of its bytes; unknown ids stay as they are.
        public static async Task<string> FillHtmlWithPictures(string html)
        {
            if (string.IsNullOrEmpty(html)) return html;
            var links = new Dictionary<string, string>();
            foreach (Match m in rxPicture.Matches(html))
            {
                var id = m.Groups["fn"].Value;
                // Each id is looked up once, even when it appears several times.
                if (links.ContainsKey(id)) continue;
                var res = await Storage.GetResource(id);
                // A file resource wins when its file exists. A database resource with bytes
                // becomes a data URI, with image/png as the default type. Otherwise null is
                // stored.
                links[id] = res is FSResource fs && File.Exists(fs.Path) ? new Uri(fs.Path).AbsoluteUri
                    : res is DbResource db && db.Data?.Length > 0 ? $"data:{db.Mime ?? "image/png"};base64,{Convert.ToBase64String(db.Data)}"
                    : null;
            }
            // A null entry puts the original match back, e.g. [[[x1]]] with no resource stays
            // [[[x1]]].
            return rxPicture.Replace(html, m => links[m.Groups["fn"].Value] ?? m.Value);
        }

        public static async Task<StringBuilder> FillHtmlBuilderWithPictures(StringBuilder html) =>
            new StringBuilder(await FillHtmlWithPictures(html?.ToString()));

        static async Task<bool> permission<T>(bool request) where T : Permissions.BasePermission, new()
        {
            try
            {
                var status = await Permissions.CheckStatusAsync<T>();
                // The user is asked only when request is true and the status is not already
                // granted; any exception counts as refused.
                if (status != PermissionStatus.Granted && request) status = await Permissions.RequestAsync<T>();
                return status == PermissionStatus.Granted;
            }
            catch (Exception e)
            {
                Logger.Get?.WriteLine($"Permission {typeof(T).Name} failed: {e.Message}");
                return false;
            }
        }

        public static Task<bool> GetPermissionToPeruse(bool request) => permission<Permissions.StorageRead>(request);

        public static Task<bool> GetPermissionToPeruseMedia(bool request) => permission<Permissions.Photos>(request);

        public static Task<bool> SetPermissionMicrophone() => permission<Permissions.Microphone>(true);
    }
}
