/*
 * Drives a WPF window for a Revit add-in with four tabs: a store with a cart, the user's purchased
 * files and PRO files, a personal library, and favorites. Session and plan state arrive from
 * outside through SetSession, ClearSessionFromMainPanelLogout, SetProFiles and
 * SetPurchasedStoreFiles, and each mutation ends by rebuilding the affected list views from
 * in-memory collections. Downloads report progress through a callback marshalled with
 * Dispatcher.Invoke, reuse a local copy when one is usable, then pass through
 * ResolveFileForInsertionAsync. Insertion stores a request on App.FamilyLoadHandler and raises
 * App.FamilyLoadExternalEvent. Failures go first through TryHandleSessionExpired, which drops the
 * session and falls back to the free plan, and otherwise end in a toast.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Media;
using PelnoTia.Addin.Models;
using PelnoTia.Addin.Services;
using System.Diagnostics;

namespace PelnoTia.Addin.Windows
{
    public partial class PelnoTiaLibraryWindow : Window
    {
        /// <summary>
        /// One tile in the PRO navigation list. The node builders create it, and
        /// ProNavigationNode_Click reads it back from a button Tag to decide the next navigation
        /// state.
        /// </summary>
        public class ProNavigationNode
        {
            /// <summary>
            /// Human-readable label, already stripped of numeric prefixes by FormatProTaxonomyLabel
            /// or FormatProPackageGroupTitle.
            /// </summary>
            public string Title { get; set; }
            public string Subtitle { get; set; }
            /// <summary>
            /// Trimmed category key taken from the first file seen for this node.
            /// ProNavigationNode_Click copies it into _selectedProCategory.
            /// </summary>
            public string Category { get; set; }
            /// <summary>
            /// Trimmed package-group key, empty for category nodes. It becomes
            /// _selectedProPackageGroup on click.
            /// </summary>
            public string PackageGroup { get; set; }
            /// <summary>
            /// Number of quick-filter-matching files under the node. The builders increment it once
            /// per file.
            /// </summary>
            public int Count { get; set; }
            /// <summary>
            /// Short kind label such as "Coleção PRO", "Pacote técnico", or one of the taxonomy
            /// levels from GetProTaxonomyNodeKind.
            /// </summary>
            public string Kind { get; set; }
            public string Detail { get; set; }

            /// <summary>
            /// Slash-joined normalized segments, for example "Arquitetura/Portas". It is empty
            /// outside taxonomy mode, and a click copies it into _selectedProTaxonomyPath.
            /// </summary>
            public string TaxonomyPath { get; set; }
            /// <summary>
            /// The same segments rendered with " &gt; " between cleaned labels. The breadcrumb
            /// shows it after a click.
            /// </summary>
            public string DisplayPath { get; set; }
            /// <summary>
            /// Zero-based depth, equal to the number of segments minus one, so a top-level node has
            /// Level 0.
            /// </summary>
            public int Level { get; set; }
        }

        /// <summary>
        /// Step of the fallback drill-down (category, then package group, then the file list). It
        /// is used only while no PRO file carries a taxonomy_path.
        /// </summary>
        private enum ProNavigationLevel
        {
            Category,
            PackageGroup,
            Files
        }

        /// <summary>
        /// When true, ApplyStoreFilter keeps only products marked IsFavorite. The two store filter
        /// buttons toggle it.
        /// </summary>
        private bool _storeWishlistOnly = false;

        /// <summary>
        /// Plan flags are written only by ApplyPlanAccessState. PRO features check _hasAddinAccess
        /// together with _isPlanActive.
        /// </summary>
        private bool _hasProAccess = false;
        private bool _hasAddinAccess = false;
        private bool _hasCuradoriaAccess = false;
        private bool _isFounder = false;
        private bool _isPlanActive = false;

        /// <summary>
        /// Session identity. HasSessionOrShowLoginMessage and the load methods treat a blank value
        /// in either field as logged out, and HandleSessionExpired clears both.
        /// </summary>
        private string _currentUserId;
        private string _accessToken;

        /// <summary>
        /// Owning panel. RefreshStoreButton_Click delegates the full data refresh to it, and the
        /// reference may be null.
        /// </summary>
        private readonly MainPanel _mainPanel;
        private readonly UserLibraryCategoryService _categoryService = new UserLibraryCategoryService();

        /// <summary>
        /// User-defined categories shown as dynamic filter buttons and as context-menu entries.
        /// ReloadUserCategoriesAsync replaces the whole list.
        /// </summary>
        private List<UserLibraryCategory> _userCategories = new List<UserLibraryCategory>();

        /// <summary>
        /// Store catalogue that filtering and the wishlist and library flags operate on.
        /// LoadStoreProductsAsync resets it to an empty list.
        /// </summary>
        private List<StoreProductItem> _allStoreProducts = new List<StoreProductItem>();

        /// <summary>
        /// Cart lines, one per VariantId. Adding the same variant again raises Quantity instead of
        /// adding a line.
        /// </summary>
        private readonly List<StoreCartItem> _cartItems = new List<StoreCartItem>();

        /// <summary>
        /// Library items returned by the service whose IsInLibrary flag is set. Both load paths
        /// clear and refill this same list instance, which is why it is readonly.
        /// </summary>
        private readonly List<UserLibraryItem> _libraryItems = new List<UserLibraryItem>();
        /// <summary>
        /// Library filter state. RefreshLibraryUi reads all four fields on every rebuild, and the
        /// trailing comments list the values the handlers assign.
        /// </summary>
        private string _librarySearchText = "";
        private string _librarySourceFilter = "all"; // all | store | pro | purchased
        private string _libraryCategoryFilter = "all"; // all | Portas | Janelas | Estrutural | Mobiliario | Outros
        private string _librarySortMode = "az"; // az | za | type | recent

        private readonly UserLibraryService _userLibraryService = new UserLibraryService();
        private readonly PlanAccessService _planAccessService = new PlanAccessService();

        /// <summary>
        /// Last plan response applied, together with its code and label. ApplyPlanAccessState
        /// substitutes "free" and "Grátis" when the response leaves them blank.
        /// </summary>
        private PlanAccessResponse _currentPlanAccess = PlanAccessResponse.Free();
        private string _currentPlanCode = "free";
        private string _currentPlanLabel = "Grátis";

        /// <summary>
        /// PRO catalogue supplied through SetProFiles. All PRO navigation, search, counts and
        /// library lookups iterate it.
        /// </summary>
        private List<ProFileItem> _proFiles = new List<ProFileItem>();

        private readonly StoreDownloadsService _storeDownloadsService = new StoreDownloadsService();

        private readonly ProDownloadService _downloadService = new ProDownloadService();

        private readonly ZipExtractionService _zipService = new ZipExtractionService();

        /// <summary>
        /// Purchased store files supplied through SetPurchasedStoreFiles. Insertion from the
        /// library looks products up here by ProductId.
        /// </summary>
        private List<StorePurchasedFileItem> _purchasedStoreFiles = new List<StorePurchasedFileItem>();

        private readonly WishlistService _wishlistService = new WishlistService();
        /// <summary>
        /// PRO view state. A non-blank search overrides navigation, and the quick filter is one of
        /// the four listed values, with any other value behaving like "all".
        /// </summary>
        private string _proSearchText = "";
        private string _proQuickFilter = "all"; // all | curated | new | with_image
        private ProNavigationLevel _proNavigationLevel = ProNavigationLevel.Category;

        /// <summary>
        /// Ids of library items ticked for batch actions. ReloadLibraryAsync uses them to restore
        /// IsSelected on the fresh item objects it receives.
        /// </summary>
        private readonly HashSet<string> _selectedLibraryItemIds = new HashSet<string>();
        /// <summary>
        /// Incremented by every ShowToast call, so a delayed hide can tell whether a newer toast
        /// has replaced its own.
        /// </summary>
        private int _toastVersion;

        /// <summary>
        /// Time the plans page was last opened by EnsureAddinAccessOrShowUpgrade, used to open it
        /// at most once every 10 seconds.
        /// </summary>
        private DateTime _lastUpgradePromptAt = DateTime.MinValue;

        /// <summary>
        /// Current PRO navigation selection. SetProFiles resets all four fields, and
        /// ProNavigationNode_Click and ProBackButton_Click move them.
        /// </summary>
        private string _selectedProCategory = "";
        private string _selectedProPackageGroup = "";
        private string _selectedProTaxonomyPath = "";
        private string _selectedProTaxonomyDisplayPath = "";

        /// <summary>
        /// InitializeComponent must run first because the sizing and refresh calls below touch
        /// named controls. Store data loads later, in the Loaded handler, once the visual tree
        /// exists.
        /// </summary>
        public PelnoTiaLibraryWindow(MainPanel mainPanel)
        {
            InitializeComponent();
            _mainPanel = mainPanel;
            ApplyInitialWindowSize();

            this.Loaded += PelnoTiaLibraryWindow_Loaded;
            RefreshCartUi();
            RefreshTopNavButtonStates();
        }

        /// <summary>
        /// Fits the window into the desktop work area while never going below the XAML minimums.
        /// For a 1920×1040 work area, the width is min(1580, 1896) = 1580 and the height is
        /// min(1080, 1016) = 1016, while MaxWidth/MaxHeight become 1920×1040.
        /// </summary>
        private void ApplyInitialWindowSize()
        {
            Rect workArea = SystemParameters.WorkArea;

            // Keeps a 24-pixel margin for the preferred size. Math.Max lets MinWidth/MinHeight win
            // on screens smaller than the minimum.
            double maxWindowWidth = Math.Max(this.MinWidth, workArea.Width - 24);
            double maxWindowHeight = Math.Max(this.MinHeight, workArea.Height - 24);

            this.MaxWidth = Math.Max(this.MinWidth, workArea.Width);
            this.MaxHeight = Math.Max(this.MinHeight, workArea.Height);

            this.Width = Math.Min(1580, maxWindowWidth);
            this.Height = Math.Min(1080, maxWindowHeight);
        }

        /// <summary>
        /// Async void event handler. LoadStoreProductsAsync catches its own exceptions, so nothing
        /// escapes to the dispatcher from here.
        /// </summary>
        private async void PelnoTiaLibraryWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadStoreProductsAsync();
        }

        /// <summary>
        /// Maps a tab key to MainTabs indices 0–3. An unknown key leaves the selection unchanged
        /// but still restyles the top buttons.
        /// </summary>
        public void OpenTab(string tabName)
        {
            if (MainTabs == null)
            {
                return;
            }

            switch (tabName)
            {
                case "Loja":
                    MainTabs.SelectedIndex = 0;
                    break;

                case "MeusArquivos":
                    MainTabs.SelectedIndex = 1;
                    break;

                case "MinhaBiblioteca":
                    MainTabs.SelectedIndex = 2;
                    break;

                case "Favoritos":
                    MainTabs.SelectedIndex = 3;
                    break;
            }

            RefreshTopNavButtonStates();
        }

        /// <summary>
        /// Flips the favorite flag optimistically before the wishlist call, so the UI reacts at
        /// once. The catch block flips it back on any failure, and does so before checking for an
        /// expired session, so the local state is restored either way.
        /// </summary>
        private async void ToggleFavoriteButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var product = button?.Tag as StoreProductItem;

            if (product == null)
            {
                return;
            }

            if (!HasSessionOrShowLoginMessage())
            {
                return;
            }

            try
            {
                // Toggling first determines which service call runs: a flag that is now true means
                // add, false means remove by VariantId.
                product.IsFavorite = !product.IsFavorite;

                if (product.IsFavorite)
                {
                    await _wishlistService.AddAsync(_currentUserId, _accessToken, product);
                }
                else
                {
                    await _wishlistService.RemoveAsync(_currentUserId, _accessToken, product.VariantId);
                }

                ApplyStoreFilter();
            }
            catch (Exception ex)
            {
                product.IsFavorite = !product.IsFavorite;
                if (TryHandleSessionExpired(ex))
                {
                    return;
                }
                ShowToast("Erro ao atualizar lista de desejos: " + ex.Message, ToastType.Error, 5000);
            }
        }

        /// <summary>
        /// Flips IsInLibrary, then lets SaveOrDeleteUserLibraryItemAsync decide between upsert and
        /// delete from both flags. The store list and library view are refreshed after the try
        /// block, so they also redraw when a non-session error was only toasted.
        /// </summary>
        private async void ToggleLibraryButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var product = button?.Tag as StoreProductItem;

            if (product == null)
            {
                return;
            }

            if (!HasSessionOrShowLoginMessage())
            {
                return;
            }

            product.IsInLibrary = !product.IsInLibrary;

            try
            {
                await SaveOrDeleteUserLibraryItemAsync(product);
                await ReloadLibraryAsync();
            }
            catch (Exception ex)
            {
                if (TryHandleSessionExpired(ex))
                {
                    return;
                }
                ShowToast("Erro ao salvar biblioteca: " + ex.Message, ToastType.Error, 5000);
            }

            ApplyStoreFilter();
            RefreshLibraryUi();
        }

        /// <summary>
        /// Toggles the favorite locally, stamps the item as just used, and persists the timestamp
        /// and then the whole item. ReloadLibraryAsync then replaces the local objects with server
        /// copies, so the UI shows what the server stored.
        /// </summary>
        private async void ToggleLibraryFavoriteButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var item = button?.Tag as UserLibraryItem;

            if (item == null)
            {
                return;
            }

            if (!HasSessionOrShowLoginMessage())
            {
                return;
            }

            try
            {
                item.IsFavorite = !item.IsFavorite;
                item.LastUsedAt = DateTime.Now;

                await _userLibraryService.UpdateItemLastUsedAsync(item.Id, item.LastUsedAt, _accessToken);
                await _userLibraryService.UpsertGenericItemAsync(_currentUserId, _accessToken, item);
                await ReloadLibraryAsync();
            }
            catch (Exception ex)
            {
                if (TryHandleSessionExpired(ex))
                {
                    return;
                }
                ShowToast("Erro ao atualizar favorito: " + ex.Message, ToastType.Error, 5000);
            }
        }

        /// <summary>
        /// Deletes by VariantId, because that is the key the library service deletes on. It then
        /// reloads, so both the store flags and the library list reflect the removal.
        /// </summary>
        private async void RemoveFromLibraryButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var item = button?.Tag as UserLibraryItem;

            if (item == null)
            {
                return;
            }

            if (!HasSessionOrShowLoginMessage())
            {
                return;
            }

            try
            {
                await _userLibraryService.DeleteItemAsync(_currentUserId, _accessToken, item.VariantId);
                await ReloadLibraryAsync();
                ApplyStoreFilter();
                RefreshLibraryUi();
                ShowToast("Item removido da biblioteca.", ToastType.Info, 3500);
            }
            catch (Exception ex)
            {
                if (TryHandleSessionExpired(ex))
                {
                    return;
                }
                ShowToast("Erro ao remover da biblioteca: " + ex.Message, ToastType.Error, 5000);
            }
        }

        /// <summary>
        /// A product row stays on the server while it is either a favorite or in the library. For
        /// example, IsFavorite=true with IsInLibrary=false still upserts with both flags, and only
        /// when both are false is the row deleted.
        /// </summary>
        private async Task SaveOrDeleteUserLibraryItemAsync(StoreProductItem product)
        {
            // Repeats the session check because this method is awaited directly and must not call
            // the service with blank credentials.
            if (string.IsNullOrWhiteSpace(_currentUserId) || string.IsNullOrWhiteSpace(_accessToken))
            {
                ShowToast("Faça login para salvar favoritos e biblioteca.", ToastType.Warning, 5000);
                return;
            }

            if (product.IsFavorite || product.IsInLibrary)
            {
                await _userLibraryService.UpsertItemAsync(
                    _currentUserId,
                    _accessToken,
                    product,
                    product.IsFavorite,
                    product.IsInLibrary
                );
            }
            else
            {
                await _userLibraryService.DeleteItemAsync(
                    _currentUserId,
                    _accessToken,
                    product.VariantId
                );
            }
        }

        /// <summary>
        /// Rebuilds the library list in four passes: hide PRO items without add-in access (counting
        /// them), apply source, category and search filters, sort by the current mode, then bind
        /// and write a status line.
        /// </summary>
        private void RefreshLibraryUi()
        {
            if (UserLibraryList == null)
            {
                return;
            }

            var filtered = new List<UserLibraryItem>();
            int hiddenProCount = 0;

            foreach (var item in _libraryItems)
            {
                if (item == null)
                {
                    continue;
                }

                // Hidden PRO items are skipped before any filter runs, so they never appear in
                // results but are still counted in the "de N" total.
                if (!_hasAddinAccess &&
                    string.Equals(item.SourceType, "pro", StringComparison.OrdinalIgnoreCase))
                {
                    hiddenProCount++;
                    continue;
                }

                bool sourceMatches =
                    _librarySourceFilter == "all" ||
                    string.Equals(item.SourceType, _librarySourceFilter, StringComparison.OrdinalIgnoreCase);

                // A blank UserCategory is treated as "Sem categoria", so that filter button
                // matches items that were never classified.
                string itemCategory = string.IsNullOrWhiteSpace(item.UserCategory)
                    ? "Sem categoria"
                    : item.UserCategory;

                bool categoryMatches =
                    _libraryCategoryFilter == "all" ||
                    string.Equals(itemCategory, _libraryCategoryFilter, StringComparison.OrdinalIgnoreCase);

                // The search is trimmed and lower-cased with the invariant culture. Title and
                // description are matched as substrings, so "port" finds "Porta de madeira".
                string search = _librarySearchText?.Trim().ToLowerInvariant() ?? "";

                string title = (item.Title ?? "").ToLowerInvariant();
                string description = (item.Description ?? "").ToLowerInvariant();

                bool searchMatches =
                    string.IsNullOrWhiteSpace(search) ||
                    title.Contains(search) ||
                    description.Contains(search);

                if (sourceMatches && categoryMatches && searchMatches)
                {
                    filtered.Add(item);
                }
            }

            // Sorting: "za" is reverse title order, "type" orders by SourceType then Title,
            // "recent" puts the newest LastUsedAt first, and any other mode, including "az", falls
            // back to ascending title.
            if (_librarySortMode == "za")
            {
                filtered.Sort((a, b) => string.Compare(b.Title, a.Title, StringComparison.OrdinalIgnoreCase));
            }
            else if (_librarySortMode == "type")
            {
                filtered.Sort((a, b) =>
                {
                    int sourceCompare = string.Compare(a.SourceType, b.SourceType, StringComparison.OrdinalIgnoreCase);

                    if (sourceCompare != 0)
                    {
                        return sourceCompare;
                    }

                    return string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
                });
            }
            else if (_librarySortMode == "recent")
            {
                filtered.Sort((a, b) =>
                {
                    return b.LastUsedAt.CompareTo(a.LastUsedAt);
                });
            }
            else
            {
                filtered.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));
            }

            // Clearing ItemsSource first makes the list drop its old containers before the new
            // list is bound.
            UserLibraryList.ItemsSource = null;
            UserLibraryList.ItemsSource = filtered;

            if (LibraryStatusText != null)
            {
                // Totals use _libraryItems.Count, which includes hidden PRO items. With 10 items
                // of which 3 are hidden PRO and 7 match, the text reads "Itens exibidos: 7 de 10"
                // plus the hidden-items note.
                if (_libraryItems.Count == 0)
                {
                    LibraryStatusText.Text = "Sua biblioteca ainda está vazia.";
                }
                else if (filtered.Count == 0)
                {
                    LibraryStatusText.Text = "Nenhum item encontrado para os filtros atuais.";

                    if (!_hasAddinAccess && hiddenProCount > 0)
                    {
                        LibraryStatusText.Text +=
                            " Alguns itens PRO estão ocultos no plano Grátis.";
                    }
                }
                else
                {
                    if (!_hasAddinAccess && hiddenProCount > 0)
                    {
                        LibraryStatusText.Text =
                            "Itens exibidos: " + filtered.Count + " de " + _libraryItems.Count +
                            " — Alguns itens PRO estão ocultos no plano Grátis.";
                    }
                    else
                    {
                        LibraryStatusText.Text =
                            "Itens exibidos: " + filtered.Count + " de " + _libraryItems.Count;
                    }
                }
            }

            RefreshLibraryFilterButtonStates();
        }

        /// <summary>
        /// Lists library items flagged IsFavorite, applying only the PRO-visibility rule and none
        /// of the library filters. The status text distinguishes having no favorites at all from
        /// having favorites that are all hidden PRO items.
        /// </summary>
        private void RefreshFavoritesUi()
        {
            if (FavoritesList == null)
            {
                return;
            }

            var favoriteItems = new List<UserLibraryItem>();

            int hiddenProFavorites = 0;
            int totalFavorites = 0;

            foreach (var item in _libraryItems)
            {
                if (item == null || !item.IsFavorite)
                {
                    continue;
                }

                // Counted before the PRO check, so totalFavorites includes favorites that are
                // hidden below.
                totalFavorites++;

                if (!_hasAddinAccess &&
                    string.Equals(item.SourceType, "pro", StringComparison.OrdinalIgnoreCase))
                {
                    hiddenProFavorites++;
                    continue;
                }

                favoriteItems.Add(item);
            }

            FavoritesList.ItemsSource = null;
            FavoritesList.ItemsSource = favoriteItems;

            if (FavoritesStatusText != null)
            {
                // Empty list: the message depends on whether favorites exist and how many of them
                // are hidden PRO items. For example, 4 favorites that are all hidden PRO items
                // give the hidden-items message.
                if (favoriteItems.Count == 0)
                {
                    string emptyText;

                    if (totalFavorites == 0)
                    {
                        emptyText = "Você ainda não marcou favoritos.";
                    }
                    else if (!_hasAddinAccess && hiddenProFavorites == totalFavorites)
                    {
                        emptyText = "Alguns favoritos PRO estão ocultos no plano Grátis.";
                    }
                    else
                    {
                        emptyText = "Nenhum favorito encontrado para os filtros atuais.";
                    }

                    if (!_hasAddinAccess && hiddenProFavorites > 0 &&
                        hiddenProFavorites < totalFavorites)
                    {
                        emptyText += " Alguns favoritos PRO estão ocultos no plano Grátis.";
                    }

                    FavoritesStatusText.Text = emptyText;
                    FavoritesStatusText.Visibility = Visibility.Visible;
                }
                else
                {
                    // With visible favorites, the status line appears only to warn that some PRO
                    // favorites are hidden. Otherwise it is collapsed.
                    if (!_hasAddinAccess && hiddenProFavorites > 0)
                    {
                        FavoritesStatusText.Text =
                            "Alguns favoritos PRO estão ocultos no plano Grátis.";

                        FavoritesStatusText.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        FavoritesStatusText.Text = string.Empty;
                        FavoritesStatusText.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        /// <summary>
        /// Initial load run from the Loaded event. It disables the store controls, loads library,
        /// wishlist and category state for the current session, then rebuilds every view. The
        /// finally block re-enables the controls even after a failure.
        /// </summary>
        private async Task LoadStoreProductsAsync()
        {
            try
            {
                SetStoreBusy(true);

                // Starts from an empty catalogue, so the flag-mapping loops in the two state
                // loaders have no products to update.
                _allStoreProducts = new List<StoreProductItem>();

                await LoadUserLibraryStateAsync();
                await LoadWishlistStateAsync();
                await ReloadUserCategoriesAsync();

                ApplyStoreFilter();
                RefreshFavoritesUi();
                RefreshLibraryUi();
                // Runs after ApplyStoreFilter, so the status line ends on the store-unavailable
                // message whatever the filter wrote.
                SetStoreUnavailableMessage();
            }
            catch (Exception ex)
            {
                if (TryHandleSessionExpired(ex))
                {
                    return;
                }
                SetStoreUnavailableMessage();
            }
            finally
            {
                SetStoreBusy(false);
            }
        }

        /// <summary>
        /// Shared status text for the store area. ApplyStoreFilter also uses it when the catalogue
        /// is empty.
        /// </summary>
        private void SetStoreUnavailableMessage()
        {
            if (StoreStatusText != null)
            {
                StoreStatusText.Text =
                    "Loja em atualização. Use a Biblioteca PRO ou acesse os planos pelo site.";
            }
        }

        /// <summary>
        /// Resets every product's favorite flag, then marks those whose VariantId appears in the
        /// wishlist. Without a session it returns before touching any flags.
        /// </summary>
        private async Task LoadWishlistStateAsync()
        {
            if (string.IsNullOrWhiteSpace(_currentUserId) || string.IsNullOrWhiteSpace(_accessToken))
            {
                return;
            }

            var favoriteVariantIds = await _wishlistService.GetWishlistVariantIdsAsync(_currentUserId, _accessToken);

            foreach (var product in _allStoreProducts)
            {
                product.IsFavorite = false;

                // Linear search per product. The break stops at the first matching id.
                foreach (var variantId in favoriteVariantIds)
                {
                    if (product.VariantId == variantId)
                    {
                        product.IsFavorite = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Fetches all library rows, keeps only the IsInLibrary ones in _libraryItems, and copies
        /// both flags onto store products with the same VariantId. Products without a row end with
        /// both flags false.
        /// </summary>
        private async Task LoadUserLibraryStateAsync()
        {
            if (string.IsNullOrWhiteSpace(_currentUserId) || string.IsNullOrWhiteSpace(_accessToken))
            {
                return;
            }

            // Fetches every row the service returns for this user. Rows that are favorite-only
            // still drive the store flags below even though they are left out of _libraryItems.
            var items = await _userLibraryService.GetItemsAsync(
                _currentUserId,
                _accessToken
            );

            _libraryItems.Clear();

            foreach (var item in items)
            {
                if (item.IsInLibrary)
                {
                    _libraryItems.Add(item);
                }
            }

            foreach (var product in _allStoreProducts)
            {
                product.IsFavorite = false;
                product.IsInLibrary = false;

                foreach (var item in items)
                {
                    if (item.VariantId == product.VariantId)
                    {
                        product.IsFavorite = item.IsFavorite;
                        product.IsInLibrary = item.IsInLibrary;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the store list from _allStoreProducts. The wishlist-only filter is applied
        /// first, then a case-insensitive substring search over title and description.
        /// </summary>
        private void ApplyStoreFilter()
        {
            if (StoreProductsList == null)
            {
                return;
            }

            List<StoreProductItem> filtered =
                new List<StoreProductItem>();

            // Reads the search box directly rather than a cached field, so calls from other
            // handlers always use the current text.
            string search =
                StoreSearchTextBox != null && StoreSearchTextBox.Text != null
                    ? StoreSearchTextBox.Text.Trim().ToLowerInvariant()
                    : string.Empty;

            foreach (var product in _allStoreProducts)
            {
                if (_storeWishlistOnly && !product.IsFavorite)
                {
                    continue;
                }

                // A blank search keeps every product that passed the wishlist check.
                if (string.IsNullOrWhiteSpace(search))
                {
                    filtered.Add(product);
                    continue;
                }

                string title = (product.Title ?? "").ToLowerInvariant();
                string description = (product.Description ?? "").ToLowerInvariant();

                if (title.Contains(search) || description.Contains(search))
                {
                    filtered.Add(product);
                }
            }

            StoreProductsList.ItemsSource = null;
            StoreProductsList.ItemsSource = filtered;

            if (StoreStatusText != null)
            {
                // An empty catalogue shows the unavailable message. Otherwise the count reads like
                // "Produtos exibidos: 3 de 12".
                if (_allStoreProducts.Count == 0)
                {
                    SetStoreUnavailableMessage();
                }
                else if (filtered.Count == 0)
                {
                    StoreStatusText.Text =
                        "Nenhum produto encontrado para os filtros atuais.";
                }
                else
                {
                    StoreStatusText.Text =
                        "Produtos exibidos: " + filtered.Count + " de " + _allStoreProducts.Count;
                }
            }

            RefreshStoreFilterButtonStates();
        }

        /// <summary>
        /// Adds a product to the cart. A second click on the same VariantId raises that line's
        /// Quantity by one instead of adding a duplicate line.
        /// </summary>
        private void AddStoreProductButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var product = button?.Tag as StoreProductItem;

            if (product == null)
            {
                return;
            }

            foreach (var item in _cartItems)
            {
                // Lines whose Product is null are skipped, so they can never absorb a quantity.
                if (item.Product != null && item.Product.VariantId == product.VariantId)
                {
                    item.Quantity += 1;
                    RefreshCartUi();
                    return;
                }
            }

            _cartItems.Add(new StoreCartItem
            {
                Product = product,
                Quantity = 1
            });

            RefreshCartUi();
        }

        /// <summary>
        /// Removes the whole line, whatever its quantity.
        /// </summary>
        private void RemoveFromCartButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var item = button?.Tag as StoreCartItem;

            if (item == null)
            {
                return;
            }

            _cartItems.Remove(item);
            RefreshCartUi();
        }

        private void ClearCartButton_Click(object sender, RoutedEventArgs e)
        {
            _cartItems.Clear();
            RefreshCartUi();
        }

        /// <summary>
        /// Checkout only shows an informational toast; no order is created here.
        /// </summary>
        private void CheckoutButton_Click(object sender, RoutedEventArgs e)
        {
            ShowToast(
                "Loja em atualização. Use a Biblioteca PRO ou acesse os planos pelo site.",
                ToastType.Info,
                5000
            );
        }

        /// <summary>
        /// Binds the cart and updates the summary and the two cart buttons. Both buttons are
        /// enabled only while at least one line exists.
        /// </summary>
        private void RefreshCartUi()
        {
            if (CartList != null)
            {
                // _cartItems is the same list instance on every call, so ItemsSource is set to
                // null first to force the list to re-read its contents.
                CartList.ItemsSource = null;
                CartList.ItemsSource = _cartItems;
            }

            if (CartSummaryText != null)
            {
                if (_cartItems.Count == 0)
                {
                    CartSummaryText.Text = "Nenhum item no carrinho.";
                }
                else
                {
                    // Counts lines, not quantities: two units of one product still read "Itens no
                    // carrinho: 1".
                    CartSummaryText.Text = "Itens no carrinho: " + _cartItems.Count;
                }
            }

            if (CheckoutButton != null)
            {
                CheckoutButton.IsEnabled = _cartItems.Count > 0;
            }

            if (ClearCartButton != null)
            {
                ClearCartButton.IsEnabled = _cartItems.Count > 0;
            }
        }

        /// <summary>
        /// Shows the full catalogue again and restyles the two filter buttons.
        /// </summary>
        private void StoreFilterAllButton_Click(object sender, RoutedEventArgs e)
        {
            _storeWishlistOnly = false;
            ApplyStoreFilter();
            RefreshStoreFilterButtonStates();
        }

        /// <summary>
        /// Restricts the store list to products marked as favorites.
        /// </summary>
        private void StoreFilterWishlistButton_Click(object sender, RoutedEventArgs e)
        {
            _storeWishlistOnly = true;
            ApplyStoreFilter();
            RefreshStoreFilterButtonStates();
        }

        /// <summary>
        /// The active filter gets the primary style and the other one the filter style.
        /// </summary>
        private void RefreshStoreFilterButtonStates()
        {
            SetButtonStyle(StoreFilterAllButton, !_storeWishlistOnly);
            SetButtonStyle(StoreFilterWishlistButton, _storeWishlistOnly);
        }

        /// <summary>
        /// Refilters on every keystroke. ApplyStoreFilter reads the box text itself.
        /// </summary>
        private void StoreSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyStoreFilter();
        }

        /// <summary>
        /// Asks the main panel to reload all library data while the store controls are disabled.
        /// Success leaves the unavailable message in the status line and shows a success toast.
        /// </summary>
        private async void RefreshStoreButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SetStoreBusy(true);

                if (StoreStatusText != null)
                {
                    StoreStatusText.Text = "Atualizando dados...";
                }

                if (_mainPanel != null)
                {
                    await _mainPanel.RefreshAllLibraryDataAsync();
                }

                SetStoreUnavailableMessage();

                ShowToast(
                    "Biblioteca PRO e produtos comprados atualizados com sucesso.",
                    ToastType.Info,
                    3500
                );
            }
            catch (Exception ex)
            {
                // The error text is written before the session check, so it also stays visible
                // when the session expired.
                if (StoreStatusText != null)
                {
                    StoreStatusText.Text = "Erro ao atualizar.";
                }
                if (TryHandleSessionExpired(ex))
                {
                    return;
                }
                ShowToast("Erro ao atualizar dados: " + ex.Message, ToastType.Error, 5000);
            }
            finally
            {
                SetStoreBusy(false);
            }
        }

        /// <summary>
        /// Enables or disables the store controls as a group. The checkout and clear buttons
        /// additionally require a non-empty cart, and the status line is overwritten only when
        /// entering the busy state, so callers set their own text afterwards.
        /// </summary>
        private void SetStoreBusy(bool isBusy)
        {
            if (RefreshStoreButton != null)
            {
                RefreshStoreButton.IsEnabled = !isBusy;
            }

            if (StoreProductsList != null)
            {
                StoreProductsList.IsEnabled = !isBusy;
            }

            if (StoreSearchTextBox != null)
            {
                StoreSearchTextBox.IsEnabled = !isBusy;
            }

            if (CartList != null)
            {
                CartList.IsEnabled = !isBusy;
            }

            if (CheckoutButton != null)
            {
                CheckoutButton.IsEnabled = !isBusy && _cartItems.Count > 0;
            }

            if (ClearCartButton != null)
            {
                ClearCartButton.IsEnabled = !isBusy && _cartItems.Count > 0;
            }

            if (StoreStatusText != null && isBusy)
            {
                StoreStatusText.Text = "Carregando...";
            }
        }

        /// <summary>
        /// Top navigation buttons map to the OpenTab keys of tabs 0–3.
        /// </summary>
        private void StoreTabButton_Click(object sender, RoutedEventArgs e)
        {
            OpenTab("Loja");
        }

        private void FilesTabButton_Click(object sender, RoutedEventArgs e)
        {
            OpenTab("MeusArquivos");
        }

        private void LibraryTabButton_Click(object sender, RoutedEventArgs e)
        {
            OpenTab("MinhaBiblioteca");
        }

        private void FavoritesTabButton_Click(object sender, RoutedEventArgs e)
        {
            OpenTab("Favoritos");
        }

        /// <summary>
        /// Downloads a purchased product unless the local index already has a file for the same
        /// VariantId whose version is at least the product's. Progress updates the row, success
        /// records the path and version in the index, and the three catch branches cover
        /// cancellation, expired session, download limit and other errors.
        /// </summary>
        private async void DownloadPurchasedStoreButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var product = button?.Tag as StorePurchasedFileItem;

            if (product == null)
            {
                return;
            }

            if (!HasSessionOrShowLoginMessage())
            {
                return;
            }

            try
            {
                product.IsBusy = true;
                product.DownloadProgress = 0;
                product.DownloadStatus = "Verificando arquivo local...";
                RefreshPurchasedStoreUi();

                // The index is keyed by VariantId. A new service instance per click reads the
                // stored state each time.
                var indexService = new LocalDownloadIndexService();
                var existing = indexService.Get(product.VariantId);

                // The local copy is reused only when the path is set, the file still exists, and
                // its version is not older. For example, local v3 against product v2 is reused,
                // while local v1 against v2 triggers a download.
                if (existing != null &&
                    !string.IsNullOrWhiteSpace(existing.LocalPath) &&
                    File.Exists(existing.LocalPath) &&
                    existing.VersionNumber >= product.VersionNumber)
                {
                    product.DownloadProgress = 100;
                    product.DownloadStatus = "Arquivo local já disponível.";
                    product.IsBusy = false;
                    RefreshPurchasedStoreUi();
                    // Fire-and-forget reset of progress and status about 4 seconds later. The
                    // discard assignment marks the task as intentionally not awaited.
                    _ = ClearProgressAfterDelayAsync(product);
                    ShowToast("Arquivo local já disponível.", ToastType.Info, 3500);
                    return;
                }

                product.DownloadStatus = "Baixando... 0%";
                // A fresh token source per download. CancelDownloadFromSender finds it on the item
                // through the button Tag or DataContext.
                product.DownloadCancellation = new CancellationTokenSource();
                RefreshPurchasedStoreUi();

                string localPath = await _storeDownloadsService.DownloadPurchasedProductAsync(
                    product,
                    _currentUserId,
                    _accessToken,
                    (percent) =>
                    {
                        // The service may report progress from a background thread, so row updates
                        // are marshalled to the UI thread.
                        Dispatcher.Invoke(() =>
                        {
                            product.DownloadProgress = percent;
                            product.DownloadStatus = "Baixando... " + percent + "%";
                            RefreshPurchasedStoreUi();
                        });
                    },
                    product.DownloadCancellation.Token
                );

                // Records the version that was downloaded, so the next click can skip the
                // download.
                indexService.Save(product.VariantId, new DownloadIndexEntry
                {
                    LocalPath = localPath,
                    VersionNumber = product.VersionNumber,
                    DownloadedAt = DateTime.UtcNow
                });

                // A successful download clears any earlier "needs new link" state set by the limit
                // branch.
                product.NeedsNewLink = false;
                product.DownloadStatus = "Download concluído.";
                product.DownloadProgress = 100;
                product.IsBusy = false;
                product.DownloadCancellation = null;
                RefreshPurchasedStoreUi();
                _ = ClearProgressAfterDelayAsync(product);

                ShowToast("Download concluído com sucesso.", ToastType.Success, 3500);
            }
            catch (OperationCanceledException)
            {
                product.IsBusy = false;
                product.DownloadProgress = 0;
                product.DownloadStatus = "Download cancelado.";
                product.DownloadCancellation = null;
                RefreshPurchasedStoreUi();
                _ = ClearProgressAfterDelayAsync(product);
                ShowToast("Download cancelado.", ToastType.Info, 3500);
            }
            catch (Exception ex)
            {
                product.IsBusy = false;
                product.DownloadCancellation = null;
                if (TryHandleSessionExpired(ex))
                {
                    product.DownloadStatus = "Sessão expirada.";
                    RefreshPurchasedStoreUi();
                    return;
                }

                // The service decides from the message text whether the per-link download limit
                // was hit. In that case the row switches to offering a new link instead of showing
                // an error.
                if (_storeDownloadsService.IsLimitReached(ex.Message))
                {
                    product.NeedsNewLink = true;
                    product.DownloadStatus = "Limite atingido. Gere novo link.";
                    RefreshPurchasedStoreUi();
                    ShowToast("Limite atingido. Gere um novo link.", ToastType.Info, 3500);
                    return;
                }

                product.DownloadStatus = "Erro no download.";
                RefreshPurchasedStoreUi();
                ShowToast("Falha no download: " + ex.Message, ToastType.Error, 5000);
            }
        }

        /// <summary>
        /// Requests a fresh download link for a purchased product through the store service. On
        /// success it clears NeedsNewLink so the download button can be used again.
        /// </summary>
        private async void RenewPurchasedStoreButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var product = button?.Tag as StorePurchasedFileItem;

            if (product == null)
            {
                return;
            }

            if (!HasSessionOrShowLoginMessage())
            {
                return;
            }

            try
            {
                product.IsBusy = true;
                product.DownloadProgress = 0;
                product.DownloadStatus = "Gerando novo link...";
                RefreshPurchasedStoreUi();

                await _storeDownloadsService.RenewPurchasedProductTokenAsync(
                    product,
                    _currentUserId,
                    _accessToken
                );

                product.NeedsNewLink = false;
                product.DownloadStatus = "Novo link gerado. Pronto para uso.";
                product.DownloadProgress = 100;
                product.IsBusy = false;
                RefreshPurchasedStoreUi();
                _ = ClearProgressAfterDelayAsync(product);

                ShowToast("Novo link gerado com sucesso.", ToastType.Info, 3500);
            }
            catch (Exception ex)
            {
                product.IsBusy = false;
                if (TryHandleSessionExpired(ex))
                {
                    product.DownloadStatus = "Sessão expirada.";
                    RefreshPurchasedStoreUi();
                    return;
                }
                product.DownloadStatus = "Erro ao gerar novo link.";
                RefreshPurchasedStoreUi();
                ShowToast("Erro ao gerar novo link: " + ex.Message, ToastType.Error, 5000);
            }
        }

        /// <summary>
        /// Gets a purchased product into a usable local file (reusing the indexed copy under the
        /// same version rule as downloading), resolves it to one family file, and queues it for
        /// insertion. Three expected outcomes, recognised by message text, only change the row
        /// status without an error toast.
        /// </summary>
        private async void InsertPurchasedStoreButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var product = button?.Tag as StorePurchasedFileItem;

            if (product == null)
            {
                return;
            }

            if (!HasSessionOrShowLoginMessage())
            {
                return;
            }

            try
            {
                product.IsBusy = true;
                product.DownloadProgress = 0;
                product.DownloadStatus = "Preparando inserção...";
                RefreshPurchasedStoreUi();

                var indexService = new LocalDownloadIndexService();
                var existing = indexService.Get(product.VariantId);

                string localPath = null;

                // Same reuse rule as DownloadPurchasedStoreButton_Click: the path exists and the
                // local version is at least the product's.
                if (existing != null &&
                    !string.IsNullOrWhiteSpace(existing.LocalPath) &&
                    File.Exists(existing.LocalPath) &&
                    existing.VersionNumber >= product.VersionNumber)
                {
                    localPath = existing.LocalPath;
                    product.DownloadProgress = 100;
                    product.DownloadStatus = "Arquivo local encontrado.";
                    RefreshPurchasedStoreUi();
                }
                else
                {
                    product.DownloadStatus = "Baixando para inserir... 0%";
                    product.DownloadProgress = 0;
                    product.DownloadCancellation = new CancellationTokenSource();
                    RefreshPurchasedStoreUi();

                    localPath = await _storeDownloadsService.DownloadPurchasedProductAsync(
                        product,
                        _currentUserId,
                        _accessToken,
                        (percent) =>
                        {
                            Dispatcher.Invoke(() =>
                            {
                                product.DownloadProgress = percent;
                                product.DownloadStatus = "Baixando para inserir... " + percent + "%";
                                RefreshPurchasedStoreUi();
                            });
                        },
                        product.DownloadCancellation.Token
                    );

                    // The token source is dropped after the await. If the download throws, the
                    // catch blocks clear it instead.
                    product.DownloadCancellation = null;

                    indexService.Save(product.VariantId, new DownloadIndexEntry
                    {
                        LocalPath = localPath,
                        VersionNumber = product.VersionNumber,
                        DownloadedAt = DateTime.UtcNow
                    });
                }

                product.DownloadStatus = "Preparando arquivo...";
                product.DownloadProgress = 100;
                RefreshPurchasedStoreUi();

                // A .zip is extracted here and may open a selection dialog when it contains
                // several families, so this can wait on the user.
                string fileForInsertion = await ResolveFileForInsertionAsync(localPath);

                product.DownloadStatus = "Inserindo no Revit...";
                RefreshPurchasedStoreUi();

                // Checked before the request is stored. Without the handler and event nothing
                // would ever pick the request up.
                if (App.FamilyLoadHandler == null || App.FamilyLoadExternalEvent == null)
                {
                    product.IsBusy = false;
                    product.DownloadStatus = "Erro na infraestrutura.";
                    RefreshPurchasedStoreUi();
                    ShowToast(
                        "Infraestrutura de inserção não inicializada.",
                        ToastType.Error,
                        5000
                    );
                    return;
                }

                // The request is stored on the handler before Raise, so the handler finds the file
                // path and title when the raised event is serviced.
                App.FamilyLoadHandler.PendingRequest = new RevitInsertRequest
                {
                    FilePath = fileForInsertion,
                    FileTitle = product.Title
                };

                App.FamilyLoadExternalEvent.Raise();

                product.DownloadStatus = "Comando de inserção iniciado.";
                product.DownloadProgress = 100;
                product.IsBusy = false;
                RefreshPurchasedStoreUi();
                _ = ClearProgressAfterDelayAsync(product);

                ShowToast(
                    "Comando de inserção iniciado.",
                    ToastType.Info,
                    3500
                );
            }
            catch (OperationCanceledException)
            {
                product.IsBusy = false;
                product.DownloadProgress = 0;
                product.DownloadStatus = "Download cancelado.";
                product.DownloadCancellation = null;
                RefreshPurchasedStoreUi();
                _ = ClearProgressAfterDelayAsync(product);
                ShowToast("Download cancelado.", ToastType.Info, 3500);
            }
            catch (Exception ex)
            {
                product.IsBusy = false;
                product.DownloadProgress = 0;
                product.DownloadCancellation = null;
                if (TryHandleSessionExpired(ex))
                {
                    product.DownloadStatus = "Sessão expirada.";
                    RefreshPurchasedStoreUi();
                    return;
                }
                // These texts match the exceptions thrown by ResolveFileForInsertionAsync, and
                // possibly by the extraction service, and are turned into friendlier row statuses.
                string message = ex.Message ?? "";

                bool userCancelled = message.Contains("Seleção cancelada pelo usuário");
                bool unsupportedFormat = message.Contains("Formato não suportado");
                bool noFamiliesFound = message.Contains("Nenhum arquivo .rfa encontrado") ||
                                       message.Contains("Nenhum .rfa encontrado");

                if (userCancelled)
                {
                    product.DownloadStatus = "Inserção cancelada.";
                }
                else if (unsupportedFormat)
                {
                    product.DownloadStatus = "Arquivo não compatível para inserção.";
                }
                else if (noFamiliesFound)
                {
                    product.DownloadStatus = "Nenhuma família Revit encontrada no pacote.";
                }
                else
                {
                    product.DownloadStatus = "Erro ao inserir.";
                }

                RefreshPurchasedStoreUi();
                // Keeps the status visible for 3.5 seconds before clearing it. Because this
                // handler is async void, the rest of the UI stays responsive during the wait.
                await Task.Delay(3500);
                product.DownloadStatus = null;
                RefreshPurchasedStoreUi();

                // Only unexpected errors get a toast. A cancelled selection, an unsupported format
                // or an empty package are reported through the row status alone.
                if (!userCancelled && !unsupportedFormat && !noFamiliesFound)
                {
                    ShowToast("Erro ao inserir arquivo: " + ex.Message, ToastType.Error, 5000);
                }
            }
        }

        /// <summary>
        /// Turns a downloaded path into one .rfa path. An .rfa is returned as is, a .zip is
        /// extracted off the UI thread and searched for .rfa files, and anything else throws. The
        /// exception texts here are the ones the insert handlers match on.
        /// </summary>
        private async Task<string> ResolveFileForInsertionAsync(string localPath)
        {
            if (string.IsNullOrWhiteSpace(localPath))
            {
                throw new Exception("Arquivo inválido.");
            }

            string ext = Path.GetExtension(localPath);

            // The extension check ignores case, so "Porta.RFA" is accepted as a family file.
            if (ext.Equals(".rfa", StringComparison.OrdinalIgnoreCase))
            {
                return localPath;
            }

            if (ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // Extraction and search run on the thread pool. The awaits resume on the calling
                // context, so the dialog below opens on the UI thread.
                string folder = await Task.Run(() =>
                {
                    return _zipService.ExtractZipToFolder(localPath);
                });

                var rfaFiles = await Task.Run(() =>
                {
                    return _zipService.FindRfaFiles(folder);
                });

                if (rfaFiles == null || rfaFiles.Count == 0)
                {
                    throw new Exception("Nenhum .rfa encontrado no ZIP.");
                }

                // A single family is chosen automatically. Only packages with two or more .rfa
                // files ask the user.
                if (rfaFiles.Count == 1)
                {
                    return rfaFiles[0];
                }

                var selectionWindow = new ZipFamilySelectionWindow(rfaFiles)
                {
                    Owner = this
                };

                bool? selected = selectionWindow.ShowDialog();

                // Closing the dialog without confirming, or confirming with no file, is reported
                // as a cancelled selection, which callers handle silently.
                if (selected != true || string.IsNullOrWhiteSpace(selectionWindow.SelectedFile))
                {
                    throw new Exception("Seleção cancelada pelo usuário.");
                }

                return selectionWindow.SelectedFile;
            }

            throw new Exception("Formato não suportado para inserção.");
        }

        /// <summary>
        /// Downloads a PRO file for add-in subscribers. The file is skipped when a file already
        /// exists at the expected local path; unlike purchased products, no version is compared.
        /// </summary>
        private async void DownloadFileButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var file = button?.Tag as ProFileItem;

            if (file == null)
            {
                return;
            }

            if (!EnsureAddinAccessOrShowUpgrade())
            {
                return;
            }

            try
            {
                file.IsBusy = true;
                file.DownloadProgress = 0;
                file.DownloadStatus = "Verificando arquivo local...";
                RefreshProFilesUi();

                var expectedPath = BuildExpectedLocalPath(file);

                if (File.Exists(expectedPath))
                {
                    file.DownloadProgress = 100;
                    file.DownloadStatus = "Arquivo local já disponível.";
                    file.IsBusy = false;
                    RefreshProFilesUi();
                    _ = ClearProgressAfterDelayAsync(file);
                    ShowToast("Arquivo local já disponível.", ToastType.Info, 3500);
                    return;
                }

                file.DownloadStatus = "Baixando... 0%";
                RefreshProFilesUi();

                // The token source and the IsDownloadCancelable flag are set together, and
                // CancelDownloadFromSender requires both before it cancels.
                file.DownloadCancellation = new CancellationTokenSource();
                file.IsDownloadCancelable = true;
                RefreshProFilesUi();

                // The inner finally clears the cancel state whether the download succeeds, is
                // cancelled or fails, before the outer handlers run.
                try
                {
                    await _downloadService.DownloadFileAsync(
                        file,
                        _accessToken,
                        (percent) =>
                        {
                            Dispatcher.Invoke(() =>
                            {
                                file.DownloadProgress = percent;
                                file.DownloadStatus = "Baixando... " + percent + "%";
                                RefreshProFilesUi();
                            });
                        },
                        file.DownloadCancellation.Token
                    );
                }
                finally
                {
                    file.IsDownloadCancelable = false;
                    file.DownloadCancellation = null;
                }

                file.DownloadStatus = "Download concluído.";
                file.DownloadProgress = 100;
                file.IsBusy = false;
                RefreshProFilesUi();
                _ = ClearProgressAfterDelayAsync(file);
                ShowToast("Download concluído com sucesso.", ToastType.Success, 3500);
            }
            catch (OperationCanceledException)
            {
                file.IsBusy = false;
                file.DownloadProgress = 0;
                file.DownloadStatus = "Download cancelado.";
                file.IsDownloadCancelable = false;
                file.DownloadCancellation = null;

                RefreshProFilesUi();
                _ = ClearProgressAfterDelayAsync(file);
                ShowToast("Download cancelado.", ToastType.Info, 3500);
            }
            catch (Exception ex)
            {
                file.IsBusy = false;
                file.IsDownloadCancelable = false;
                file.DownloadCancellation = null;
                if (TryHandleSessionExpired(ex))
                {
                    file.DownloadStatus = "Sessão expirada.";
                    RefreshProFilesUi();
                    return;
                }

                // The PRO download service judges the download limit from the message text. In
                // that case the row switches to offering a new link.
                if (_downloadService.IsDownloadLimitExceeded(ex.Message))
                {
                    file.NeedsNewLink = true;
                    file.DownloadStatus = "Limite atingido. Gere novo link.";
                    RefreshProFilesUi();
                    ShowToast("Limite atingido. Gere um novo link.", ToastType.Info, 3500);
                    return;
                }

                file.DownloadStatus = "Erro no download.";
                RefreshProFilesUi();
                ShowToast("Falha no download: " + ex.Message, ToastType.Error, 5000);
            }
        }

        /// <summary>
        /// PRO counterpart of InsertPurchasedStoreButton_Click. It uses the expected local path
        /// when that file exists, otherwise downloads, then resolves and queues the family for
        /// insertion.
        /// </summary>
        private async void InsertFileButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var file = button?.Tag as ProFileItem;

            if (file == null)
            {
                return;
            }

            if (!EnsureAddinAccessOrShowUpgrade())
            {
                return;
            }

            try
            {
                file.IsBusy = true;
                file.DownloadProgress = 0;
                file.DownloadStatus = "Preparando inserção...";
                RefreshProFilesUi();

                string localPath = BuildExpectedLocalPath(file);

                if (!File.Exists(localPath))
                {
                    file.DownloadStatus = "Baixando para inserir... 0%";
                    RefreshProFilesUi();

                    file.DownloadCancellation = new CancellationTokenSource();
                    file.IsDownloadCancelable = true;
                    RefreshProFilesUi();

                    try
                    {
                        // The path returned by the service replaces the expected one, so insertion
                        // uses wherever the file was actually written.
                        localPath = await _downloadService.DownloadFileAsync(
                            file,
                            _accessToken,
                            (percent) =>
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    file.DownloadProgress = percent;
                                    file.DownloadStatus = "Baixando para inserir... " + percent + "%";
                                    RefreshProFilesUi();
                                });
                            },
                            file.DownloadCancellation.Token
                        );
                    }
                    finally
                    {
                        file.IsDownloadCancelable = false;
                        file.DownloadCancellation = null;
                    }
                }
                else
                {
                    file.DownloadProgress = 100;
                    file.DownloadStatus = "Arquivo local encontrado.";
                    RefreshProFilesUi();
                }

                file.DownloadStatus = "Preparando arquivo...";
                RefreshProFilesUi();

                string fileForInsertion = await ResolveFileForInsertionAsync(localPath);

                file.DownloadStatus = "Inserindo no Revit...";
                RefreshProFilesUi();

                if (App.FamilyLoadHandler == null || App.FamilyLoadExternalEvent == null)
                {
                    file.IsBusy = false;
                    file.DownloadStatus = "Erro na infraestrutura.";
                    RefreshProFilesUi();
                    ShowToast(
                        "Infraestrutura de inserção não inicializada.",
                        ToastType.Error,
                        5000
                    );
                    return;
                }

                App.FamilyLoadHandler.PendingRequest = new RevitInsertRequest
                {
                    FilePath = fileForInsertion,
                    FileTitle = file.title
                };

                App.FamilyLoadExternalEvent.Raise();

                file.DownloadStatus = "Comando de inserção iniciado.";
                file.DownloadProgress = 100;
                file.IsBusy = false;
                RefreshProFilesUi();
                _ = ClearProgressAfterDelayAsync(file);

                ShowToast(
                    "Comando de inserção iniciado.",
                    ToastType.Info,
                    3500
                );
            }
            catch (OperationCanceledException)
            {
                file.IsBusy = false;
                file.DownloadProgress = 0;
                file.DownloadStatus = "Download cancelado.";
                file.IsDownloadCancelable = false;
                file.DownloadCancellation = null;

                RefreshProFilesUi();
                // Also refreshes the purchased list, although this handler changes only the PRO
                // row.
                RefreshPurchasedStoreUi();
                _ = ClearProgressAfterDelayAsync(file);
                ShowToast("Download cancelado.", ToastType.Info, 3500);
            }
            catch (Exception ex)
            {
                file.IsBusy = false;
                file.DownloadProgress = 0;
                file.IsDownloadCancelable = false;
                file.DownloadCancellation = null;
                if (TryHandleSessionExpired(ex))
                {
                    file.DownloadStatus = "Sessão expirada.";
                    RefreshProFilesUi();
                    RefreshPurchasedStoreUi();
                    return;
                }

                string message = ex.Message ?? "";

                bool userCancelled =
                    message.Contains("Seleção cancelada pelo usuário");

                bool unsupportedFormat =
                    message.Contains("Formato não suportado");

                bool noFamiliesFound =
                    message.Contains("Nenhum arquivo .rfa encontrado") ||
                    message.Contains("Nenhum .rfa encontrado");

                if (userCancelled)
                {
                    file.DownloadStatus = "Inserção cancelada.";
                }
                else if (unsupportedFormat)
                {
                    file.DownloadStatus = "Arquivo não compatível para inserção.";
                }
                else if (noFamiliesFound)
                {
                    file.DownloadStatus = "Nenhuma família Revit encontrada no pacote.";
                }
                else
                {
                    file.DownloadStatus = "Erro ao inserir.";
                }

                RefreshProFilesUi();
                RefreshPurchasedStoreUi();
                await Task.Delay(3500);
                file.DownloadStatus = null;
                RefreshProFilesUi();
                RefreshPurchasedStoreUi();

                // As in the purchased flow, only errors other than a cancelled selection, an
                // unsupported format or an empty package produce a toast.
                if (!userCancelled)
                {
                    if (!unsupportedFormat && !noFamiliesFound)
                    {
                        ShowToast("Erro ao inserir arquivo: " + ex.Message, ToastType.Error, 5000);
                    }
                }
            }
        }

        /// <summary>
        /// Click route for the cancel button. Both routes share CancelDownloadFromSender.
        /// </summary>
        private void CancelDownloadButton_Click(object sender, RoutedEventArgs e)
        {
            CancelDownloadFromSender(sender);
        }

        /// <summary>
        /// Cancels on mouse press during the preview (tunnelling) phase. Marking the event handled
        /// stops it from continuing to the button and its containers.
        /// </summary>
        private void CancelDownloadButton_PreviewMouseLeftButtonDown(
            object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            CancelDownloadFromSender(sender);
            e.Handled = true;
        }

        /// <summary>
        /// Works out which kind of row the cancel button belongs to and cancels that row's token.
        /// The Tag is used when set, otherwise the DataContext. A toast appears only when the
        /// target is none of the three row types.
        /// </summary>
        private void CancelDownloadFromSender(object sender)
        {
            var button = sender as Button;
            object tag = button?.Tag;
            
            if (tag == null && button != null)
            {
                tag = button.DataContext;
            }

            var proFile = tag as ProFileItem;

            if (proFile != null)
            {
                // The cancelable flag is cleared before Cancel, so a second press during
                // cancellation finds nothing to cancel.
                if (proFile.DownloadCancellation != null && proFile.IsDownloadCancelable)
                {
                    proFile.DownloadStatus = "Cancelando download...";
                    proFile.IsDownloadCancelable = false;
                    proFile.DownloadCancellation.Cancel();
                    RefreshProFilesUi();
                }
                return;
            }

            var libraryItem = tag as UserLibraryItem;

            if (libraryItem != null)
            {
                if (libraryItem.DownloadCancellation != null && libraryItem.IsDownloadCancelable)
                {
                    libraryItem.DownloadStatus = "Cancelando download...";
                    libraryItem.IsDownloadCancelable = false;
                    libraryItem.DownloadCancellation.Cancel();
                    RefreshLibraryUi();
                    RefreshFavoritesUi();
                }
                return;
            }

            var purchasedItem = tag as StorePurchasedFileItem;

            if (purchasedItem != null)
            {
                if (purchasedItem.DownloadCancellation != null && purchasedItem.CanCancelDownload)
                {
                    // The item's reference is cleared before Cancel runs, so this branch cancels a
                    // given token only once. The local variable keeps the token reachable for the
                    // Cancel call.
                    var cts = purchasedItem.DownloadCancellation;
                    purchasedItem.DownloadStatus = "Cancelando download...";
                    purchasedItem.DownloadCancellation = null;
                    cts.Cancel();
                    RefreshPurchasedStoreUi();
                }
                return;
            }
            ShowToast("Nenhum download em andamento para cancelar.", ToastType.Info, 3500);
        }

        /// <summary>
        /// Builds the path where a PRO file is expected to live: the configured library folder plus
        /// a sanitized title. For example, title "Kit Portas" with s3_key "pacotes/kit.zip" gives
        /// "&lt;pasta&gt;\Kit Portas.zip", and a blank title with no key extension gives
        /// "arquivo.zip".
        /// </summary>
        private string BuildExpectedLocalPath(ProFileItem file)
        {
            string targetFolder = PluginSettingsStore.GetLibraryPathOrDefault();

            string fileName = !string.IsNullOrWhiteSpace(file.title)
                ? file.title.Trim()
                : "arquivo";

            string extension = Path.GetExtension(fileName);

            // When the title has no extension, the storage key's extension is used, and ".zip" is
            // the final fallback.
            if (string.IsNullOrWhiteSpace(extension) && !string.IsNullOrWhiteSpace(file.s3_key))
            {
                extension = Path.GetExtension(file.s3_key);
            }

            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".zip";
            }

            string nameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);

            // Every character that is invalid in a file name becomes '_' in the name part. The
            // extension is appended afterwards without this replacement.
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                nameWithoutExtension = nameWithoutExtension.Replace(
                    invalidChar.ToString(),
                    "_"
                );
            }

            string safeFileName = nameWithoutExtension + extension;

            return Path.Combine(targetFolder, safeFileName);
        }

        /// <summary>
        /// Renews the download link of a PRO file. It requires both add-in access and a session,
        /// then clears NeedsNewLink on success.
        /// </summary>
        private async void RenewProFileButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var file = button?.Tag as ProFileItem;

            if (file == null)
            {
                return;
            }

            if (!EnsureAddinAccessOrShowUpgrade())
            {
                return;
            }

            if (!HasSessionOrShowLoginMessage())
            {
                return;
            }

            try
            {
                file.IsBusy = true;
                file.DownloadProgress = 0;
                file.DownloadStatus = "Gerando novo link...";
                RefreshProFilesUi();

                await _downloadService.RenewLinkAsync(file, _accessToken);

                file.NeedsNewLink = false;
                file.DownloadStatus = "Novo link gerado. Pronto para uso.";
                file.DownloadProgress = 100;
                file.IsBusy = false;
                RefreshProFilesUi();
                _ = ClearProgressAfterDelayAsync(file);

                ShowToast("Novo link gerado com sucesso.", ToastType.Info, 3500);
            }
            catch (Exception ex)
            {
                file.IsBusy = false;
                if (TryHandleSessionExpired(ex))
                {
                    file.DownloadStatus = "Sessão expirada.";
                    RefreshProFilesUi();
                    return;
                }
                file.DownloadStatus = "Erro ao renovar link.";
                RefreshProFilesUi();
                ShowToast("Falha ao gerar novo link: " + ex.Message, ToastType.Error, 5000);
            }
        }

        /// <summary>
        /// Despite the toggle name, this always adds the PRO file to the library. It reuses the
        /// existing row for "pro_" + id when present, so that row's favorite flag and category
        /// survive, and otherwise creates one.
        /// </summary>
        private async void ToggleProLibraryButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var file = button?.Tag as ProFileItem;

            if (file == null)
            {
                return;
            }

            if (!EnsureAddinAccessOrShowUpgrade())
            {
                return;
            }

            try
            {
                // The "pro_" prefix gives PRO files their own variant ids.
                // FindProFileByLibraryItem and IsProFileInLibrary rebuild the same key.
                string variantId = "pro_" + file.id;

                var existingLibraryItem = FindLibraryItemByVariantId(variantId);

                var generic = existingLibraryItem ?? new UserLibraryItem
                {
                    UserId = _currentUserId,
                    ProductId = file.id,
                    VariantId = variantId,
                    SourceType = "pro",
                    SourceReferenceId = file.reference_id,
                    IsFavorite = false,
                    UserCategory = GetCurrentLibraryCategoryOrDefault()
                };

                // Title, description and image are refreshed from the current PRO data, even on an
                // existing row.
                generic.Title = file.title;
                generic.Description = file.description;
                generic.ImageUrl = file.image_url;
                generic.IsInLibrary = true;

                // New rows go into the category currently filtered. For example, filter "Janelas"
                // files the item there, while "all" gives "Sem categoria".
                if (existingLibraryItem == null)
                {
                    generic.UserCategory = GetCurrentLibraryCategoryOrDefault();
                }

                await _userLibraryService.UpsertGenericItemAsync(_currentUserId, _accessToken, generic);

                await ReloadLibraryAsync();
                RefreshLibraryUi();
                RefreshFavoritesUi();

                ShowToast("Arquivo PRO adicionado à biblioteca.", ToastType.Info, 3500);
            }
            catch (Exception ex)
            {
                if (TryHandleSessionExpired(ex))
                {
                    return;
                }
                ShowToast("Erro ao adicionar arquivo PRO à biblioteca: " + ex.Message, ToastType.Error, 5000);
            }
        }

        /// <summary>
        /// Clears progress and status after the delay, but only for a PRO or purchased row that is
        /// no longer busy, so an operation started in the meantime keeps its display. Other object
        /// types are ignored.
        /// </summary>
        private async Task ClearProgressAfterDelayAsync(object item, int delayMilliseconds = 4000)
        {
            await Task.Delay(delayMilliseconds);

            Dispatcher.Invoke(() =>
            {
                var proFile = item as ProFileItem;
                if (proFile != null && !proFile.IsBusy)
                {
                    proFile.DownloadProgress = 0;
                    proFile.DownloadStatus = "";
                    RefreshProFilesUi();
                    return;
                }

                var purchasedFile = item as StorePurchasedFileItem;
                if (purchasedFile != null && !purchasedFile.IsBusy)
                {
                    purchasedFile.DownloadProgress = 0;
                    purchasedFile.DownloadStatus = "";
                    RefreshPurchasedStoreUi();
                    return;
                }
            });
        }
        /// <summary>
        /// Adds a purchased product to the library under the "purchased_" + ProductId variant,
        /// reusing the existing row when present. The row's description holds the product's price
        /// text.
        /// </summary>
        private async void TogglePurchasedLibraryButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var file = button?.Tag as StorePurchasedFileItem;

            if (file == null)
            {
                return;
            }

            if (!HasSessionOrShowLoginMessage())
            {
                return;
            }

            try
            {
                string variantId = "purchased_" + file.ProductId;

                var existingLibraryItem = FindLibraryItemByVariantId(variantId);

                var generic = existingLibraryItem ?? new UserLibraryItem
                {
                    UserId = _currentUserId,
                    ProductId = file.ProductId,
                    VariantId = variantId,
                    SourceType = "purchased",
                    SourceReferenceId = file.ProductId,
                    IsFavorite = false,
                    UserCategory = GetCurrentLibraryCategoryOrDefault()
                };

                generic.Title = file.Title;
                generic.Description = file.PriceText;
                generic.ImageUrl = file.ImageUrl;
                generic.IsInLibrary = true;

                if (existingLibraryItem == null)
                {
                    generic.UserCategory = GetCurrentLibraryCategoryOrDefault();
                }

                await _userLibraryService.UpsertGenericItemAsync(_currentUserId, _accessToken, generic);

                await ReloadLibraryAsync();
                RefreshLibraryUi();
                RefreshFavoritesUi();

                ShowToast("Produto comprado adicionado à biblioteca.", ToastType.Info, 3500);
            }
            catch (Exception ex)
            {
                if (TryHandleSessionExpired(ex))
                {
                    return;
                }
                ShowToast("Erro ao adicionar produto à biblioteca: " + ex.Message, ToastType.Error, 5000);
            }
        }

        /// <summary>
        /// Reloads library rows from the server and keeps the IsInLibrary ones. It reapplies batch
        /// selection by id and recomputes the in-library flags of PRO and purchased files before
        /// refreshing the four dependent views. Without a session it returns and changes nothing.
        /// </summary>
        private async Task ReloadLibraryAsync()
        {
            if (string.IsNullOrWhiteSpace(_currentUserId) || string.IsNullOrWhiteSpace(_accessToken))
            {
                return;
            }

            var items = await _userLibraryService.GetItemsAsync(
                _currentUserId,
                _accessToken
            );

            _libraryItems.Clear();

            foreach (var item in items)
            {
                if (item.IsInLibrary)
                {
                    // The service returns new item objects, so selection is carried over through
                    // _selectedLibraryItemIds rather than the old instances.
                    item.IsSelected = _selectedLibraryItemIds.Contains(item.Id);
                    _libraryItems.Add(item);
                }
            }

            // Must run after _libraryItems is rebuilt, because membership is derived from it.
            SyncLibraryMembershipState();

            RefreshProFilesUi();
            RefreshPurchasedStoreUi();
            RefreshLibraryUi();
            RefreshFavoritesUi();
        }

        /// <summary>
        /// Stops a list from consuming the mouse wheel and re-raises it as a MouseWheel event on
        /// the list's parent, so an enclosing scroll area scrolls instead. When the parent is null,
        /// the wheel step is dropped, since the original event is already marked handled.
        /// </summary>
        private void ListBox_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }

            e.Handled = true;

            var eventArg = new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = sender
            };

            var parent = ((System.Windows.Controls.Control)sender).Parent as UIElement;
            if (parent != null)
            {
                parent.RaiseEvent(eventArg);
            }
        }

        /// <summary>
        /// Caches the library search text, and RefreshLibraryUi trims and lower-cases it.
        /// </summary>
        private void LibrarySearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _librarySearchText = LibrarySearchTextBox != null && LibrarySearchTextBox.Text != null
                ? LibrarySearchTextBox.Text
                : "";

            RefreshLibraryUi();
        }

        /// <summary>
        /// The source filter buttons set the value compared against SourceType, ignoring case.
        /// </summary>
        private void LibraryFilterAllButton_Click(object sender, RoutedEventArgs e)
        {
            _librarySourceFilter = "all";
            RefreshLibraryUi();
        }

        private void LibraryFilterStoreButton_Click(object sender, RoutedEventArgs e)
        {
            _librarySourceFilter = "store";
            RefreshLibraryUi();
        }

        /// <summary>
        /// Filtering to PRO requires an active add-in plan. Otherwise the upgrade prompt shows and
        /// the filter stays unchanged.
        /// </summary>
        private void LibraryFilterProButton_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureAddinAccessOrShowUpgrade())
            {
                return;
            }

            _librarySourceFilter = "pro";
            RefreshLibraryUi();
        }

        private void LibraryFilterPurchasedButton_Click(object sender, RoutedEventArgs e)
        {
            _librarySourceFilter = "purchased";
            RefreshLibraryUi();
        }

        /// <summary>
        /// The sort buttons only set the mode. RefreshLibraryUi applies it and restyles the
        /// buttons.
        /// </summary>
        private void LibrarySortAzButton_Click(object sender, RoutedEventArgs e)
        {
            _librarySortMode = "az";
            RefreshLibraryUi();
        }

        private void LibrarySortZaButton_Click(object sender, RoutedEventArgs e)
        {
            _librarySortMode = "za";
            RefreshLibraryUi();
        }

        private void LibrarySortTypeButton_Click(object sender, RoutedEventArgs e)
        {
            _librarySortMode = "type";
            RefreshLibraryUi();
        }

        private void SortRecentButton_Click(object sender, RoutedEventArgs e)
        {
            _librarySortMode = "recent";
            RefreshLibraryUi();
        }

        /// <summary>
        /// Uses the clicked button's Content as the new category name. Blank content returns early,
        /// and the item is upserted whole before the library reloads.
        /// </summary>
        private async void SetLibraryCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var item = button?.Tag as UserLibraryItem;

            if (item == null)
            {
                return;
            }

            string categoryName = button.Content?.ToString();

            if (string.IsNullOrWhiteSpace(categoryName))
            {
                return;
            }

            if (!HasSessionOrShowLoginMessage())
            {
                return;
            }

            try
            {
                item.UserCategory = categoryName;

                await _userLibraryService.UpsertGenericItemAsync(_currentUserId, _accessToken, item);
                await ReloadLibraryAsync();
            }
            catch (Exception ex)
            {
                if (TryHandleSessionExpired(ex))
                {
                    return;
                }
                ShowToast("Erro ao atualizar categoria: " + ex.Message, ToastType.Error, 5000);
            }
        }

        /// <summary>
        /// Fixed category filters. Comparison ignores case, and "Sem categoria" also matches items
        /// whose category is blank.
        /// </summary>
        private void LibraryCategoryAllButton_Click(object sender, RoutedEventArgs e)
        {
            _libraryCategoryFilter = "all";
            RefreshLibraryUi();
        }

        private void LibraryCategoryPortasButton_Click(object sender, RoutedEventArgs e)
        {
            _libraryCategoryFilter = "Portas";
            RefreshLibraryUi();
        }

        private void LibraryCategoryJanelasButton_Click(object sender, RoutedEventArgs e)
        {
            _libraryCategoryFilter = "Janelas";
            RefreshLibraryUi();
        }

        private void LibraryCategoryEstruturalButton_Click(object sender, RoutedEventArgs e)
        {
            _libraryCategoryFilter = "Estrutural";
            RefreshLibraryUi();
        }

        private void LibraryCategoryMobiliarioButton_Click(object sender, RoutedEventArgs e)
        {
            _libraryCategoryFilter = "Mobiliario";
            RefreshLibraryUi();
        }

        private void LibraryCategoryOutrosButton_Click(object sender, RoutedEventArgs e)
        {
            _libraryCategoryFilter = "Outros";
            RefreshLibraryUi();
        }

        private void LibraryCategorySemCategoriaButton_Click(object sender, RoutedEventArgs e)
        {
            _libraryCategoryFilter = "Sem categoria";
            RefreshLibraryUi();
        }

        /// <summary>
        /// Inserts a library item by finding its PRO or purchased source in the loaded lists and
        /// running the matching insert routine. Progress is shown in stages (5, 15, then 25–90
        /// inside the routines, 100). Only after success are the last-used time persisted and the
        /// busy flag cleared.
        /// </summary>
        private async void InsertLibraryItemButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var item = button?.Tag as UserLibraryItem;

            if (item == null)
            {
                return;
            }

            // PRO items need the add-in plan even from the library. Purchased items only need to
            // be found.
            if (string.Equals(item.SourceType, "pro", StringComparison.OrdinalIgnoreCase))
            {
                if (!EnsureAddinAccessOrShowUpgrade())
                {
                    return;
                }
            }

            try
            {
                item.IsBusy = true;
                item.DownloadProgress = 5;
                item.DownloadStatus = "Preparando inserção...";
                item.ActionStatus = "";
                RefreshLibraryUi();
                RefreshFavoritesUi();

                if (string.Equals(item.SourceType, "pro", StringComparison.OrdinalIgnoreCase))
                {
                    var proFile = FindProFileByLibraryItem(item);

                    if (proFile == null)
                    {
                        throw new Exception("Arquivo PRO não encontrado na lista carregada.");
                    }

                    item.DownloadProgress = 15;
                    item.DownloadStatus = "Verificando pacote PRO...";
                    RefreshLibraryUi();
                    RefreshFavoritesUi();

                    await InsertProFileFromLibraryAsync(proFile, item);
                }
                else if (string.Equals(item.SourceType, "purchased", StringComparison.OrdinalIgnoreCase))
                {
                    var purchasedProduct = FindPurchasedFileByLibraryItem(item);

                    if (purchasedProduct == null)
                    {
                        throw new Exception("Produto comprado não encontrado na lista carregada.");
                    }

                    item.DownloadProgress = 15;
                    item.DownloadStatus = "Verificando produto comprado...";
                    RefreshLibraryUi();
                    RefreshFavoritesUi();

                    await InsertPurchasedFileFromLibraryAsync(purchasedProduct, item);
                }
                else
                {
                    throw new Exception("Origem não suportada para inserção: " + item.SourceType);
                }

                item.DownloadProgress = 100;
                item.DownloadStatus = "Pronto. Comando de inserção iniciado.";
                item.ActionStatus = "";
                // Keeps the finished state visible for 2.5 seconds before resetting. A failure in
                // the last-used update that follows is handled by the generic catch below.
                await Task.Delay(2500);
                item.DownloadProgress = 0;
                item.DownloadStatus = null;

                item.LastUsedAt = DateTime.Now;

                await _userLibraryService.UpdateItemLastUsedAsync(
                    item.Id,
                    item.LastUsedAt,
                    _accessToken
                );

                item.IsBusy = false;
                RefreshLibraryUi();
                RefreshFavoritesUi();

                ShowToast(
                    "Comando de inserção iniciado.",
                    ToastType.Info,
                    3500
                );

                _ = ClearLibraryActionStatusAfterDelayAsync(item);
            }
            catch (OperationCanceledException)
            {
                item.IsBusy = false;
                item.DownloadProgress = 0;
                item.DownloadStatus = "Download cancelado.";
                item.IsDownloadCancelable = false;
                item.DownloadCancellation = null;
                item.ActionStatus = "";

                RefreshLibraryUi();
                RefreshFavoritesUi();
                _ = ClearLibraryActionStatusAfterDelayAsync(item);
                ShowToast("Download cancelado.", ToastType.Info, 3500);
            }
            catch (Exception ex)
            {
                item.IsBusy = false;
                item.DownloadProgress = 0;
                item.IsDownloadCancelable = false;
                item.DownloadCancellation = null;
                item.ActionStatus = "";
                if (TryHandleSessionExpired(ex))
                {
                    return;
                }

                string message = ex.Message ?? "";

                bool userCancelled =
                    message.Contains("Seleção cancelada pelo usuário");

                bool unsupportedFormat =
                    message.Contains("Formato não suportado");

                // Matches the text thrown for a SourceType other than "pro" or "purchased", which
                // is reported as not yet available instead of as an error.
                bool unsupportedSource =
                    message.Contains("Origem não suportada");

                if (userCancelled)
                {
                    item.DownloadStatus = "Inserção cancelada.";
                }
                else if (unsupportedFormat)
                {
                    item.DownloadStatus = "Arquivo não compatível para inserção.";
                }
                else if (unsupportedSource)
                {
                    item.DownloadStatus = "Este item ainda não está disponível para inserção.";
                }
                else
                {
                    item.DownloadStatus = "Erro ao inserir.";
                }

                RefreshLibraryUi();
                RefreshFavoritesUi();

                await Task.Delay(3500);
                item.DownloadStatus = null;
                RefreshLibraryUi();
                RefreshFavoritesUi();

                if (!userCancelled && !unsupportedFormat && !unsupportedSource)
                {
                    ShowToast(
                        "Erro ao inserir item da biblioteca: " + ex.Message,
                        ToastType.Error,
                        5000
                    );
                }
            }
        }

        /// <summary>
        /// Clears ActionStatus after the delay unless the item is busy again by then.
        /// </summary>
        private async Task ClearLibraryActionStatusAfterDelayAsync(
            UserLibraryItem item,
            int delayMilliseconds = 4000)
        {
            await Task.Delay(delayMilliseconds);

            Dispatcher.Invoke(() =>
            {
                if (item != null && !item.IsBusy)
                {
                    item.ActionStatus = "";
                    RefreshLibraryUi();
                    RefreshFavoritesUi();
                }
            });
        }

        /// <summary>
        /// Resolves a library item to its PRO file. For each file in order it tries the "pro_" + id
        /// variant key, then the raw product id, then the reference id for items whose VariantId
        /// lacks the "pro_" prefix. For example, VariantId "pro_42" matches the file with id "42",
        /// and a package item with SourceReferenceId "R7" matches the first file whose reference_id
        /// is "R7".
        /// </summary>
        private ProFileItem FindProFileByLibraryItem(UserLibraryItem item)
        {
            if (item == null || _proFiles == null)
            {
                return null;
            }

            foreach (var proFile in _proFiles)
            {
                if (proFile == null)
                {
                    continue;
                }

                if (string.Equals("pro_" + proFile.id, item.VariantId, StringComparison.OrdinalIgnoreCase))
                {
                    return proFile;
                }

                if (string.Equals(proFile.id, item.ProductId, StringComparison.OrdinalIgnoreCase))
                {
                    return proFile;
                }

                if ((item.VariantId ?? "").StartsWith("pro_", StringComparison.OrdinalIgnoreCase))
                    continue; // a "pro_" + id item is that one file, not any file of its package

                if (string.Equals(proFile.reference_id, item.SourceReferenceId, StringComparison.OrdinalIgnoreCase))
                {
                    return proFile;
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves a library item to a purchased product by trying the "purchased_" + ProductId
        /// variant key, the ProductId, and the SourceReferenceId in turn, for each product in list
        /// order.
        /// </summary>
        private StorePurchasedFileItem FindPurchasedFileByLibraryItem(UserLibraryItem item)
        {
            if (item == null || _purchasedStoreFiles == null)
            {
                return null;
            }

            foreach (var purchased in _purchasedStoreFiles)
            {
                if (purchased == null)
                {
                    continue;
                }

                if (string.Equals("purchased_" + purchased.ProductId, item.VariantId, StringComparison.OrdinalIgnoreCase))
                {
                    return purchased;
                }

                if (string.Equals(purchased.ProductId, item.ProductId, StringComparison.OrdinalIgnoreCase))
                {
                    return purchased;
                }

                if (string.Equals(purchased.ProductId, item.SourceReferenceId, StringComparison.OrdinalIgnoreCase))
                {
                    return purchased;
                }
            }

            return null;
        }

        /// <summary>
        /// Library-side PRO insertion: download to the expected path if missing, resolve the
        /// family, and queue the request. Problems are thrown rather than toasted, so the caller's
        /// catch decides the row status.
        /// </summary>
        private async Task InsertProFileFromLibraryAsync(
            ProFileItem file,
            UserLibraryItem item)
        {
            string localPath = BuildExpectedLocalPath(file);

            if (!File.Exists(localPath))
            {
                item.DownloadProgress = 35;
                item.DownloadStatus = "Baixando pacote PRO...";
                item.ActionStatus = "";
                RefreshLibraryUi();
                RefreshFavoritesUi();

                item.DownloadCancellation = new CancellationTokenSource();
                item.IsDownloadCancelable = true;
                RefreshLibraryUi();
                RefreshFavoritesUi();

                try
                {
                    // The progress callback writes the raw percent, so the bar restarts from the
                    // download's own 0–100 after the earlier 35 stage.
                    localPath = await _downloadService.DownloadFileAsync(
                        file,
                        _accessToken,
                        (percent) =>
                        {
                            Dispatcher.Invoke(() =>
                            {
                                item.DownloadProgress = percent;
                                item.DownloadStatus = "Baixando pacote PRO... " + percent + "%";
                                item.ActionStatus = "";
                                RefreshLibraryUi();
                                RefreshFavoritesUi();
                            });
                        },
                        item.DownloadCancellation.Token
                    );
                }
                finally
                {
                    item.IsDownloadCancelable = false;
                    item.DownloadCancellation = null;
                }
            }
            else
            {
                item.DownloadProgress = 25;
                item.DownloadStatus = "Arquivo local encontrado.";
                item.ActionStatus = "";
                RefreshLibraryUi();
                RefreshFavoritesUi();
            }

            item.DownloadProgress = 75;
            item.DownloadStatus = "Extraindo/validando arquivo...";
            item.ActionStatus = "";
            RefreshLibraryUi();
            RefreshFavoritesUi();

            string fileForInsertion = await ResolveFileForInsertionAsync(localPath);

            item.DownloadProgress = 90;
            item.DownloadStatus = "Enviando para o Revit...";
            item.ActionStatus = "";
            RefreshLibraryUi();
            RefreshFavoritesUi();

            // Thrown as an exception here, unlike the direct insert buttons, so it reaches the
            // caller's generic error branch and toast.
            if (App.FamilyLoadHandler == null || App.FamilyLoadExternalEvent == null)
            {
                throw new Exception("Infraestrutura de inserção não inicializada.");
            }

            App.FamilyLoadHandler.PendingRequest = new RevitInsertRequest
            {
                FilePath = fileForInsertion,
                FileTitle = file.title
            };

            App.FamilyLoadExternalEvent.Raise();
        }

        /// <summary>
        /// Library-side purchased insertion. It reuses the indexed local copy when its version is
        /// current, otherwise downloads and records the new entry, then resolves and queues the
        /// family.
        /// </summary>
        private async Task InsertPurchasedFileFromLibraryAsync(
            StorePurchasedFileItem product,
            UserLibraryItem item)
        {
            var indexService = new LocalDownloadIndexService();
            var existing = indexService.Get(product.VariantId);

            string localPath = null;

            if (existing != null &&
                !string.IsNullOrWhiteSpace(existing.LocalPath) &&
                File.Exists(existing.LocalPath) &&
                existing.VersionNumber >= product.VersionNumber)
            {
                localPath = existing.LocalPath;
                item.DownloadProgress = 25;
                item.DownloadStatus = "Arquivo local encontrado.";
                item.ActionStatus = "";
                RefreshLibraryUi();
                RefreshFavoritesUi();
            }
            else
            {
                item.DownloadProgress = 35;
                item.DownloadStatus = "Baixando produto comprado...";
                item.ActionStatus = "";

                item.DownloadCancellation = new CancellationTokenSource();
                item.IsDownloadCancelable = true;
                RefreshLibraryUi();
                RefreshFavoritesUi();

                try
                {
                    localPath = await _storeDownloadsService.DownloadPurchasedProductAsync(
                        product,
                        _currentUserId,
                        _accessToken,
                        (percent) =>
                        {
                            Dispatcher.Invoke(() =>
                            {
                                item.DownloadProgress = percent;
                                item.DownloadStatus = "Baixando produto comprado... " + percent + "%";
                                item.ActionStatus = "";
                                RefreshLibraryUi();
                                RefreshFavoritesUi();
                            });
                        },
                        item.DownloadCancellation.Token
                    );
                }
                finally
                {
                    item.IsDownloadCancelable = false;
                    item.DownloadCancellation = null;
                }

                // Saved only after a successful download. A cancelled or failed download leaves
                // the previous index entry untouched.
                indexService.Save(product.VariantId, new DownloadIndexEntry
                {
                    LocalPath = localPath,
                    VersionNumber = product.VersionNumber,
                    DownloadedAt = DateTime.UtcNow
                });
            }

            item.DownloadProgress = 75;
            item.DownloadStatus = "Extraindo/validando arquivo...";
            item.ActionStatus = "";
            RefreshLibraryUi();
            RefreshFavoritesUi();

            string fileForInsertion = await ResolveFileForInsertionAsync(localPath);

            item.DownloadProgress = 90;
            item.DownloadStatus = "Enviando para o Revit...";
            item.ActionStatus = "";
            RefreshLibraryUi();
            RefreshFavoritesUi();

            if (App.FamilyLoadHandler == null || App.FamilyLoadExternalEvent == null)
            {
                throw new Exception("Infraestrutura de inserção não inicializada.");
            }

            App.FamilyLoadHandler.PendingRequest = new RevitInsertRequest
            {
                FilePath = fileForInsertion,
                FileTitle = product.Title
            };

            App.FamilyLoadExternalEvent.Raise();
        }

        /// <summary>
        /// Shows a toast with a background brush chosen by type, with Info and any unlisted type
        /// using the default. It hides the toast after the delay only when no newer toast appeared.
        /// For example, toast A (5000 ms, version 1) followed a second later by toast B (3500 ms,
        /// version 2): B hides at 4.5 s, and A's check at 5 s sees version 2 and leaves the
        /// container alone.
        /// </summary>
        private async void ShowToast(string message, ToastType type = ToastType.Info, int delayMilliseconds = 3500)
        {
            if (ToastContainer == null || ToastText == null)
            {
                return;
            }

            ToastText.Text = message;

            switch (type)
            {
                case ToastType.Success:
                    ToastContainer.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16A34A"));
                    break;
                case ToastType.Warning:
                    ToastContainer.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D97706"));
                    break;
                case ToastType.Error:
                    ToastContainer.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
                    break;
                default:
                    ToastContainer.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563EB"));
                    break;
            }

            ToastContainer.Visibility = Visibility.Visible;

            // The version is captured before awaiting. The comparison after the delay is what lets
            // overlapping calls cancel each other's hide.
            var toastVersion = ++_toastVersion;
            await Task.Delay(delayMilliseconds);
            if (toastVersion != _toastVersion) return;

            ToastContainer.Visibility = Visibility.Collapsed;
            ToastText.Text = "";
        }

        /// <summary>
        /// Replaces the PRO catalogue and resets navigation to the top level with no selection and
        /// the "all" quick filter, so a stale path from the old data cannot point into the new
        /// list. Membership is recomputed before the view is rebuilt.
        /// </summary>
        public void SetProFiles(List<ProFileItem> files)
        {
            _proFiles = files ?? new List<ProFileItem>();
            _proNavigationLevel = ProNavigationLevel.Category;
            _selectedProCategory = "";
            _selectedProPackageGroup = "";
            _selectedProTaxonomyPath = "";
            _selectedProTaxonomyDisplayPath = "";
            _proQuickFilter = "all";
            SyncLibraryMembershipState();
            RefreshProFilesUi();
        }

        /// <summary>
        /// Replaces the purchased list, with null treated as empty, and recomputes which products
        /// are already in the library.
        /// </summary>
        public void SetPurchasedStoreFiles(List<StorePurchasedFileItem> files)
        {
            _purchasedStoreFiles = files ?? new List<StorePurchasedFileItem>();
            SyncLibraryMembershipState();
            RefreshPurchasedStoreUi();
        }

        /// <summary>
        /// Rebinds the purchased list. The status text is shown only when the list is empty.
        /// </summary>
        private void RefreshPurchasedStoreUi()
        {
            if (PurchasedStoreFilesList == null)
            {
                return;
            }

            // Setting null first matters here because _purchasedStoreFiles is usually the same
            // instance, so rebinding is what picks up changed row properties.
            PurchasedStoreFilesList.ItemsSource = null;
            PurchasedStoreFilesList.ItemsSource = _purchasedStoreFiles;

            if (PurchasedStoreStatusText != null)
            {
                bool hasItems = _purchasedStoreFiles.Count > 0;

                PurchasedStoreStatusText.Text =
                    hasItems ? string.Empty : "Você ainda não possui produtos comprados na loja.";

                PurchasedStoreStatusText.Visibility =
                    hasItems ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// Central PRO view refresh. Without an active add-in plan everything is hidden and a
        /// locked message shown. Without a search and outside the Files level it delegates to the
        /// navigation view. Otherwise it lists files filtered by search or by the selected category
        /// and package group, plus the quick filter.
        /// </summary>
        private void RefreshProFilesUi()
        {
            if (ProFilesList == null)
            {
                return;
            }

            if (!_hasAddinAccess || !_isPlanActive)
            {
                ProFilesList.ItemsSource = null;
                ProFilesList.Visibility = Visibility.Collapsed;

                if (ProNavigationList != null)
                {
                    ProNavigationList.ItemsSource = null;
                    ProNavigationList.Visibility = Visibility.Collapsed;
                }

                if (ProBackButton != null)
                {
                    ProBackButton.Visibility = Visibility.Collapsed;
                }

                if (ProBreadcrumbText != null)
                {
                    ProBreadcrumbText.Text = "PRO";
                }

                if (ProStatusText != null)
                {
                    ProStatusText.Text =
                        "PRO bloqueado. Assine para baixar e inserir pacotes premium.";
                }

                RefreshProCategoryButtons();
                RefreshProFilterButtonStates();
                return;
            }

            UpdateProBreadcrumb();

            var filtered = new List<ProFileItem>();

            string search = _proSearchText != null
                ? _proSearchText.Trim().ToLowerInvariant()
                : "";

            bool hasSearch =
                !string.IsNullOrWhiteSpace(search);

            // In taxonomy mode node clicks set the PackageGroup level, so with no search this
            // branch always leads to RefreshProNavigationUi. There, files sitting directly at the
            // selected path are shown beside the child nodes.
            if (!hasSearch && _proNavigationLevel != ProNavigationLevel.Files)
            {
                RefreshProNavigationUi();
                return;
            }

            foreach (var file in _proFiles)
            {
                if (file == null)
                {
                    continue;
                }

                // A search ignores the navigation selection and looks across the whole catalogue.
                // Without one, only files in the selected category and visual package group
                // qualify.
                bool matchesCategory =
                    hasSearch ||
                    (IsSameProTaxonomyValue(file.category, _selectedProCategory) &&
                     IsSameProTaxonomyValue(GetProVisualPackageGroupKey(file), _selectedProPackageGroup));

                string title = (file.title ?? "").ToLowerInvariant();
                string description = (file.description ?? "").ToLowerInvariant();
                string packageGroup = (file.package_group ?? "").ToLowerInvariant();
                string category = (file.category ?? "").ToLowerInvariant();
                string curatedLabel = (file.curated_label ?? "").ToLowerInvariant();
                string revitVersion = (file.revit_version ?? "").ToLowerInvariant();

                // The search covers title, description, package group, category, curated label and
                // Revit version, so typing "2024" can find files by version.
                bool matchesSearch =
                    !hasSearch ||
                    title.Contains(search) ||
                    description.Contains(search) ||
                    packageGroup.Contains(search) ||
                    category.Contains(search) ||
                    curatedLabel.Contains(search) ||
                    revitVersion.Contains(search);

                if (matchesCategory && matchesSearch && MatchesProQuickFilter(file))
                {
                    filtered.Add(file);
                }
            }

            // Ordering puts curated, new and illustrated files first. CompareProFilesForDisplay
            // defines the full order.
            SortProFilesForDisplay(filtered);

            if (ProNavigationList != null)
            {
                ProNavigationList.ItemsSource = null;
                ProNavigationList.Visibility = Visibility.Collapsed;
            }

            ProFilesList.Visibility = Visibility.Visible;
            ProFilesList.ItemsSource = null;
            ProFilesList.ItemsSource = filtered;

            if (ProStatusText != null)
            {
                if (_proFiles.Count == 0)
                {
                    ProStatusText.Text =
                        "Nenhum pacote PRO disponível no momento.";
                }
                else if (filtered.Count == 0)
                {
                    ProStatusText.Text = BuildProEmptyStatusText(hasSearch);
                }
                else if (hasSearch)
                {
                    ProStatusText.Text =
                        FormatProDisplayedCount(filtered.Count);
                }
                else if (_proQuickFilter != "all")
                {
                    ProStatusText.Text =
                        FormatProDisplayedCount(filtered.Count);
                }
                else
                {
                    ProStatusText.Text =
                        FormatProDisplayedCount(filtered.Count);
                }
            }

            UpdateProSummaryText();
            RefreshProCategoryButtons();
            RefreshProFilterButtonStates();
        }

        /// <summary>
        /// Shows navigation nodes for the current position. In taxonomy mode it shows the child
        /// levels of the selected path plus the files stored exactly at that path. Otherwise it
        /// shows category nodes or the package groups of the selected category. The file list is
        /// visible only when there are direct taxonomy files.
        /// </summary>
        private void RefreshProNavigationUi()
        {
            if (ProNavigationList == null || ProFilesList == null)
            {
                return;
            }

            bool hasTaxonomyPath = HasProTaxonomyPath();
            List<ProNavigationNode> nodes;
            List<ProFileItem> directFiles = new List<ProFileItem>();

            if (hasTaxonomyPath)
            {
                nodes = BuildProTaxonomyChildNodes(_selectedProTaxonomyPath);
                directFiles = BuildProTaxonomyDirectFiles(_selectedProTaxonomyPath);
            }
            else if (_proNavigationLevel == ProNavigationLevel.PackageGroup)
            {
                nodes = BuildProPackageGroupNodes(_selectedProCategory);
            }
            else
            {
                nodes = BuildProCategoryNodes();
            }

            ProNavigationList.ItemsSource = null;
            ProNavigationList.ItemsSource = nodes;
            ProNavigationList.Visibility = nodes.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            // The file list is cleared even when it is hidden, so no stale results remain bound.
            ProFilesList.ItemsSource = null;

            if (hasTaxonomyPath && directFiles.Count > 0)
            {
                SortProFilesForDisplay(directFiles);
                ProFilesList.ItemsSource = directFiles;
                ProFilesList.Visibility = Visibility.Visible;
            }
            else
            {
                ProFilesList.Visibility = Visibility.Collapsed;
            }

            if (ProStatusText != null)
            {
                if (_proFiles.Count == 0)
                {
                    ProStatusText.Text = "Nenhum pacote PRO disponível no momento.";
                }
                else if (hasTaxonomyPath)
                {
                    ProStatusText.Text = FormatProNavigationStatus(nodes.Count, directFiles.Count);
                }
                else if (nodes.Count == 0)
                {
                    ProStatusText.Text = BuildProEmptyStatusText(false);
                }
                else if (_proNavigationLevel == ProNavigationLevel.PackageGroup)
                {
                    ProStatusText.Text = FormatProDisplayedCount(nodes.Count);
                }
                else
                {
                    ProStatusText.Text = FormatProDisplayedCount(nodes.Count);
                }
            }

            UpdateProSummaryText();
            RefreshProCategoryButtons();
            RefreshProFilterButtonStates();
        }

        /// <summary>
        /// Groups quick-filter-matching files by trimmed category (case-insensitive), counts them,
        /// and adds each category's package count. For example, files in "Arquitetura", "
        /// arquitetura" and "Estrutura" give two nodes with counts 2 and 1, each titled from the
        /// first spelling seen.
        /// </summary>
        private List<ProNavigationNode> BuildProCategoryNodes()
        {
            Dictionary<string, ProNavigationNode> nodes =
                new Dictionary<string, ProNavigationNode>(StringComparer.OrdinalIgnoreCase);

            foreach (var file in _proFiles)
            {
                if (file == null || !MatchesProQuickFilter(file))
                {
                    continue;
                }

                string categoryKey = NormalizeProTaxonomyKey(file.category);

                if (!nodes.TryGetValue(categoryKey, out ProNavigationNode node))
                {
                    node = new ProNavigationNode
                    {
                        Title = FormatProTaxonomyLabel(file.category, "Sem disciplina"),
                        Subtitle = "0 arquivos",
                        Category = categoryKey,
                        PackageGroup = "",
                        Kind = "Coleção PRO",
                        Detail = ""
                    };

                    nodes[categoryKey] = node;
                }

                node.Count++;
            }

            List<ProNavigationNode> ordered =
                new List<ProNavigationNode>(nodes.Values);

            // Sorted by display title, not by key, so numeric prefixes removed from labels do not
            // affect the order.
            ordered.Sort((a, b) =>
                string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));

            foreach (ProNavigationNode node in ordered)
            {
                int packageCount =
                    CountProPackageGroups(node.Category);

                node.Subtitle =
                    FormatProCount(packageCount, "pacote") + " · " +
                    FormatProCount(node.Count, "arquivo");

                node.Detail =
                    "Navegue pelos pacotes técnicos desta categoria.";
            }

            return ordered;
        }

        /// <summary>
        /// Groups the selected category's files by visual package key (package_group, else
        /// subcategory, else empty). Files with neither field share one "Sem pacote" node.
        /// </summary>
        private List<ProNavigationNode> BuildProPackageGroupNodes(string category)
        {
            Dictionary<string, ProNavigationNode> nodes =
                new Dictionary<string, ProNavigationNode>(StringComparer.OrdinalIgnoreCase);

            foreach (var file in _proFiles)
            {
                if (file == null || !MatchesProQuickFilter(file))
                {
                    continue;
                }

                if (!IsSameProTaxonomyValue(file.category, category))
                {
                    continue;
                }

                string packageGroup = GetProVisualPackageGroupKey(file);

                if (!nodes.TryGetValue(packageGroup, out ProNavigationNode node))
                {
                    node = new ProNavigationNode
                    {
                        Title = GetProVisualPackageGroupTitle(file),
                        Subtitle = "0 arquivos",
                        Category = NormalizeProTaxonomyKey(file.category),
                        PackageGroup = packageGroup,
                        Kind = "Pacote técnico",
                        Detail = FormatProTaxonomyLabel(file.category, "Sem disciplina")
                    };

                    nodes[packageGroup] = node;
                }

                node.Count++;
            }

            List<ProNavigationNode> ordered =
                new List<ProNavigationNode>(nodes.Values);

            ordered.Sort((a, b) =>
                string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));

            foreach (ProNavigationNode node in ordered)
            {
                node.Subtitle =
                    FormatProCount(node.Count, "arquivo") +
                    " disponível";

                node.Detail =
                    FormatProTaxonomyLabel(node.Category, "Sem disciplina");
            }

            return ordered;
        }

        /// <summary>
        /// Counts distinct visual package keys within a category, after the quick filter. Files
        /// without a package_group or subcategory together count as one group.
        /// </summary>
        private int CountProPackageGroups(string category)
        {
            HashSet<string> packageGroups =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var file in _proFiles)
            {
                if (file == null ||
                    !MatchesProQuickFilter(file) ||
                    !IsSameProTaxonomyValue(file.category, category))
                {
                    continue;
                }

                packageGroups.Add(GetProVisualPackageGroupKey(file));
            }

            return packageGroups.Count;
        }

        /// <summary>
        /// A single file with a taxonomy_path switches the whole PRO view to taxonomy navigation.
        /// Files without a path then take part through the fallback parts from
        /// BuildProFileTaxonomyParts.
        /// </summary>
        private bool HasProTaxonomyPath()
        {
            foreach (var file in _proFiles)
            {
                if (file != null && !string.IsNullOrWhiteSpace(file.taxonomy_path))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lists the next level below parentPath. For parent "A/B" and files "A/B/C/x", "A/B/D" and
        /// "A/B", nextIndex is 2: the last file is too short and skipped, and nodes C (1) and D (1)
        /// are created. A node's Count includes files at any depth beneath it.
        /// </summary>
        private List<ProNavigationNode> BuildProTaxonomyChildNodes(string parentPath)
        {
            Dictionary<string, ProNavigationNode> nodes =
                new Dictionary<string, ProNavigationNode>(StringComparer.OrdinalIgnoreCase);

            List<string> parentParts = SplitProTaxonomyPath(parentPath);
            int nextIndex = parentParts.Count;

            foreach (var file in _proFiles)
            {
                if (file == null || !MatchesProQuickFilter(file))
                {
                    continue;
                }

                List<string> filePath = BuildProFileTaxonomyParts(file);

                // A file contributes only if its path goes past the parent and begins with the
                // parent's segments, compared case-insensitively.
                if (filePath.Count <= nextIndex ||
                    !ProTaxonomyStartsWith(filePath, parentParts))
                {
                    continue;
                }

                List<string> nodeParts =
                    new List<string>(parentParts);
                nodeParts.Add(filePath[nextIndex]);

                string technicalPath =
                    BuildProTaxonomyTechnicalPath(nodeParts);
                string displayPath =
                    BuildProTaxonomyDisplayPath(nodeParts);

                // Nodes are keyed by technical path, so case variants of the same segment merge
                // into the first one seen.
                if (!nodes.TryGetValue(technicalPath, out ProNavigationNode node))
                {
                    node = new ProNavigationNode
                    {
                        Title = FormatProTaxonomyLabel(filePath[nextIndex], "Sem nível"),
                        Subtitle = "0 arquivos",
                        Category = NormalizeProTaxonomyKey(file.category),
                        PackageGroup = GetProVisualPackageGroupKey(file),
                        Kind = GetProTaxonomyNodeKind(nodeParts.Count),
                        Detail = string.IsNullOrWhiteSpace(displayPath)
                            ? "Navegue pela Biblioteca PRO."
                            : displayPath,
                        TaxonomyPath = technicalPath,
                        DisplayPath = displayPath,
                        Level = nodeParts.Count - 1
                    };

                    nodes[technicalPath] = node;
                }

                node.Count++;
            }

            List<ProNavigationNode> ordered =
                new List<ProNavigationNode>(nodes.Values);

            ordered.Sort(CompareProNavigationNodes);

            // Each subtitle is recalculated from direct files and distinct child segments, which
            // requires a full catalogue scan per node.
            foreach (ProNavigationNode node in ordered)
            {
                int directFileCount =
                    CountProTaxonomyDirectFiles(node.TaxonomyPath);
                int childCount =
                    CountProTaxonomyChildNodes(node.TaxonomyPath);

                node.Subtitle =
                    FormatProCount(childCount, "subnível") +
                    " · " +
                    FormatProCount(directFileCount, "arquivo direto");

                if (directFileCount == 0 && childCount == 0)
                {
                    node.Subtitle =
                        FormatProCount(node.Count, "arquivo");
                }
            }

            return ordered;
        }

        /// <summary>
        /// Returns files whose taxonomy parts equal the target exactly (same length and prefix,
        /// ignoring case). An empty target returns no files, so the root level never shows loose
        /// files.
        /// </summary>
        private List<ProFileItem> BuildProTaxonomyDirectFiles(string taxonomyPath)
        {
            List<ProFileItem> files =
                new List<ProFileItem>();

            List<string> targetParts =
                SplitProTaxonomyPath(taxonomyPath);

            if (targetParts.Count == 0)
            {
                return files;
            }

            foreach (var file in _proFiles)
            {
                if (file == null || !MatchesProQuickFilter(file))
                {
                    continue;
                }

                List<string> fileParts =
                    BuildProFileTaxonomyParts(file);

                if (fileParts.Count == targetParts.Count &&
                    ProTaxonomyStartsWith(fileParts, targetParts))
                {
                    files.Add(file);
                }
            }

            return files;
        }

        /// <summary>
        /// Counts exactly what BuildProTaxonomyDirectFiles would return, without building the list.
        /// </summary>
        private int CountProTaxonomyDirectFiles(string taxonomyPath)
        {
            int count = 0;
            List<string> targetParts =
                SplitProTaxonomyPath(taxonomyPath);

            if (targetParts.Count == 0)
            {
                return 0;
            }

            foreach (var file in _proFiles)
            {
                if (file == null || !MatchesProQuickFilter(file))
                {
                    continue;
                }

                List<string> fileParts =
                    BuildProFileTaxonomyParts(file);

                if (fileParts.Count == targetParts.Count &&
                    ProTaxonomyStartsWith(fileParts, targetParts))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Counts distinct next segments below parentPath, ignoring case. A file only as deep as
        /// the parent adds nothing.
        /// </summary>
        private int CountProTaxonomyChildNodes(string parentPath)
        {
            HashSet<string> childParts =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            List<string> parentParts =
                SplitProTaxonomyPath(parentPath);
            int nextIndex = parentParts.Count;

            foreach (var file in _proFiles)
            {
                if (file == null || !MatchesProQuickFilter(file))
                {
                    continue;
                }

                List<string> fileParts =
                    BuildProFileTaxonomyParts(file);

                if (fileParts.Count > nextIndex &&
                    ProTaxonomyStartsWith(fileParts, parentParts))
                {
                    childParts.Add(fileParts[nextIndex]);
                }
            }

            return childParts.Count;
        }

        /// <summary>
        /// Ordinal, case-insensitive title order, with null nodes sorted last.
        /// </summary>
        private static int CompareProNavigationNodes(
            ProNavigationNode a,
            ProNavigationNode b)
        {
            if (ReferenceEquals(a, b))
            {
                return 0;
            }

            if (a == null)
            {
                return 1;
            }

            if (b == null)
            {
                return -1;
            }

            return string.Compare(
                a.Title,
                b.Title,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Segment-by-segment, case-insensitive prefix test. An empty or null prefix matches any
        /// list, which is what lets the root level see every file.
        /// </summary>
        private static bool ProTaxonomyStartsWith(
            List<string> parts,
            List<string> expectedPrefix)
        {
            if (expectedPrefix == null || expectedPrefix.Count == 0)
            {
                return true;
            }

            if (parts == null || parts.Count < expectedPrefix.Count)
            {
                return false;
            }

            for (int i = 0; i < expectedPrefix.Count; i++)
            {
                if (!string.Equals(
                    parts[i],
                    expectedPrefix[i],
                    StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Accepts '/', '\', '|' and ';' as separators and drops empty or blank segments. For
        /// example, "Arquitetura\Portas|;Madeira" becomes ["Arquitetura", "Portas", "Madeira"].
        /// </summary>
        private static List<string> SplitProTaxonomyPath(string path)
        {
            List<string> parts = new List<string>();

            if (string.IsNullOrWhiteSpace(path))
            {
                return parts;
            }

            foreach (string rawPart in path
                .Replace("\\", "/")
                .Replace("|", "/")
                .Replace(";", "/")
                .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string part = NormalizeProTaxonomyKey(rawPart);

                if (!string.IsNullOrWhiteSpace(part))
                {
                    parts.Add(part);
                }
            }

            return parts;
        }

        /// <summary>
        /// Uses the file's taxonomy_path when it yields segments. Otherwise it builds one from
        /// category, subcategory and package_group, skipping the package group when it equals the
        /// subcategory. For example, category "Arq", subcategory "Portas" and package_group "portas
        /// " give ["Arq", "Portas"].
        /// </summary>
        private static List<string> BuildProFileTaxonomyParts(ProFileItem file)
        {
            if (file == null)
            {
                return new List<string>();
            }

            List<string> parts =
                SplitProTaxonomyPath(file.taxonomy_path);

            if (parts.Count > 0)
            {
                return parts;
            }

            parts = new List<string>();

            if (!string.IsNullOrWhiteSpace(file.category))
            {
                parts.Add(NormalizeProTaxonomyKey(file.category));
            }

            if (!string.IsNullOrWhiteSpace(file.subcategory))
            {
                parts.Add(NormalizeProTaxonomyKey(file.subcategory));
            }

            if (!string.IsNullOrWhiteSpace(file.package_group) &&
                !IsSameProTaxonomyValue(file.package_group, file.subcategory))
            {
                parts.Add(NormalizeProTaxonomyKey(file.package_group));
            }

            return parts;
        }

        /// <summary>
        /// Joins normalized segments with '/'. ProNavigationNode_Click and ProBackButton_Click
        /// split this form back apart.
        /// </summary>
        private static string BuildProTaxonomyTechnicalPath(List<string> parts)
        {
            if (parts == null || parts.Count == 0)
            {
                return "";
            }

            return string.Join("/", parts.ToArray());
        }

        /// <summary>
        /// Display form of a path. "01_Arquitetura/02 Portas" split into parts becomes "Arquitetura
        /// &gt; Portas" through FormatProTaxonomyLabel.
        /// </summary>
        private static string BuildProTaxonomyDisplayPath(List<string> parts)
        {
            if (parts == null || parts.Count == 0)
            {
                return "";
            }

            List<string> labels =
                new List<string>();

            foreach (string part in parts)
            {
                labels.Add(
                    FormatProTaxonomyLabel(part, "Sem nível")
                );
            }

            return string.Join(" > ", labels.ToArray());
        }

        /// <summary>
        /// Receives the node's segment count, so a one-segment node is "Categoria", two is
        /// "Subcategoria", three is "Grupo", and anything deeper is "Subnível".
        /// </summary>
        private static string GetProTaxonomyNodeKind(int level)
        {
            if (level <= 1)
            {
                return "Categoria";
            }

            if (level == 2)
            {
                return "Subcategoria";
            }

            if (level == 3)
            {
                return "Grupo";
            }

            return "Subnível";
        }

        /// <summary>
        /// Status line for a taxonomy position. It mentions only the counts that are non-zero and
        /// has a fixed message when both are zero.
        /// </summary>
        private static string FormatProNavigationStatus(
            int childCount,
            int directFileCount)
        {
            if (childCount > 0 && directFileCount > 0)
            {
                return FormatProCount(childCount, "subnível") +
                    " · " +
                    FormatProCount(directFileCount, "arquivo direto");
            }

            if (childCount > 0)
            {
                return FormatProCount(childCount, "subnível");
            }

            if (directFileCount > 0)
            {
                return FormatProCount(directFileCount, "arquivo direto");
            }

            return "Nenhum arquivo direto ou subnível encontrado neste ponto da taxonomia.";
        }

        /// <summary>
        /// Summary over the whole catalogue, ignoring the quick filter and navigation. Package
        /// groups are keyed by category plus group, so "Portas" under two categories counts as 2
        /// pacotes.
        /// </summary>
        private void UpdateProSummaryText()
        {
            if (ProSummaryText == null)
            {
                return;
            }

            Dictionary<string, bool> categories =
                new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            Dictionary<string, bool> packageGroups =
                new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            int curatedCount = 0;
            int newCount = 0;
            int imageCount = 0;

            foreach (var file in _proFiles)
            {
                if (file == null)
                {
                    continue;
                }

                // Files with a blank category all fall under the empty key, which counts as one
                // category.
                categories[NormalizeProTaxonomyKey(file.category)] = true;
                packageGroups[
                    NormalizeProTaxonomyKey(file.category) +
                    "|" +
                    GetProVisualPackageGroupKey(file)
                ] = true;

                if (file.is_curated)
                {
                    curatedCount++;
                }

                if (file.is_new)
                {
                    newCount++;
                }

                if (file.HasPreviewImage)
                {
                    imageCount++;
                }
            }

            ProSummaryText.Text =
                FormatProCount(categories.Count, "categoria") + " · " +
                FormatProCount(packageGroups.Count, "pacote") + " · " +
                FormatProCount(_proFiles.Count, "arquivo") + " · " +
                FormatProCount(curatedCount, "curado") + " · " +
                FormatProCount(newCount, "novo") + " · " +
                FormatCount(imageCount) + " com imagem";
        }

        /// <summary>
        /// Only trims; case-insensitivity comes from the comparers and the string.Equals calls that
        /// use these keys. Blank or null input gives "".
        /// </summary>
        private static string NormalizeProTaxonomyKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            return value.Trim();
        }

        /// <summary>
        /// Treats null, blank and whitespace as equal to each other, and compares trimmed values
        /// ignoring case.
        /// </summary>
        private static bool IsSameProTaxonomyValue(string value, string expected)
        {
            return string.Equals(
                NormalizeProTaxonomyKey(value),
                NormalizeProTaxonomyKey(expected),
                StringComparison.OrdinalIgnoreCase
            );
        }

        /// <summary>
        /// The visual package key prefers package_group and falls back to subcategory. Using it in
        /// both node building and filtering keeps their groupings consistent.
        /// </summary>
        private static string GetProVisualPackageGroupKey(ProFileItem file)
        {
            if (file == null)
            {
                return "";
            }

            if (!string.IsNullOrWhiteSpace(file.package_group))
            {
                return NormalizeProTaxonomyKey(file.package_group);
            }

            if (!string.IsNullOrWhiteSpace(file.subcategory))
            {
                return NormalizeProTaxonomyKey(file.subcategory);
            }

            return "";
        }

        /// <summary>
        /// Title counterpart of GetProVisualPackageGroupKey, with "Sem pacote" when both fields are
        /// blank.
        /// </summary>
        private static string GetProVisualPackageGroupTitle(ProFileItem file)
        {
            if (file == null)
            {
                return "Sem pacote";
            }

            if (!string.IsNullOrWhiteSpace(file.package_group))
            {
                return FormatProPackageGroupTitle(
                    file.package_group,
                    "Sem pacote"
                );
            }

            if (!string.IsNullOrWhiteSpace(file.subcategory))
            {
                return FormatProPackageGroupTitle(
                    file.subcategory,
                    "Sem pacote"
                );
            }

            return "Sem pacote";
        }

        /// <summary>
        /// Turns underscores into spaces and drops a leading all-digit word. For example,
        /// "01_Arquitetura" becomes "Arquitetura", while "3D Modelos" is unchanged because "3D" is
        /// not all digits. The fallback is returned for blank input or when nothing is left.
        /// </summary>
        private static string FormatProTaxonomyLabel(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            string clean = value.Trim()
                .Replace("_", " ");

            int spaceIndex = clean.IndexOf(' ');

            if (spaceIndex > 0)
            {
                string prefix = clean.Substring(0, spaceIndex);
                bool isNumericPrefix = true;

                foreach (char c in prefix)
                {
                    if (!char.IsDigit(c))
                    {
                        isNumericPrefix = false;
                        break;
                    }
                }

                if (isNumericPrefix)
                {
                    clean = clean.Substring(spaceIndex + 1);
                }
            }

            return string.IsNullOrWhiteSpace(clean)
                ? fallback
                : clean.Trim();
        }

        /// <summary>
        /// Takes the last '/' or '\' segment, replaces underscores and strips a leading number with
        /// separators. For example, "Portas/03-Madeira_Maciça" gives "Madeira Maciça". When that
        /// leaves nothing, it falls back to the FormatProTaxonomyLabel result.
        /// </summary>
        private static string FormatProPackageGroupTitle(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            string clean = FormatProTaxonomyLabel(value, fallback);

            string path = value.Trim()
                .Replace("\\", "/");

            int lastSlash = path.LastIndexOf('/');

            if (lastSlash >= 0 && lastSlash < path.Length - 1)
            {
                path = path.Substring(lastSlash + 1);
            }

            path = path.Trim()
                .Replace("_", " ");

            path = RemoveLeadingProNumberPrefix(path);

            return string.IsNullOrWhiteSpace(path)
                ? clean
                : path.Trim();
        }

        /// <summary>
        /// Removes leading digits and any following spaces, '-', '_' or '.'. For example, "12.
        /// Janelas" becomes "Janelas" and "Janela 2" is unchanged. An all-number value such as
        /// "123" is returned as is rather than emptied.
        /// </summary>
        private static string RemoveLeadingProNumberPrefix(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            string clean = value.Trim();
            int index = 0;

            while (index < clean.Length && char.IsDigit(clean[index]))
            {
                index++;
            }

            if (index == 0)
            {
                return clean;
            }

            while (
                index < clean.Length &&
                (
                    char.IsWhiteSpace(clean[index]) ||
                    clean[index] == '-' ||
                    clean[index] == '_' ||
                    clean[index] == '.'
                )
            )
            {
                index++;
            }

            string result = index < clean.Length
                ? clean.Substring(index).Trim()
                : "";

            return string.IsNullOrWhiteSpace(result)
                ? clean
                : result;
        }

        /// <summary>
        /// Naive pluralisation by appending "s" for every count except 1: 0 gives "0 arquivos", 1
        /// gives "1 pacote", and 1500 gives "1.500 pacotes".
        /// </summary>
        private static string FormatProCount(int count, string singular)
        {
            return count == 1
                ? "1 " + singular
                : FormatCount(count) + " " + singular + "s";
        }

        /// <summary>
        /// Formats with pt-BR grouping and no decimals, so 12345 becomes "12.345".
        /// </summary>
        private static string FormatCount(int value)
        {
            return value.ToString(
                "N0",
                CultureInfo.GetCultureInfo("pt-BR")
            );
        }

        /// <summary>
        /// Builds the PRO breadcrumb with the priority search, then taxonomy display path, then
        /// fallback levels. At the Files level the fallback shows both category and package group
        /// labels.
        /// </summary>
        private void UpdateProBreadcrumb()
        {
            if (ProBreadcrumbText == null)
            {
                return;
            }

            string text = "PRO";

            if (!string.IsNullOrWhiteSpace(_proSearchText))
            {
                text += " > Busca";
            }
            else if (HasProTaxonomyPath() &&
                !string.IsNullOrWhiteSpace(_selectedProTaxonomyDisplayPath))
            {
                text += " > " + _selectedProTaxonomyDisplayPath;
            }
            else if (_proNavigationLevel == ProNavigationLevel.PackageGroup)
            {
                text += " > " +
                    FormatProTaxonomyLabel(_selectedProCategory, "Sem disciplina");
            }
            else if (_proNavigationLevel == ProNavigationLevel.Files)
            {
                text += " > " +
                    FormatProTaxonomyLabel(_selectedProCategory, "Sem disciplina");
                text += " > " +
                    FormatProTaxonomyLabel(_selectedProPackageGroup, "Sem pacote");
            }

            ProBreadcrumbText.Text = text;
        }

        /// <summary>
        /// Advances navigation from a clicked node. In taxonomy mode the node's path becomes the
        /// selection. In fallback mode a category click opens its package groups, and a group click
        /// opens its files. A click at the Files level changes nothing.
        /// </summary>
        private void ProNavigationNode_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var node = button?.Tag as ProNavigationNode;

            if (node == null)
            {
                return;
            }

            if (HasProTaxonomyPath())
            {
                _selectedProTaxonomyPath = NormalizeProTaxonomyKey(
                    node.TaxonomyPath
                );
                _selectedProTaxonomyDisplayPath = NormalizeProTaxonomyKey(
                    node.DisplayPath
                );
                _selectedProCategory = node.Category;
                _selectedProPackageGroup = node.PackageGroup;
                // PackageGroup is used here only as a "not at root" marker for taxonomy mode. The
                // path fields carry the real position.
                _proNavigationLevel = ProNavigationLevel.PackageGroup;
            }
            else if (_proNavigationLevel == ProNavigationLevel.Category)
            {
                _selectedProCategory = node.Category;
                _selectedProPackageGroup = "";
                _proNavigationLevel = ProNavigationLevel.PackageGroup;
            }
            else if (_proNavigationLevel == ProNavigationLevel.PackageGroup)
            {
                _selectedProCategory = node.Category;
                _selectedProPackageGroup = node.PackageGroup;
                _proNavigationLevel = ProNavigationLevel.Files;
            }

            RefreshProFilesUi();
        }

        /// <summary>
        /// Goes up one level. In taxonomy mode the last segment is dropped, so "A/B/C" becomes
        /// "A/B" (display "A &gt; B"), and reaching the root also resets the fallback selection. In
        /// fallback mode Files returns to PackageGroup and PackageGroup returns to Category.
        /// </summary>
        private void ProBackButton_Click(object sender, RoutedEventArgs e)
        {
            if (HasProTaxonomyPath())
            {
                List<string> parts =
                    SplitProTaxonomyPath(_selectedProTaxonomyPath);

                if (parts.Count > 0)
                {
                    parts.RemoveAt(parts.Count - 1);
                }

                _selectedProTaxonomyPath =
                    BuildProTaxonomyTechnicalPath(parts);
                _selectedProTaxonomyDisplayPath =
                    BuildProTaxonomyDisplayPath(parts);

                if (parts.Count == 0)
                {
                    _selectedProCategory = "";
                    _selectedProPackageGroup = "";
                    _proNavigationLevel =
                        ProNavigationLevel.Category;
                }
                else
                {
                    _proNavigationLevel =
                        ProNavigationLevel.PackageGroup;
                }
            }
            else if (_proNavigationLevel == ProNavigationLevel.Files)
            {
                _selectedProPackageGroup = "";
                _proNavigationLevel = ProNavigationLevel.PackageGroup;
            }
            else if (_proNavigationLevel == ProNavigationLevel.PackageGroup)
            {
                _selectedProCategory = "";
                _selectedProPackageGroup = "";
                _proNavigationLevel = ProNavigationLevel.Category;
            }

            RefreshProFilesUi();
        }

        /// <summary>
        /// Any non-blank text switches RefreshProFilesUi to flat search results. Clearing the box
        /// returns to the previous navigation position, which was left untouched.
        /// </summary>
        private void ProSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _proSearchText =
                ProSearchTextBox != null && ProSearchTextBox.Text != null
                    ? ProSearchTextBox.Text
                    : "";

            RefreshProFilesUi();
        }

        /// <summary>
        /// Quick-filter buttons. SetProQuickFilter stores the value and refreshes, and
        /// RefreshProFilterButtonStates highlights the active one.
        /// </summary>
        private void ProFilterAllButton_Click(object sender, RoutedEventArgs e)
        {
            SetProQuickFilter("all");
        }

        private void ProFilterCuratedButton_Click(object sender, RoutedEventArgs e)
        {
            SetProQuickFilter("curated");
        }

        private void ProFilterNewButton_Click(object sender, RoutedEventArgs e)
        {
            SetProQuickFilter("new");
        }

        private void ProFilterWithImageButton_Click(object sender, RoutedEventArgs e)
        {
            SetProQuickFilter("with_image");
        }

        /// <summary>
        /// A blank argument falls back to "all". Node counts and file lists are rebuilt, because
        /// all of them apply MatchesProQuickFilter.
        /// </summary>
        private void SetProQuickFilter(string filter)
        {
            _proQuickFilter =
                string.IsNullOrWhiteSpace(filter)
                    ? "all"
                    : filter;

            RefreshProFilesUi();
        }

        /// <summary>
        /// Opens the plans page in the default browser through shell execution. A failure to launch
        /// is reported as a toast.
        /// </summary>
        private void UpgradePlanButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://pelnotia.example/planos",
                    UseShellExecute = true
                });
            }
            catch
            {
                ShowToast("Não foi possível abrir a página de planos.", ToastType.Error, 5000);
            }
        }

        /// <summary>
        /// The back button is visible only when there is a level above the current one and no
        /// search is active, since search results do not belong to a navigation level.
        /// </summary>
        private void RefreshProCategoryButtons()
        {
            if (ProBackButton != null)
            {
                bool hasBackLevel = HasProTaxonomyPath()
                    ? !string.IsNullOrWhiteSpace(_selectedProTaxonomyPath)
                    : _proNavigationLevel != ProNavigationLevel.Category;

                ProBackButton.Visibility =
                    !hasBackLevel ||
                    !string.IsNullOrWhiteSpace(_proSearchText)
                        ? Visibility.Collapsed
                        : Visibility.Visible;
            }
        }

        private void RefreshProFilterButtonStates()
        {
            SetButtonStyle(ProFilterAllButton, _proQuickFilter == "all");
            SetButtonStyle(ProFilterCuratedButton, _proQuickFilter == "curated");
            SetButtonStyle(ProFilterNewButton, _proQuickFilter == "new");
            SetButtonStyle(ProFilterWithImageButton, _proQuickFilter == "with_image");
        }

        /// <summary>
        /// Applies the quick filter to one file. Null files never match, and "all" or any
        /// unrecognised value lets every file through.
        /// </summary>
        private bool MatchesProQuickFilter(ProFileItem file)
        {
            if (file == null)
            {
                return false;
            }

            if (_proQuickFilter == "curated")
            {
                return file.is_curated;
            }

            if (_proQuickFilter == "new")
            {
                return file.is_new;
            }

            if (_proQuickFilter == "with_image")
            {
                return file.HasPreviewImage;
            }

            return true;
        }

        private string GetProQuickFilterLabel()
        {
            if (_proQuickFilter == "curated")
            {
                return "Curados";
            }

            if (_proQuickFilter == "new")
            {
                return "Novos";
            }

            if (_proQuickFilter == "with_image")
            {
                return "Com imagem";
            }

            return "Todos";
        }

        /// <summary>
        /// Picks the empty-result message. Search combined with a filter is checked first, then
        /// search alone, then each quick filter, with a generic text last.
        /// </summary>
        private string BuildProEmptyStatusText(bool hasSearch)
        {
            if (hasSearch && _proQuickFilter != "all")
            {
                return "Nenhum resultado encontrado para esta busca no filtro atual.";
            }

            if (hasSearch)
            {
                return "Nenhum resultado encontrado para esta busca.";
            }

            if (_proQuickFilter == "curated")
            {
                return "Nenhum item curado encontrado neste contexto.";
            }

            if (_proQuickFilter == "new")
            {
                return "Nenhum item novo encontrado neste contexto.";
            }

            if (_proQuickFilter == "with_image")
            {
                return "Nenhum item com imagem encontrado neste contexto.";
            }

            return "Nenhum arquivo exibível nesta coleção com os filtros atuais.";
        }

        /// <summary>
        /// Sorts in place with CompareProFilesForDisplay. A null list is ignored.
        /// </summary>
        private static void SortProFilesForDisplay(List<ProFileItem> files)
        {
            if (files == null)
            {
                return;
            }

            files.Sort(CompareProFilesForDisplay);
        }

        /// <summary>
        /// Orders curated, then new, then files with a preview image first. Each bool is compared
        /// b-to-a so true sorts ahead: for curated a and uncurated b, false.CompareTo(true) is -1
        /// and a comes first. Ties fall to title, reference id and id, ignoring case, and null
        /// files sort last.
        /// </summary>
        private static int CompareProFilesForDisplay(ProFileItem a, ProFileItem b)
        {
            if (ReferenceEquals(a, b))
            {
                return 0;
            }

            if (a == null)
            {
                return 1;
            }

            if (b == null)
            {
                return -1;
            }

            int curatedCompare = b.is_curated.CompareTo(a.is_curated);
            if (curatedCompare != 0)
            {
                return curatedCompare;
            }

            int newCompare = b.is_new.CompareTo(a.is_new);
            if (newCompare != 0)
            {
                return newCompare;
            }

            int imageCompare = b.HasPreviewImage.CompareTo(a.HasPreviewImage);
            if (imageCompare != 0)
            {
                return imageCompare;
            }

            int titleCompare = string.Compare(a.title, b.title, StringComparison.OrdinalIgnoreCase);
            if (titleCompare != 0)
            {
                return titleCompare;
            }

            int referenceCompare = string.Compare(a.reference_id, b.reference_id, StringComparison.OrdinalIgnoreCase);
            if (referenceCompare != 0)
            {
                return referenceCompare;
            }

            return string.Compare(a.id, b.id, StringComparison.OrdinalIgnoreCase);
        }

        private static string FormatProDisplayedCount(int count)
        {
            return FormatCount(count);
        }

        /// <summary>
        /// Fetches the plan for the current token and applies it. A missing token gives the free
        /// plan with no toast, a null response also counts as free, and a failed check that is not
        /// an expired session falls back to free with a warning toast.
        /// </summary>
        private async Task LoadPlanAccessAsync()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_accessToken))
                {
                    ApplyPlanAccessState(PlanAccessResponse.Free());
                    return;
                }

                PlanAccessResponse plan =
                    await _planAccessService.CheckPlanAccessAsync(_accessToken);

                if (plan == null)
                {
                    plan = PlanAccessResponse.Free();
                }

                ApplyPlanAccessState(plan);

                // Only the applied flags decide the toast, so a paid plan without add-in access
                // still reports free mode.
                if (!_hasAddinAccess)
                {
                    ShowToast(
                        "Modo Grátis ativo. Recursos PRO exigem assinatura.",
                        ToastType.Warning,
                        4500
                    );
                }
                else
                {
                    ShowToast(
                        "Plano ativo: " + _currentPlanLabel,
                        ToastType.Success,
                        3500
                    );
                }
            }
            catch (Exception ex)
            {
                if (TryHandleSessionExpired(ex))
                {
                    return;
                }
                ApplyPlanAccessState(PlanAccessResponse.Free());

                ShowToast(
                    "Não foi possível validar seu plano. Modo limitado ativo. " + ex.Message,
                    ToastType.Warning,
                    5000
                );
            }
        }

        /// <summary>
        /// Gate for PRO actions: it needs both add-in access and an active plan. Every refusal
        /// shows the upgrade toast, but the plans page opens at most once per 10 seconds; clicks at
        /// 0 s, 4 s and 11 s open it at 0 s and 11 s.
        /// </summary>
        private bool EnsureAddinAccessOrShowUpgrade()
        {
            if (_hasAddinAccess && _isPlanActive)
            {
                return true;
            }

            ShowToast(
                "Este recurso faz parte do BrisaTo Pro. Assine para baixar, organizar e inserir famílias BIM direto no Revit.",
                ToastType.Warning,
                7000
            );

            if ((DateTime.Now - _lastUpgradePromptAt).TotalSeconds >= 10)
            {
                _lastUpgradePromptAt = DateTime.Now;

                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "https://pelnotia.example/planos",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    // Ignora erro de abertura do navegador; o toast já explicou.
                }
            }

            return false;
        }

        /// <summary>
        /// Gate for server-backed actions. It needs both a user id and a token, otherwise it asks
        /// the user to log in.
        /// </summary>
        private bool HasSessionOrShowLoginMessage()
        {
            if (!string.IsNullOrWhiteSpace(_currentUserId) &&
                !string.IsNullOrWhiteSpace(_accessToken))
            {
                return true;
            }

            ShowToast(
                "Faça login para usar sua biblioteca, favoritos e downloads.",
                ToastType.Warning,
                5000
            );

            return false;
        }

        /// <summary>
        /// Treats an exception as an expired or missing session when its full ToString (including
        /// inner exceptions and stack trace) contains one of the listed markers, or when its
        /// Message has 401 or 403 as a whole word. For example, "HTTP 401" matches but "4013" does
        /// not.
        /// </summary>
        private bool IsSessionExpiredError(Exception ex)
        {
            string text = ex != null ? ex.ToString() : "";

            return ContainsIgnoreCase(text, "PGRST303") ||
                   ContainsIgnoreCase(text, "JWT expired") ||
                   ContainsIgnoreCase(text, "invalid JWT") ||
                   ContainsIgnoreCase(text, "user not authenticated") ||
                   ContainsIgnoreCase(text, "usuário não autenticado") ||
                   System.Text.RegularExpressions.Regex.IsMatch(ex?.Message ?? "", @"\b40[13]\b") ||
                   ContainsIgnoreCase(text, "Unauthorized") ||
                   ContainsIgnoreCase(text, "Forbidden");
        }

        /// <summary>
        /// Returns true after clearing the session when the error is session-related. Callers then
        /// return early to skip their own error toast.
        /// </summary>
        private bool TryHandleSessionExpired(Exception ex)
        {
            if (!IsSessionExpiredError(ex))
            {
                return false;
            }

            HandleSessionExpired();
            return true;
        }

        /// <summary>
        /// Drops the session credentials and switches to the free plan, which also hides the PRO
        /// list through ApplyPlanAccessState. The loaded library, purchase and category lists are
        /// kept here, unlike on logout.
        /// </summary>
        private void HandleSessionExpired()
        {
            _accessToken = null;
            _currentUserId = null;

            ApplyPlanAccessState(PlanAccessResponse.Free());

            ShowToast(
                "Sessão expirada. Faça login novamente.",
                ToastType.Warning,
                6000
            );
        }

        /// <summary>
        /// Full logout reset: clears credentials, purchased files, library items, categories,
        /// selection and the library/store filters, and resets store flags. It then recomputes
        /// membership, applies the free plan and redraws every affected view. The PRO catalogue
        /// stays loaded but is hidden by the free plan.
        /// </summary>
        public void ClearSessionFromMainPanelLogout()
        {
            _accessToken = null;
            _currentUserId = null;

            _purchasedStoreFiles.Clear();
            _libraryItems.Clear();
            _userCategories.Clear();
            _selectedLibraryItemIds.Clear();

            _storeWishlistOnly = false;
            _librarySourceFilter = "all";
            _libraryCategoryFilter = "all";

            foreach (var product in _allStoreProducts)
            {
                if (product != null)
                {
                    product.IsFavorite = false;
                    product.IsInLibrary = false;
                }
            }

            SyncLibraryMembershipState();

            ApplyPlanAccessState(PlanAccessResponse.Free());

            RefreshPurchasedStoreUi();
            RefreshLibraryUi();
            RefreshFavoritesUi();
            RefreshCategoryFilterUi();
            ApplyStoreFilter();
            RefreshBatchActionsBar();

            ShowToast("Sessão encerrada.", ToastType.Info, 4000);
        }

        /// <summary>
        /// Ordinal, case-insensitive substring test. Blank input on either side returns false
        /// rather than matching.
        /// </summary>
        private bool ContainsIgnoreCase(string text, string value)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Stores the plan and copies its flags. A "free" plan code forces the access and founder
        /// flags off whatever the response said, while _isPlanActive is taken as given. It then
        /// updates the badge and the plan-dependent UI, and ends by refreshing the PRO view.
        /// </summary>
        private void ApplyPlanAccessState(PlanAccessResponse plan)
        {
            if (plan == null)
            {
                plan = PlanAccessResponse.Free();
            }

            _currentPlanAccess = plan;
            _currentPlanCode = !string.IsNullOrWhiteSpace(plan.plan_code)
                ? plan.plan_code
                : "free";

            _currentPlanLabel = !string.IsNullOrWhiteSpace(plan.plan_label)
                ? plan.plan_label
                : "Grátis";

            _hasProAccess = plan.has_pro_access;
            _hasAddinAccess = plan.has_addin_access;
            _hasCuradoriaAccess = plan.has_curadoria_access;
            _isFounder = plan.is_founder;
            _isPlanActive = plan.is_active;

            // Code comparison is case-sensitive, so only the exact "free" value, including the
            // substituted default, triggers the override.
            if (_currentPlanCode == "free")
            {
                _hasProAccess = false;
                _hasAddinAccess = false;
                _hasCuradoriaAccess = false;
                _isFounder = false;
            }

            if (CurrentPlanText != null)
            {
                CurrentPlanText.Text = _currentPlanLabel;
            }

            if (CurrentPlanBadge != null)
            {
                // Badge priority: founder first, then PRO access, then the default style.
                if (_isFounder)
                {
                    CurrentPlanBadge.Background =
                        new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CA8A04"));

                    CurrentPlanText.Foreground = Brushes.White;
                }
                else if (_hasProAccess)
                {
                    CurrentPlanBadge.Background =
                        new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563EB"));

                    CurrentPlanText.Foreground = Brushes.White;
                }
                else
                {
                    CurrentPlanBadge.Background =
                        new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155"));

                    CurrentPlanText.Foreground =
                        new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E5E7EB"));
                }
            }

            RefreshPlanRestrictedUi();
            RefreshProFilesUi();
        }

        /// <summary>
        /// Sets labels, tooltips and lock markers on plan-dependent buttons. It uses the same
        /// add-in-and-active condition as EnsureAddinAccessOrShowUpgrade, and shows the upgrade
        /// button only when that condition fails.
        /// </summary>
        private void RefreshPlanRestrictedUi()
        {
            if (TopFilesButton != null)
            {
                TopFilesButton.Content = "Meus arquivos";
                TopFilesButton.IsEnabled = true;
                TopFilesButton.ToolTip =
                    _hasAddinAccess && _isPlanActive
                        ? "Acessar seus arquivos PRO e produtos comprados."
                        : "Acessar produtos comprados. Arquivos PRO exigem assinatura.";
            }

            if (LibraryFilterProButton != null)
            {
                if (_hasAddinAccess && _isPlanActive)
                {
                    LibraryFilterProButton.Content = "PRO";
                    LibraryFilterProButton.ToolTip = "Filtrar itens PRO.";
                }
                else
                {
                    LibraryFilterProButton.Content = "PRO 🔒";
                    LibraryFilterProButton.ToolTip = "Itens PRO exigem assinatura.";
                }
            }

            if (LibraryFilterPurchasedButton != null)
            {
                LibraryFilterPurchasedButton.Content = "Comprados";
                LibraryFilterPurchasedButton.ToolTip =
                    "Produtos comprados individualmente continuam disponíveis.";
            }

            if (TopFavoritesButton != null)
            {
                if (_hasAddinAccess && _isPlanActive)
                {
                    TopFavoritesButton.Content = "Favoritos";
                    TopFavoritesButton.ToolTip = "Seus itens favoritos.";
                }
                else
                {
                    TopFavoritesButton.Content = "Favoritos 🔒";
                    TopFavoritesButton.ToolTip = "Favoritos PRO exigem assinatura.";
                }
            }

            if (UpgradePlanButton != null)
            {
                UpgradePlanButton.Visibility =
                    _hasAddinAccess && _isPlanActive
                        ? Visibility.Collapsed
                        : Visibility.Visible;
            }
        }

        /// <summary>
        /// Stores the new credentials, then loads the plan. Library, wishlist and category state
        /// are reloaded only when store products are already loaded, so with an empty catalogue
        /// this method loads no library data.
        /// </summary>
        public async void SetSession(string userId, string accessToken)
        {
            _currentUserId = userId;
            _accessToken = accessToken;

            try
            {
                await LoadPlanAccessAsync();

                if (_allStoreProducts != null && _allStoreProducts.Count > 0)
                {
                    await LoadUserLibraryStateAsync();
                    await LoadWishlistStateAsync();
                    await ReloadUserCategoriesAsync();
                }
            }
            catch (Exception ex)
            {
                if (!TryHandleSessionExpired(ex))
                {
                    ShowToast("Erro ao carregar sessão: " + ex.Message, ToastType.Error, 5000);
                }
            }
        }

        /// <summary>
        /// Adds or removes an item's id in the selection set and mirrors it on IsSelected. Items
        /// without an Id cannot be selected.
        /// </summary>
        private void ToggleLibraryItemSelection(UserLibraryItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.Id))
            {
                return;
            }

            if (_selectedLibraryItemIds.Contains(item.Id))
            {
                _selectedLibraryItemIds.Remove(item.Id);
                item.IsSelected = false;
            }
            else
            {
                _selectedLibraryItemIds.Add(item.Id);
                item.IsSelected = true;
            }

            RefreshLibraryUi();
            RefreshBatchActionsBar();
        }

        /// <summary>
        /// Clears selection both in the id set and on every loaded item, so the checkboxes and the
        /// batch bar update together.
        /// </summary>
        private void ClearLibrarySelection()
        {
            _selectedLibraryItemIds.Clear();

            foreach (var item in _libraryItems)
            {
                if (item != null)
                {
                    item.IsSelected = false;
                }
            }

            RefreshLibraryUi();
            RefreshBatchActionsBar();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void LibrarySelectButton_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as Button)?.Tag as UserLibraryItem;

            if (item == null)
            {
                return;
            }

            ToggleLibraryItemSelection(item);
        }

        private void BatchClearSelectionButton_Click(object sender, RoutedEventArgs e)
        {
            ClearLibrarySelection();
        }

        /// <summary>
        /// Opens a fresh context menu of target categories for the selected items: "Sem categoria",
        /// then the user's categories after a separator when any exist.
        /// </summary>
        private void BatchMoveCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedLibraryItemIds.Count == 0)
            {
                ShowToast("Nenhum item selecionado.", ToastType.Info, 3500);
                return;
            }

            var button = sender as Button;

            if (button == null)
            {
                return;
            }

            var menu = new ContextMenu();

            var semCategoriaItem = new MenuItem
            {
                Header = "Sem categoria"
            };

            semCategoriaItem.Click += async (s, args) =>
            {
                await ApplyCategoryToSelectedItemsAsync("Sem categoria");
            };

            menu.Items.Add(semCategoriaItem);

            if (_userCategories.Count > 0)
            {
                menu.Items.Add(new Separator());
            }

            foreach (var category in _userCategories)
            {
                // Copies the name when the menu is built, so each handler applies the category it
                // was created for.
                string categoryName = category.Name;

                var menuItem = new MenuItem
                {
                    Header = categoryName
                };

                menuItem.Click += async (s, args) =>
                {
                    await ApplyCategoryToSelectedItemsAsync(categoryName);
                };

                menu.Items.Add(menuItem);
            }

            button.ContextMenu = menu;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Updates the favorite flag of each selected id one at a time. If a call fails midway,
        /// earlier items stay updated and the selection is kept for a retry. On success the
        /// selection is cleared and the library reloaded.
        /// </summary>
        private async Task ApplyFavoriteToSelectedItemsAsync(bool isFavorite)
        {
            try
            {
                if (!HasSessionOrShowLoginMessage())
                {
                    return;
                }

                if (_selectedLibraryItemIds.Count == 0)
                {
                    ShowToast("Nenhum item selecionado.", ToastType.Info, 3500);
                    return;
                }

                // Works on a copy of the ids, so the later ClearLibrarySelection cannot affect the
                // loop or the count in the toast.
                var selectedIds = new List<string>(_selectedLibraryItemIds);

                foreach (string itemId in selectedIds)
                {
                    await _userLibraryService.UpdateItemFavoriteAsync(
                        itemId,
                        isFavorite,
                        _accessToken
                    );
                }

                ShowToast(
                    isFavorite
                        ? selectedIds.Count + " itens favoritados."
                        : selectedIds.Count + " itens removidos dos favoritos.",
                    ToastType.Info,
                    3500
                );

                ClearLibrarySelection();
                await ReloadLibraryAsync();
            }
            catch (Exception ex)
            {
                if (TryHandleSessionExpired(ex))
                {
                    return;
                }
                ShowToast("Erro ao atualizar favoritos em lote: " + ex.Message, ToastType.Error, 5000);
            }
        }

        /// <summary>
        /// Moves every selected item into the given category, one service call per id, with the
        /// same partial-failure behaviour as the favorite batch.
        /// </summary>
        private async Task ApplyCategoryToSelectedItemsAsync(string categoryName)
        {
            try
            {
                if (!HasSessionOrShowLoginMessage())
                {
                    return;
                }

                if (_selectedLibraryItemIds.Count == 0)
                {
                    ShowToast("Nenhum item selecionado.", ToastType.Info, 3500);
                    return;
                }

                var selectedIds = new List<string>(_selectedLibraryItemIds);

                foreach (string itemId in selectedIds)
                {
                    await _userLibraryService.UpdateItemCategoryAsync(
                        itemId,
                        categoryName,
                        _accessToken
                    );
                }

                ShowToast(
                    selectedIds.Count + " itens movidos para " + categoryName + ".",
                    ToastType.Info,
                    3500
                );

                ClearLibrarySelection();
                await ReloadLibraryAsync();
            }
            catch (Exception ex)
            {
                if (TryHandleSessionExpired(ex))
                {
                    return;
                }
                ShowToast("Erro ao mover itens em lote: " + ex.Message, ToastType.Error, 5000);
            }
        }

        private async void BatchFavoriteButton_Click(object sender, RoutedEventArgs e)
        {
            await ApplyFavoriteToSelectedItemsAsync(true);
        }

        /// <summary>
        /// Asks for confirmation, then deletes each selected item by its VariantId, which is looked
        /// up in _libraryItems because the selection stores ids. Ids no longer loaded are skipped,
        /// although the toast reports the number of selected ids.
        /// </summary>
        private async void BatchRemoveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!HasSessionOrShowLoginMessage())
                {
                    return;
                }

                if (_selectedLibraryItemIds.Count == 0)
                {
                    ShowToast("Nenhum item selecionado.", ToastType.Info, 3500);
                    return;
                }

                MessageBoxResult result = MessageBox.Show(
                    "Deseja remover " + _selectedLibraryItemIds.Count + " itens da biblioteca?",
                    "PelnoTia",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning
                );

                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                var selectedIds = new List<string>(_selectedLibraryItemIds);

                foreach (string itemId in selectedIds)
                {
                    UserLibraryItem item = null;

                    foreach (var libraryItem in _libraryItems)
                    {
                        if (libraryItem != null && libraryItem.Id == itemId)
                        {
                            item = libraryItem;
                            break;
                        }
                    }

                    if (item != null)
                    {
                        await _userLibraryService.DeleteItemAsync(
                            _currentUserId,
                            _accessToken,
                            item.VariantId
                        );
                    }
                }

                ClearLibrarySelection();
                await ReloadLibraryAsync();
                ApplyStoreFilter();
                RefreshLibraryUi();
                RefreshFavoritesUi();

                ShowToast(
                    selectedIds.Count + " itens removidos da biblioteca.",
                    ToastType.Info,
                    3500
                );
            }
            catch (Exception ex)
            {
                if (TryHandleSessionExpired(ex))
                {
                    return;
                }
                ShowToast("Erro ao remover itens em lote: " + ex.Message, ToastType.Error, 5000);
            }
        }

        private async void BatchUnfavoriteButton_Click(object sender, RoutedEventArgs e)
        {
            await ApplyFavoriteToSelectedItemsAsync(false);
        }

        /// <summary>
        /// Category for newly added items: the active category filter, or "Sem categoria" while the
        /// filter is "all".
        /// </summary>
        private string GetCurrentLibraryCategoryOrDefault()
        {
            if (!string.IsNullOrWhiteSpace(_libraryCategoryFilter) &&
                _libraryCategoryFilter != "all")
            {
                return _libraryCategoryFilter;
            }

            return "Sem categoria";
        }

        /// <summary>
        /// Case-insensitive VariantId lookup among loaded library items. A blank id returns null.
        /// </summary>
        private UserLibraryItem FindLibraryItemByVariantId(string variantId)
        {
            if (string.IsNullOrWhiteSpace(variantId))
            {
                return null;
            }

            foreach (var item in _libraryItems)
            {
                if (item == null)
                {
                    continue;
                }

                if (string.Equals(
                    item.VariantId,
                    variantId,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Recomputes IsInLibrary on every PRO and purchased file from _libraryItems. It must
        /// follow any change to those three lists, which is why SetProFiles,
        /// SetPurchasedStoreFiles, ReloadLibraryAsync and logout call it.
        /// </summary>
        private void SyncLibraryMembershipState()
        {
            if (_proFiles != null)
            {
                foreach (var proFile in _proFiles)
                {
                    if (proFile != null)
                    {
                        proFile.IsInLibrary = IsProFileInLibrary(proFile);
                    }
                }
            }

            if (_purchasedStoreFiles != null)
            {
                foreach (var purchasedFile in _purchasedStoreFiles)
                {
                    if (purchasedFile != null)
                    {
                        purchasedFile.IsInLibrary = IsPurchasedFileInLibrary(purchasedFile);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same matching rules as FindProFileByLibraryItem, limited to rows that are in
        /// the library with source "pro". A file with a blank id can match only by reference_id.
        /// </summary>
        private bool IsProFileInLibrary(ProFileItem file)
        {
            if (file == null)
            {
                return false;
            }

            foreach (var item in _libraryItems)
            {
                if (item == null || !item.IsInLibrary)
                {
                    continue;
                }

                if (!string.Equals(item.SourceType, "pro", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(file.id) &&
                    string.Equals("pro_" + file.id, item.VariantId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (!string.IsNullOrWhiteSpace(file.id) &&
                    string.Equals(file.id, item.ProductId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if ((item.VariantId ?? "").StartsWith("pro_", StringComparison.OrdinalIgnoreCase))
                    continue; // a "pro_" + id item is that one file, not any file of its package

                if (!string.IsNullOrWhiteSpace(file.reference_id) &&
                    string.Equals(file.reference_id, item.SourceReferenceId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches purchased rows by "purchased_" + ProductId, ProductId, or SourceReferenceId. A
        /// blank ProductId never matches.
        /// </summary>
        private bool IsPurchasedFileInLibrary(StorePurchasedFileItem file)
        {
            if (file == null)
            {
                return false;
            }

            foreach (var item in _libraryItems)
            {
                if (item == null || !item.IsInLibrary)
                {
                    continue;
                }

                if (!string.Equals(item.SourceType, "purchased", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(file.ProductId) &&
                    string.Equals("purchased_" + file.ProductId, item.VariantId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (!string.IsNullOrWhiteSpace(file.ProductId) &&
                    string.Equals(file.ProductId, item.ProductId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (!string.IsNullOrWhiteSpace(file.ProductId) &&
                    string.Equals(file.ProductId, item.SourceReferenceId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Replaces the category list with the service result and rebinds the dynamic filter
        /// buttons. Without a session it leaves the current list unchanged.
        /// </summary>
        private async Task ReloadUserCategoriesAsync()
        {
            if (string.IsNullOrWhiteSpace(_currentUserId) || string.IsNullOrWhiteSpace(_accessToken))
            {
                return;
            }

            _userCategories = await _categoryService.GetCategoriesAsync(_currentUserId, _accessToken);
            RefreshCategoryFilterUi();
        }

        /// <summary>
        /// Rebinds the dynamic category buttons. The null assignment first forces a re-read of the
        /// same or a replaced list.
        /// </summary>
        private void RefreshCategoryFilterUi()
        {
            if (LibraryCategoryItemsControl == null)
            {
                return;
            }

            LibraryCategoryItemsControl.ItemsSource = null;
            LibraryCategoryItemsControl.ItemsSource = _userCategories;
        }

        /// <summary>
        /// Creates a category from the text box, or selects an existing one when the name matches
        /// ignoring case. In that case the stored spelling is used, and no service call is made.
        /// </summary>
        private async void CreateLibraryCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            string name = NewCategoryTextBox?.Text?.Trim();

            if (string.IsNullOrWhiteSpace(name))
            {
                ShowToast("Informe um nome para a categoria.", ToastType.Warning, 3500);
                return;
            }

            if (!HasSessionOrShowLoginMessage())
            {
                return;
            }

            foreach (var category in _userCategories)
            {
                if (category != null &&
                    string.Equals(category.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    _libraryCategoryFilter = category.Name;
                    NewCategoryTextBox.Text = "";
                    RefreshCategoryFilterUi();
                    RefreshLibraryUi();

                    ShowToast("Categoria já existente selecionada.", ToastType.Info, 3500);
                    return;
                }
            }

            try
            {
                await _categoryService.CreateCategoryAsync(
                    _currentUserId,
                    _accessToken,
                    name
                );

                NewCategoryTextBox.Text = "";
                await ReloadUserCategoriesAsync();

                // Selects the typed name as the active filter after the categories reload.
                _libraryCategoryFilter = name;
                RefreshCategoryFilterUi();
                RefreshLibraryUi();

                ShowToast("Categoria criada e selecionada.", ToastType.Info, 3500);
            }
            catch (Exception ex)
            {
                if (TryHandleSessionExpired(ex))
                {
                    return;
                }
                ShowToast("Erro ao criar categoria: " + ex.Message, ToastType.Error, 5000);
            }
        }

        /// <summary>
        /// Filters the library by a user category. The button's Tag carries the category object.
        /// </summary>
        private void DynamicLibraryCategoryFilterButton_Click(object sender, RoutedEventArgs e)
        {
            var category = (sender as Button)?.Tag as UserLibraryCategory;

            if (category == null)
            {
                return;
            }

            _libraryCategoryFilter = category.Name;
            RefreshLibraryUi();

            ShowToast("Categoria selecionada: " + category.Name, ToastType.Info, 3500);
        }

        /// <summary>
        /// Builds a per-item classification menu: "Sem categoria", the user's categories, and a
        /// last entry that only switches to the library tab and focuses the new-category box.
        /// </summary>
        private void ClassifyLibraryItemButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var item = button?.Tag as UserLibraryItem;

            if (button == null || item == null)
            {
                return;
            }

            var menu = new ContextMenu();

            var semCategoriaItem = new MenuItem
            {
                Header = "Sem categoria"
            };

            semCategoriaItem.Click += async (s, args) =>
            {
                await ApplyCategoryToLibraryItemAsync(item, "Sem categoria");
            };

            menu.Items.Add(semCategoriaItem);

            if (_userCategories.Count > 0)
            {
                menu.Items.Add(new Separator());
            }

            foreach (var category in _userCategories)
            {
                string categoryName = category.Name;

                var menuItem = new MenuItem
                {
                    Header = categoryName
                };

                menuItem.Click += async (s, args) =>
                {
                    await ApplyCategoryToLibraryItemAsync(item, categoryName);
                };

                menu.Items.Add(menuItem);
            }

            menu.Items.Add(new Separator());

            var createCategoryItem = new MenuItem
            {
                Header = "Criar nova categoria..."
            };

            createCategoryItem.Click += (s, args) =>
            {
                OpenTab("MinhaBiblioteca");

                if (NewCategoryTextBox != null)
                {
                    NewCategoryTextBox.Focus();
                    NewCategoryTextBox.SelectAll();
                }

                ShowToast("Digite o nome da nova categoria e clique em Criar Categoria.", ToastType.Info, 3500);
            };

            menu.Items.Add(createCategoryItem);

            button.ContextMenu = menu;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Persists a category change by updating the last-used time and then upserting the whole
        /// item, then reloads the library. With no session it returns before changing the item.
        /// </summary>
        private async Task ApplyCategoryToLibraryItemAsync(UserLibraryItem item, string categoryName)
        {
            if (item == null)
            {
                return;
            }

            if (!HasSessionOrShowLoginMessage())
            {
                return;
            }

            try
            {
                item.UserCategory = categoryName;
                item.LastUsedAt = DateTime.Now;

                await _userLibraryService.UpdateItemLastUsedAsync(
                    item.Id,
                    item.LastUsedAt,
                    _accessToken
                );

                await _userLibraryService.UpsertGenericItemAsync(
                    _currentUserId,
                    _accessToken,
                    item
                );

                await ReloadLibraryAsync();

            }
            catch (Exception ex)
            {
                if (TryHandleSessionExpired(ex))
                {
                    return;
                }
                ShowToast("Erro ao atualizar categoria: " + ex.Message, ToastType.Error, 5000);
            }
        }

        /// <summary>
        /// Highlights the active source filter, sort mode and the fixed "all" and "Sem categoria"
        /// category buttons.
        /// </summary>
        private void RefreshLibraryFilterButtonStates()
        {
            SetButtonStyle(LibraryFilterAllButton, _librarySourceFilter == "all");
            SetButtonStyle(LibraryFilterProButton, _librarySourceFilter == "pro");
            SetButtonStyle(LibraryFilterPurchasedButton, _librarySourceFilter == "purchased");

            SetButtonStyle(LibrarySortAzButton, _librarySortMode == "az");
            SetButtonStyle(LibrarySortZaButton, _librarySortMode == "za");
            SetButtonStyle(LibrarySortTypeButton, _librarySortMode == "type");
            SetButtonStyle(LibrarySortRecentButton, _librarySortMode == "recent");

            SetButtonStyle(LibraryCategoryAllButton, _libraryCategoryFilter == "all");
            SetButtonStyle(LibraryCategorySemCategoriaButton, _libraryCategoryFilter == "Sem categoria");
        }

        /// <summary>
        /// Switches between two styles looked up from resources. A null button is ignored.
        /// </summary>
        private void SetButtonStyle(Button button, bool isActive)
        {
            if (button == null)
            {
                return;
            }

            button.Style = FindResource(isActive ? "PrimaryButtonStyle" : "FilterButtonStyle") as Style;
        }

        /// <summary>
        /// Highlights the top button whose index matches MainTabs.SelectedIndex.
        /// </summary>
        private void RefreshTopNavButtonStates()
        {
            SetTopNavButtonStyle(TopStoreButton, MainTabs.SelectedIndex == 0);
            SetTopNavButtonStyle(TopFilesButton, MainTabs.SelectedIndex == 1);
            SetTopNavButtonStyle(TopLibraryButton, MainTabs.SelectedIndex == 2);
            SetTopNavButtonStyle(TopFavoritesButton, MainTabs.SelectedIndex == 3);
        }
        /// <summary>
        /// Applies fixed brushes for the active and inactive states. For the active state, the
        /// background set at the end replaces the transparent one assigned first.
        /// </summary>
        private void SetTopNavButtonStyle(Button button, bool isActive)
        {
            if (button == null)
            {
                return;
            }

            button.Background = isActive
                ? System.Windows.Media.Brushes.Transparent
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2937"));

            button.Foreground = isActive
                ? System.Windows.Media.Brushes.White
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E5E7EB"));

            button.BorderBrush = isActive
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#60A5FA"))
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155"));

            if (isActive)
            {
                button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563EB"));
            }
        }

        /// <summary>
        /// Shows the batch bar only while something is selected, with singular text for exactly one
        /// item, for example "1 item selecionado" or "3 itens selecionados".
        /// </summary>
        private void RefreshBatchActionsBar()
        {
            if (BatchActionsBar == null || BatchSelectionText == null)
            {
                return;
            }

            int count = _selectedLibraryItemIds.Count;

            BatchActionsBar.Visibility = count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            BatchSelectionText.Text = count == 1
                ? "1 item selecionado"
                : count + " itens selecionados";
        }

    }
}
