/*
 * Exercises CatalogToolsValidationAuditService on small CSV catalogs written to a new temp folder
 * per test. The tests cover family and fault counts, health score and status, the work queue and
 * simulation, saved audit history and trend, the detail CSV export, and behaviour when folders are
 * missing. The service reads its folders from static properties, so each test first calls
 * UseCatalog to point them at its own folder; results depend on that setup happening before any
 * build call.
 */
using PelnoTia.Addin.Modern.Models;
using PelnoTia.Addin.Modern.Services;
using Xunit;

namespace PelnoTia.Addin.Tests;

public class CatalogAuditTests
{
    /// <summary>
    /// Sixty-four hex characters, the length of a SHA-256 digest, so rows carrying it count as
    /// valid while "xyz" and "bad" count as invalid hashes.
    /// </summary>
    private static readonly string Hash = new string('a', 64);

    // A fresh publication folder with the catalog rows, a thumbnails folder holding "t.png", and a diagnostics folder.
    private static string UseCatalog(params string[] rows)
    {
        // CreateTempSubdirectory makes a new unique folder on each call, so neither catalog rows
        // nor audit history carry over between tests.
        string root = Directory.CreateTempSubdirectory().FullName;
        CatalogToolsValidationAuditService.PublicationReportsDirectory = Directory.CreateDirectory(Path.Combine(root, "publicacao")).FullName;
        CatalogToolsValidationAuditService.CatalogThumbnailsDirectory = Directory.CreateDirectory(Path.Combine(root, "thumbs")).FullName;
        // The diagnostics folder is only named, not created, so saving history must create it
        // itself.
        CatalogToolsValidationAuditService.DiagnosticsDirectory = Path.Combine(root, "Diagnostics");
        File.WriteAllText(Path.Combine(root, "thumbs", "t.png"), "png");
        WriteRows(rows);
        return root;
    }

    /// <summary>
    /// Rewrites the catalog in the current publication folder, header first, so a test can change
    /// its rows without resetting the other folders.
    /// </summary>
    private static void WriteRows(IEnumerable<string> rows) => File.WriteAllLines(
        Path.Combine(CatalogToolsValidationAuditService.PublicationReportsDirectory, CatalogToolsValidationAuditService.CatalogFileName),
        new[] { "family,category,thumbnail,sha256" }.Concat(rows));

    /// <summary>
    /// Fault-free rows F1 to Fcount in Portas, using the existing t.png and a valid hash.
    /// </summary>
    private static IEnumerable<string> Clean(int count) => Enumerable.Range(1, count).Select(i => $"F{i},Portas,t.png,{Hash}");

    [Fact]
    public void CountsFamiliesAndEachKindOfFault()
    {
        // Janela has no category. Mesa names a thumbnail that does not exist and porta has none,
        // which makes two missing thumbnails. porta repeats Porta with only a case difference,
        // giving one duplicate. Cadeira's hash is invalid.
        UseCatalog($"Porta,Portas,t.png,{Hash}", $"Janela,,t.png,{Hash}", $"Mesa,Mobiliário,falta.png,{Hash}",
            $"porta,Portas,,{Hash}", "Cadeira,Mobiliário,t.png,xyz");

        CatalogAuditDashboardSnapshot s = CatalogToolsValidationAuditService.BuildDashboardSnapshot();

        Assert.Equal((5, 1, 2, 1, (int?)1), (s.TotalFamilies, s.MissingCategories, s.MissingThumbnails, s.Duplicates, s.InvalidHashes));
        Assert.Contains("- porta | categoria: Portas | thumbnail: -", CatalogToolsValidationAuditService.BuildDuplicateDetails());
        Assert.Contains("- Mobiliário: 2 famílias", CatalogToolsValidationAuditService.BuildCategoriesAudit());
    }

