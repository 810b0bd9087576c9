/*
 * Turns taxonomy folder names and paths into display text by stripping leading numeric prefixes
 * and underscores and, when the current language is en-US, replacing known segment names with
 * English labels. A single label is cleaned first and then looked up in a per-segment table. A
 * whole path is normalized and joined with "/" into a key for a full-path table, and falls back to
 * formatting each segment when the key is absent. A path given as one string is split on several
 * separator characters before the same path logic runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PelnoTia.Addin.Modern.Localization
{
    public static partial class ModernTaxonomyLocalization
    {
        /// <summary>
        /// Joins formatted segments in the fallback display path; for example, non-English parts
        /// "mep" and "bim360" become "mep &gt; bim360".
        /// </summary>
        private const string DisplayPathSeparator = " > ";
        /// <summary>
        /// Joins normalized parts into the key for both path tables, so their keys must use this
        /// separator between segments.
        /// </summary>
        private const string TechnicalPathSeparator = "/";

        /// <summary>
        /// Per-segment translations keyed by an already cleaned label; the comparer ignores case,
        /// so "Vigas" and "vigas" both map to "Beams".
        /// </summary>
        private static readonly Dictionary<string, string> EnglishLabels =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "mep", "MEP" },
                { "bim360", "BIM 360" },
                { "coordenacao", "Coordination" },
                { "revizoes e atualizacoes", "Revisions and Updates" },
                { "conquista52", "APP Vision" },
                { "tqs", "TQS" },
                { "idea", "IDEA" },
                { "salus", "SAUS" },
                { "cabinew", "CABINEW" },
                { "autodesk insight", "Autodesk Insight" },
                { "autodesk revit", "Autodesk Revit" },
                { "blocos tqs", "TQS Blocks" },
                { "vigas", "Beams" },
                { "pilares", "Columns" },
                { "paredes", "Walls" },
                { "paredes (forms)", "Walls (Forms)" },
                { "paredes (blocos)", "Walls (Blocks)" },
                { "janelas aluminio", "Aluminum Windows" },
                { "portas de madeira", "Wood Doors" },
                { "janelas", "Windows" },
                { "portas", "Doors" },
                { "formas", "Forms" },
                { "blocos", "Blocks" },
                { "base", "Base" },
                { "familias", "Families" },
                { "projetos", "Projects" },
                { "project", "Project" }
            };

        /// <summary>
        /// Keys are full technical paths and values are only the leaf label, so a segment can get a
        /// label that depends on its ancestors; "tqs/blocos tqs/blocos" yields "Blocks".
        /// </summary>
        private static readonly Dictionary<string, string> EnglishPathLabels =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "mep/bim360", "BIM 360" },
                { "mep/coordenacao", "Coordination" },
                { "mep/revizoes e atualizacoes", "Revisions and Updates" },
                { "conquista52/tqs", "TQS" },
                { "conquista52/idea", "IDEA" },
                { "conquista52/salus", "SAUS" },
                { "conquista52/cabinew", "CABINEW" },
                { "tqs/blocos tqs", "TQS Blocks" },
                { "tqs/blocos tqs/formas", "Forms" },
                { "tqs/blocos tqs/blocos", "Blocks" },
                { "tqs/blocos tqs/formas/pilares", "Columns" },
                { "tqs/blocos tqs/blocos/vigas", "Beams" },
                { "tqs/blocos tqs/blocos/paredes", "Walls" },
                { "tqs/blocos tqs/blocos/paredes (forms)", "Walls (Forms)" },
                { "tqs/blocos tqs/blocos/paredes (blocos)", "Walls (Blocks)" },
                { "tqs/blocos tqs/blocos/janelas aluminio", "Aluminum Windows" },
                { "tqs/blocos tqs/blocos/portas de madeira", "Wood Doors" }
            };

        /// <summary>
        /// Same keys as the path-label table, but each value is the whole display path and replaces
        /// the per-segment join entirely.
        /// </summary>
        private static readonly Dictionary<string, string> EnglishPathDisplays =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "mep/bim360", "MEP > BIM 360" },
                { "mep/coordenacao", "MEP > Coordination" },
                { "mep/revizoes e atualizacoes", "MEP > Revisions and Updates" },
                { "conquista52/tqs", "APP Vision > TQS" },
                { "conquista52/idea", "APP Vision > IDEA" },
                { "conquista52/salus", "APP Vision > SAUS" },
                { "conquista52/cabinew", "APP Vision > CABINEW" },
                { "tqs/blocos tqs", "TQS > TQS Blocks" },
                { "tqs/blocos tqs/formas", "TQS > TQS Blocks > Forms" },
                { "tqs/blocos tqs/blocos", "TQS > TQS Blocks > Blocks" },
                { "tqs/blocos tqs/formas/pilares", "TQS > TQS Blocks > Forms > Columns" },
                { "tqs/blocos tqs/blocos/vigas", "TQS > TQS Blocks > Blocks > Beams" },
                { "tqs/blocos tqs/blocos/paredes", "TQS > TQS Blocks > Blocks > Walls" },
                { "tqs/blocos tqs/blocos/paredes (forms)", "TQS > TQS Blocks > Blocks > Walls (Forms)" },
                { "tqs/blocos tqs/blocos/paredes (blocos)", "TQS > TQS Blocks > Blocks > Walls (Blocks)" },
                { "tqs/blocos tqs/blocos/janelas aluminio", "TQS > TQS Blocks > Blocks > Aluminum Windows" },
                { "tqs/blocos tqs/blocos/portas de madeira", "TQS > TQS Blocks > Blocks > Wood Doors" }
            };

        public static string FormatDisplayLabel(string value, string fallback)
        {
            // Cleaning runs before the lookup, so "01_vigas" becomes "vigas" and then "Beams" in
            // English.
            var cleaned = CleanDisplayLabel(value, fallback);
            if (!IsEnglish() || string.IsNullOrWhiteSpace(cleaned))
            {
                return cleaned;
            }

            // A cleaned label with no entry is returned as it is.
            return EnglishLabels.TryGetValue(cleaned.ToLowerInvariant(), out var translated)
                ? translated
                : cleaned;
        }

        public static string FormatPathLabel(IEnumerable<string> parts, string fallback)
        {
            // Null and blank parts are dropped, so a list holding only empty entries returns the
            // fallback.
            var normalizedParts = NormalizeParts(parts);
            if (normalizedParts.Count == 0)
            {
                return fallback;
            }

            // The key is built from trimmed but uncleaned parts, so a part such as "01_mep" does
            // not match "mep/..." here and falls through to the leaf label.
            if (IsEnglish() &&
                EnglishPathLabels.TryGetValue(BuildTechnicalPath(normalizedParts), out var translated))
            {
                return translated;
            }

            // The fallback passes down to cleaning and is returned when the last part cleans to
            // nothing, such as "01_".
            return FormatDisplayLabel(normalizedParts[normalizedParts.Count - 1], fallback);
        }

        public static string FormatDisplayPath(IEnumerable<string> parts)
        {
            var normalizedParts = NormalizeParts(parts);
            if (normalizedParts.Count == 0)
            {
                return string.Empty;
            }

            if (IsEnglish() &&
                EnglishPathDisplays.TryGetValue(BuildTechnicalPath(normalizedParts), out var translated))
            {
                return translated;
            }

            // Each part is formatted with an empty fallback, and parts that clean to nothing (for
            // example "01 -") are removed, so no doubled separators appear.
            return string.Join(
                DisplayPathSeparator,
                normalizedParts
                    .Select(part => FormatDisplayLabel(part, string.Empty))
                    .Where(part => !string.IsNullOrWhiteSpace(part)));
        }

        /// <summary>
        /// No parts remain when the path is null, blank, or made only of separator characters, and
        /// the fallback is returned then.
        /// </summary>
        public static string FormatDisplayPath(string taxonomyPath, string fallback)
        {
            var parts = SplitPath(taxonomyPath);
            return parts.Count == 0
                ? fallback
                : FormatDisplayPath(parts);
        }

        public static string CleanDisplayLabel(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            var cleaned = value.Trim();
            // Removes leading digits followed by at least one underscore, hyphen, dot or
            // whitespace, so "02 - Paredes" becomes "Paredes". Digits with no separator, as in
            // "52abc", stay, and digits later in the text are never touched.
            cleaned = Regex.Replace(cleaned, @"^\s*\d+\s*[_\-\.\s]+\s*", string.Empty).Trim();
            // Underscores become spaces and runs of whitespace collapse, so "Portas__de  Madeira"
            // becomes "Portas de Madeira".
            cleaned = Regex.Replace(cleaned.Replace("_", " "), @"\s+", " ").Trim();

            // A value that was only a numeric prefix cleans to empty and returns the fallback.
            return string.IsNullOrWhiteSpace(cleaned) ? fallback : cleaned;
        }

        private static bool IsEnglish()
        {
            // Only the code "en-US", compared without case, enables translation; "en" or "en-GB"
            // get the cleaned original labels.
            return string.Equals(
                ModernLocalization.CurrentLanguageCode,
                "en-US",
                StringComparison.OrdinalIgnoreCase);
        }

        private static List<string> SplitPath(string taxonomyPath)
        {
            // Accepts '/', '>', '\', '|' and ';' as separators, so "TQS > Blocos TQS" and
            // "TQS\Blocos TQS" both split into two trimmed parts.
            return string.IsNullOrWhiteSpace(taxonomyPath)
                ? new List<string>()
                : taxonomyPath
                    .Split(new[] { '/', '>', '\\', '|', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => part.Trim())
                    .Where(part => !string.IsNullOrWhiteSpace(part))
                    .ToList();
        }

        private static List<string> NormalizeParts(IEnumerable<string> parts)
        {
            // A null sequence yields an empty list, which the callers treat as having no path.
            return parts?
                .Select(part => part == null ? string.Empty : part.Trim())
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .ToList()
                ?? new List<string>();
        }

        private static string BuildTechnicalPath(IEnumerable<string> parts)
        {
            // Normalizes again, so even raw parts produce a key without blank segments or
            // surrounding spaces.
            return string.Join(TechnicalPathSeparator, NormalizeParts(parts));
        }
    }
}
