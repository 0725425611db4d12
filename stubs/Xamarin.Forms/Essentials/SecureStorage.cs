// Stand-in for Xamarin.Essentials: SecureStorage. A phone encrypts these values with a key of its key store; here they are
// encrypted (AES-GCM) into SecureStorage.dat in AppDataDirectory, and the key (the key store's part) is kept outside that
// folder, in PriteTro/keystore.key under the user's local application data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Only GetAsync and SetAsync exist here. Xamarin.Essentials also offers Remove and RemoveAll,
    /// so with this stub a stored value can be overwritten but not deleted.
    /// </summary>
    public static class SecureStorage
    {
        static readonly object locker = new object();
        static string StoreFile => Path.Combine(FileSystem.AppDataDirectory, "SecureStorage.dat");
        static string KeyFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "PriteTro", "keystore.key");

        public static Task<string> GetAsync(string key)
        {
            lock (locker)
            {
                if (!Load().TryGetValue(key, out var sealedValue)) return Task.FromResult<string>(null);
                var bytes = Convert.FromBase64String(sealedValue);
                var plain = new byte[bytes.Length - 28];
                using (var aes = new AesGcm(Key(), 16)) aes.Decrypt(bytes.AsSpan(0, 12), bytes.AsSpan(28), bytes.AsSpan(12, 16), plain);
                return Task.FromResult(Encoding.UTF8.GetString(plain));
            }
        }

        public static Task SetAsync(string key, string value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            lock (locker)
            {
                var plain = Encoding.UTF8.GetBytes(value);
                var bytes = new byte[28 + plain.Length];   // nonce, tag, cipher text
                RandomNumberGenerator.Fill(bytes.AsSpan(0, 12));
                using (var aes = new AesGcm(Key(), 16)) aes.Encrypt(bytes.AsSpan(0, 12), plain, bytes.AsSpan(28), bytes.AsSpan(12, 16));
                var values = Load();
                values[key] = Convert.ToBase64String(bytes);
                Directory.CreateDirectory(FileSystem.AppDataDirectory);
                File.WriteAllText(StoreFile, JsonSerializer.Serialize(values));
            }
            return Task.CompletedTask;
        }

        static Dictionary<string, string> Load() =>
            File.Exists(StoreFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(StoreFile)) : new Dictionary<string, string>();

        static byte[] Key()
        {
            if (!File.Exists(KeyFile))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(KeyFile));
                File.WriteAllBytes(KeyFile, RandomNumberGenerator.GetBytes(32));
            }
            return File.ReadAllBytes(KeyFile);
        }
    }
}
