/*
 * Reads active rows of the revitblocks_pro_files table through the Supabase REST (PostgREST) API
 * in ranged pages. It builds one level of a taxonomy navigation tree at a time from those rows,
 * lists the files under a chosen node, and searches the last loaded rows in memory. When the
 * server answers 400 or 404 naming an optional column, the request is repeated without that
 * column, and a nullable flag keeps the result until ResetTransientCache. Each navigation load
 * replaces the cached rows, so search sees only the latest load. File queries use the taxonomy
 * filter only after a navigation load has confirmed that column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using PelnoTia.Addin.Modern.Localization;
using PelnoTia.Addin.Modern.Models;

namespace PelnoTia.Addin.Modern.Services
{
    /// <summary>
    /// Instance state is shared by every call on the same object: the three capability flags, the
    /// cached navigation rows and the Last... properties. What one request learns about the
    /// server's columns therefore shapes the queries of later requests.
    /// </summary>
    public class ModernProFilesService
    {
        /// <summary>
        /// Rows requested per ranged navigation page. With 50 pages the navigation loop can read at
        /// most 50,000 rows, the same figure as NavigationMaxItems.
        /// </summary>
        private const int NavigationPageSize = 1000;
        private const int NavigationMaxPages = 50;
        /// <summary>
        /// Once the accumulated navigation rows reach this count, the load stops and is flagged as
        /// partial.
        /// </summary>
        private const int NavigationMaxItems = 50000;
        /// <summary>
        /// Files are paged the same way. GetFilesAsync caps its loop with NavigationMaxPages, so 50
        /// pages of 1,000 rows also meet FilesMaxItems at 50,000.
        /// </summary>
        private const int FilesPageSize = 1000;
        private const int FilesMaxItems = 50000;
        /// <summary>
        /// Separator used when parts are joined back into a normalized path. SplitTaxonomyPath
        /// accepts several others on input, so "A &gt; B" and "A\B" both become "A/B".
        /// </summary>
        private const string TechnicalPathSeparator = "/";

        /// <summary>
        /// Lets the deserializer match JSON property names regardless of case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Tri-state flag. Null means not tested yet, true means a request with taxonomy_path
        /// succeeded, and false means the server rejected the column so the fallback query is used.
        /// </summary>
        private bool? _taxonomyPathAvailable;
        /// <summary>
        /// Same tri-state rule for the metadata column, shared by navigation and file loads.
        /// </summary>
        private bool? _metadataAvailable;
        /// <summary>
        /// Same tri-state rule for the two isometric thumbnail columns, which are always requested
        /// or dropped together.
        /// </summary>
        private bool? _isometricThumbnailsAvailable;
        /// <summary>
        /// Rows from the most recent navigation load, replaced wholesale on each load.
        /// SearchCachedFiles reads only this list.
        /// </summary>
        private List<NavigationRow> _lastNavigationRows = new List<NavigationRow>();

        /// <summary>
        /// Set by the navigation loader to the number of rows read so far. It is reset to 0 at the
        /// start of each attempt, so after a fallback retry it counts only the retry.
        /// </summary>
        public int LastNavigationItemsAnalyzed { get; private set; }
        /// <summary>
        /// True when the navigation load stopped at the row or page cap rather than on a short
        /// final page.
        /// </summary>
        public bool LastNavigationWasPartial { get; private set; }
        public bool LastNavigationUsedTaxonomyPath { get; private set; }
        /// <summary>
        /// Set by SearchCachedFiles to the number of rows it returned.
        /// </summary>
        public int LastSearchMatchCount { get; private set; }
        public bool LastSearchWasLimited { get; private set; }

        /// <summary>
        /// Forgets what was learned about the server's columns and clears the cached rows. The next
        /// call probes taxonomy_path, metadata and thumbnails again, and search returns nothing
        /// until navigation is reloaded.
        /// </summary>
        public void ResetTransientCache()
        {
            _taxonomyPathAvailable = null;
            _metadataAvailable = null;
            _isometricThumbnailsAvailable = null;
            _lastNavigationRows = new List<NavigationRow>();
            LastNavigationItemsAnalyzed = 0;
            LastNavigationWasPartial = false;
            LastNavigationUsedTaxonomyPath = false;
            LastSearchMatchCount = 0;
            LastSearchWasLimited = false;
        }

        /// <summary>
        /// Filters the cached navigation rows without any HTTP request. A row is kept when it lies
        /// at or below the scope node's path and every non-blank term appears in its normalized
        /// text. Only the row text is normalized here, so callers pass terms that already went
        /// through the same normalize function.
        /// </summary>
        public List<ModernProFileItem> SearchCachedFiles(
            ModernProNavigationNode scopeNode,
            List<string> normalizedTerms,
            Func<string, string> normalize)
        {
            // Counters are cleared first so an early empty return still reports zero matches.
            LastSearchMatchCount = 0;
            LastSearchWasLimited = false;

            if (normalizedTerms == null || normalizedTerms.Count == 0 || normalize == null)
            {
                return new List<ModernProFileItem>();
            }

            // A null scope node, or one with a blank TaxonomyPath, leaves scopePath empty, and
            // IsRowInScope then accepts every row.
            var scopePath = scopeNode != null && !string.IsNullOrWhiteSpace(scopeNode.TaxonomyPath)
                ? NormalizePath(scopeNode.TaxonomyPath)
                : "";
            var matches = new List<ModernProFileItem>();

            // Results keep the server order of the last load: category, then path or subcategory,
            // package group and id.
            foreach (var row in _lastNavigationRows)
            {
                if (row == null)
                {
                    continue;
                }

                if (!IsRowInScope(row, scopePath))
                {
                    continue;
                }

                if (!RowMatchesSearch(row, normalizedTerms, normalize))
                {
                    continue;
                }

                // Equals matches.Count when the loop ends.
                LastSearchMatchCount++;
                matches.Add(row.ToFileItem());
            }

            return matches;
        }

        /// <summary>
        /// Loads every active row with no category filter and returns the level-0 nodes. This also
        /// refills the row cache used by search.
        /// </summary>
        public async Task<List<ModernProNavigationNode>> GetRootNodesAsync(
            string accessToken,
            IProgress<int> progress = null)
        {
            var rows = await GetNavigationRowsAsync(accessToken, null, progress);
            return BuildImmediateChildNodes(rows, null, 0);
        }

        /// <summary>
        /// Reloads only the rows of the parent's category and groups them under the parent's path.
        /// A parent whose Category was blank carries "" rather than null, so the load filters with
        /// category=is.null instead of loading everything.
        /// </summary>
        public async Task<List<ModernProNavigationNode>> GetChildNodesAsync(
            string accessToken,
            ModernProNavigationNode parentNode,
            IProgress<int> progress = null)
        {
            if (parentNode == null)
            {
                return new List<ModernProNavigationNode>();
            }

            var rows = await GetNavigationRowsAsync(accessToken, parentNode.Category, progress);
            // Children sit one level deeper than the parent. The level picks the fallback title
            // and the subtitle label.
            return BuildImmediateChildNodes(rows, parentNode.TaxonomyPath, parentNode.Level + 1);
        }

        /// <summary>
        /// Lists the files under a node. When taxonomy_path is known to exist and the node has a
        /// filter value, the query matches that path and everything beneath it. Otherwise it
        /// matches the node's category, subcategory and package group exactly.
        /// </summary>
        public async Task<List<ModernProFileItem>> GetFilesByNavigationNodeAsync(
            string accessToken,
            ModernProNavigationNode node)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new UnauthorizedAccessException("Sessão expirada. Faça login novamente.");
            }

            if (node == null)
            {
                return new List<ModernProFileItem>();
            }

            // Requires a confirmed true, not just "not false". This path is therefore only tried
            // after a navigation load with taxonomy_path has succeeded on this instance.
            if (_taxonomyPathAvailable == true && !string.IsNullOrWhiteSpace(node.TaxonomyFilterValue))
            {
                try
                {
                    return await GetFilesWithMetadataFallbackAsync(accessToken, (includeMetadata, includeIsometricThumbnails) => $"{ModernProLibraryService.SupabaseUrl}/rest/v1/revitblocks_pro_files?is_active=eq.true&catalog_status=eq.active{BuildTaxonomyPathScopeFilter(node.TaxonomyFilterValue)}&select={BuildSelect(true, includeMetadata, includeIsometricThumbnails)}&order=sort_order.asc");
                }
                catch (Exception ex) when (!(ex is UnauthorizedAccessException || ex is HttpRequestException || ex is TaskCanceledException))
                {
                    // Any other failure turns the taxonomy route off for this instance and falls
                    // through to the column filters. That includes the generic exception
                    // EnsureSuccess raises for a non-success status. Session, network and timeout
                    // errors still propagate.
                    _taxonomyPathAvailable = false;
                }
            }

            // Blank node fields become is.null filters. A node built from a row with no
            // subcategory therefore only matches rows whose subcategory is null.
            return await GetFilesWithMetadataFallbackAsync(accessToken, (includeMetadata, includeIsometricThumbnails) => $"{ModernProLibraryService.SupabaseUrl}/rest/v1/revitblocks_pro_files?is_active=eq.true&catalog_status=eq.active{BuildFilter("category", node.Category)}{BuildFilter("subcategory", node.Subcategory)}{BuildFilter("package_group", node.PackageGroup)}&select={BuildSelect(true, includeMetadata, includeIsometricThumbnails)}&order=sort_order.asc");
        }

        /// <summary>
        /// Returns the newest active files, ordered by creation time with id as tie-breaker.
        /// </summary>
        public async Task<List<ModernProFileItem>> GetLatestFilesAsync(
            string accessToken,
            int limit)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new UnauthorizedAccessException("Sessão expirada. Faça login novamente.");
            }

            // Clamps the request to 1..100: a limit of 0 becomes 1, and 500 becomes 100.
            var safeLimit = Math.Max(1, Math.Min(limit, 100));
            return await GetFilesWithMetadataFallbackAsync(accessToken, (includeMetadata, includeIsometricThumbnails) => $"{ModernProLibraryService.SupabaseUrl}/rest/v1/revitblocks_pro_files?is_active=eq.true&catalog_status=eq.active&select={BuildSelect(true, includeMetadata, includeIsometricThumbnails)}&order=created_at.desc,id.desc&limit={safeLimit}");
        }

        /// <summary>
        /// Tries the richest query first and degrades. The URL builder receives (includeMetadata,
        /// includeIsometricThumbnails) and must leave those columns out when a flag is false. Each
        /// rejected column costs one extra request.
        /// </summary>
        private async Task<List<ModernProFileItem>> GetFilesWithMetadataFallbackAsync(
            string accessToken,
            Func<bool, bool, string> buildUrl)
        {
            // Thumbnails are requested unless already known to be missing. The same value is used
            // for both attempts below.
            var includeIsometricThumbnails = _isometricThumbnailsAvailable != false;
            if (_metadataAvailable != false)
            {
                try
                {
                    var files = await GetFilesAsync(accessToken, buildUrl(true, includeIsometricThumbnails), true, includeIsometricThumbnails);
                    _metadataAvailable = true;
                    if (includeIsometricThumbnails)
                    {
                        _isometricThumbnailsAvailable = true;
                    }

                    return files;
                }
                catch (UnsupportedIsometricThumbnailsException)
                {
                    // With the flag now false, the recursive call rebuilds the query without the
                    // thumbnail columns while keeping the metadata attempt. The inner call can no
                    // longer raise this exception, so recursion stops after one level.
                    _isometricThumbnailsAvailable = false;
                    return await GetFilesWithMetadataFallbackAsync(accessToken, buildUrl);
                }
                catch (UnsupportedMetadataException)
                {
                    // Falls through to the request without metadata below.
                    _metadataAvailable = false;
                }
            }

            // Reached when metadata is known, or has just been found, to be missing.
            try
            {
                var files = await GetFilesAsync(accessToken, buildUrl(false, includeIsometricThumbnails), false, includeIsometricThumbnails);
                if (includeIsometricThumbnails)
                {
                    _isometricThumbnailsAvailable = true;
                }

                return files;
            }
            catch (UnsupportedIsometricThumbnailsException)
            {
                _isometricThumbnailsAvailable = false;
                // Last resort with neither optional column; errors here propagate.
                return await GetFilesAsync(accessToken, buildUrl(false, false), false, false);
            }
        }

        /// <summary>
        /// Reads one query URL in 1,000-row slices via the Range header and concatenates them. For
        /// example, 2,345 matching rows arrive as 1,000, 1,000 and 345, and the short third page
        /// ends the loop. The unsupported-column checks run before EnsureSuccess, so a 400 naming a
        /// column becomes a retry signal rather than a load error.
        /// </summary>
        private async Task<List<ModernProFileItem>> GetFilesAsync(
            string accessToken,
            string url,
            bool includeMetadata,
            bool includeIsometricThumbnails)
        {
            var allFiles = new List<ModernProFileItem>();
            using (var client = CreateClient(accessToken))
            {
                for (int page = 0; page < NavigationMaxPages; page++)
                {
                    int from = page * FilesPageSize;
                    int to = from + FilesPageSize - 1;

                    // A new request message is built for each page because an HttpRequestMessage
                    // cannot be sent twice. The URL stays the same and only the range changes.
                    using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        // Page 0 asks for items 0-999, page 1 for 1000-1999, and so on.
                        request.Headers.TryAddWithoutValidation("Range-Unit", "items");
                        request.Headers.TryAddWithoutValidation("Range", from + "-" + to);

                        using (var response = await client.SendAsync(request))
                        {
                            var json = await response.Content.ReadAsStringAsync();
                            // Metadata is checked before thumbnails, so a response naming both is
                            // handled as a metadata failure first.
                            if (includeMetadata && IsUnsupportedFieldResponse(response, json, "metadata"))
                            {
                                throw new UnsupportedMetadataException();
                            }

                            if (includeIsometricThumbnails && IsUnsupportedIsometricThumbnailsResponse(response, json))
                            {
                                throw new UnsupportedIsometricThumbnailsException();
                            }

                            EnsureSuccess(response, json, "Não foi possível carregar a Biblioteca PRO Modern.");

                            // A JSON null body deserializes to null and is treated as an empty
                            // page, which ends the loop.
                            var pageFiles = JsonSerializer.Deserialize<List<ModernProFileItem>>(json, JsonOptions)
                                            ?? new List<ModernProFileItem>();

                            allFiles.AddRange(pageFiles);

                            if (pageFiles.Count < FilesPageSize ||
                                allFiles.Count >= FilesMaxItems)
                            {
                                return allFiles;
                            }
                        }
                    }
                }
            }

            return allFiles;
        }

        /// <summary>
        /// Loads navigation rows for one category, or for all categories when category is null. It
        /// prefers the query with taxonomy_path and falls back to one without it. Whatever comes
        /// back replaces the search cache.
        /// </summary>
        private async Task<List<NavigationRow>> GetNavigationRowsAsync(
            string accessToken,
            string category,
            IProgress<int> progress)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new UnauthorizedAccessException("Sessão expirada. Faça login novamente.");
            }

            if (_taxonomyPathAvailable != false)
            {
                try
                {
                    var taxonomyRows = await GetNavigationRowsCoreAsync(accessToken, category, progress, true);
                    _lastNavigationRows = taxonomyRows;
                    _taxonomyPathAvailable = true;
                    // The column can exist while every row leaves it blank. This property is true
                    // only if at least one row has a path.
                    LastNavigationUsedTaxonomyPath = taxonomyRows.Any(row => !string.IsNullOrWhiteSpace(row.TaxonomyPath));
                    return taxonomyRows;
                }
                catch (UnsupportedTaxonomyPathException)
                {
                    // Falls through to the query without taxonomy columns. The flag keeps later
                    // loads and GetFilesByNavigationNodeAsync off the taxonomy route.
                    _taxonomyPathAvailable = false;
                }
            }

            var fallbackRows = await GetNavigationRowsCoreAsync(accessToken, category, progress, false);
            _lastNavigationRows = fallbackRows;
            LastNavigationUsedTaxonomyPath = false;
            return fallbackRows;
        }

        /// <summary>
        /// Applies the same metadata and thumbnail fallback as GetFilesWithMetadataFallbackAsync
        /// around the paged navigation loader. UnsupportedTaxonomyPathException is not caught here
        /// and reaches GetNavigationRowsAsync.
        /// </summary>
        private async Task<List<NavigationRow>> GetNavigationRowsCoreAsync(
            string accessToken,
            string category,
            IProgress<int> progress,
            bool includeTaxonomyPath)
        {
            var includeIsometricThumbnails = _isometricThumbnailsAvailable != false;
            if (_metadataAvailable != false)
            {
                try
                {
                    var rows = await GetNavigationRowsCoreAsync(accessToken, category, progress, includeTaxonomyPath, true, includeIsometricThumbnails);
                    _metadataAvailable = true;
                    if (includeIsometricThumbnails)
                    {
                        _isometricThumbnailsAvailable = true;
                    }

                    return rows;
                }
                catch (UnsupportedIsometricThumbnailsException)
                {
                    _isometricThumbnailsAvailable = false;
                    // With the thumbnail flag now false, the recursive call drops those columns
                    // and retries metadata. The inner call cannot hit this catch again.
                    return await GetNavigationRowsCoreAsync(accessToken, category, progress, includeTaxonomyPath);
                }
                catch (UnsupportedMetadataException)
                {
                    _metadataAvailable = false;
                }
            }

            try
            {
                var rows = await GetNavigationRowsCoreAsync(accessToken, category, progress, includeTaxonomyPath, false, includeIsometricThumbnails);
                if (includeIsometricThumbnails)
                {
                    _isometricThumbnailsAvailable = true;
                }

                return rows;
            }
            catch (UnsupportedIsometricThumbnailsException)
            {
                _isometricThumbnailsAvailable = false;
                return await GetNavigationRowsCoreAsync(accessToken, category, progress, includeTaxonomyPath, false, false);
            }
        }

        /// <summary>
        /// Fetches one navigation query page by page, updating the progress counters as it goes.
        /// Any 400 or 404 while taxonomy columns are requested is read as a missing taxonomy_path.
        /// That reading applies only after the metadata and thumbnail checks have had the chance to
        /// claim the response.
        /// </summary>
        private async Task<List<NavigationRow>> GetNavigationRowsCoreAsync(
            string accessToken,
            string category,
            IProgress<int> progress,
            bool includeTaxonomyPath,
            bool includeMetadata,
            bool includeIsometricThumbnails)
        {
            // Reset per attempt, so counters from a failed attempt do not carry into the retry.
            LastNavigationItemsAnalyzed = 0;
            LastNavigationWasPartial = false;

            var select = BuildSelect(includeTaxonomyPath, includeMetadata, includeIsometricThumbnails);
            // A total order ending in id keeps range paging stable across requests, so rows are
            // neither skipped nor repeated between slices.
            var order = includeTaxonomyPath
                ? "category.asc,taxonomy_path.asc,subcategory.asc,package_group.asc,id.asc"
                : "category.asc,subcategory.asc,package_group.asc,id.asc";
            // A null category means no category filter at all. Any non-null value, even "", adds a
            // filter, and blank values become category=is.null.
            var url = $"{ModernProLibraryService.SupabaseUrl}/rest/v1/revitblocks_pro_files?is_active=eq.true&catalog_status=eq.active{(category == null ? "" : BuildFilter("category", category))}&select={select}&order={order}";
            var allRows = new List<NavigationRow>();

            using (var client = CreateClient(accessToken))
            {
                for (int page = 0; page < NavigationMaxPages; page++)
                {
                    int from = page * NavigationPageSize;
                    int to = from + NavigationPageSize - 1;

                    using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        request.Headers.TryAddWithoutValidation("Range-Unit", "items");
                        request.Headers.TryAddWithoutValidation("Range", from + "-" + to);

                        using (var response = await client.SendAsync(request))
                        {
                            var json = await response.Content.ReadAsStringAsync();
                            if (includeMetadata && IsUnsupportedFieldResponse(response, json, "metadata"))
                            {
                                throw new UnsupportedMetadataException();
                            }

                            if (includeIsometricThumbnails && IsUnsupportedIsometricThumbnailsResponse(response, json))
                            {
                                throw new UnsupportedIsometricThumbnailsException();
                            }

                            if (includeTaxonomyPath &&
                                (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.NotFound))
                            {
                                throw new UnsupportedTaxonomyPathException();
                            }

                            EnsureSuccess(response, json, "Não foi possível carregar a navegação da Biblioteca PRO Modern.");

                            var pageRows = JsonSerializer.Deserialize<List<NavigationRow>>(json, JsonOptions)
                                           ?? new List<NavigationRow>();
                            allRows.AddRange(pageRows);
                            LastNavigationItemsAnalyzed = allRows.Count;
                            // Reports the running total after each page: 1000, 2000, and so on,
                            // then the final count.
                            progress?.Report(LastNavigationItemsAnalyzed);

                            // Checked before the cap, so a short last page ends the load as
                            // complete even if the total is near the limit.
                            if (pageRows.Count < NavigationPageSize)
                            {
                                return allRows;
                            }

                            // A catalog of exactly 50,000 rows also lands here: the fiftieth page
                            // is full, so the load is marked partial.
                            if (allRows.Count >= NavigationMaxItems)
                            {
                                LastNavigationWasPartial = true;
                                return allRows;
                            }
                        }
                    }
                }
            }

            LastNavigationWasPartial = true;
            return allRows;
        }

        /// <summary>
        /// Groups rows into the nodes one level below parentPath, taking each row's path parts from
        /// taxonomy_path or, failing that, from category, subcategory and package group. For
        /// example, parent "A" with rows "A/B/C", "A/B" and "A/D" gives two nodes. Node B has Count
        /// 2 and is not a leaf because "A/B/C" is deeper; its filter value comes from row "A/B".
        /// Node D has Count 1 and is a leaf. A row whose path equals the parent's is not counted.
        /// </summary>
        private static List<ModernProNavigationNode> BuildImmediateChildNodes(
            List<NavigationRow> rows,
            string parentPath,
            int childLevel)
        {
            // A null parent path gives no parts, so every row qualifies and grouping is on its
            // first part.
            var parentParts = SplitTaxonomyPath(parentPath);

            // Grouping ignores case. The key keeps the spelling of the first row in the group, and
            // category, subcategory and package group also come from that first row. Results are
            // sorted by the localized title, ignoring case.
            return rows
                .Select(row => new NavigationCandidate
                {
                    Row = row,
                    Parts = BuildTaxonomyParts(row)
                })
                .Where(candidate => candidate.Parts.Count > parentParts.Count)
                .Where(candidate => StartsWithParts(candidate.Parts, parentParts))
                .GroupBy(candidate => candidate.Parts[parentParts.Count], StringComparer.OrdinalIgnoreCase)
                .Select(group =>
                {
                    var representative = group.First();
                    var queryValue = group.Key;
                    var childParts = parentParts.Concat(new[] { queryValue }).ToList();
                    var childPath = BuildTechnicalPath(childParts);
                    var hasChildren = group.Any(candidate => candidate.Parts.Count > childParts.Count);
                    var matchingRow = group
                        .Select(candidate => candidate.Row)
                        .FirstOrDefault(row => PathsEqual(row.TaxonomyPath, childPath));
                    var sourceRow = representative.Row;
                    // Prefers the trimmed path stored on a row that sits exactly at this node;
                    // otherwise the normalized child path is used.
                    var taxonomyFilterValue = matchingRow != null && !string.IsNullOrWhiteSpace(matchingRow.TaxonomyPath)
                        ? matchingRow.TaxonomyPath.Trim()
                        : childPath;

                    // Subtitle names the next level via GetNextLevelLabel(childLevel + 1), or
                    // reads "Arquivos" for a leaf. Count is the number of rows at or below the
                    // node.
                    return new ModernProNavigationNode
                    {
                        QueryValue = queryValue,
                        TaxonomyPath = childPath,
                        TaxonomyFilterValue = taxonomyFilterValue,
                        DisplayPath = BuildDisplayPath(childParts),
                        Category = NormalizeQueryValue(sourceRow.Category),
                        Subcategory = NormalizeQueryValue(sourceRow.Subcategory),
                        PackageGroup = NormalizeQueryValue(sourceRow.PackageGroup),
                        Level = childLevel,
                        IsLeaf = !hasChildren,
                        Title = ModernTaxonomyLocalization.FormatPathLabel(childParts, GetLevelFallback(childLevel)),
                        Subtitle = hasChildren ? GetNextLevelLabel(childLevel + 1) : "Arquivos",
                        Count = group.Count()
                    };
                })
                .OrderBy(node => node.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// A non-blank path that splits into parts wins. Otherwise exactly three parts are built,
        /// with placeholders for blank fields: category "Portas" and nothing else gives ["Portas",
        /// "Sem subcategoria", "Sem pacote"]. These placeholders also decide scope in IsRowInScope.
        /// </summary>
        private static List<string> BuildTaxonomyParts(NavigationRow row)
        {
            if (!string.IsNullOrWhiteSpace(row.TaxonomyPath))
            {
                var parts = SplitTaxonomyPath(row.TaxonomyPath);
                if (parts.Count > 0)
                {
                    return parts;
                }
            }

            var fallback = new List<string>();
            AddPart(fallback, row.Category, "Sem categoria");
            AddPart(fallback, row.Subcategory, "Sem subcategoria");
            AddPart(fallback, row.PackageGroup, "Sem pacote");
            return fallback;
        }

        /// <summary>
        /// Treats '/', '&gt;', '\', '|' and ';' alike and drops empty or whitespace segments, so "
        /// A &gt;&gt; B / " becomes ["A", "B"].
        /// </summary>
        private static List<string> SplitTaxonomyPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return new List<string>();
            }

            return path
                .Split(new[] { '/', '>', '\\', '|', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .ToList();
        }

        /// <summary>
        /// Case-insensitive prefix test; an empty parent list matches everything.
        /// </summary>
        private static bool StartsWithParts(List<string> parts, List<string> parentParts)
        {
            if (parentParts.Count == 0)
            {
                return true;
            }

            if (parts.Count < parentParts.Count)
            {
                return false;
            }

            for (int i = 0; i < parentParts.Count; i++)
            {
                if (!string.Equals(parts[i], parentParts[i], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Both sides are split and rejoined with "/", so "A &gt; B" equals "a/b".
        /// </summary>
        private static bool PathsEqual(string sourcePath, string targetPath)
        {
            return string.Equals(
                BuildTechnicalPath(SplitTaxonomyPath(sourcePath)),
                NormalizePath(targetPath),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches the scope path itself or anything below it. The separator is appended before
        /// StartsWith, so scope "A/B" accepts "A/B/C" but not "A/BC". Rows without a path are
        /// compared through their fallback parts.
        /// </summary>
        private static bool IsRowInScope(NavigationRow row, string scopePath)
        {
            if (string.IsNullOrWhiteSpace(scopePath))
            {
                return true;
            }

            var rowPath = NormalizePath(row.TaxonomyPath);
            if (!string.IsNullOrWhiteSpace(rowPath))
            {
                return string.Equals(rowPath, scopePath, StringComparison.OrdinalIgnoreCase) ||
                       rowPath.StartsWith(scopePath + TechnicalPathSeparator, StringComparison.OrdinalIgnoreCase);
            }

            var technicalPath = BuildTechnicalPath(BuildTaxonomyParts(row));
            return string.Equals(technicalPath, scopePath, StringComparison.OrdinalIgnoreCase) ||
                   technicalPath.StartsWith(scopePath + TechnicalPathSeparator, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Joins the searchable fields with spaces, counting null fields as empty, and normalizes
        /// the result once. Every non-blank term must then occur as a substring, ignoring case.
        /// With only blank terms, every row matches.
        /// </summary>
        private static bool RowMatchesSearch(
            NavigationRow row,
            List<string> normalizedTerms,
            Func<string, string> normalize)
        {
            var normalized = normalize(string.Join(
                " ",
                row.Title,
                row.Description,
                row.Category,
                row.Subcategory,
                row.PackageGroup,
                row.TaxonomyTitle,
                row.TaxonomyPath,
                row.FileName,
                row.Tags));

            foreach (var term in normalizedTerms)
            {
                if (string.IsNullOrWhiteSpace(term))
                {
                    continue;
                }

                if (normalized.IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Trims each part before joining with "/".
        /// </summary>
        private static string BuildTechnicalPath(IEnumerable<string> parts)
        {
            return string.Join(TechnicalPathSeparator, parts.Select(NormalizeQueryValue));
        }

        private static string BuildDisplayPath(IEnumerable<string> parts)
        {
            return ModernTaxonomyLocalization.FormatDisplayPath(parts);
        }

        /// <summary>
        /// Canonical form used for path comparisons: split on any accepted separator, trim, and
        /// rejoin with "/".
        /// </summary>
        private static string NormalizePath(string path)
        {
            return BuildTechnicalPath(SplitTaxonomyPath(path));
        }

        /// <summary>
        /// Always adds exactly one part, so the fallback path has a fixed depth of three.
        /// </summary>
        private static void AddPart(List<string> parts, string value, string fallback)
        {
            parts.Add(string.IsNullOrWhiteSpace(value) ? fallback : value.Trim());
        }

        /// <summary>
        /// A 401 or 403 becomes the session-expired UnauthorizedAccessException that callers let
        /// through. Any other non-success status throws a plain Exception with the given message.
        /// Success returns without checking the body.
        /// </summary>
        private static void EnsureSuccess(HttpResponseMessage response, string json, string defaultMessage)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new UnauthorizedAccessException("Sessão expirada. Faça login novamente.");
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(defaultMessage);
            }
        }

        /// <summary>
        /// True only for a failed 400 or 404 whose body mentions the field name together with
        /// "schema cache", "could not find" or "does not exist", all matched ignoring case. Other
        /// failures return false and are left to EnsureSuccess.
        /// </summary>
        private static bool IsUnsupportedFieldResponse(
            HttpResponseMessage response,
            string json,
            string fieldName)
        {
            if (response == null || response.IsSuccessStatusCode)
            {
                return false;
            }

            if (response.StatusCode != HttpStatusCode.BadRequest && response.StatusCode != HttpStatusCode.NotFound)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(json) ||
                string.IsNullOrWhiteSpace(fieldName))
            {
                return false;
            }

            return json.IndexOf(fieldName, StringComparison.OrdinalIgnoreCase) >= 0 &&
                   (json.IndexOf("schema cache", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    json.IndexOf("could not find", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    json.IndexOf("does not exist", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Either thumbnail column being named is enough, since both are requested together.
        /// </summary>
        private static bool IsUnsupportedIsometricThumbnailsResponse(HttpResponseMessage response, string json)
        {
            return IsUnsupportedFieldResponse(response, json, "thumbnail_isometric_s3_key") ||
                   IsUnsupportedFieldResponse(response, json, "thumbnail_isometric_url");
        }

        /// <summary>
        /// Each call creates its own client with a 15-second timeout, the anon API key and the
        /// user's bearer token. Callers wrap it in using so it is disposed after the paging loop.
        /// </summary>
        private static HttpClient CreateClient(string accessToken)
        {
            var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(15)
            };

            client.DefaultRequestHeaders.Clear();
            client.DefaultRequestHeaders.Add("apikey", ModernProLibraryService.SupabaseAnonKey);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        }

        /// <summary>
        /// Builds one PostgREST filter clause with its leading "&amp;". For example, "category" and
        /// "Portas Internas" give "&amp;category=eq.Portas%20Internas", while a null or blank value
        /// gives "&amp;category=is.null".
        /// </summary>
        private static string BuildFilter(string field, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return $"&{field}=is.null";
            }

            return $"&{field}=eq.{Uri.EscapeDataString(value)}";
        }

        private static string BuildTaxonomyPathScopeFilter(string value)
        {
            var normalized = NormalizePath(value);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return BuildFilter("taxonomy_path", value);
            }

            var exact = Uri.EscapeDataString(normalized);
            var children = Uri.EscapeDataString(normalized + "/*");
            return $"&or=(taxonomy_path.eq.{exact},taxonomy_path.like.{children})";
        }

        /// <summary>
        /// Builds the select list, adding each optional column only when its flag is set. The base
        /// query has 19 columns and the fullest one has 24.
        /// </summary>
        private static string BuildSelect(
            bool includeTaxonomyPath,
            bool includeMetadata,
            bool includeIsometricThumbnails)
        {
            var fields = new[]
            {
                "id",
                "title",
                "description",
                "reference_id",
                "is_active",
                "s3_key",
                "image_url",
                "thumbnail_url",
                "category",
                "subcategory",
                "package_group",
                "file_name",
                "tags"
            }.ToList();

            if (includeIsometricThumbnails)
            {
                fields.Add("thumbnail_isometric_s3_key");
                fields.Add("thumbnail_isometric_url");
            }

            if (includeTaxonomyPath)
            {
                fields.Add("taxonomy_path");
                fields.Add("taxonomy_title");
            }

            fields.Add("is_curated");
            fields.Add("curated_label");
            fields.Add("family_count");
            fields.Add("revit_version");
            fields.Add("is_new");
            fields.Add("created_at");

            if (includeMetadata)
            {
                fields.Add("metadata");
            }

            return string.Join(",", fields);
        }

        private static string NormalizeQueryValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
        }

        /// <summary>
        /// Title used by FormatPathLabel when a level has no usable label: level 0 is category, 1
        /// subcategory, 2 group, and deeper levels package.
        /// </summary>
        private static string GetLevelFallback(int level)
        {
            switch (level)
            {
                case 0:
                    return "Sem categoria";
                case 1:
                    return "Sem subcategoria";
                case 2:
                    return "Sem grupo";
                default:
                    return "Sem pacote";
            }
        }

        /// <summary>
        /// Takes the level of the children to come (childLevel + 1), so a level-0 node with
        /// children is subtitled "Subcategorias".
        /// </summary>
        private static string GetNextLevelLabel(int level)
        {
            switch (level)
            {
                case 1:
                    return "Subcategorias";
                case 2:
                    return "Grupos";
                case 3:
                    return "Pacotes";
                default:
                    return "Subníveis";
            }
        }

        /// <summary>
        /// Row shape shared by navigation and search results. Columns that were not selected stay
        /// at their default values after deserialization.
        /// </summary>
        private class NavigationRow
        {
            [JsonPropertyName("id")]
            public string Id { get; set; }

            [JsonPropertyName("title")]
            public string Title { get; set; }

            [JsonPropertyName("description")]
            public string Description { get; set; }

            [JsonPropertyName("reference_id")]
            public string ReferenceId { get; set; }

            [JsonPropertyName("is_active")]
            public bool IsActive { get; set; }

            [JsonPropertyName("s3_key")]
            public string S3Key { get; set; }

            [JsonPropertyName("image_url")]
            public string ImageUrl { get; set; }

            [JsonPropertyName("thumbnail_url")]
            public string ThumbnailUrl { get; set; }

            [JsonPropertyName("thumbnail_isometric_s3_key")]
            public string ThumbnailIsometricS3Key { get; set; }

            [JsonPropertyName("thumbnail_isometric_url")]
            public string ThumbnailIsometricUrl { get; set; }

            /// <summary>
            /// Kept as a raw JsonElement, and null when the metadata column was not requested or
            /// was null.
            /// </summary>
            [JsonPropertyName("metadata")]
            public JsonElement? Metadata { get; set; }

            [JsonPropertyName("category")]
            public string Category { get; set; }

            [JsonPropertyName("subcategory")]
            public string Subcategory { get; set; }

            [JsonPropertyName("package_group")]
            public string PackageGroup { get; set; }

            [JsonPropertyName("taxonomy_path")]
            public string TaxonomyPath { get; set; }

            [JsonPropertyName("taxonomy_title")]
            public string TaxonomyTitle { get; set; }

            [JsonPropertyName("is_curated")]
            public bool IsCurated { get; set; }

            [JsonPropertyName("curated_label")]
            public string CuratedLabel { get; set; }

            [JsonPropertyName("family_count")]
            public int? FamilyCount { get; set; }

            [JsonPropertyName("revit_version")]
            public string RevitVersion { get; set; }

            [JsonPropertyName("is_new")]
            public bool IsNew { get; set; }

            [JsonPropertyName("created_at")]
            public string CreatedAt { get; set; }

            [JsonPropertyName("file_name")]
            public string FileName { get; set; }

            [JsonPropertyName("tags")]
            public string Tags { get; set; }

            /// <summary>
            /// Field-for-field copy into the public file item, so search results have the same
            /// shape as file query results.
            /// </summary>
            public ModernProFileItem ToFileItem()
            {
                return new ModernProFileItem
                {
                    Id = Id,
                    Title = Title,
                    Description = Description,
                    ReferenceId = ReferenceId,
                    IsActive = IsActive,
                    S3Key = S3Key,
                    ImageUrl = ImageUrl,
                    ThumbnailUrl = ThumbnailUrl,
                    ThumbnailIsometricS3Key = ThumbnailIsometricS3Key,
                    ThumbnailIsometricUrl = ThumbnailIsometricUrl,
                    Metadata = Metadata,
                    Category = Category,
                    Subcategory = Subcategory,
                    PackageGroup = PackageGroup,
                    TaxonomyPath = TaxonomyPath,
                    TaxonomyTitle = TaxonomyTitle,
                    IsCurated = IsCurated,
                    CuratedLabel = CuratedLabel,
                    FamilyCount = FamilyCount,
                    RevitVersion = RevitVersion,
                    IsNew = IsNew,
                    CreatedAt = CreatedAt,
                    FileName = FileName,
                    Tags = Tags
                };
            }
        }

        /// <summary>
        /// Pairs a row with its parts so the parts are computed once per row while grouping.
        /// </summary>
        private class NavigationCandidate
        {
            public NavigationRow Row { get; set; }
            public List<string> Parts { get; set; }
        }

        /// <summary>
        /// Private marker exceptions used only to steer the fallbacks. Each is caught inside this
        /// class before reaching callers.
        /// </summary>
        private class UnsupportedTaxonomyPathException : Exception
        {
        }

        private class UnsupportedMetadataException : Exception
        {
        }

        private class UnsupportedIsometricThumbnailsException : Exception
        {
        }
    }
}
