using PelnoTia.Addin.Modern.Localization;
using PelnoTia.Addin.Modern.Models;
using PelnoTia.Addin.Modern.Services;
using SupabaseStandIn;
using Xunit;

namespace PelnoTia.Addin.Tests;

public class HubTests
{
    [Fact]
    public void SavedLanguageIsReadBackAndAnUnreadableFileThrowsForSelectCultureToFallBack()
    {
        // The file LoadLanguage reads. The finally block deletes it so the corrupt content written
        // below does not outlive the test.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RevitBlocksPro", "ModernTemp", "language.json");
        try
        {
                Assert.True(ModernLanguageSettings.SaveLanguage("pt-BR"));
                Assert.Equal("pt-BR", ModernLanguageSettings.LoadLanguage());

                File.WriteAllText(path, "{not json");
                // Corrupt JSON must make LoadLanguage throw instead of returning a value.
                Assert.ThrowsAny<Exception>(() => ModernLanguageSettings.LoadLanguage());
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task RegistryMergeGivesFamiliesItsVersionUpdateStateAndOnlyAbsoluteInstallerLinks()
    {
        // As seeded, the families and textures installers are links that download.
        var seeded = (await new ModernSuiteProductsService().GetProductsAsync()).Take(2).ToList();
        // Before the registry row is changed, the first two seeded products must have installer
        // URLs that actually download.
        using var client = new HttpClient();
        foreach (var product in seeded)
            Assert.True(product.CanDownloadInstaller && (await client.GetAsync(product.InstallerUrl)).IsSuccessStatusCode, product.ProductKey);
        async Task<ModernSuiteProductItem> FamiliesWithRow(string version, string installerUrl)
        {
            lock (TestBackend.Store.Sync)
            {
                var row = TestBackend.Store.Table("suite_product_registry").Single(r => (string)r["product_key"] == "revitblocks-families");
                row["available_version"] = version;
                row["installer_url"] = installerUrl;
            }
            return (await new ModernSuiteProductsService().GetProductsAsync()).Single(p => p.ProductKey == "revitblocks-families");
        }

        // 0.9.84 is the installed baseline. 0.9.91 is newer and flags an update, while the same
        // 0.9.84 does not.
        Assert.Equal("0.9.84", ModernAppInfo.InstalledModernVersion);
        Assert.Equal("0.9.84", ModernAppInfo.VersionLabel);
        try
        {
            var newer = await FamiliesWithRow("0.9.91", "https://downloads.revitblocks.test/setup-0.9.91.exe");
            Assert.Equal("0.9.91", newer.AvailableVersion);
            Assert.True(newer.HasUpdateAvailable);
            Assert.Equal("Nova versão disponível", ModernAppInfo.UpdateStatusLabel);
            Assert.True(newer.TryGetInstallerUri(out var uri));
            Assert.Equal("https://downloads.revitblocks.test/setup-0.9.91.exe", uri.AbsoluteUri);

            // A relative installer path is not accepted as a link, so TryGetInstallerUri and
            // CanDownloadInstaller both give false.
            var same = await FamiliesWithRow("0.9.84", "/downloads/setup-0.9.84.exe");
            Assert.False(same.HasUpdateAvailable);
            Assert.Equal("Atualizado", ModernAppInfo.UpdateStatusLabel);
            Assert.False(same.TryGetInstallerUri(out _));
            Assert.False(same.CanDownloadInstaller);
        }
        finally
        {
            // Puts back version 0.9.90 and the installer link read at the start, so later tests
            // see that row.
            await FamiliesWithRow("0.9.90", seeded[0].InstallerUrl);
        }
    }

    [Fact]
    public void TelemetryEventIsPostedAndStored()
    {
        // A unique name lets Assert.Single find this test's event among others already stored in
        // the shared table.
        var eventName = "hub_test_" + Guid.NewGuid().ToString("N");
        Assert.True(ModernTelemetryService.TrackBlocking(eventName, contentId: "file-1"));
        lock (TestBackend.Store.Sync)
        {
            var stored = Assert.Single(TestBackend.Store.Table(Suite.TelemetryTable), e => (string)e["event_name"] == eventName);
            Assert.Equal("file-1", (string)stored["content_id"]);
            // The add-in version is added by the service; the test passes only the name and
            // content id.
            Assert.Equal("0.9.84", (string)stored["addin_version"]);
        }

        // A null event name must make TrackBlocking return false.
        Assert.False(ModernTelemetryService.TrackBlocking(null));
    }
}
