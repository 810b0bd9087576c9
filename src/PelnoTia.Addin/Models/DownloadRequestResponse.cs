/*
 * Holds the JSON reply to a download request, read through DataContractJsonSerializer. Three URL
 * members and two file-name members map different keys. Nothing here chooses among them, and keys
 * that are absent stay null.
 */
using System.Runtime.Serialization;

namespace PelnoTia.Addin.Models
{
    [DataContract]
    public class DownloadRequestResponse
    {
        [DataMember(Name = "signed_url")]
        public string signed_url { get; set; }

        [DataMember(Name = "download_url")]
        public string download_url { get; set; }

        [DataMember(Name = "url")]
        public string url { get; set; }

        [DataMember(Name = "file_name")]
        public string file_name { get; set; }

        [DataMember(Name = "filename")]
        public string filename { get; set; }

        [DataMember(Name = "message")]
        public string message { get; set; }
        [DataMember(Name = "error")]
        public string error { get; set; }
    }
}
