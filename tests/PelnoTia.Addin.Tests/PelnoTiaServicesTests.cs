/*
 * Tests SupabaseDataService, ProDownloadService, StoreDownloadsService and PluginSettingsStore
 * against the in-process backend. The static constructor adds a package grant and a purchase to
 * the shared store before the first test of the class. Each test then issues a session straight
 * from the store and calls one service with its token. Downloads land in the library folder, so
 * paths are checked against PluginSettingsStore.GetLibraryPathOrDefault. The settings test
 * restores the previous folder in finally, so the other tests keep their path.
 */
using PelnoTia.Addin.Models;
using PelnoTia.Addin.Services;
using Xunit;

namespace PelnoTia.Addin.Tests;

public class PelnoTiaServicesTests
{
    // Seeded users (seed/store.json) on the free plan; this class's own calls grant edu the legacy package pkg-hidro
    // and fabi the bathroom kit purchase.
    private const string Edu = "edu@revitblocks.test";
    private const string Fabi = "fabi@revitblocks.test";

    /// <summary>
    /// Runs once, before any test of this class, so every test here can rely on both grants.
    /// </summary>
    static PelnoTiaServicesTests()
    {
        TestBackend.Store.GrantPackage(Edu, "pkg-hidro");
        TestBackend.Store.GrantPurchase(Fabi, "prod-kit-banheiro", "var-kit-banheiro", "Kit Banheiro");
    }

    /// <summary>
    /// Returns the user id from the session's user object together with the access token, the same
    /// shape TestBackend.SignInAsync gives without a password call.
    /// </summary>
    private static (string UserId, string Token) SignIn(string email)
    {
        var session = TestBackend.Store.IssueSession(TestBackend.Store.UserByEmail(email));
        return ((string)session["user"]["id"], (string)session["access_token"]);
    }

    [Fact]
    public async Task ProfileIsReadByEmail()
    {
        var (anaId, token) = SignIn(TestBackend.Ana);
        var profile = await new SupabaseDataService().GetUserProfile(TestBackend.Ana, token);
        Assert.Equal(anaId, profile.id);
        Assert.Equal("Ana Souza", profile.full_name);
    }

    [Fact]
    public async Task GrantedPackageListsItsActiveFilesByReference()
    {
        var (eduId, token) = SignIn(Edu);
        var service = new SupabaseDataService();
        // Assert.Single fails if the user has any access row besides the granted package.
        var access = Assert.Single(await service.GetUserAccess(eduId, token));
        var files = await service.GetFilesByReference(access.reference_id, token);
        // Exactly these two ids, in this order, come back for the package.
        Assert.Equal(new[] { "f0000005-0000-4000-8000-000000000000", "f0000006-0000-4000-8000-000000000000" }, files.Select(f => f.id));
    }

    [Fact]
    public async Task ActiveCatalogListsOnlyActiveRows()
    {
        var (_, token) = SignIn(TestBackend.Ana);
        var files = await new SupabaseDataService().GetActiveProCatalogFilesAsync(token);
        Assert.Contains(files, f => f.id == "f0000007-0000-4000-8000-000000000000");
        // The second id is a seeded row that the listing must leave out.
        Assert.DoesNotContain(files, f => f.id == "f0000008-0000-4000-8000-000000000000");
    }

    [Fact]
    public async Task ProDownloadIsSavedWhereMainPanelLooksAndRefusedWithoutEntitlement()
    {
        var file = (await new SupabaseDataService().GetFilesByReference("pkg-hidro", SignIn(Edu).Token))[0];
        var service = new ProDownloadService();

        var saved = await service.DownloadFileAsync(file, SignIn(Edu).Token, null);

        // MainPanel.BuildExpectedLocalPath: library folder + title + the s3_key's extension.
        Assert.Equal(Path.Combine(PluginSettingsStore.GetLibraryPathOrDefault(), "Bacia Sanitária Suspensa.rfa"), saved);
        Assert.StartsWith("RFA placeholder", File.ReadAllText(saved));
        // The same file fails for a user without the package; ThrowsAnyAsync accepts any exception
        // type.
        await Assert.ThrowsAnyAsync<Exception>(() => service.DownloadFileAsync(file, SignIn(TestBackend.Ana).Token, null));
    }

    [Fact]
    public async Task FourthDownloadOfALinkIsRefusedUntilRenewed()
    {
        var token = SignIn(Edu).Token;
        // Uses the package's second file so the download count of the previous test, which used
        // the first, does not add up here.
        var file = (await new SupabaseDataService().GetFilesByReference("pkg-hidro", token))[1];
        var service = new ProDownloadService();
        // Three downloads of one link succeed; the fourth is refused.
        for (var i = 0; i < 3; i++)
            await service.DownloadFileAsync(file, token, null);

        var refused = await Assert.ThrowsAnyAsync<Exception>(() => service.DownloadFileAsync(file, token, null));
        // IsDownloadLimitExceeded recognises the refusal from its message alone, and the message
        // must not contain "403".
        Assert.True(service.IsDownloadLimitExceeded(refused.Message));
        Assert.DoesNotContain("403", refused.Message); // MainPanel would take a 403 for an expired session

        // Renewing the link and downloading succeeds after the refusal.
        var saved = await service.RenewLinkAndDownloadFileAsync(file, token, null);
        Assert.True(File.Exists(saved));
    }

    [Fact]
    public async Task PurchasedProductDownloadsAndOneNotBoughtIsRefused()
    {
        var (fabiId, token) = SignIn(Fabi);
        var service = new StoreDownloadsService();
        // The purchase added in the static constructor is the user's only one.
        var item = Assert.Single(await service.GetPurchasedProductsAsync(fabiId, Fabi, token));

        var saved = await service.DownloadPurchasedProductAsync(item, fabiId, token, null);
        // The product is saved under the library folder with its own file name, kit-banheiro.zip.
        Assert.Equal(Path.Combine(PluginSettingsStore.GetLibraryPathOrDefault(), "kit-banheiro.zip"), saved);

        var notBought = new StorePurchasedFileItem { VariantId = "var-kit-cozinha" };
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => service.DownloadPurchasedProductAsync(notBought, fabiId, token, null));
        // A variant that was not bought is refused with a message that IsLimitReached does not
        // read as a quota limit, so callers can tell the two apart.
        Assert.False(service.IsLimitReached(refused.Message));
    }

    [Fact]
    public void LibraryFolderSettingRoundTripsAndHasADefault()
    {
        var previous = PluginSettingsStore.GetLibraryPathOrDefault();
        var folder = Path.Combine(Path.GetTempPath(), "pelnotia-lib-" + Guid.NewGuid().ToString("N"));
        try
        {
            PluginSettingsStore.SaveLibraryPath(folder);
            Assert.Equal(folder, PluginSettingsStore.GetLibraryPathOrDefault());
            // Saving an empty path clears the setting, after which GetLibraryPathOrDefault falls
            // back to a non-blank default.
            PluginSettingsStore.SaveLibraryPath("");
            Assert.False(string.IsNullOrWhiteSpace(PluginSettingsStore.GetLibraryPathOrDefault()));
        }
        finally
        {
            PluginSettingsStore.SaveLibraryPath(previous);
        }
    }
}
