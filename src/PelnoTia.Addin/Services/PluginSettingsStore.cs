/*
 * Stores a single setting, the library folder path, in a JSON file in the local PelnoTia folder.
 * GetLibraryPathOrDefault falls back to a Biblioteca folder beside that file. ProDownloadService
 * and StoreDownloadsService build every download path from this value.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace PelnoTia.Addin.Services
{
    /// <summary>Settings of the PelnoTia panel in %LOCALAPPDATA%\PelnoTia\settings.json.</summary>
    public static class PluginSettingsStore
    {
        private static string SettingsFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelnoTia");

        private static string SettingsPath => Path.Combine(SettingsFolder, "settings.json");

        public static string GetLibraryPathOrDefault()
        {
            // A missing file, a null result or a blank stored path all give the default. A file
            // that is not valid JSON makes Read throw instead.
            var path = File.Exists(SettingsPath) ? Read()?.library_path : null;
            return string.IsNullOrWhiteSpace(path) ? Path.Combine(SettingsFolder, "Biblioteca") : path;
        }

        public static void SaveLibraryPath(string path)
        {
            Directory.CreateDirectory(SettingsFolder);
            // File.Create overwrites, and the file holds only library_path, so saving replaces all
            // of its contents.
            using (var stream = File.Create(SettingsPath))
            {
                new DataContractJsonSerializer(typeof(PluginSettings)).WriteObject(stream, new PluginSettings { library_path = path });
            }
        }

        private static PluginSettings Read()
        {
            using (var stream = File.OpenRead(SettingsPath))
            {
                return new DataContractJsonSerializer(typeof(PluginSettings)).ReadObject(stream) as PluginSettings;
            }
        }

        [DataContract]
        private class PluginSettings
        {
            /// <summary>
            /// The DataMember name is the JSON key read and written.
            /// </summary>
            [DataMember(Name = "library_path")] public string library_path { get; set; }
        }
    }
}
