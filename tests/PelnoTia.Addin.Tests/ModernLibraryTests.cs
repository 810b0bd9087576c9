/*
 * Exercises the Modern library services against the in-process backend that TestBackend starts. It
 * covers taxonomy navigation and scoped search, the latest-files listing, the free daily download
 * quota, pro downloads gated by add-in access, admin-only curation and hiding, and the preview
 * carousel of a file item. Sessions are issued straight from the shared store instead of through
 * the password endpoint, and catalog rows are read or added under the store's Sync lock. Tests
 * that change catalog rows add their own row with a fresh GUID, so the seeded rows that other
 * tests count and order stay untouched.
 */
using System.Text.Json.Nodes;
using PelnoTia.Addin.Modern.Localization;
using PelnoTia.Addin.Modern.Models;
using PelnoTia.Addin.Modern.Services;
using Xunit;

namespace PelnoTia.Addin.Tests;

/// <summary>The Modern library's services against the stand-in, with users of seed/modern.json.</summary>
public class ModernLibraryTests
{
    /// <summary>
    /// Seeded users: the first is used for free-plan downloads and refused curation, the second is
    /// later granted add-in access, and the third is granted admin rights.
    /// </summary>
    private const string Gabi = "gabi@revitblocks.test";
    private const string Hugo = "hugo@revitblocks.test";
    private const string Ivo = "ivo@revitblocks.test";

    /// <summary>
    /// Issues a session directly from the store for the user with this email and returns its access
    /// token, with no HTTP sign-in round trip.
    /// </summary>
    private static string TokenOf(string email) =>
        (string)TestBackend.Store.IssueSession(TestBackend.Store.UserByEmail(email))["access_token"];

    /// <summary>Adds a row of this test's own to the stand-in table, so the seeded catalog stays as it is.</summary>
    private static ModernProFileItem AddOwnRow(string status)
    {
        // A fresh GUID makes the row's id, title and taxonomy path unique, so it never collides
        // with seeded rows or with rows added by other tests.
        var id = Guid.NewGuid().ToString();
        // The table is shared with the server that answers the services' requests, so the write is
        // done under the store's Sync lock.
        lock (TestBackend.Store.Sync)
            TestBackend.Store.Table("revitblocks_pro_files").Add(new JsonObject
            {
                ["id"] = id, ["title"] = "Teste " + id, ["is_active"] = true, ["is_curated"] = false, ["is_new"] = false, ["catalog_status"] = status,
                ["category"] = "Teste", ["taxonomy_path"] = "Teste/" + id, ["created_at"] = DateTimeOffset.UtcNow.ToString("o")
            });
        // Only Id is set on the returned item; the tests read every other field back from the
        // table through Row.
        return new ModernProFileItem { Id = id };
    }

    /// <summary>
    /// Returns the row as the server now holds it, so assertions see what a service call wrote;
    /// Single throws if the id is missing or duplicated.
    /// </summary>
    private static JsonObject Row(string id)
    {
        lock (TestBackend.Store.Sync)
            return TestBackend.Store.Table("revitblocks_pro_files").Single(r => (string)r["id"] == id);
    }

