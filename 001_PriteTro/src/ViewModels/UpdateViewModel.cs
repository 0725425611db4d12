/*
 * Builds the pages of an app-update carousel and picks the store link for this device. InitPages
 * either uses pages passed to the constructor or requests JSON with the build string and action
 * UpdatePage, reading "objects_update" into pages and "marketplaces" into store links. Each page's
 * text is wrapped in a viewport HTML page, UpdatePages is set, SetLinkForApp chooses LinkApp, and
 * Position is reset to 0 to recompute the last-page flags. The supplied list is used once: it is
 * cleared, so a later call goes to the server.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

using Xamarin.Forms;
using Xamarin.Essentials;

using PriteTro.Models;
using PriteTro.Data;
using PriteTro.Services;
using PriteTro.Resources;
using PriteTro.CollectionStuff.Data;
using PriteTro.CollectionStuff.Physical;

namespace PriteTro.ViewModels
{
    public class UpdateViewModel : BaseViewModel
    {
        List<UpdateAppItem> updatePages;
        int position;
        public bool isLast, isNotLast;

        public List<UpdateAppItem> UpdatePages
        {
            get => updatePages;

            set => SetProperty(ref updatePages, value);
        }

        /// <summary>
        /// With no pages, IsLastPage is true and IsNotLastPage false. Otherwise the last index is
        /// count - 1: with 3 pages, positions 0 and 1 give IsNotLastPage true, and 2 or higher
        /// gives IsLastPage true. Each flag is set only when it differs from its stored field.
        /// </summary>
        public int Position
        {
            get => position;
            set
            {
                SetProperty(ref position, value);
                var count = updatePages?.Count;
                if ((count ?? 0) == 0)
                {
                    IsNotLastPage = false;
                    IsLastPage = true;
                    return;
                }

                bool b = position >= ((count - 1) ?? 0);
                if (b != isLast) IsLastPage = b;
                var bb = !b;
                if (bb != isNotLast) IsNotLastPage = bb;
            }
        }

        public bool IsLastPage { get => isLast; set => SetProperty(ref isLast, value); }

        public bool IsNotLastPage { get => isNotLast; set => SetProperty(ref isNotLast, value); }

        public string LinkApp = "";
        private string GooglePlayLink = "";
        private string AppStoreLink = "";
        private List<UpdateLinkItem> UpdateLinks = new List<UpdateLinkItem>();

        List<UpdateAppItem> UpdatePagesKeep;
        readonly bool Cull;

        public UpdateViewModel(List<UpdateAppItem> updatePages = null, bool cull = true)
        {
            UpdatePagesKeep = updatePages;
            Cull = cull;
        }

        public async void InitPages()
        {
            IsBusy = true;
            List<UpdateAppItem> lUpdate = new List<UpdateAppItem>();
            // Null means no pages were supplied, so they are fetched from the server.
            if (UpdatePagesKeep is null)
            {
                // запрос обновлений
                var jRoot = await CollectionTools.GetJson(Storage.Setting(SettingType.settings_app_id), "version=" + AppInfo.BuildString + ";action=UpdatePage", true);
                // An undefined or null root leaves lUpdate empty and all links unchanged.
                if (jRoot.ValueKind != JsonValueKind.Undefined && jRoot.ValueKind != JsonValueKind.Null)
                {
                    if (jRoot.TryGetProperty("objects_update", out var jo_update) && jo_update.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var jUpd in jo_update.EnumerateArray())
                        {
                            UpdateAppItem updateAppItem = new UpdateAppItem();
                            // A missing id or desc leaves that field at its default, but the page
                            // is still added.
                            if (jUpd.TryGetProperty("id", out var jupd_id))
                            {
                                updateAppItem.Id = jupd_id.ToString();
                            }
                            if (jUpd.TryGetProperty("desc", out var jupd_desc))
                            {
                                updateAppItem.Text = jupd_desc.ToString();
                            }
                            lUpdate.Add(updateAppItem);
                        }
                    }
                    if (jRoot.TryGetProperty("marketplaces", out var jo_links) && jo_links.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var jLink in jo_links.EnumerateArray())
                        {
                            UpdateLinkItem linkItem = new UpdateLinkItem();
                            if (jLink.TryGetProperty("device", out var jlink_device))
                            {
                                // Platform names are lowercased so they can be compared with the
                                // lowercased device manufacturer in SetLinkForApp.
                                linkItem.Platform = jlink_device.ToString().ToLower();
                            }
                            if (jLink.TryGetProperty("link", out var jlink_link))
                            {
                                linkItem.Link = jlink_link.ToString();
                                // "googleplay" and "appstore" entries fill the two default links
                                // and skip UpdateLinks; every other entry, including one without a
                                // link, is added.
                                if (linkItem.Platform == "googleplay")
                                {
                                    GooglePlayLink = linkItem.Link;
                                    continue;
                                }
                                if (linkItem.Platform == "appstore")
                                {
                                    AppStoreLink = linkItem.Link;
                                    continue;
                                }
                            }
                            UpdateLinks.Add(linkItem);
                        }
                    }


                }
            }
            else
                lUpdate = UpdatePagesKeep;

            UpdatePagesKeep = null;

            // Text is wrapped even if it already contains an html tag.
            lUpdate?.ForEach(i => { i.Text = "<html><head><meta name=\"viewport\" content=\"width=device-width,initial-scale=1,maximum-scale=1\"></head><body>" + i.Text + "</body></html>"; });

            UpdatePages = lUpdate;
            SetLinkForApp();
            IsBusy = false;

            // Position is reset after the pages are set so the flags use the new count. The extra
            // notifications refresh bindings even when the values did not change.
            Position = 0;
            OnPropertyChanged(nameof(Position));
            OnPropertyChanged(nameof(IsLastPage));
            OnPropertyChanged(nameof(IsNotLastPage));
        }

        void SetLinkForApp()
        {
            // On Android the Google Play link is the default, replaced by any marketplace entry
            // whose platform equals the manufacturer name; if several match, the last one wins.
            // Any other platform uses the App Store link.
            string manufacturer = DeviceInfo.Manufacturer.ToLower();
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android)
            {
                LinkApp = GooglePlayLink;
                foreach (UpdateLinkItem link in UpdateLinks)
                {
                    if (link.Platform == manufacturer)
                    {
                        LinkApp = link.Link;
                    }
                }
            }
            else
            {
                LinkApp = AppStoreLink;
            }
        }
    }
}
