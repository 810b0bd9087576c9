using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace PelnoTia.Addin.Models
{
    /// <summary>
    /// Only the download fields notify. ProductId, Title, VersionNumber and the other identity
    /// fields are plain.
    /// </summary>
    public class StorePurchasedFileItem : INotifyPropertyChanged
    {
        public string ProductId { get; set; }
        public string VariantId { get; set; }
        public string Title { get; set; }
        public string PriceText { get; set; }
        public string ImageUrl { get; set; }
        public int VersionNumber { get; set; }

        private string _downloadStatus;
        private int _downloadProgress;
        private bool _isBusy;
        private bool _needsNewLink;
        private bool _isInLibrary;
        private CancellationTokenSource _downloadCancellation;

        public string DownloadStatus { get => _downloadStatus; set => Set(ref _downloadStatus, value); }
        public int DownloadProgress { get => _downloadProgress; set => Set(ref _downloadProgress, value); }
        public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }
        public bool NeedsNewLink { get => _needsNewLink; set => Set(ref _needsNewLink, value); }
        public bool IsInLibrary { get => _isInLibrary; set => Set(ref _isInLibrary, value); }

        public CancellationTokenSource DownloadCancellation
        {
            get => _downloadCancellation;
            // CanCancelDownload is derived from this field, so its change is raised here by hand.
            // Without it, a bound cancel control would stay in its previous state.
            set { Set(ref _downloadCancellation, value); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanCancelDownload))); }
        }

        public bool CanCancelDownload => _downloadCancellation != null;

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
