// Stand-in for Xamarin.Essentials FileSystem, Preferences and VersionTracking: settings kept in a JSON file per shared name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Xamarin.Essentials
{
    /// <summary>The app's data folder: $ZALRAVEL_DATA_DIR when set (tests isolate with it), else LocalApplicationData/ZALRAVEL.</summary>
    public static class FileSystem
    {
        public static string AppDataDirectory
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("ZALRAVEL_DATA_DIR");
                return string.IsNullOrEmpty(folder)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALRAVEL")
                    : folder;
            }
        }
    }

    /// <summary>
    /// Each shared name is one JSON file of key → text under FileSystem.AppDataDirectory/preferences. A value stored
    /// as another type than the one asked for gives the default.
    /// </summary>
    public static class Preferences
    {
        private static readonly object Gate = new object();

        public static string Get(string key, string defaultValue, string sharedName) => Read(key, sharedName) ?? defaultValue;

        public static bool Get(string key, bool defaultValue, string sharedName)
            => bool.TryParse(Read(key, sharedName), out var value) ? value : defaultValue;

        public static int Get(string key, int defaultValue, string sharedName)
            => int.TryParse(Read(key, sharedName), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

        public static void Set(string key, string value, string sharedName) => Write(key, value, sharedName);

        public static void Set(string key, bool value, string sharedName) => Write(key, value.ToString(), sharedName);

        public static void Set(string key, int value, string sharedName) => Write(key, value.ToString(CultureInfo.InvariantCulture), sharedName);

        private static string FilePath(string sharedName)
            => Path.Combine(FileSystem.AppDataDirectory, "preferences", (string.IsNullOrEmpty(sharedName) ? "default" : sharedName) + ".json");

        private static Dictionary<string, string> Load(string path)
            => File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();

        private static string Read(string key, string sharedName)
        {
            lock (Gate)
                return Load(FilePath(sharedName)).TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>A null value removes the key.</summary>
        private static void Write(string key, string value, string sharedName)
        {
            lock (Gate)
            {
                var path = FilePath(sharedName);
                var values = Load(path);
                if (value == null)
                    values.Remove(key);
                else
                    values[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonSerializer.Serialize(values));
            }
        }
    }

    /// <summary>The versions the app has run as, oldest first, kept in Preferences.</summary>
    public static class VersionTracking
    {
        private const string SharedName = "VersionTracking";
        private const string VersionsKey = "versions";

        public static string CurrentVersion => AppInfo.VersionString;

        public static string CurrentBuild => AppInfo.BuildString;

        /// <summary>The version run before the current one; null on the first version installed.</summary>
        public static string PreviousVersion
        {
            get
            {
                var versions = Versions();
                var index = versions.LastIndexOf(CurrentVersion);
                return index > 0 ? versions[index - 1] : null;
            }
        }

        /// <summary>Records the current version when it differs from the last one recorded.</summary>
        public static void Track()
        {
            var versions = Versions();
            if (versions.Count == 0 || versions[versions.Count - 1] != CurrentVersion)
            {
                versions.Add(CurrentVersion);
                Preferences.Set(VersionsKey, string.Join("|", versions), SharedName);
            }
        }

        private static List<string> Versions()
            => (Preferences.Get(VersionsKey, "", SharedName) ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
    }
}