    [Fact]
    public async Task TaxonomyNodesFilesAndScopedSearch()
    {
        var token = TokenOf(Gabi);
        var service = new ModernProFilesService();

        var roots = await service.GetRootNodesAsync(token);
        // Superset rather than Equal, because rows added by other tests bring their own root
        // category ("Teste").
        Assert.Superset(new HashSet<string> { "Hidrossanitario", "Mobiliario", "Sem categoria" }, roots.Select(n => n.Title).ToHashSet());
        var mobiliario = roots.Single(n => n.Title == "Mobiliario");
        // The node's Count is checked against a fixed seeded figure, so adding seed files under
        // this root changes it.
        Assert.Equal(4, mobiliario.Count);

        var children = await service.GetChildNodesAsync(token, mobiliario);
        Assert.Equal(new[] { "Cadeiras", "Mesas" }, children.Select(n => n.Title));
        var cadeiras = children[0];
        var cadeirasFiles = await service.GetFilesByNavigationNodeAsync(token, cadeiras);
        // Only the first eight characters of each GUID id are compared; that is enough to tell the
        // seeded rows apart and to check their order.
        Assert.Equal(new[] { "f0000001", "f0000002", "f0000004" }, cadeirasFiles.Select(f => f.Id.Substring(0, 8)));
        Assert.True(cadeirasFiles[0].HasMultiplePreviewImages);
        using var client = new HttpClient();
        // The preview URL must actually be served by the running backend, not just be well formed.
        Assert.True((await client.GetAsync(cadeirasFiles[0].CurrentPreviewImageUrl)).IsSuccessStatusCode);

        var escritorio = (await service.GetChildNodesAsync(token, cadeiras)).Single(n => n.Title == "Escritorio");
        // The terms are passed already upper-cased and the normalizer upper-cases file text, so
        // the match ignores case; the scope is the Escritorio node, which narrows three chairs to
        // two.
        var found = service.SearchCachedFiles(escritorio, new List<string> { "CADEIRA" }, s => s.ToUpperInvariant());
        Assert.Equal(new[] { "f0000001", "f0000002" }, found.Select(f => f.Id.Substring(0, 8)));
    }

    [Fact]
    public async Task LatestFilesAreTheNewestActiveOnes()
    {
        // Two files are asked for and must come back newest first.
        var latest = await new ModernProFilesService().GetLatestFilesAsync(TokenOf(Gabi), 2);
        Assert.Equal(new[] { "f0000007", "f0000006" }, latest.Select(f => f.Id.Substring(0, 8)));
        // The newest seeded file has no category, so CategoryDisplay shows the same "Sem
        // categoria" text that names a root node above.
        Assert.Equal("Sem categoria", latest[0].CategoryDisplay);
    }

    [Fact]
    public async Task FreeUserDownloadsFiveADayAndTheQuotaLabelCountsUp()
    {
        var token = TokenOf(Gabi);
        var downloads = new ModernProDownloadService();
        var file = (await new ModernProFilesService().GetLatestFilesAsync(token, 1)).Single();
        // Builds the expected label: the format filled with "used/5", e.g. used = 1 gives "1/5".
        string Label(string format, int used) => ModernLocalization.FormatText(format, used + "/5");

        // Before any download the label reads 0/5, so this test needs a user whose free quota is
        // untouched in this run.
        Assert.Equal(Label(ModernLocalization.LibraryFreeDownloadsFormat, 0), await downloads.GetFreeQuotaLabelAsync(token));
        var result = await downloads.FreeDownloadAsync(file, token);
        Assert.True(File.Exists(result.FilePath));
        // FreeDownloadAsync updates LastFreeQuotaLabel itself, so 1/5 is read without another
        // query.
        Assert.Equal(Label(ModernLocalization.LibraryFreeDownloadsFormat, 1), downloads.LastFreeQuotaLabel);
        // Downloads two to five use up the quota; at 5/5 the label switches to the daily-limit
        // format.
        for (var i = 2; i <= 5; i++)
            await downloads.FreeDownloadAsync(file, token);
        Assert.Equal(Label(ModernLocalization.LibraryDailyLimitReachedFormat, 5), await downloads.GetFreeQuotaLabelAsync(token));

        // The sixth download is refused with ModernDownloadQuotaException, whose Code callers can
        // match against FreeDailyLimitReachedCode.
        var refused = await Assert.ThrowsAsync<ModernDownloadQuotaException>(() => downloads.FreeDownloadAsync(file, token));
        Assert.Equal(ModernProDownloadService.FreeDailyLimitReachedCode, refused.Code);
    }

    [Fact]
    public async Task ProDownloadNeedsAddinAccess()
    {
        var token = TokenOf(Hugo);
        // A seeded pro file built by hand from its id, title and S3 key, with no listing call
        // needed.
        var file = new ModernProFileItem { Id = "f0000003-0000-4000-8000-000000000000", Title = "Mesa de Reunião 8 Lugares", S3Key = "pro/mobiliario/mesa-reuniao.rfa" };
        var downloads = new ModernProDownloadService();

        // Assert.ThrowsAsync<Exception> requires exactly Exception, not a subclass.
        await Assert.ThrowsAsync<Exception>(() => downloads.DownloadAsync(file, token));
        // The grant takes effect for the token already issued, with no new session.
        TestBackend.Store.Grant(Hugo, new JsonObject { ["has_addin_access"] = true });
        var result = await downloads.DownloadAsync(file, token);
        // The saved file keeps the .rfa extension of the S3 key.
        Assert.Equal(".rfa", Path.GetExtension(result.FilePath));
        Assert.True(result.BytesWritten > 0);
    }

