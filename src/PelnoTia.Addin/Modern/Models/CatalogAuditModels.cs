using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PelnoTia.Addin.Modern.Models
{
    // Counts: -1 = unknown (folder or catalog not found); InvalidHashes null = unknown.
    public class CatalogAuditDashboardSnapshot
    {
        public int TotalFamilies { get; set; } = -1;
        public int MissingCategories { get; set; } = -1;
        public int MissingThumbnails { get; set; } = -1;
        public int Duplicates { get; set; } = -1;
        public int? InvalidHashes { get; set; }
    }

    /// <summary>
    /// Unlike the dashboard snapshot, these counts default to 0 and have no -1 "unknown" value, so
    /// an unfilled instance reports zeros.
    /// </summary>
    public class CatalogMaintenancePrioritySnapshot
    {
        public string HealthStatus { get; set; }
        public int OverallScore { get; set; }
        public int TotalFamilies { get; set; }
        public int MissingCategories { get; set; }
        public int MissingThumbnails { get; set; }
        public int DuplicateFamilies { get; set; }
        public int? InvalidHashes { get; set; }
        public List<string> Recommendations { get; set; } = new List<string>();
    }

    /// <summary>
    /// Alta is the first member, so a Priority that was never set reads as Alta.
    /// </summary>
    public enum MaintenancePriority
    {
        Alta,
        Media,
        Baixa
    }

    public class CatalogMaintenanceWorkItem
    {
        public MaintenancePriority Priority { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public int Quantity { get; set; }
    }

    public class CatalogMaintenanceSimulationSnapshot
    {
        public string OperationName { get; set; }
        public int AffectedCount { get; set; }
        public MaintenancePriority Priority { get; set; }
        public string EstimatedImpact { get; set; }
    }

    /// <summary>
    /// The snake_case names are the JSON shape of an entry; renaming one stops older JSON from
    /// filling that property.
    /// </summary>
    public class CatalogAuditHistoryEntry
    {
        [JsonPropertyName("date_time")]
        public DateTime DateTime { get; set; }

        [JsonPropertyName("health_score")]
        public int HealthScore { get; set; }

        [JsonPropertyName("missing_thumbnail")]
        public int MissingThumbnail { get; set; }

        [JsonPropertyName("duplicates")]
        public int Duplicates { get; set; }

        /// <summary>
        /// Nullable so an entry without a hash count reads back as null instead of 0.
        /// </summary>
        [JsonPropertyName("invalid_hashes")]
        public int? InvalidHashes { get; set; }

        [JsonPropertyName("report_path")]
        public string ReportPath { get; set; }
    }

    // Scores: -1 = no audit recorded (current) or no previous audit (previous).
    public class CatalogAuditTrendSnapshot
    {
        public int CurrentScore { get; set; } = -1;
        public int PreviousScore { get; set; } = -1;
        public int ScoreVariation { get; set; }
        public int MissingThumbnailVariation { get; set; }
        public int DuplicateVariation { get; set; }
        public int HashVariation { get; set; }
        public string TrendStatus { get; set; }
    }

    public class CatalogMaintenancePlanSnapshot
    {
        public CatalogMaintenancePrioritySnapshot Priority { get; set; } = new CatalogMaintenancePrioritySnapshot();
        public List<CatalogMaintenanceWorkItem> WorkQueue { get; set; } = new List<CatalogMaintenanceWorkItem>();
    }

    /// <summary>
    /// Derives from the plan snapshot, so a report also carries Priority and WorkQueue alongside
    /// simulations and trend.
    /// </summary>
    public class CatalogMaintenanceReportSnapshot : CatalogMaintenancePlanSnapshot
    {
        public List<CatalogMaintenanceSimulationSnapshot> Simulations { get; set; } = new List<CatalogMaintenanceSimulationSnapshot>();
        public CatalogAuditTrendSnapshot Trend { get; set; } = new CatalogAuditTrendSnapshot();
    }
}
