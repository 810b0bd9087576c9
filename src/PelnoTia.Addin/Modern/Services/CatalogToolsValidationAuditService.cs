using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PelnoTia.Addin.Modern.Models;

namespace PelnoTia.Addin.Modern.Services
{
    /// <summary>
    /// Read-only local audit of the CatalogTools publication output: the catalog CSV
    /// (header line, then "family,category,thumbnail,sha256" per family) under
    /// PublicationReportsDirectory and the thumbnails under CatalogThumbnailsDirectory.
    /// History: a JSON file in the diagnostics folder.
    /// </summary>
    public static class CatalogToolsValidationAuditService
    {
        public const string CatalogFileName = "catalog_families.csv";
        private const string CsvHeader = "family,category,thumbnail,sha256";
        private static readonly Regex Sha256Pattern = new Regex("^[0-9a-fA-F]{64}$");

        public static string PublicationReportsDirectory { get; set; } = @"D:\RBPROSITE\catalogo\relatorios\publicacao";
        public static string CatalogThumbnailsDirectory { get; set; } = @"D:\RBPROSITE\catalogo\thumbnails_pro\isometric_poc\thumbs_consolidated";
        public static string DiagnosticsDirectory { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RevitBlocksPro", "ModernTemp", "Diagnostics");

        private static string CatalogPath => Path.Combine(PublicationReportsDirectory, CatalogFileName);
        private static string HistoryPath => Path.Combine(DiagnosticsDirectory, "revitblocks-audit-history.json");
        /// <summary>
        /// Built on each access, so it names the current PublicationReportsDirectory.
        /// </summary>
        private static string CatalogNotFound => "Catálogo não encontrado: " + CatalogPath;

        private sealed class CatalogAudit
        {
            public bool CatalogFound;
            public bool ThumbnailsFound;
            public readonly List<string[]> Rows = new List<string[]>();
            public readonly List<string[]> MissingCategory = new List<string[]>();
            public readonly List<string[]> MissingThumbnail = new List<string[]>();
            public readonly List<string[]> Duplicates = new List<string[]>();
            public readonly List<string[]> InvalidHash = new List<string[]>();
        }

        /// <summary>
        /// The files are read again on every call. Results from separate calls can differ if the
        /// files change in between.
        /// </summary>
        private static CatalogAudit Audit()
        {
            var audit = new CatalogAudit
            {
                CatalogFound = File.Exists(CatalogPath),
                ThumbnailsFound = Directory.Exists(CatalogThumbnailsDirectory)
            };
            if (!audit.CatalogFound)
            {
                return audit;
            }

            // Case-insensitive, so "Door" and "DOOR" count as the same family. The first
            // occurrence is never added to Duplicates, only the repeats.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Skip(1) drops the first line whatever it holds. Blank lines are neither counted nor
            // checked.
            foreach (string line in File.ReadLines(CatalogPath).Skip(1).Where(l => !string.IsNullOrWhiteSpace(l)))
            {
                // Padding with three commas guarantees at least four cells, so row[0..3] never go
                // out of range. "Door" becomes ["Door","","",""]. Take(4) drops any cells past the
                // hash. Quoted fields aren't recognised, so a comma inside a value moves the later
                // cells one column right.
                string[] row = (line + ",,,").Split(',').Take(4).Select(cell => cell.Trim()).ToArray();
                audit.Rows.Add(row);
                if (row[1].Length == 0) audit.MissingCategory.Add(row);
                // Thumbnails are checked only when the folder exists. Otherwise the list stays
                // empty, and Dashboard and the detail builders report the count as unknown rather
                // than 0.
                if (audit.ThumbnailsFound && (row[2].Length == 0 || !File.Exists(Path.Combine(CatalogThumbnailsDirectory, row[2]))))
                    audit.MissingThumbnail.Add(row);
                if (!seen.Add(row[0])) audit.Duplicates.Add(row);
                // An empty or short hash cell fails the match too, because exactly 64 hex digits
                // are required.
                if (!Sha256Pattern.IsMatch(row[3])) audit.InvalidHash.Add(row);
            }

            return audit;
        }

        private static CatalogAuditDashboardSnapshot Dashboard(CatalogAudit audit)
        {
            if (!audit.CatalogFound)
            {
                // Counts stay at the snapshot type's defaults. The rest of this class reads a
                // negative TotalFamilies as "catalog not read".
                return new CatalogAuditDashboardSnapshot();
            }

            return new CatalogAuditDashboardSnapshot
            {
                TotalFamilies = audit.Rows.Count,
                MissingCategories = audit.MissingCategory.Count,
                MissingThumbnails = audit.ThumbnailsFound ? audit.MissingThumbnail.Count : -1,
                Duplicates = audit.Duplicates.Count,
                InvalidHashes = audit.InvalidHash.Count
            };
        }

        public static CatalogAuditDashboardSnapshot BuildDashboardSnapshot() => Dashboard(Audit());

        // The faults a dashboard shows, largest first (unknown counts are left out).
        private static List<(string Title, string Description, string Operation, int Quantity)> Faults(CatalogAuditDashboardSnapshot s)
        {
            // Where(Quantity > 0) drops both zero and unknown (-1) counts. OrderByDescending is
            // stable, so equal counts keep the order listed here.
            return new List<(string Title, string Description, string Operation, int Quantity)>
            {
                ("Famílias sem thumbnail", "famílias sem imagem na biblioteca", "Gerar thumbnails faltantes", s.MissingThumbnails),
                ("Famílias sem categoria", "famílias fora da navegação por categoria", "Atribuir categorias", s.MissingCategories),
                ("Famílias duplicadas", "entradas repetidas no catálogo", "Remover duplicados", s.Duplicates),
                ("Hashes inválidos", "arquivos sem hash SHA-256 válido", "Recalcular hashes", s.InvalidHashes ?? -1)
            }.Where(f => f.Quantity > 0).OrderByDescending(f => f.Quantity).ToList();
        }

        // 100 minus the faults' share of the catalog; 0 when the catalog or the thumbnails folder can't be read.
        private static int Score(CatalogAuditDashboardSnapshot s, int faults)
        {
            // Unknown counts force 0, so the status is always "Crítico" or "Critical" when the
            // catalog or the thumbnails folder wasn't read.
            if (HasUnknownCounts(s)) return 0;
            // A catalog with only a header, or only blank lines after it, has no families and
            // scores 100.
            if (s.TotalFamilies == 0) return 100;
            // Faults can outnumber families because one row can fail several checks, so the result
            // is clamped at 0. With 200 families and 30 faults the score is 100 - 15 = 85.
            // Math.Round rounds halves to even: 8 faults in 64 families is 12.5, which rounds to
            // 12 and gives 88.
            return Math.Max(0, 100 - (int)Math.Round(100.0 * faults / s.TotalFamilies));
        }

        private static bool HasUnknownCounts(CatalogAuditDashboardSnapshot s) => s.TotalFamilies < 0 || s.MissingThumbnails < 0;

        private static int FaultCount(CatalogAuditDashboardSnapshot s) => Faults(s).Sum(f => f.Quantity);

        /// <summary>
        /// 85 and up maps to 0, 60–84 to 1, below 60 to 2. Both status arrays index with this, so
        /// each must keep three entries in that order.
        /// </summary>
        private static int StatusIndex(int score) => score >= 85 ? 0 : score >= 60 ? 1 : 2;

        private static MaintenancePriority PriorityOf(int quantity, int totalFamilies)
        {
            // Math.Max(1, …) keeps the division defined for an empty catalog. For 50 families, 10
            // faults give 0.2 (Alta), 3 give 0.06 (Media) and 2 give 0.04 (Baixa).
            double share = (double)quantity / Math.Max(1, totalFamilies);
            return share >= 0.2 ? MaintenancePriority.Alta : share >= 0.05 ? MaintenancePriority.Media : MaintenancePriority.Baixa;
        }

        /// <summary>
        /// Only Media gets the accented label. Other priorities print their enum name.
        /// </summary>
        private static string Label(MaintenancePriority priority) => priority == MaintenancePriority.Media ? "Média" : priority.ToString();

        private static string FormatCount(int value) => value >= 0 ? value.ToString() : "não disponível";

        public static CatalogMaintenancePrioritySnapshot BuildMaintenancePrioritySnapshot(CatalogAuditDashboardSnapshot s)
        {
            int score = Score(s, FaultCount(s));
            var snapshot = new CatalogMaintenancePrioritySnapshot
            {
                HealthStatus = new[] { "Saudável", "Atenção", "Crítico" }[StatusIndex(score)],
                OverallScore = score,
                TotalFamilies = s.TotalFamilies,
                MissingCategories = s.MissingCategories,
                MissingThumbnails = s.MissingThumbnails,
                DuplicateFamilies = s.Duplicates,
                InvalidHashes = s.InvalidHashes
            };
            // Only one of the two messages is added. A missing catalog takes precedence because
            // the thumbnail count means nothing without it.
            if (s.TotalFamilies < 0) snapshot.Recommendations.Add(CatalogNotFound);
            else if (s.MissingThumbnails < 0) snapshot.Recommendations.Add("Pasta de thumbnails não encontrada: " + CatalogThumbnailsDirectory);
            snapshot.Recommendations.AddRange(Faults(s).Select(f => f.Operation + " (" + f.Quantity + "): " + f.Description));
            return snapshot;
        }

        public static List<CatalogMaintenanceWorkItem> BuildMaintenanceWorkQueue()
        {
            CatalogAuditDashboardSnapshot s = BuildDashboardSnapshot();
            return BuildMaintenanceWorkQueue(s, BuildMaintenancePrioritySnapshot(s));
        }

        public static List<CatalogMaintenanceWorkItem> BuildMaintenanceWorkQueue(
            CatalogAuditDashboardSnapshot s,
            CatalogMaintenancePrioritySnapshot priority)
        {
            return Faults(s).Select(f => new CatalogMaintenanceWorkItem
            {
                Priority = PriorityOf(f.Quantity, s.TotalFamilies),
                Title = f.Title,
                Description = f.Description,
                Quantity = f.Quantity
            }).ToList();
        }

        public static string BuildMaintenanceWorkQueueReport(List<CatalogMaintenanceWorkItem> queue)
        {
            var report = new StringBuilder("Fila de manutenção da Biblioteca PRO");
            if (queue.Count == 0) report.AppendLine().Append("Nenhuma ação pendente.");
            for (int i = 0; i < queue.Count; i++)
                report.AppendLine().Append((i + 1) + ". [" + Label(queue[i].Priority) + "] " + queue[i].Title + " - "
                    + queue[i].Description + " | Quantidade: " + FormatCount(queue[i].Quantity));
            return report.ToString();
        }

        public static List<CatalogMaintenanceSimulationSnapshot> BuildMaintenanceSimulation() =>
            BuildMaintenanceSimulation(BuildDashboardSnapshot());

        public static List<CatalogMaintenanceSimulationSnapshot> BuildMaintenanceSimulation(CatalogAuditDashboardSnapshot s)
        {
            int faults = FaultCount(s);
            int score = Score(s, faults);
            return Faults(s).Select(f =>
            {
                // This scores the catalog as if only this fault kind were cleared. With 200
                // families, 30 faults and 20 missing thumbnails, the result is 95, shown as "+10".
                // With unknown counts both scores are 0 and the gain reads "+0".
                int after = Score(s, faults - f.Quantity);
                return new CatalogMaintenanceSimulationSnapshot
                {
                    OperationName = f.Operation,
                    AffectedCount = f.Quantity,
                    Priority = PriorityOf(f.Quantity, s.TotalFamilies),
                    EstimatedImpact = "Score estimado: " + after + " / 100 (+" + (after - score) + ")"
                };
            }).ToList();
        }

        public static string BuildMaintenanceSimulationReport(List<CatalogMaintenanceSimulationSnapshot> simulations)
        {
            var report = new StringBuilder("Simulação de manutenção da Biblioteca PRO (nada é alterado)");
            if (simulations.Count == 0) report.AppendLine().Append("Nenhuma operação necessária.");
            foreach (CatalogMaintenanceSimulationSnapshot simulation in simulations)
                report.AppendLine().Append("- " + simulation.OperationName + " | Afetados: " + FormatCount(simulation.AffectedCount)
                    + " | Prioridade: " + Label(simulation.Priority) + " | " + simulation.EstimatedImpact);
            return report.ToString();
        }

        public static List<CatalogAuditHistoryEntry> LoadAuditHistory()
        {
            // A file holding JSON null yields an empty list. Malformed JSON makes JsonSerializer
            // throw.
            return File.Exists(HistoryPath)
                ? JsonSerializer.Deserialize<List<CatalogAuditHistoryEntry>>(File.ReadAllText(HistoryPath)) ?? new List<CatalogAuditHistoryEntry>()
                : new List<CatalogAuditHistoryEntry>();
        }

        public static List<CatalogAuditHistoryEntry> SaveAuditSnapshot(
            CatalogAuditDashboardSnapshot s,
            CatalogMaintenancePrioritySnapshot priority,
            string reportPath)
        {
            List<CatalogAuditHistoryEntry> history = LoadAuditHistory();
            // An audit with unknown counts isn't recorded: the history and trend compare only what was read.
            if (HasUnknownCounts(s)) return history;
            history.Add(new CatalogAuditHistoryEntry
            {
                DateTime = DateTime.Now,
                HealthScore = priority.OverallScore,
                MissingThumbnail = s.MissingThumbnails,
                Duplicates = s.Duplicates,
                InvalidHashes = s.InvalidHashes,
                ReportPath = reportPath
            });
            Directory.CreateDirectory(DiagnosticsDirectory);
            // The whole history is rewritten on each save, including the entry just added.
            File.WriteAllText(HistoryPath, JsonSerializer.Serialize(history, new JsonSerializerOptions { WriteIndented = true }));
            return history;
        }

        public static CatalogAuditTrendSnapshot BuildAuditTrendSnapshot(List<CatalogAuditHistoryEntry> history)
        {
            // Latest and previous are chosen by the stored local time, not by file order.
            List<CatalogAuditHistoryEntry> ordered = history.OrderByDescending(entry => entry.DateTime).ToList();
            var trend = new CatalogAuditTrendSnapshot();
            if (ordered.Count == 0) return trend;
            CatalogAuditHistoryEntry latest = ordered[0];
            trend.CurrentScore = latest.HealthScore;
            trend.TrendStatus = new[] { "Healthy", "Attention", "Critical" }[StatusIndex(latest.HealthScore)];
            // With a single entry, PreviousScore and the variations keep the trend type's
            // defaults. BuildMaintenanceReport treats a negative PreviousScore as "no previous
            // audit".
            if (ordered.Count < 2) return trend;
            CatalogAuditHistoryEntry previous = ordered[1];
            trend.PreviousScore = previous.HealthScore;
            trend.ScoreVariation = latest.HealthScore - previous.HealthScore;
            trend.MissingThumbnailVariation = latest.MissingThumbnail - previous.MissingThumbnail;
            trend.DuplicateVariation = latest.Duplicates - previous.Duplicates;
            // A missing hash count counts as 0 here, so a change from null to a number shows as a
            // full increase.
            trend.HashVariation = (latest.InvalidHashes ?? 0) - (previous.InvalidHashes ?? 0);
            return trend;
        }

        public static string BuildAuditHistoryReport()
        {
            List<CatalogAuditHistoryEntry> history = LoadAuditHistory();
            var report = new StringBuilder("Histórico de auditorias da Biblioteca PRO");
            report.AppendLine().Append("Auditorias registradas: " + history.Count);
            foreach (CatalogAuditHistoryEntry entry in history.OrderByDescending(entry => entry.DateTime))
                report.AppendLine().Append(entry.DateTime.ToString("dd/MM/yyyy HH:mm:ss") + " | score " + entry.HealthScore
                    + " | sem thumbnail " + FormatCount(entry.MissingThumbnail) + " | duplicados " + FormatCount(entry.Duplicates)
                    + " | hashes inválidos " + FormatCount(entry.InvalidHashes ?? -1) + " | relatório " + entry.ReportPath);
            return report.ToString();
        }

        public static string ExportDetailCsvFiles(string directory)
        {
            CatalogAudit audit = Audit();
            if (!audit.CatalogFound) return CatalogNotFound;
            Directory.CreateDirectory(directory);
            var report = new StringBuilder("Detalhes da auditoria exportados:");
            foreach (var (name, rows) in new[]
            {
                ("revitblocks-audit-sem-categoria.csv", audit.MissingCategory),
                ("revitblocks-audit-sem-thumbnail.csv", audit.ThumbnailsFound ? audit.MissingThumbnail : null),
                ("revitblocks-audit-duplicados.csv", audit.Duplicates),
                ("revitblocks-audit-hash-invalido.csv", audit.InvalidHash)
            })
            {
                if (rows == null)
                {
                    report.AppendLine().Append(name + ": não exportado, pasta de thumbnails não encontrada");
                    continue;
                }

                string path = Path.Combine(directory, name);
                // Written without a byte-order mark. Rows are the trimmed four cells as read, so
                // each file matches the header's columns.
                File.WriteAllLines(path, new[] { CsvHeader }.Concat(rows.Select(row => string.Join(",", row))), new UTF8Encoding(false));
                report.AppendLine().Append(path + " (" + rows.Count + " famílias)");
            }

            return report.ToString();
        }

        public static CatalogMaintenancePlanSnapshot BuildMaintenancePlanSnapshot()
        {
            CatalogAuditDashboardSnapshot s = BuildDashboardSnapshot();
            CatalogMaintenancePrioritySnapshot priority = BuildMaintenancePrioritySnapshot(s);
            return new CatalogMaintenancePlanSnapshot { Priority = priority, WorkQueue = BuildMaintenanceWorkQueue(s, priority) };
        }

        public static string BuildMaintenancePlanReport(CatalogMaintenancePlanSnapshot plan)
        {
            CatalogMaintenancePrioritySnapshot priority = plan.Priority;
            var report = new StringBuilder("Plano de manutenção da Biblioteca PRO");
            report.AppendLine().Append("Status: " + priority.HealthStatus + " | Score: " + priority.OverallScore + " / 100");
            report.AppendLine().Append("Famílias: " + FormatCount(priority.TotalFamilies) + " | sem categoria: " + FormatCount(priority.MissingCategories)
                + " | sem thumbnail: " + FormatCount(priority.MissingThumbnails) + " | duplicados: " + FormatCount(priority.DuplicateFamilies)
                + " | hashes inválidos: " + FormatCount(priority.InvalidHashes ?? -1));
            report.AppendLine().Append("Recomendações:");
            if (priority.Recommendations.Count == 0) report.Append(" nenhuma");
            foreach (string recommendation in priority.Recommendations) report.AppendLine().Append("- " + recommendation);
            report.AppendLine().AppendLine().Append(BuildMaintenanceWorkQueueReport(plan.WorkQueue));
            return report.ToString();
        }

        public static CatalogMaintenanceReportSnapshot BuildMaintenanceReportSnapshot()
        {
            CatalogAuditDashboardSnapshot s = BuildDashboardSnapshot();
            CatalogMaintenancePrioritySnapshot priority = BuildMaintenancePrioritySnapshot(s);
            return new CatalogMaintenanceReportSnapshot
            {
                Priority = priority,
                WorkQueue = BuildMaintenanceWorkQueue(s, priority),
                Simulations = BuildMaintenanceSimulation(s),
                Trend = BuildAuditTrendSnapshot(LoadAuditHistory())
            };
        }

        public static string BuildMaintenanceReport(CatalogMaintenanceReportSnapshot snapshot)
        {
            CatalogAuditTrendSnapshot trend = snapshot.Trend;
            var report = new StringBuilder("Relatório executivo da Biblioteca PRO");
            report.AppendLine().Append("Gerado em: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            // The report snapshot is passed where a plan snapshot is expected; its Priority and
            // WorkQueue supply the plan section.
            report.AppendLine().AppendLine().Append(BuildMaintenancePlanReport(snapshot));
            report.AppendLine().AppendLine().Append(BuildMaintenanceSimulationReport(snapshot.Simulations));
            report.AppendLine().AppendLine().Append(trend.PreviousScore < 0
                ? "Tendência: histórico anterior indisponível"
                : "Tendência: score " + trend.ScoreVariation.ToString("+0;-0;0") + " | thumbnails " + trend.MissingThumbnailVariation.ToString("+0;-0;0")
                    + " | duplicados " + trend.DuplicateVariation.ToString("+0;-0;0") + " | hash " + trend.HashVariation.ToString("+0;-0;0"));
            return report.ToString();
        }

        public static string BuildFullAudit()
        {
            // One Audit feeds both the found/not-found lines and the counts, so they describe the
            // same read of the files.
            CatalogAudit audit = Audit();
            CatalogAuditDashboardSnapshot s = Dashboard(audit);
            CatalogMaintenancePrioritySnapshot priority = BuildMaintenancePrioritySnapshot(s);
            var report = new StringBuilder("Auditoria da Biblioteca PRO");
            report.AppendLine().Append("Catálogo: " + CatalogPath + (audit.CatalogFound ? " (encontrado)" : " (não encontrado)"));
            report.AppendLine().Append("Thumbnails: " + CatalogThumbnailsDirectory + (audit.ThumbnailsFound ? " (encontrada)" : " (não encontrada)"));
            report.AppendLine().AppendLine().Append(BuildMaintenancePlanReport(new CatalogMaintenancePlanSnapshot
            {
                Priority = priority,
                WorkQueue = BuildMaintenanceWorkQueue(s, priority)
            }));
            return report.ToString();
        }

        public static string BuildDuplicatesAudit()
        {
            CatalogAudit audit = Audit();
            if (!audit.CatalogFound) return CatalogNotFound;
            var report = new StringBuilder("Auditoria de duplicados: " + audit.Duplicates.Count + " entradas repetidas");
            foreach (var group in audit.Duplicates.GroupBy(row => row[0], StringComparer.OrdinalIgnoreCase))
                report.AppendLine().Append("- " + group.Key + ": " + (group.Count() + 1) + " entradas");
            return report.ToString();
        }

        public static string BuildCategoriesAudit()
        {
            CatalogAudit audit = Audit();
            if (!audit.CatalogFound) return CatalogNotFound;
            var report = new StringBuilder("Auditoria de categorias: " + audit.MissingCategory.Count + " famílias sem categoria");
            // Grouping is case-insensitive and keyed by the first spelling seen. Rows with a blank
            // category are left out here and counted in the heading instead.
            foreach (var group in audit.Rows.Where(row => row[1].Length > 0).GroupBy(row => row[1], StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key))
                report.AppendLine().Append("- " + group.Key + ": " + group.Count() + " famílias");
            return report.ToString();
        }

        public static string BuildMissingCategoriesDetails() => Details("Famílias sem categoria", audit => audit.MissingCategory);

        public static string BuildMissingThumbnailsDetails() =>
            Details("Famílias sem thumbnail", audit => audit.ThumbnailsFound ? audit.MissingThumbnail : null);

        public static string BuildDuplicateDetails() => Details("Famílias duplicadas", audit => audit.Duplicates);

        private static string Details(string title, Func<CatalogAudit, List<string[]>> select)
        {
            CatalogAudit audit = Audit();
            if (!audit.CatalogFound) return CatalogNotFound;
            List<string[]> rows = select(audit);
            // Null comes only from the thumbnails selector when the folder is missing.
            if (rows == null) return "Pasta de thumbnails não encontrada: " + CatalogThumbnailsDirectory;
            var report = new StringBuilder(title + ": " + rows.Count);
            foreach (string[] row in rows)
                report.AppendLine().Append("- " + row[0] + " | categoria: " + (row[1].Length > 0 ? row[1] : "-") + " | thumbnail: "
                    + (row[2].Length > 0 ? row[2] : "-"));
            return report.ToString();
        }
    }
}
