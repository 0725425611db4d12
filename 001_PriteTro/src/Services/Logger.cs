/*
 * Appends timestamped lines to one log file. InitLog creates the shared instance and CeaseLog
 * drops it, so callers write through Logger.Get?.WriteLine and nothing is written while it is
 * null. A shared lock keeps appends and clearing from interleaving across threads.
 */
using System;
using System.IO;
using Xamarin.Essentials;

namespace PriteTro.Services
{
    // The debug log: a file in the app data folder, written only while logging is on (Get != null).
    public class Logger
    {
        static readonly object gate = new object();
        static string LogPath => Path.Combine(FileSystem.AppDataDirectory, "pritetro.log");

        public static Logger Get { get; private set; }

        public void WriteLine(string line)
        {
            lock (gate)
            {
                // Write failures are swallowed, so logging never throws into the caller.
                try { File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}"); }
                catch (Exception) { }
            }
        }

        public static void InitLog()
        {
            // An existing instance is reused, so a second InitLog only adds another start line.
            Get ??= new Logger();
            Get.WriteLine("Log started");
        }

        public static void CeaseLog()
        {
            Get?.WriteLine("Log stopped");
            Get = null;
        }

        public static async void OpenLog()
        {
            if (File.Exists(LogPath))
                await Launcher.OpenAsync(new OpenFileRequest() { File = new ReadOnlyFile(LogPath) });
        }

        public static bool ClearLog()
        {
            lock (gate)
            {
                try { File.WriteAllText(LogPath, string.Empty); return true; }
                catch (Exception) { return false; }
            }
        }
    }
}
