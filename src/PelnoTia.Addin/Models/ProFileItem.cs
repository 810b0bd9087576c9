using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading;

namespace PelnoTia.Addin.Models
{
    [DataContract]
    public class ProFileItem : INotifyPropertyChanged
    {
        /// <summary>
        /// The lowercase properties carry the catalog keys. Fields without DataMember, including
        /// all download state below, are skipped by the DataContract serializer.
        /// </summary>
        [DataMember(Name = "id")] public string id { get; set; }
        [DataMember(Name = "title")] public string title { get; set; }
        [DataMember(Name = "description")] public string description { get; set; }
        [DataMember(Name = "reference_id")] public string reference_id { get; set; }
        [DataMember(Name = "s3_key")] public string s3_key { get; set; }
        [DataMember(Name = "image_url")] public string image_url { get; set; }
        [DataMember(Name = "category")] public string category { get; set; }
        [DataMember(Name = "subcategory")] public string subcategory { get; set; }
        [DataMember(Name = "package_group")] public string package_group { get; set; }
        [DataMember(Name = "taxonomy_path")] public string taxonomy_path { get; set; }
        [DataMember(Name = "is_curated")] public bool is_curated { get; set; }
        [DataMember(Name = "curated_label")] public string curated_label { get; set; }
        [DataMember(Name = "revit_version")] public string revit_version { get; set; }
        [DataMember(Name = "is_new")] public bool is_new { get; set; }

        private string _downloadStatus;
        private int _downloadProgress;
        private bool _isBusy;
        private bool _isDownloadCancelable;
        private bool _needsNewLink;
        private bool _isInLibrary;

        /// <summary>
        /// Runtime-only download state. These notify the view on every assignment.
        /// </summary>
        public string DownloadStatus { get => _downloadStatus; set => Set(ref _downloadStatus, value); }
        public int DownloadProgress { get => _downloadProgress; set => Set(ref _downloadProgress, value); }
        public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }
        public bool IsDownloadCancelable { get => _isDownloadCancelable; set => Set(ref _isDownloadCancelable, value); }
        public bool NeedsNewLink { get => _needsNewLink; set => Set(ref _needsNewLink, value); }
        public bool IsInLibrary { get => _isInLibrary; set => Set(ref _isInLibrary, value); }
        /// <summary>
        /// Plain property: replacing the token source raises no PropertyChanged.
        /// </summary>
        public CancellationTokenSource DownloadCancellation { get; set; }
        /// <summary>
        /// Computed with no notification of its own. A binding keeps its first result if image_url
        /// changes afterwards.
        /// </summary>
        public bool HasPreviewImage => !string.IsNullOrWhiteSpace(image_url);

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged even when the value is unchanged, on whatever thread calls the
        /// setter.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