    [Fact]
    public async Task OnlyAnAdminCuratesAFile()
    {
        var file = AddOwnRow("draft");
        var curation = new ModernProAdminCurationService();
        // Local helper so the refused and the accepted attempts send the same fields; one of them
        // is a single space.
        Task<ModernProAdminCurationResult> Curate(string token) =>
            curation.UpdateAsync(file, token, "Cadeira Curada", "Mobiliario", "Cadeiras", " ", "Mobiliario/Cadeiras", "Mobiliario > Cadeiras");

        // A non-admin gets UnauthorizedAccessException, and the row keeps its original category.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Curate(TokenOf(Gabi)));
        Assert.Equal("Teste", (string)Row(file.Id)["category"]);

        TestBackend.Store.Grant(Ivo, new JsonObject { ["is_admin"] = true });
        var result = await Curate(TokenOf(Ivo));
        Assert.Equal("Cadeira Curada", result.Title);
        Assert.Equal("Mobiliario/Cadeiras", (string)Row(file.Id)["taxonomy_path"]);
        // After curation the row has no package_group value.
        Assert.Null(Row(file.Id)["package_group"]);
    }

    [Fact]
    public async Task HiddenFileLeavesTheNextListing()
    {
        var file = AddOwnRow("active");
        var token = TokenOf(Ivo);
        TestBackend.Store.Grant(Ivo, new JsonObject { ["is_admin"] = true });
        var service = new ModernProFilesService();
        // Asking for one file returns the new row, whose created_at is the current time.
        Assert.Contains(await service.GetLatestFilesAsync(token, 1), f => f.Id == file.Id);

        await new ModernProAdminCurationService().HideAsync(file, token);
        // A listing of ten still leaves the row out, so hiding removes it from listings instead of
        // just pushing it down.
        Assert.DoesNotContain(await service.GetLatestFilesAsync(token, 10), f => f.Id == file.Id);
    }

    [Fact]
    public void PreviewImagesCycleAndWrap()
    {
        // A thumbnail and an isometric URL give two preview images, and the carousel starts at the
        // thumbnail.
        var file = new ModernProFileItem { ThumbnailUrl = "thumb.png", ThumbnailIsometricUrl = "iso.png" };
        var changes = new List<string>();
        file.PropertyChanged += (_, e) => changes.Add(e.PropertyName);

        Assert.True(file.HasMultiplePreviewImages);
        Assert.Equal("thumb.png", file.CurrentPreviewImageUrl);
        file.ShowNextPreviewImage();
        Assert.Equal("iso.png", file.CurrentPreviewImageUrl);
        file.ShowNextPreviewImage();
        Assert.Equal("thumb.png", file.CurrentPreviewImageUrl);
        file.ShowPreviousPreviewImage();
        Assert.Equal("iso.png", file.CurrentPreviewImageUrl);
        file.ResetPreviewCarousel();
        Assert.Equal("thumb.png", file.CurrentPreviewImageUrl);
        // Next, next (wrapping back), previous (wrapping the other way) and reset each change the
        // current image, giving four notifications.
        Assert.Equal(4, changes.Count(c => c == nameof(ModernProFileItem.CurrentPreviewImageUrl)));

        // When ImageUrl is set it is the only image shown, so ShowNextPreviewImage leaves it
        // unchanged.
        var single = new ModernProFileItem { ImageUrl = "img.png", ThumbnailUrl = "thumb.png" };
        single.ShowNextPreviewImage();
        Assert.Equal("img.png", single.CurrentPreviewImageUrl);
        Assert.False(single.HasMultiplePreviewImages);
        Assert.False(new ModernProFileItem().HasPreviewImage);
    }
}
