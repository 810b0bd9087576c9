using System;
using System.Threading;

namespace PelnoTia.Addin.Models
{
    public class UserLibraryItem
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

        public bool IsSelected { get; set; }
        public bool IsBusy { get; set; }
        public int DownloadProgress { get; set; }
        public string DownloadStatus { get; set; }
        public string ActionStatus { get; set; }
        public bool IsDownloadCancelable { get; set; }
        public CancellationTokenSource DownloadCancellation { get; set; }
    }
}
