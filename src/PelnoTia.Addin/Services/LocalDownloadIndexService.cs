/*
 * Keeps a map from variant id to DownloadIndexEntry in one JSON file under the local application
 * data folder. Get and Save each reload the whole file, and Save rewrites it with one entry added
 * or replaced. Nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;

using PelnoTia.Addin.Models;

namespace PelnoTia.Addin.Services
{
    public class LocalDownloadIndexService
    {
        /// <summary>
        /// UseSimpleDictionaryFormat writes the dictionary as a plain JSON object keyed by variant
        /// id, not as a list of key/value pairs.
        /// </summary>
        private static readonly DataContractJsonSerializer Serializer = new DataContractJsonSerializer(
            typeof(Dictionary<string, DownloadIndexEntry>),
            new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });

        private readonly string _indexPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelnoTia",
            "download-index.json");

        public DownloadIndexEntry Get(string variantId)
        {
            DownloadIndexEntry entry;
            // An unknown id or a missing file gives null.
            return Load().TryGetValue(variantId, out entry) ? entry : null;
        }

        public void Save(string variantId, DownloadIndexEntry entry)
        {
            // Reading before writing keeps every other variant's entry; an existing id is
            // overwritten.
            var index = Load();
            index[variantId] = entry;

            Directory.CreateDirectory(Path.GetDirectoryName(_indexPath));
            // File.Create truncates, so the written index fully replaces the old file.
            using (var stream = File.Create(_indexPath))
            {
                Serializer.WriteObject(stream, index);
            }
        }

        private Dictionary<string, DownloadIndexEntry> Load()
        {
            if (!File.Exists(_indexPath))
                return new Dictionary<string, DownloadIndexEntry>();

            using (var stream = File.OpenRead(_indexPath))
            {
                return (Serializer.ReadObject(stream) as Dictionary<string, DownloadIndexEntry>) ?? new Dictionary<string, DownloadIndexEntry>();
            }
        }
    }
}