    [Fact]
    public void HealthScoreFallsAndStatusChangesAsFaultsAreAdded()
    {
        UseCatalog(Clean(10).ToArray());
        var results = new List<(string, int)>();
        // Three runs over the same ten clean rows: no faults (10 families); then two rows without
        // a category, one also without a thumbnail (12 families); then those plus two rows with a
        // bad hash and no category or thumbnail, where F1 also duplicates a clean row (14
        // families).
        foreach (string[] faults in new[]
        {
            new string[0],
            new[] { $"X1,,t.png,{Hash}", $"X2,,,{Hash}" },
            new[] { $"X1,,t.png,{Hash}", $"X2,,,{Hash}", "X3,,,bad", "F1,,,bad" }
        })
        {
            WriteRows(Clean(10).Concat(faults));
            CatalogMaintenancePrioritySnapshot p = CatalogToolsValidationAuditService.BuildMaintenancePrioritySnapshot(
                CatalogToolsValidationAuditService.BuildDashboardSnapshot());
            results.Add((p.HealthStatus, p.OverallScore));
        }

        // As faults are added, the score drops from 100 to 75 to 29 and the status moves from
        // healthy to attention to critical.
        Assert.Equal(new[] { ("Saudável", 100), ("Atenção", 75), ("Crítico", 29) }, results);
    }

    [Fact]
    public void WorkQueuePutsTheLargestFaultFirstWithItsPriority()
    {
        // Seven clean rows, three without a thumbnail and one without a category. The queue has
        // one item per fault kind, the larger count first.
        UseCatalog(Clean(7).Concat(new[] { $"A,Portas,,{Hash}", $"B,Portas,,{Hash}", $"C,Portas,,{Hash}", $"D,,t.png,{Hash}" }).ToArray());

        List<CatalogMaintenanceWorkItem> queue = CatalogToolsValidationAuditService.BuildMaintenanceWorkQueue();

        Assert.Equal(new[] { ("Famílias sem thumbnail", 3, MaintenancePriority.Alta), ("Famílias sem categoria", 1, MaintenancePriority.Media) },
            queue.Select(item => (item.Title, item.Quantity, item.Priority)));
        // The first simulated fix is expected to raise the score by 27 to 91, so the current score
        // is 64.
        Assert.Equal("Score estimado: 91 / 100 (+27)", CatalogToolsValidationAuditService.BuildMaintenanceSimulation()[0].EstimatedImpact);
    }

    [Fact]
    public void TwoSavedAuditsGiveATrendWithTheirVariations()
    {
        // First audit: A has no thumbnail, and a duplicates A, has a bad hash and has no
        // thumbnail, giving 2 missing thumbnails, 1 duplicate and 1 bad hash. Second audit: 0, 0
        // and 2, which gives the expected variations of -2, -1 and +1.
        UseCatalog($"A,Portas,,{Hash}", $"a,Portas,,bad", $"B,Portas,t.png,{Hash}");
        Save();
        WriteRows(new[] { $"A,Portas,t.png,{Hash}", $"B,Portas,t.png,bad", $"C,Portas,t.png,bad" });
        List<CatalogAuditHistoryEntry> history = Save();

        CatalogAuditTrendSnapshot trend = CatalogToolsValidationAuditService.BuildAuditTrendSnapshot(history);

        Assert.Equal(2, CatalogToolsValidationAuditService.LoadAuditHistory().Count);
        Assert.True(File.Exists(Path.Combine(CatalogToolsValidationAuditService.DiagnosticsDirectory, "revitblocks-audit-history.json")));
        Assert.Equal((33, 0, 33, -2, -1, 1, "Critical"), (trend.CurrentScore, trend.PreviousScore, trend.ScoreVariation,
            trend.MissingThumbnailVariation, trend.DuplicateVariation, trend.HashVariation, trend.TrendStatus));

        // Builds the snapshot from the rows currently on disk and appends it to the history file;
        // the returned list holds every saved entry, which is what the trend needs.
        static List<CatalogAuditHistoryEntry> Save()
        {
            CatalogAuditDashboardSnapshot s = CatalogToolsValidationAuditService.BuildDashboardSnapshot();
            return CatalogToolsValidationAuditService.SaveAuditSnapshot(s, CatalogToolsValidationAuditService.BuildMaintenancePrioritySnapshot(s), "r.txt");
        }
    }

