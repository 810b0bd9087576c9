using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace PelnoTia.Addin.Models
{
    public class UserLibraryItem : INotifyPropertyChanged
    {
        public string Id { get; set; }
        public string UserId { get; set; }
        public string ProductId { get; set; }
        public string VariantId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public string SourceType { get; set; }
        public string SourceReferenceId { get; set; }
        public bool IsFavorite { get; set; }
        public bool IsInLibrary { get; set; }
        public string UserCategory { get; set; }
        public DateTime LastUsedAt { get; set; }

        private bool _isSelected;
        private int _downloadProgress;
        private string _downloadStatus;

        // Notified: the window flips these without re-rendering every list that shows the item
        // (selection from Favoritos, the "Pronto" status held before the list is refreshed).
        public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
        /// <summary>
        /// IsBusy, ActionStatus and IsDownloadCancelable are plain. A bound view sees a new value
        /// only when the item is rendered again.
        /// </summary>
        public bool IsBusy { get; set; }
        public int DownloadProgress { get => _downloadProgress; set => Set(ref _downloadProgress, value); }
        public string DownloadStatus { get => _downloadStatus; set => Set(ref _downloadStatus, value); }
        public string ActionStatus { get; set; }
        public bool IsDownloadCancelable { get; set; }
        /// <summary>
        /// Plain property: setting or clearing the token source notifies no one.
        /// </summary>
        public CancellationTokenSource DownloadCancellation { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises even when the value is unchanged, so reassigning the same progress still
        /// refreshes bindings.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
