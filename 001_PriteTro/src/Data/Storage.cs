/*
 * Wraps one SQLite connection, opened lazily, behind a single lock. Every query goes through Do,
 * which runs under the lock, or Run, which does the same on the thread pool. Settings are read
 * from an in-memory dictionary that is loaded whenever the connection opens, and Raw writes to it
 * and to the table together. Items, menus, favorites, blobs and resources are stored as rows.
 * Purge clears the rows and also the blob folder on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;
using PriteTro.Models;

namespace PriteTro.Data
{
    // The local store: items, resources, blobs, menus, favorites and settings in the SQLite file
    // AppConstants.DatabaseFilename of the app data folder; downloaded files under BaseFolder/WTXBlobz; the password in SecureStorage.
    public static class Storage
    {
        /// <summary>
        /// Each row type is keyed by its primary key, so InsertOrReplace overwrites an existing
        /// entry with the same key.
        /// </summary>
        class SettingRow { [PrimaryKey] public string Key { get; set; } public string Value { get; set; } }
        class BlobRow { [PrimaryKey] public string Code { get; set; } public string Value { get; set; } }
        class FavoriteRow { [PrimaryKey] public string ItemId { get; set; } }

        static readonly object gate = new object();
        static SQLiteConnection db;
        static string dbPath;
        /// <summary>
        /// A copy of the SettingRow table, reloaded each time the connection is opened.
        /// </summary>
        static Dictionary<string, string> settings;

        public static string BaseFolder => FileSystem.AppDataDirectory;
        static string BlobFolder => Path.Combine(BaseFolder, Folders.WTXBlobz.ToString());

        // Opened on first use (Setting() is called before InitializeAsync ends), again when the data folder changes.
        static SQLiteConnection Db
        {
            get
            {
                lock (gate)
                {
                    // The path is rebuilt on each access, so a different data folder makes the
                    // store open a new file.
                    var path = Path.Combine(BaseFolder, AppConstants.DatabaseFilename);
                    if (db == null || dbPath != path)
                    {
                        db?.Close();
                        Directory.CreateDirectory(BlobFolder);
                        db = new SQLiteConnection(path, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex);
                        // These calls create any table that is missing, so a fresh file works at
                        // once.
                        db.CreateTable<SettingRow>();
                        db.CreateTable<BlobRow>();
                        db.CreateTable<FavoriteRow>();
                        db.CreateTable<Item>();
                        db.CreateTable<HomeMenuItem>();
                        db.CreateTable<DbResource>();
                        db.CreateTable<FSResource>();
                        settings = db.Table<SettingRow>().ToList().ToDictionary(r => r.Key, r => r.Value);
                        // Set last, so if opening fails the next access tries again.
                        dbPath = path;
                    }
                    return db;
                }
            }
        }

        /// <summary>
        /// Db takes the same lock again. Monitor locks are reentrant, so Do can nest, as in
        /// InstanceID and Purge.
        /// </summary>
        static T Do<T>(Func<SQLiteConnection, T> work) { lock (gate) return work(Db); }
        static Task<T> Run<T>(Func<SQLiteConnection, T> work) => Task.Run(() => Do(work));
        /// <summary>
        /// Lets void work use the same locked path by returning a dummy 0.
        /// </summary>
        static Task Run(Action<SQLiteConnection> work) => Task.Run(() => Do(d => { work(d); return 0; }));

        public static Task InitializeAsync() => Task.Run(() => Db);

        #region settings
        /// <summary>
        /// Session and Backend share the values of wtsession and wturl, and Enum.ToString does not
        /// say which name it gives for a shared value. These two are spelled out so the key stays
        /// fixed.
        /// </summary>
        static string Key(SettingType t) => t == SettingType.wtsession ? "wtsession" : t == SettingType.wturl ? "wturl" : t.ToString();

        /// <summary>
        /// Reads the cache only, but through Do, so the database is opened and the lock is held.
        /// </summary>
        static string Raw(string key) => Do(d => settings.TryGetValue(key, out var v) ? v : null);

        static void Raw(string key, string value) => Do(d =>
        {
            // A null value removes both the row and the cached entry.
            if (value == null) { d.Delete<SettingRow>(key); settings.Remove(key); }
            else { d.InsertOrReplace(new SettingRow { Key = key, Value = value }); settings[key] = value; }
            return 0;
        });

        public static string Setting(SettingType t) => Raw(Key(t));

        public static void Setting(SettingType t, string value, bool notify = false) => Raw(Key(t), value);

        public static Task<string> GetPassword() => SecureStorage.GetAsync(AppConstants.PasswordField);
        public static Task SetPassword(string password) => SecureStorage.SetAsync(AppConstants.PasswordField, password);
        /// <summary>
        /// Answered synchronously from the cache and wrapped in a finished task.
        /// </summary>
        public static Task<string> RetrievePushToken() => Task.FromResult(Raw(AppConstants.PushTokenField));
        public static Task SavePushToken(string token) => Task.Run(() => Raw(AppConstants.PushTokenField, token));

        /// <summary>
        /// The read and the write happen under one lock, so concurrent first calls cannot each
        /// store a different id.
        /// </summary>
        public static Task<string> InstanceID() => Task.Run(() => Do(d =>
        {
            var id = Raw(AppConstants.InstanceIDField);
            if (string.IsNullOrEmpty(id)) Raw(AppConstants.InstanceIDField, id = Guid.NewGuid().ToString());
            return id;
        }));

        // The settings bitmask of the auth answer: 1 = favorites, 2 = bottom bar, 4 = no header.
        public static void Tuning(int serverSettings, bool notify)
        {
            // For example, 5 (binary 101) stores favorites "1", bottombar "0" and header "0".
            Setting(SettingType.favorites, (serverSettings & 1) != 0 ? "1" : "0", notify);
            Setting(SettingType.bottombar, (serverSettings & 2) != 0 ? "1" : "0", notify);
            Setting(SettingType.header, (serverSettings & 4) != 0 ? "0" : "1", notify);
        }

        // Makes the running app follow the stored settings.
        public static void SyncSettings() => Device.BeginInvokeOnMainThread(() => Views.MainPage.ApplyAppTemplate());
        #endregion

        #region items
        /// <summary>
        /// A null id returns null without querying.
        /// </summary>
        public static Task<Item> GetItemByID(string id) => Run(d => id == null ? null : d.Find<Item>(id));

        // The home page asks from inside App's constructor, before App.MainPage is set: its answer always comes later.
        public static async Task<IEnumerable<Item>> GetItemsByParentAsync(string parentId)
        {
            // Task.Yield makes the method return an unfinished task before any work runs.
            await Task.Yield();
            // SQL "is ?" also matches a null ParentId, so a null parent gives the top-level items.
            // rowid order keeps insertion order, and hidden and welcome items are filtered in
            // memory.
            return await Run<IEnumerable<Item>>(d => d.Query<Item>("select * from Item where ParentId is ? order by rowid", parentId)
                .Where(i => !i.Flags.HasFlag(ItemFlags.Hidden) && i.Type != ItemType.Welcome).ToList());
        }

        public static async Task<List<Item>> GetWelcome(bool cull)
        {
            // A non-empty cull hands the rows in rowid order to WelcomeViewModel.CullWelcomes.
            var list = await Run(d => d.Query<Item>("select * from Item where Type = ? order by rowid", (int)ItemType.Welcome));
            return cull ? ViewModels.WelcomeViewModel.CullWelcomes(list) : list;
        }

        /// <summary>
        /// Favorites whose item row is gone are skipped.
        /// </summary>
        public static Task<IEnumerable<Item>> GetFavorites() => Run<IEnumerable<Item>>(d =>
            d.Table<FavoriteRow>().ToList().Select(f => d.Find<Item>(f.ItemId)).Where(i => i != null).ToList());

        /// <summary>
        /// Changes the flag on the caller's own object, then saves both the favorite row and the
        /// item while holding the lock.
        /// </summary>
        public static Task SetFavorite(Item item, bool on) => Run(d =>
        {
            item.Flags = on ? item.Flags | ItemFlags.Favorite : item.Flags & ~ItemFlags.Favorite;
            if (on) d.InsertOrReplace(new FavoriteRow { ItemId = item.ID });
            else d.Delete<FavoriteRow>(item.ID);
            d.Update(item);
        });

        /// <summary>
        /// All in one transaction. "OR REPLACE" lets a duplicate ID overwrite the existing row, and
        /// false stops InsertAll from opening its own nested transaction.
        /// </summary>
        public static Task SaveItemsPackAsync(List<Item> items, bool replace) => Run(d => d.RunInTransaction(() =>
        {
            if (replace) d.DeleteAll<Item>();
            if (items != null) d.InsertAll(items, "OR REPLACE", false);
        }));
        #endregion

        #region menus
        public static Task<IEnumerable<HomeMenuItem>> GetHomeMenus() =>
            Run<IEnumerable<HomeMenuItem>>(d => d.Query<HomeMenuItem>("select * from HomeMenuItem order by rowid"));

        public static Task SaveHomeMenus(IEnumerable<HomeMenuItem> menus)
        {
            // Copied before the thread switch. A null list clears all menus.
            var list = menus?.ToList() ?? new List<HomeMenuItem>();
            return Run(d => d.RunInTransaction(() => { d.DeleteAll<HomeMenuItem>(); d.InsertAll(list, false); }));
        }
        #endregion

        #region resources and blobs
        /// <summary>
        /// Reference is a comma-separated list of item ids matched exactly, so "a,b" matches "b"
        /// but "ab" does not. Flags of None accept any resource, and other flags need at least one
        /// shared bit. The whole table is loaded to filter.
        /// </summary>
        public static Task<IEnumerable<T>> GetResourcesByRef<T>(string itemId, ResourceFlags flags) where T : IResource, new() =>
            Run<IEnumerable<T>>(d => d.Table<T>().ToList()
                .Where(r => (r.Reference ?? "").Split(',').Contains(itemId) && (flags == ResourceFlags.None || (r.Flags & flags) != 0)).ToList());

        /// <summary>
        /// A file on disk wins, then stored bytes, then null. The caller owns the returned stream.
        /// </summary>
        public static Task<Stream> GetResourceStream(string resId) => Run<Stream>(d =>
        {
            var fs = d.Find<FSResource>(resId);
            if (fs?.Path != null && File.Exists(fs.Path)) return File.OpenRead(fs.Path);
            var data = d.Find<DbResource>(resId)?.Data;
            return data == null ? null : new MemoryStream(data);
        });

        /// <summary>
        /// The file-based record is preferred when both exist.
        /// </summary>
        internal static Task<IResource> GetResource(string resId) =>
            Run<IResource>(d => (IResource)d.Find<FSResource>(resId) ?? d.Find<DbResource>(resId));

        /// <summary>
        /// sqlite-net picks the table from the object's runtime type, so each resource kind lands
        /// in its own table.
        /// </summary>
        public static Task KeepFile(IResource resource) => Run(d => { d.InsertOrReplace(resource); });

        /// <summary>
        /// Synchronous. It tries a file on disk, then non-empty stored bytes, then the fallback
        /// file, and returns null if none applies.
        /// </summary>
        public static ImageSource GetImageSource(string id, bool useFallback, string fallback)
        {
            if (!string.IsNullOrEmpty(id))
            {
                var path = Do(d => d.Find<FSResource>(id))?.Path;
                if (path != null && File.Exists(path)) return ImageSource.FromFile(path);
                var data = Do(d => d.Find<DbResource>(id))?.Data;
                if (data?.Length > 0) return ImageSource.FromStream(() => new MemoryStream(data));
            }
            return useFallback && fallback != null ? ImageSource.FromFile(fallback) : null;
        }

        /// <summary>
        /// A blob's value is a resource id, which FetchCustomBlobImage hands to GetImageSource.
        /// </summary>
        public static string FetchCustomBlobData(string code) => Do(d => d.Find<BlobRow>(code)?.Value);

        public static Task<ImageSource> FetchCustomBlobImage(string code, string fallbackFile) =>
            Task.Run(() => GetImageSource(FetchCustomBlobData(code), true, fallbackFile));

        public static Task<ImageSource> GetLogo() => FetchCustomBlobImage("CB_MAIN_LOGO", AppConstants.LogoFile);

        public static IEnumerable<KeyValuePair<string, string>> GetBlobsByPrefix(string prefix) => Do(d => d.Table<BlobRow>().ToList()
            .Where(b => b.Code.StartsWith(prefix)).Select(b => new KeyValuePair<string, string>(b.Code, b.Value)).ToList());

        /// <summary>
        /// With null blobs, only the optional clear runs.
        /// </summary>
        public static Task FillBlobs(List<KeyValuePair<string, string>> blobs, bool replace) => Run(d => d.RunInTransaction(() =>
        {
            if (replace) d.DeleteAll<BlobRow>();
            foreach (var b in blobs ?? new List<KeyValuePair<string, string>>())
                d.InsertOrReplace(new BlobRow { Code = b.Key, Value = b.Value });
        }));
        #endregion

        // all = false: drops the resources (but those the blobs name) before a reload;
        // all = true: wipes everything but the instance id and the push token.
        public static Task[] Purge(bool all) => new[]
        {
            Run(d => d.RunInTransaction(() =>
            {
                // A partial purge keeps the DbResource rows that some blob names. A full purge
                // keeps none.
                var keep = all ? new HashSet<string>() : new HashSet<string>(d.Table<BlobRow>().ToList().Select(b => b.Value));
                // Only the ID column is selected, so the resource data is not loaded.
                foreach (var r in d.Query<DbResource>("select ID from DbResource"))
                    if (!keep.Contains(r.ID)) d.Delete<DbResource>(r.ID);
                // Every FSResource row goes, and the second task removes their files.
                d.DeleteAll<FSResource>();
                // A partial purge ends here, with items, blobs, menus, favorites and settings left
                // intact.
                if (!all) return;
                d.DeleteAll<Item>();
                d.DeleteAll<BlobRow>();
                d.DeleteAll<HomeMenuItem>();
                d.DeleteAll<FavoriteRow>();
                // The keys are copied because Raw removes entries from the dictionary during the
                // loop.
                foreach (var key in settings.Keys.ToList())
                    if (key != AppConstants.InstanceIDField && key != AppConstants.PushTokenField) Raw(key, null);
            })),
            Task.Run(() =>
            {
                // This runs alongside the first task but under the same lock, so the two never
                // overlap. The caller awaits both tasks.
                lock (gate)
                {
                    // Recreated at once so that later downloads find the folder.
                    if (Directory.Exists(BlobFolder)) Directory.Delete(BlobFolder, true);
                    Directory.CreateDirectory(BlobFolder);
                }
            })
        };
    }
}