    [Fact]
    public void DetailExportWritesTheFilesItReports()
    {
        // A has no category, B has no thumbnail and a bad hash, and a duplicates A, so four fault
        // files are expected.
        string root = UseCatalog($"A,,t.png,{Hash}", $"B,Portas,,bad", $"a,Portas,t.png,{Hash}");
        string output = Path.Combine(root, "export");

        // The first line of the result is a heading. Each following line is a file path plus " ("
        // and a detail; the detail is cut off so the paths can be compared with the files actually
        // written.
        string[] reported = CatalogToolsValidationAuditService.ExportDetailCsvFiles(output).Split(Environment.NewLine).Skip(1).ToArray();

        Assert.Equal(4, reported.Length);
        Assert.Equal(reported.Select(line => line[..line.LastIndexOf(" (")]).OrderBy(p => p), Directory.GetFiles(output).OrderBy(p => p));
        // Only the later row a is listed as a duplicate, so the first occurrence is kept as the
        // original.
        Assert.Equal(new[] { "family,category,thumbnail,sha256", "a,Portas,t.png," + Hash },
            File.ReadAllLines(Path.Combine(output, "revitblocks-audit-duplicados.csv")));
    }

    [Fact]
    public void MissingFoldersAreReportedInsteadOfFailing()
    {
        string root = UseCatalog($"A,Portas,t.png,{Hash}");
        // Without the thumbnails folder, MissingThumbnails becomes -1, meaning unknown rather than
        // zero.
        Directory.Delete(CatalogToolsValidationAuditService.CatalogThumbnailsDirectory, true);
        CatalogAuditDashboardSnapshot offline = CatalogToolsValidationAuditService.BuildDashboardSnapshot();
        Assert.Equal(-1, offline.MissingThumbnails);
        AssertUnknownCountsAreNeitherScoredAsNoFaultsNorRecorded(offline);

        // With a publication folder that does not exist, no catalog can be read. TotalFamilies
        // becomes -1 and InvalidHashes null.
        CatalogToolsValidationAuditService.PublicationReportsDirectory = Path.Combine(root, "nao-existe");
        CatalogAuditDashboardSnapshot s = CatalogToolsValidationAuditService.BuildDashboardSnapshot();

        Assert.Equal((-1, (int?)null), (s.TotalFamilies, s.InvalidHashes));
        AssertUnknownCountsAreNeitherScoredAsNoFaultsNorRecorded(s);
        Assert.StartsWith("Catálogo não encontrado:", CatalogToolsValidationAuditService.ExportDetailCsvFiles(Path.Combine(root, "export")));
        Assert.Contains("(não encontrado)", CatalogToolsValidationAuditService.BuildFullAudit());
        Assert.Empty(CatalogToolsValidationAuditService.BuildMaintenanceWorkQueue());
        // Exporting with no catalog must not even create the output folder.
        Assert.False(Directory.Exists(Path.Combine(root, "export")));

        // Unknown counts must score 0 with status Crítico and must not be saved to history, so an
        // unreadable catalog is never taken for a fault-free one.
        static void AssertUnknownCountsAreNeitherScoredAsNoFaultsNorRecorded(CatalogAuditDashboardSnapshot s)
        {
            CatalogMaintenancePrioritySnapshot p = CatalogToolsValidationAuditService.BuildMaintenancePrioritySnapshot(s);
            Assert.Equal(("Crítico", 0), (p.HealthStatus, p.OverallScore));
            Assert.Empty(CatalogToolsValidationAuditService.SaveAuditSnapshot(s, p, "r.txt"));
            Assert.Empty(CatalogToolsValidationAuditService.LoadAuditHistory());
        }
    }
}
