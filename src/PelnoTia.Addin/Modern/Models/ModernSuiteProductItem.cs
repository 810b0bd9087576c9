using System;
using System.Text.Json.Serialization;

namespace PelnoTia.Addin.Modern.Models
{
    /// <summary>A suite product shown in the hub: its local install state merged with its row of suite_product_registry.</summary>
    public class ModernSuiteProductItem
    {
        [JsonPropertyName("product_key")]
        public string ProductKey { get; set; }

        [JsonPropertyName("display_name")]
        public string DisplayName { get; set; }

        [JsonPropertyName("available_version")]
        public string AvailableVersion { get; set; }

        [JsonPropertyName("channel")]
        public string Channel { get; set; }

        [JsonPropertyName("installer_url")]
        public string InstallerUrl { get; set; }

        [JsonPropertyName("installer_file_name")]
        public string InstallerFileName { get; set; }

        [JsonPropertyName("is_coming_soon")]
        public bool IsComingSoon { get; set; }

        /// <summary>
        /// The JsonIgnore members hold local install state and labels set by the hub; they never
        /// come from or go back to the registry JSON.
        /// </summary>
        [JsonIgnore]
        public bool IsInstalled { get; set; }

        [JsonIgnore]
        public string InstalledVersion { get; set; }

        [JsonIgnore]
        public string Description { get; set; }

        [JsonIgnore]
        public string StatusText { get; set; }

        [JsonIgnore]
        public string RegistryStatusText { get; set; }

        [JsonIgnore]
        public string PrimaryActionText { get; set; }

        public bool HasAvailableVersion => !string.IsNullOrWhiteSpace(AvailableVersion);

        public bool HasInstallerUrl => !string.IsNullOrWhiteSpace(InstallerUrl);

        public bool HasInstallerMetadata => !string.IsNullOrWhiteSpace(InstallerFileName);

        public bool HasValidInstallerUrl => TryGetInstallerUri(out _);

        /// <summary>
        /// A coming-soon product never offers a download, even with a valid installer link.
        /// </summary>
        public bool CanDownloadInstaller => !IsComingSoon && HasValidInstallerUrl;

        /// <summary>
        /// Both values must parse as System.Version, and the comparison is numeric: "1.10" is newer
        /// than "1.2.0". A value such as "v1.2" fails to parse, so no update is reported.
        /// </summary>
        public bool HasUpdateAvailable =>
            IsInstalled
            && Version.TryParse(AvailableVersion, out Version available)
            && Version.TryParse(InstalledVersion, out Version installed)
            && available > installed;

        /// <summary>Only an absolute http(s) address is an installer link.</summary>
        public bool TryGetInstallerUri(out Uri uri)
        {
            // TryCreate returns false for a null or relative InstallerUrl, so only absolute http
            // and https links pass.
            if (Uri.TryCreate(InstallerUrl, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            {
                return true;
            }

            uri = null;
            return false;
        }
    }
}
