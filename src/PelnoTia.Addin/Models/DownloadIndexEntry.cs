using System;
using System.Runtime.Serialization;

namespace PelnoTia.Addin.Models
{
    /// <summary>
    /// The DataMember names set the snake_case keys, so renaming a property keeps its stored key.
    /// </summary>
    [DataContract]
    public class DownloadIndexEntry
    {
        [DataMember(Name = "local_path")]
        public string LocalPath { get; set; }

        [DataMember(Name = "version_number")]
        public int VersionNumber { get; set; }

        [DataMember(Name = "downloaded_at")]
        public DateTime DownloadedAt { get; set; }
    }
}
