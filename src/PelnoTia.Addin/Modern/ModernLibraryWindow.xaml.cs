/*
 * Drives a library browser window: it loads a tree of navigation nodes from the files service,
 * lets the user drill down from category to subcategory to deeper levels, and shows the files
 * found at each node. Every navigation load ends in SetCurrentDisplayedFiles, which feeds
 * ApplyLocalSearchFilter, then ApplyActiveFilter, then RenderCurrentPage, so search, filter chips
 * and paging all work on the same two lists, _currentDisplayedFiles and _currentFilteredFiles. The
 * _isLoading flag, set only through SetLoading, makes handlers return early while a load is
 * awaited. Download, insert, favorites, preview carousels and an admin curation form act on the
 * ModernProFileItem objects held in those lists and refresh the bound list in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PelnoTia.Addin.Modern.Models;
using PelnoTia.Addin.Modern.Services;

namespace PelnoTia.Addin.Modern
{
	public partial class ModernLibraryWindow
	{
		/// <summary>
		/// Starting page size; SetInitialPageSizeSelection also looks for a ComboBox item whose
		/// content text equals this number. If no item matches, nothing is selected but paging
		/// still uses this value.
		/// </summary>
		private const int DefaultPageSize = 40;
		/// <summary>
		/// Maximum count passed to GetLatestFilesAsync when the "latest items" view is loaded.
		/// </summary>
		private const int LatestItemsLimit = 40;

		/// <summary>
		/// Built in the constructor because the favorites file name depends on the user email; the
		/// service class is nested at the end of this class.
		/// </summary>
		private readonly ModernFavoritesService _favoritesService;
		private readonly ModernProFilesService _proFilesService = new ModernProFilesService();
		private readonly ModernProDownloadService _downloadService = new ModernProDownloadService();
		private readonly ModernProAdminCurationService _adminCurationService = new ModernProAdminCurationService();
		private readonly ModernSuiteProductsService _suiteProductsService = new ModernSuiteProductsService();
		/// <summary>
		/// Non-leaf nodes entered below the selected subcategory, in order; the last entry is the
		/// node whose children are shown. Selecting a new category or subcategory clears it.
		/// Example: from subcategory S the user opens G1 and then G2, so the stack is [G1, G2];
		/// Back removes G2 and reloads G1, and a second Back removes G1 and falls back to S.
		/// </summary>
		private readonly List<ModernProNavigationNode> _deepNavigationStack = new List<ModernProNavigationNode>();
		private readonly string _accessToken;
		private readonly bool _hasAddinAccess;
		private readonly bool _canAdminCurate;
		private readonly string _adminRole;
		/// <summary>
		/// Node handed to SearchCachedFiles as the search scope; null after the root load and in
		/// the latest view, which GetSearchScopeLabel reports as the whole scope or the latest
		/// scope.
		/// </summary>
		private ModernProNavigationNode _currentSearchScopeNode;
		private ModernProNavigationNode _selectedCategoryNode;
		private ModernProNavigationNode _selectedSubcategoryNode;
		private ModernProFileItem _selectedDetailsFile;
		private ModernProFileItem _hoveredPreviewFile;
		/// <summary>
		/// Category and package/node counts kept from the last navigation load, so re-running the
		/// filter later can redraw the summary with the same numbers.
		/// </summary>
		private int _currentSearchCategoryCount;
		private int _currentSearchPackageOrNodeCount;
		/// <summary>
		/// Set only by SetLoading; navigation handlers and several buttons check it so a second
		/// load cannot start while one is awaited, and so SelectionChanged events raised by
		/// resetting ItemsSource during a load are ignored.
		/// </summary>
		private bool _isLoading;
		/// <summary>
		/// Raised around code that writes SearchTextBox.Text so SearchTextBox_TextChanged skips
		/// filtering for text the user did not type.
		/// </summary>
		private bool _isUpdatingSearchText;
		private bool _hasNavigationIndex;
		/// <summary>
		/// True while the text box holds the placeholder; GetActiveSearchQuery then returns an
		/// empty string so the placeholder is never searched for.
		/// </summary>
		private bool _isSearchPlaceholderVisible = true;
		/// <summary>
		/// True while the list shows the latest-items set; ApplyLocalSearchFilter then searches the
		/// displayed files in memory instead of the service cache.
		/// </summary>
		private bool _isLatestView;
		/// <summary>
		/// Incremented on every typed change; after the delay only the handler call holding the
		/// newest value sends search telemetry.
		/// </summary>
		private int _searchTelemetrySequence;
		/// <summary>
		/// One-based; RenderCurrentPage clamps it into the range 1 to the total page count.
		/// </summary>
		private int _currentPage = 1;
		private int _pageSize = DefaultPageSize;
		private LibraryFileFilter _activeFilter = LibraryFileFilter.All;
		/// <summary>
		/// Product entry found by LoadUpdateStatusAsync; UpdateButton_Click reads it after awaiting
		/// a fresh lookup.
		/// </summary>
		private ModernSuiteProductItem _familiesUpdateProduct;
		/// <summary>
		/// Unfiltered files for the current node or latest view. A private copy is kept, so
		/// removing a hidden file here does not touch the list the service returned.
		/// </summary>
		private List<ModernProFileItem> _currentDisplayedFiles = new List<ModernProFileItem>();
		/// <summary>
		/// Result of search plus active filter; the pager and the summary read from this list.
		/// </summary>
		private List<ModernProFileItem> _currentFilteredFiles = new List<ModernProFileItem>();
		/// <summary>
		/// Raised while code fills or cascades the admin combo boxes so their SelectionChanged
		/// handlers do not reload or clear the lower levels.
		/// </summary>
		private bool _isSyncingAdminCurationFields;
		/// <summary>
		/// Makes the automatic update dialog appear at most once per window; the update button
		/// shows it again regardless.
		/// </summary>
		private bool _hasShownUpdateAvailableNotice;
		/// <summary>
		/// Both timers are created in the constructor with a three-second interval; their ticks
		/// advance the preview image of the hovered card or of the open details overlay.
		/// </summary>
		private readonly DispatcherTimer _cardPreviewTimer;
		private readonly DispatcherTimer _detailsPreviewTimer;

		public ModernLibraryWindow(
			string userEmail,
			string accessToken,
			string planStatus,
			string planBadgeText,
			bool hasProAccess,
			bool hasAddinAccess,
			bool hasCuradoriaAccess,
			bool canAdminCurate,
			string adminRole)
		{
			// Must run first: the named XAML elements used on the following lines are only
			// assigned by InitializeComponent.
			InitializeComponent();
			_accessToken = accessToken;
			_hasAddinAccess = hasAddinAccess;
			_canAdminCurate = canAdminCurate;
			_adminRole = adminRole;
			// The favorites file is read synchronously here, so favorites are known before any
			// file list is marked.
			_favoritesService = new ModernFavoritesService(userEmail);

			ModernVersionText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryVersionFormat, ModernAppInfo.InstalledModernVersion);
			UpdateStatusText.Text = "• " + PelnoTia.Addin.Modern.Localization.ModernLocalization.LocalizeLibraryUpdateStatus(ModernAppInfo.UpdateStatusLabel);
			UserEmailText.Text = SafeText(userEmail);
			PlanStatusText.Text = string.IsNullOrWhiteSpace(planStatus) ? PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryPlanNotVerifiedStatus : planStatus;
			TopPlanBadgeText.Text = string.IsNullOrWhiteSpace(planBadgeText) ? PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryPlanNotVerifiedBadge : PelnoTia.Addin.Modern.Localization.ModernLocalization.LocalizeLibraryPlanBadge(planBadgeText);
			SetBadge(ProBadge, ProBadgeText, hasProAccess);
			SetBadge(AddinBadge, AddinBadgeText, hasAddinAccess);
			SetBadge(CuradoriaBadge, CuradoriaBadgeText, hasCuradoriaAccess);
			// The admin panel is shown only to curators, and the free quota label only to users
			// without add-in access, matching the early return in LoadFreeQuotaStatusAsync.
			AdminCurationPanel.Visibility = _canAdminCurate ? Visibility.Visible : Visibility.Collapsed;
			FreeQuotaText.Visibility = hasAddinAccess ? Visibility.Collapsed : Visibility.Visible;
			FreeQuotaText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryFreeDownloadsLoading;
			// Zero counts and a null list make every summary field show "-" until data arrives.
			UpdateSummary(0, 0, null);
			// Puts the placeholder into the search box; the guard flag keeps the resulting
			// TextChanged from filtering.
			ResetSearchText();
			UpdateFilterButtons();
			SetInitialPageSizeSelection();
			// A new tick fires every three seconds while started; mouse and button handlers stop
			// and restart it to reset that countdown.
			_cardPreviewTimer = new DispatcherTimer
			{
				Interval = TimeSpan.FromSeconds(3)
			};
			_cardPreviewTimer.Tick += CardPreviewTimer_Tick;
			_detailsPreviewTimer = new DispatcherTimer
			{
				Interval = TimeSpan.FromSeconds(3)
			};
			_detailsPreviewTimer.Tick += DetailsPreviewTimer_Tick;

			// Data loading waits for Loaded so the window is shown first and its actual size is
			// known for AdjustInitialWindowPosition.
			Loaded += ModernLibraryWindow_Loaded;
			Closed += ModernLibraryWindow_Closed;
		}

		/// <summary>
		/// Categories are awaited first so navigation is ready; the quota and update lookups are
		/// started without awaiting and catch their own errors, so a slow or failing request does
		/// not delay the window position adjustment.
		/// </summary>
		private async void ModernLibraryWindow_Loaded(object sender, RoutedEventArgs e)
		{
			await LoadCategoriesAsync();
			_ = LoadFreeQuotaStatusAsync();
			_ = LoadUpdateStatusAsync();
			AdjustInitialWindowPosition();
		}

		/// <summary>
		/// Looks up the product whose ProductKey equals the fixed families key, ignoring case, and
		/// sets the header text in one of three states: update available, a published version with
		/// no update, or unavailable. A thrown exception gives the same unavailable text as a
		/// missing product.
		/// </summary>
		private async System.Threading.Tasks.Task LoadUpdateStatusAsync()
		{
			try
			{
				IReadOnlyList<ModernSuiteProductItem> products = await _suiteProductsService.GetProductsAsync();
				_familiesUpdateProduct = products.FirstOrDefault(product => product != null && string.Equals(product.ProductKey, "revitblocks-families", StringComparison.OrdinalIgnoreCase));
				// An available update wins over the plain available-version case; the early return
				// keeps the later branches from overwriting the text.
				if (_familiesUpdateProduct != null && _familiesUpdateProduct.HasUpdateAvailable)
				{
					UpdateStatusText.Text = "• " + PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryUpdateNewVersionAvailable + ": " + _familiesUpdateProduct.AvailableVersion;
					UpdateStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1D, 0x4E, 0xD8));
					// The automatic notice is shown without opening the installer; only the update
					// button passes true.
					if (!_hasShownUpdateAvailableNotice)
					{
						_hasShownUpdateAvailableNotice = true;
						ShowUpdateAvailableNotice(_familiesUpdateProduct, false);
					}

					return;
				}

				if (_familiesUpdateProduct != null && _familiesUpdateProduct.HasAvailableVersion)
				{
					UpdateStatusText.Text = "• " + PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.SuiteProductAvailableVersionFormat, _familiesUpdateProduct.AvailableVersion);
					UpdateStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
					return;
				}

				UpdateStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryUpdateUnavailable;
				UpdateStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
			}
			catch
			{
				UpdateStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryUpdateUnavailable;
				UpdateStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
			}
		}

		private async System.Threading.Tasks.Task LoadFreeQuotaStatusAsync()
		{
			// Users with add-in access have no free quota, and an empty token cannot call the
			// service, so the label keeps its loading text in both cases.
			if (_hasAddinAccess || string.IsNullOrWhiteSpace(_accessToken))
			{
				return;
			}

			try
			{
				FreeQuotaText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LocalizeLibraryFreeQuotaLabel(await _downloadService.GetFreeQuotaLabelAsync(_accessToken));
			}
			catch
			{
				// On any failure a fixed placeholder value is shown instead of the real quota.
				FreeQuotaText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryFreeDownloadsFormat, "--/5");
			}
		}

		/// <summary>
		/// Raises the window by 72 units and then clamps it so it stays at least 12 units inside
		/// the work area. Example: work area 0 to 1040 high, window height 800, Top 300: desired
		/// 228, maximum 1040 - 800 - 12 = 228, so Top becomes 228; with Top 50 the desired 22
		/// stays, since it is above the minimum 12.
		/// </summary>
		private void AdjustInitialWindowPosition()
		{
			Rect workArea = SystemParameters.WorkArea;
			// Before layout ActualWidth and ActualHeight are 0, so the declared size is used
			// instead.
			double width = ActualWidth > 0 ? ActualWidth : Width;
			double height = ActualHeight > 0 ? ActualHeight : Height;

			// NaN means no explicit position was set, in which case the position is left alone.
			if (!double.IsNaN(Top))
			{
				double desiredTop = Top - 72;
				double maximumTop = workArea.Bottom - height - 12;
				Top = Math.Max(workArea.Top + 12, Math.Min(desiredTop, maximumTop));
			}

			if (!double.IsNaN(Left))
			{
				double maximumLeft = workArea.Right - width - 12;
				Left = Math.Max(workArea.Left + 12, Math.Min(Left, maximumLeft));
			}
		}

		/// <summary>
		/// A new category starts a fresh drill-down: subcategory, latest flag and deep stack are
		/// reset before the subcategories load. A null selection occurs when the list is cleared
		/// and is ignored.
		/// </summary>
		private async void CategoriesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_isLoading)
			{
				return;
			}

			ModernProNavigationNode selectedCategory = CategoriesList.SelectedItem as ModernProNavigationNode;
			if (selectedCategory == null)
			{
				return;
			}

			_selectedCategoryNode = selectedCategory;
			_selectedSubcategoryNode = null;
			_isLatestView = false;
			_deepNavigationStack.Clear();
			await LoadSubcategoriesAsync(selectedCategory);
		}

		/// <summary>
		/// The subcategory becomes the base that BackTaxonomyButton_Click returns to, so the deep
		/// stack is cleared before its children load.
		/// </summary>
		private async void SubcategoriesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_isLoading)
			{
				return;
			}

			ModernProNavigationNode selectedSubcategory = SubcategoriesList.SelectedItem as ModernProNavigationNode;
			if (selectedSubcategory == null)
			{
				return;
			}

			_selectedSubcategoryNode = selectedSubcategory;
			_isLatestView = false;
			_deepNavigationStack.Clear();
			await LoadDeepChildrenAndFilesAsync(selectedSubcategory);
		}

		/// <summary>
		/// Leaf nodes only load their files and leave the sibling list in place; other nodes are
		/// pushed on the deep stack and their children replace the list.
		/// </summary>
		private async void PackageGroupsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_isLoading)
			{
				return;
			}

			ModernProNavigationNode selectedNode = PackageGroupsList.SelectedItem as ModernProNavigationNode;
			if (selectedNode == null)
			{
				return;
			}

			_isLatestView = false;
			if (selectedNode.IsLeaf)
			{
				await LoadFilesAsync(selectedNode);
				return;
			}

			_deepNavigationStack.Add(selectedNode);
			await LoadDeepChildrenAndFilesAsync(selectedNode);
		}

		/// <summary>
		/// Pops the current level, then reloads the new top of the stack, or the subcategory when
		/// the stack is empty. With no subcategory selected nothing is reloaded.
		/// </summary>
		private async void BackTaxonomyButton_Click(object sender, RoutedEventArgs e)
		{
			if (_isLoading)
			{
				return;
			}

			if (_deepNavigationStack.Count > 0)
			{
				_deepNavigationStack.RemoveAt(_deepNavigationStack.Count - 1);
			}

			ModernProNavigationNode parentNode = _deepNavigationStack.Count > 0
				? _deepNavigationStack[_deepNavigationStack.Count - 1]
				: _selectedSubcategoryNode;
			if (parentNode != null)
			{
				_isLatestView = false;
				await LoadDeepChildrenAndFilesAsync(parentNode);
			}
		}

		/// <summary>
		/// Clears all navigation first so a failure leaves empty lists rather than stale ones. The
		/// Progress callback is created on the UI thread, so progress counts reported by the
		/// service are posted back to it and can touch controls. Every catch clears navigation
		/// again and leaves _hasNavigationIndex false, which keeps search disabled and stops
		/// ReloadLibraryFromSupabaseAsync early; finally always ends the loading state.
		/// </summary>
		private async System.Threading.Tasks.Task LoadCategoriesAsync(string loadingMessage = null)
		{
			try
			{
				SetLoading(true, loadingMessage ?? PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryLoadingNavigation);
				ClearNavigation();
				Progress<int> progress = new Progress<int>(count =>
				{
					LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryAnalyzingItemsFormat, FormatNumber(count));
					SummaryFilesText.Text = FormatNumber(count);
				});
				List<ModernProNavigationNode> nodes = await _proFilesService.GetRootNodesAsync(_accessToken, progress);
				// Marks that at least one level loaded, which enables search and filters through
				// SetSearchAvailability.
				_hasNavigationIndex = true;
				// Root level has no scope node, so a search from here runs across the whole cached
				// scope.
				_currentSearchScopeNode = null;
				_currentSearchCategoryCount = nodes.Count;
				_currentSearchPackageOrNodeCount = 0;
				_isLatestView = false;
				CategoriesList.ItemsSource = nodes;
				UpdateSummary(nodes.Count, 0, null);
				UpdateTaxonomyModeText();
				SetSearchAvailability();
				// The status combines the service's analyzed count and partial flag, set by the
				// call just awaited, with a prompt to pick a category.
				LibraryStatusText.Text = nodes.Count == 0
					? PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryNoProCategories
					: FormatNavigationStatus(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryNavigationLabel, _proFilesService.LastNavigationItemsAnalyzed, _proFilesService.LastNavigationWasPartial) + " " + PelnoTia.Addin.Modern.Localization.ModernLocalization.LibrarySelectCategory;
			}
			catch (UnauthorizedAccessException ex)
			{
				ClearNavigation();
				LibraryStatusText.Text = ex.Message;
			}
			catch (TaskCanceledException)
			{
				ClearNavigation();
				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryNavigationLoadFailed;
			}
			catch (TimeoutException)
			{
				ClearNavigation();
				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryNavigationLoadFailed;
			}
			catch
			{
				ClearNavigation();
				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryNavigationLoadFailed;
			}
			finally
			{
				SetLoading(false);
			}
		}

		/// <summary>
		/// Loads the child nodes of a category and then the files attached directly to it; both
		/// lists are cleared first so nothing from the previous category stays visible while
		/// loading or after a failure.
		/// </summary>
		private async System.Threading.Tasks.Task LoadSubcategoriesAsync(ModernProNavigationNode categoryNode)
		{
			try
			{
				SetLoading(true, PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryLoadingSubcategoriesFormat, categoryNode.Title));
				SubcategoriesList.ItemsSource = null;
				PackageGroupsList.ItemsSource = null;
				ClearCurrentDisplayedFiles();
				UpdateDeepNavigationUi(categoryNode);
				Progress<int> progress = new Progress<int>(count =>
				{
					LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryAnalyzingItemsInScopeFormat, FormatNumber(count), categoryNode.Title);
				});
				List<ModernProNavigationNode> subcategories = await _proFilesService.GetChildNodesAsync(
					_accessToken,
					categoryNode,
					progress);
				_hasNavigationIndex = true;
				SubcategoriesList.ItemsSource = subcategories;

				List<ModernProFileItem> directFiles = await _proFilesService.GetFilesByNavigationNodeAsync(_accessToken, categoryNode);
				MarkLocalInsertAvailability(directFiles);
				// Category count comes from the items currently in CategoriesList and the
				// package/node count from the subcategories just loaded; the default clearSearch
				// resets the search box and filter for the new node.
				SetCurrentDisplayedFiles(directFiles, GetListCount(CategoriesList), subcategories.Count, categoryNode);
				UpdateTaxonomyModeText();
				// When there are no subcategories the status reports only the direct files;
				// otherwise it also asks the user to choose a subcategory.
				LibraryStatusText.Text = subcategories.Count == 0
					? FormatCombinedStatus(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryNoSubcategories, directFiles)
					: FormatNavigationStatus(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibrarySubcategoriesLabel, _proFilesService.LastNavigationItemsAnalyzed, _proFilesService.LastNavigationWasPartial) + " " + FormatDirectFilesStatus(directFiles) + " " + PelnoTia.Addin.Modern.Localization.ModernLocalization.LibrarySelectSubcategoryToContinue;
			}
			catch (UnauthorizedAccessException ex)
			{
				SubcategoriesList.ItemsSource = null;
				PackageGroupsList.ItemsSource = null;
				ClearCurrentDisplayedFiles();
				LibraryStatusText.Text = ex.Message;
			}
			catch (TaskCanceledException)
			{
				SubcategoriesList.ItemsSource = null;
				PackageGroupsList.ItemsSource = null;
				ClearCurrentDisplayedFiles();
				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryNavigationLoadFailed;
			}
			catch
			{
				SubcategoriesList.ItemsSource = null;
				PackageGroupsList.ItemsSource = null;
				ClearCurrentDisplayedFiles();
				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryNavigationLoadFailed;
			}
			finally
			{
				SetLoading(false);
			}
		}

		/// <summary>
		/// Same pattern as LoadSubcategoriesAsync for any level below a subcategory; the level
		/// label is for the children, so a parent at Level 1 gives GetLevelLabel(2).
		/// </summary>
		private async System.Threading.Tasks.Task LoadDeepChildrenAndFilesAsync(ModernProNavigationNode parentNode)
		{
			try
			{
				// Lowercased with the presentation culture so the label reads inside a sentence.
				SetLoading(true, PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryLoadingLevelFormat, GetLevelLabel(parentNode.Level + 1).ToLower(PelnoTia.Addin.Modern.Localization.ModernLocalization.PresentationCulture), parentNode.Title));
				PackageGroupsList.ItemsSource = null;
				ClearCurrentDisplayedFiles();
				UpdateDeepNavigationUi(parentNode);
				Progress<int> progress = new Progress<int>(count =>
				{
					LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryAnalyzingItemsInScopeFormat, FormatNumber(count), parentNode.Title);
				});
				List<ModernProNavigationNode> children = await _proFilesService.GetChildNodesAsync(
					_accessToken,
					parentNode,
					progress);
				_hasNavigationIndex = true;
				PackageGroupsList.ItemsSource = children;

				List<ModernProFileItem> directFiles = await _proFilesService.GetFilesByNavigationNodeAsync(_accessToken, parentNode);
				MarkLocalInsertAvailability(directFiles);
				// The category count stays the root count, while the node count is the number of
				// children just loaded.
				SetCurrentDisplayedFiles(directFiles, GetListCount(CategoriesList), children.Count, parentNode);
				UpdateTaxonomyModeText();
				LibraryStatusText.Text = children.Count == 0
					? FormatCombinedStatus(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryNoAdditionalLevel, directFiles)
					: FormatNavigationStatus(GetLevelLabel(parentNode.Level + 1), _proFilesService.LastNavigationItemsAnalyzed, _proFilesService.LastNavigationWasPartial) + " " + FormatDirectFilesStatus(directFiles) + " " + PelnoTia.Addin.Modern.Localization.ModernLocalization.LibrarySelectItemToContinue;
			}
			catch (UnauthorizedAccessException ex)
			{
				PackageGroupsList.ItemsSource = null;
				ClearCurrentDisplayedFiles();
				LibraryStatusText.Text = ex.Message;
			}
			catch (TaskCanceledException)
			{
				PackageGroupsList.ItemsSource = null;
				ClearCurrentDisplayedFiles();
				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryNavigationLoadFailed;
			}
			catch
			{
				PackageGroupsList.ItemsSource = null;
				ClearCurrentDisplayedFiles();
				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryNavigationLoadFailed;
			}
			finally
			{
				SetLoading(false);
			}
		}

		/// <summary>
		/// Loads the files of a leaf node only; PackageGroupsList is not cleared, so its current
		/// item count is used as the node count.
		/// </summary>
		private async System.Threading.Tasks.Task LoadFilesAsync(ModernProNavigationNode node)
		{
			try
			{
				SetLoading(true, PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryLoadingFilesFormat, node.Title));
				ClearCurrentDisplayedFiles();
				UpdateDeepNavigationUi(node);
				List<ModernProFileItem> files = await _proFilesService.GetFilesByNavigationNodeAsync(_accessToken, node);
				MarkLocalInsertAvailability(files);
				SetCurrentDisplayedFiles(files, GetListCount(CategoriesList), GetListCount(PackageGroupsList), node);
				LibraryStatusText.Text = FormatFilesStatus(files);
			}
			catch (UnauthorizedAccessException ex)
			{
				ClearCurrentDisplayedFiles();
				LibraryStatusText.Text = ex.Message;
			}
			catch (TaskCanceledException)
			{
				ClearCurrentDisplayedFiles();
				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryLoadFailed;
			}
			catch
			{
				ClearCurrentDisplayedFiles();
				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryLoadFailed;
			}
			finally
			{
				SetLoading(false);
			}
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Refreshes the product lookup first; with an update it shows the notice and opens the
		/// installer, otherwise it says whether the installed version is current or whether no
		/// information was found.
		/// </summary>
		private async void UpdateButton_Click(object sender, RoutedEventArgs e)
		{
			await LoadUpdateStatusAsync();
			if (_familiesUpdateProduct != null && _familiesUpdateProduct.HasUpdateAvailable)
			{
				ShowUpdateAvailableNotice(_familiesUpdateProduct, true);
				return;
			}

			LibraryStatusText.Text = _familiesUpdateProduct != null && _familiesUpdateProduct.HasAvailableVersion
				? PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryAlreadyLatestVersion
				: PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryUpdateUnavailable;
		}

		private void ShowUpdateAvailableNotice(ModernSuiteProductItem product, bool openInstaller)
		{
			// Falls back to a localized label when the product carries no version text.
			string version = string.IsNullOrWhiteSpace(product.AvailableVersion) ? PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryUpdateCurrent : product.AvailableVersion;
			string message = PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryUpdateAvailableNoticeFormat, version);
			LibraryStatusText.Text = message;
			MessageBox.Show(this, message, PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryUpdateAvailableTitle, MessageBoxButton.OK, MessageBoxImage.Information);
			if (openInstaller)
			{
				OpenUpdateInstaller(product);
			}
		}

		/// <summary>
		/// Does nothing but report when the product or its installer URI is missing.
		/// UseShellExecute lets the shell open the absolute URI with its default handler; any
		/// failure is reported in the status bar.
		/// </summary>
		private void OpenUpdateInstaller(ModernSuiteProductItem product)
		{
			Uri installerUri;
			if (product == null || !product.TryGetInstallerUri(out installerUri))
			{
				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryUpdateLinkUnavailable;
				return;
			}

			try
			{
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
				{
					FileName = installerUri.AbsoluteUri,
					UseShellExecute = true
				});
			}
			catch
			{
				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryUpdateOpenFailed;
			}
		}

		private async void ReloadLibraryButton_Click(object sender, RoutedEventArgs e)
		{
			if (_isLoading)
			{
				return;
			}

			await ReloadLibraryFromSupabaseAsync();
		}

		/// <summary>
		/// Captures search text, active filter and latest-view flag before reloading, because
		/// LoadCategoriesAsync resets all of them through ClearNavigation. The service's transient
		/// cache is reset so the next requests fetch fresh data. The latest view is reloaded before
		/// the search is restored, since SetCurrentDisplayedFiles inside it clears the search box;
		/// the filter is restored only together with a search.
		/// </summary>
		private async System.Threading.Tasks.Task ReloadLibraryFromSupabaseAsync()
		{
			string searchQuery = GetActiveSearchQuery();
			bool hasSearch = !string.IsNullOrWhiteSpace(searchQuery);
			LibraryFileFilter activeFilter = _activeFilter;
			bool wasLatestView = _isLatestView;

			_proFilesService.ResetTransientCache();
			await LoadCategoriesAsync(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryReloadingData);

			// A failed reload leaves the error status from LoadCategoriesAsync instead of a
			// success message.
			if (!_hasNavigationIndex)
			{
				return;
			}

			if (wasLatestView)
			{
				// False keeps the list selections, which the reload has already emptied.
				await LoadLatestItemsAsync(false);
			}

			if (hasSearch)
			{
				RestoreSearchText(searchQuery);
				_activeFilter = activeFilter;
				UpdateFilterButtons();
				ApplyLocalSearchFilter(true, true);
			}

			SetLibraryStatus(BuildReloadCompleteStatus(searchQuery));
		}

		/// <summary>
		/// Removes the placeholder on first focus; the guard flag keeps TextChanged from filtering
		/// on the empty text.
		/// </summary>
		private void SearchTextBox_GotFocus(object sender, RoutedEventArgs e)
		{
			if (!_isSearchPlaceholderVisible)
			{
				return;
			}

			_isUpdatingSearchText = true;
			SearchTextBox.Text = string.Empty;
			SearchTextBox.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0F172A"));
			_isSearchPlaceholderVisible = false;
			_isUpdatingSearchText = false;
			UpdateClearSearchButton();
		}

		/// <summary>
		/// A blank box gets the placeholder back; otherwise only the clear button state is updated.
		/// </summary>
		private void SearchTextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			if (string.IsNullOrWhiteSpace(SearchTextBox.Text))
			{
				ResetSearchText();
				return;
			}

			UpdateClearSearchButton();
		}

		/// <summary>
		/// Filters at once on each typed change, then waits 750 ms. Example: typing three
		/// characters quickly gives sequence values 1, 2 and 3; after each delay only the call
		/// holding 3 still equals the field, so one telemetry event is sent, bucketed by the
		/// filtered count at that moment.
		/// </summary>
		private async void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Programmatic text changes and placeholder text update only the clear button.
			if (_isUpdatingSearchText || _isSearchPlaceholderVisible)
			{
				UpdateClearSearchButton();
				return;
			}

			ApplyLocalSearchFilter(true, true);
			UpdateClearSearchButton();
			int sequence = ++_searchTelemetrySequence;
			await System.Threading.Tasks.Task.Delay(750);
			if (sequence == _searchTelemetrySequence && !string.IsNullOrWhiteSpace(GetActiveSearchQuery()))
			{
				ModernTelemetryService.TrackAsync("search_performed", _accessToken, null, null, ModernTelemetryService.CountBucket(_currentFilteredFiles.Count));
			}
		}

		/// <summary>
		/// Resetting first makes the active query empty, so the refilter shows the whole current
		/// file set from page 1.
		/// </summary>
		private void ClearSearchButton_Click(object sender, RoutedEventArgs e)
		{
			ResetSearchText();
			ApplyLocalSearchFilter(true, true);
		}

		/// <summary>
		/// Both pager buttons change only the page number; the filtered list is not recomputed.
		/// </summary>
		private void PreviousPageButton_Click(object sender, RoutedEventArgs e)
		{
			if (_currentPage <= 1)
			{
				return;
			}

			_currentPage--;
			RenderCurrentPage();
		}

		private void NextPageButton_Click(object sender, RoutedEventArgs e)
		{
			int totalPages = GetTotalPages(_currentFilteredFiles.Count);
			if (_currentPage >= totalPages)
			{
				return;
			}

			_currentPage++;
			RenderCurrentPage();
		}

		/// <summary>
		/// Can fire while the window is still being built, hence the null checks. The page size is
		/// parsed from the item's content text; unparseable, non-positive or unchanged values are
		/// ignored, so selecting the initial item does not refilter.
		/// </summary>
		private void PageSizeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (PageSizeComboBox == null || PageSizeComboBox.SelectedItem == null)
			{
				return;
			}

			ComboBoxItem selectedItem = PageSizeComboBox.SelectedItem as ComboBoxItem;
			int selectedPageSize;
			if (!int.TryParse(selectedItem != null ? selectedItem.Content as string : PageSizeComboBox.SelectedItem.ToString(), out selectedPageSize))
			{
				return;
			}

			if (selectedPageSize <= 0 || selectedPageSize == _pageSize)
			{
				return;
			}

			_pageSize = selectedPageSize;
			// Refilters from page 1 because the old page number may not exist with the new size.
			ApplyLocalSearchFilter(true, true);
		}

		private void AllFilterButton_Click(object sender, RoutedEventArgs e)
		{
			SetActiveFilter(LibraryFileFilter.All);
		}

		private void CuratedFilterButton_Click(object sender, RoutedEventArgs e)
		{
			SetActiveFilter(LibraryFileFilter.Curated);
		}

		private void NewFilterButton_Click(object sender, RoutedEventArgs e)
		{
			SetActiveFilter(LibraryFileFilter.New);
		}

		private void ImageFilterButton_Click(object sender, RoutedEventArgs e)
		{
			SetActiveFilter(LibraryFileFilter.WithImage);
		}

		private void FavoritesFilterButton_Click(object sender, RoutedEventArgs e)
		{
			SetActiveFilter(LibraryFileFilter.Favorites);
		}

		private void MyLibraryFilterButton_Click(object sender, RoutedEventArgs e)
		{
			SetActiveFilter(LibraryFileFilter.MyLibrary);
		}

		/// <summary>
		/// Ignored while loading; true clears the three navigation list selections before showing
		/// the latest items.
		/// </summary>
		private async void LatestItemsButton_Click(object sender, RoutedEventArgs e)
		{
			if (_isLoading)
			{
				return;
			}

			await LoadLatestItemsAsync(true);
		}

		/// <summary>
		/// Only cards with more than one preview image start the carousel; stopping and starting
		/// delays the first image change by a full interval after the mouse enters.
		/// </summary>
		private void PreviewCard_MouseEnter(object sender, MouseEventArgs e)
		{
			ModernProFileItem file = GetFileFromSender(sender);
			if (file == null || !file.HasMultiplePreviewImages)
			{
				return;
			}

			_hoveredPreviewFile = file;
			_cardPreviewTimer.Stop();
			_cardPreviewTimer.Start();
		}

		/// <summary>
		/// A leave event from a different card than the hovered one is ignored; a sender without a
		/// file still stops the timer.
		/// </summary>
		private void PreviewCard_MouseLeave(object sender, MouseEventArgs e)
		{
			ModernProFileItem file = GetFileFromSender(sender);
			if (file != null && file != _hoveredPreviewFile)
			{
				return;
			}

			StopCardPreviewTimer();
		}

		/// <summary>
		/// Handled stops the click from bubbling to enclosing elements. Restarting the timer gives
		/// the user a full interval before the carousel moves on.
		/// </summary>
		private void PreviewPreviousButton_Click(object sender, RoutedEventArgs e)
		{
			ModernProFileItem file = GetFileFromSender(sender);
			if (file == null)
			{
				return;
			}

			file.ShowPreviousPreviewImage();
			RestartCardPreviewTimer(file);
			e.Handled = true;
		}

		private void PreviewNextButton_Click(object sender, RoutedEventArgs e)
		{
			ModernProFileItem file = GetFileFromSender(sender);
			if (file == null)
			{
				return;
			}

			file.ShowNextPreviewImage();
			RestartCardPreviewTimer(file);
			e.Handled = true;
		}

		/// <summary>
		/// The details buttons act on the open item instead of the sender, and reset the details
		/// timer countdown.
		/// </summary>
		private void DetailPreviewPreviousButton_Click(object sender, RoutedEventArgs e)
		{
			if (_selectedDetailsFile == null)
			{
				return;
			}

			_selectedDetailsFile.ShowPreviousPreviewImage();
			RestartDetailsPreviewTimer();
			e.Handled = true;
		}

		private void DetailPreviewNextButton_Click(object sender, RoutedEventArgs e)
		{
			if (_selectedDetailsFile == null)
			{
				return;
			}

			_selectedDetailsFile.ShowNextPreviewImage();
			RestartDetailsPreviewTimer();
			e.Handled = true;
		}

		/// <summary>
		/// Card buttons carry their file in Tag; a sender without one is ignored.
		/// </summary>
		private void DetailsButton_Click(object sender, RoutedEventArgs e)
		{
			Button button = sender as Button;
			ModernProFileItem file = button != null ? button.Tag as ModernProFileItem : null;
			if (file == null)
			{
				return;
			}

			ShowItemDetails(file);
		}

		private void FavoriteButton_Click(object sender, RoutedEventArgs e)
		{
			Button button = sender as Button;
			ModernProFileItem file = button != null ? button.Tag as ModernProFileItem : null;
			ToggleFavorite(file);
		}

		/// <summary>
		/// When the sender is not a Button the open details item is used instead.
		/// </summary>
		private void DetailFavoriteButton_Click(object sender, RoutedEventArgs e)
		{
			Button button = sender as Button;
			ModernProFileItem file = button != null ? button.Tag as ModernProFileItem : _selectedDetailsFile;
			ToggleFavorite(file);
		}

		private void CloseDetailsButton_Click(object sender, RoutedEventArgs e)
		{
			HideItemDetails();
		}

		/// <summary>
		/// DownloadButton_Click is async, so it returns at its first await; the refresh here shows
		/// the in-progress state, and the handler refreshes the overlay again when it finishes
		/// through RefreshProFilesList.
		/// </summary>
		private void DetailDownloadButton_Click(object sender, RoutedEventArgs e)
		{
			DownloadButton_Click(sender, e);
			RefreshDetailsModalState();
		}

		private void DetailInsertButton_Click(object sender, RoutedEventArgs e)
		{
			InsertButton_Click(sender, e);
			RefreshDetailsModalState();
		}

		/// <summary>
		/// Requires a session token and a file Id before starting. Add-in users get the full
		/// download and others the free download, which can raise the quota exception. Progress
		/// callbacks are run on the UI thread with Dispatcher.Invoke before they touch the status
		/// text. On success the item records the saved path, whether it exists and whether it can
		/// be inserted, then the quota label is refreshed from the service.
		/// </summary>
		private async void DownloadButton_Click(object sender, RoutedEventArgs e)
		{
			Button button = sender as Button;
			ModernProFileItem file = button != null ? button.Tag as ModernProFileItem : null;
			if (file == null)
			{
				return;
			}

			if (string.IsNullOrWhiteSpace(_accessToken))
			{
				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibrarySessionExpired;
				return;
			}

			if (string.IsNullOrWhiteSpace(file.Id))
			{
				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryFileMissingDownloadId;
				return;
			}

			try
			{
				// Set before the refresh so the card template shows the busy state; finally clears
				// it on every path.
				file.IsDownloading = true;
				RefreshProFilesList();

				SetLoading(true, _hasAddinAccess ? PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryGeneratingProDownload : PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryGeneratingFreeDownload);
				ModernDownloadResult result = _hasAddinAccess
					? await _downloadService.DownloadAsync(
						file,
						_accessToken,
						percent => Dispatcher.Invoke(() =>
						{
							LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryDownloadingFormat, SafeText(file.Title), percent);
						}))
					: await _downloadService.FreeDownloadAsync(
						file,
						_accessToken,
						percent => Dispatcher.Invoke(() =>
						{
							LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryDownloadingFormat, SafeText(file.Title), percent);
						}));

				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryDownloadCompletedFormat, Path.GetFileName(result.FilePath));
				file.LocalFilePath = result.FilePath;
				file.IsDownloadedLocal = File.Exists(result.FilePath);
				file.CanInsertLocal = IsLocalInsertableFile(result.FilePath);
				ModernTelemetryService.TrackAsync("family_downloaded", _accessToken, file.Id, "family");
				UpdateFreeQuotaTextFromService();
				RefreshProFilesList();
			}
			catch (UnauthorizedAccessException ex)
			{
				LibraryStatusText.Text = ex.Message;
			}
			catch (ModernDownloadQuotaException)
			{
				// The service has just updated its last quota label, so it is shown along with the
				// daily limit message.
				UpdateFreeQuotaTextFromService();
				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryFreeDailyLimitReached;
			}
			catch (TaskCanceledException)
			{
				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryDownloadFailed;
			}
			catch (Exception ex)
			{
				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryDownloadFailedFormat, ex.Message);
			}
			finally
			{
				file.IsDownloading = false;
				SetLoading(false);
				RefreshProFilesList();
			}
		}

		/// <summary>
		/// Checks in order: a file, a session token, an existing local copy, the family file
		/// extension, and the insert service. Only then is a request registered with the service
		/// and the external event raised. IsInserting stays true when the request was accepted,
		/// until the status callback or the timeout clears it.
		/// </summary>
		private void InsertButton_Click(object sender, RoutedEventArgs e)
		{
			Button button = sender as Button;
			ModernProFileItem file = button != null ? button.Tag as ModernProFileItem : null;
			if (file == null)
			{
				return;
			}

			if (string.IsNullOrWhiteSpace(_accessToken))
			{
				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibrarySessionExpired;
				return;
			}

			string localPath = ResolveLocalFilePath(file);
			// A missing copy resets the item's local flags so the card stops offering insert and
			// asks for a download.
			if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
			{
				file.IsDownloadedLocal = false;
				file.CanInsertLocal = false;
				RefreshProFilesList();
				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryDownloadFirst;
				return;
			}

			if (!string.Equals(Path.GetExtension(localPath), ".rfa", StringComparison.OrdinalIgnoreCase))
			{
				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryInsertRfaOnly;
				return;
			}

			if (App.FamilyInsertService == null || App.FamilyInsertExternalEvent == null)
			{
				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryInsertServiceUnavailable;
				return;
			}

			bool insertRequested = false;
			try
			{
				file.IsInserting = true;
				RefreshProFilesList();
				ConfigureInsertStatusCallback(file);
				// False means another request is already pending, which is reported with the
				// active-command message.
				if (!App.FamilyInsertService.TryBeginInsertRequest(localPath, file.Id, _accessToken))
				{
					SetLibraryStatus(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryInsertActiveCommand);
					return;
				}

				string eventResult = App.FamilyInsertExternalEvent.Raise().ToString();
				// Any Raise result other than "Accepted" means the event will not run, so the
				// pending request is removed to avoid blocking later inserts.
				if (!string.Equals(eventResult, "Accepted", StringComparison.OrdinalIgnoreCase))
				{
					App.FamilyInsertService.ClearPendingRequest();
					SetLibraryStatus(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryInsertActiveCommand);
					return;
				}

				ModernTelemetryService.TrackAsync("family_inserted", _accessToken, file.Id, "family");
				ScheduleInsertRequestTimeout(file, localPath);
				insertRequested = true;

				LibraryStatusText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryInsertRequestedFormat, Path.GetFileName(localPath));
			}
			catch (Exception ex)
			{
				if (App.FamilyInsertService != null)
				{
					App.FamilyInsertService.ClearPendingRequest();
				}

				SetLibraryStatus(BuildFriendlyInsertStartError(ex));
			}
			finally
			{
				// Keeps the busy state only for an accepted request; every early return and
				// failure clears it here.
				file.IsInserting = insertRequested;
				RefreshProFilesList();
			}
		}

		/// <summary>
		/// Refreshes local path, download and insert flags and the favorite flag of each item in
		/// place. A path that no longer exists is stored as null. A null list is ignored.
		/// </summary>
		private void MarkLocalInsertAvailability(List<ModernProFileItem> files)
		{
			if (files == null)
			{
				return;
			}

			foreach (ModernProFileItem file in files)
			{
				string localPath = ResolveLocalFilePath(file);
				file.LocalFilePath = localPath;
				file.IsDownloadedLocal = !string.IsNullOrWhiteSpace(localPath) && File.Exists(localPath);
				file.CanInsertLocal = IsLocalInsertableFile(localPath);
				file.IsFavorite = _favoritesService != null && _favoritesService.IsFavorite(file);
			}
		}

		/// <summary>
		/// Uses the label the download service kept from its last response; a blank label leaves
		/// the current text.
		/// </summary>
		private void UpdateFreeQuotaTextFromService()
		{
			if (_hasAddinAccess || FreeQuotaText == null)
			{
				return;
			}

			string quotaText = _downloadService.LastFreeQuotaLabel;
			if (!string.IsNullOrWhiteSpace(quotaText))
			{
				FreeQuotaText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LocalizeLibraryFreeQuotaLabel(quotaText);
			}
		}

		/// <summary>
		/// Writes the change to the favorites file at once. Under the Favorites or My Library
		/// filter the item may now fall out of the list, so the filter is run again keeping the
		/// current page; otherwise redrawing the templates is enough.
		/// </summary>
		private void ToggleFavorite(ModernProFileItem file)
		{
			if (file == null || _favoritesService == null)
			{
				return;
			}

			if (file.IsFavorite)
			{
				_favoritesService.Remove(file);
				file.IsFavorite = false;
				SetLibraryStatus("Item removido dos favoritos locais.");
			}
			else
			{
				_favoritesService.Add(file);
				file.IsFavorite = true;
				SetLibraryStatus("Item adicionado aos favoritos locais.");
			}

			if (_activeFilter == LibraryFileFilter.Favorites || _activeFilter == LibraryFileFilter.MyLibrary)
			{
				ApplyLocalSearchFilter(true, false);
			}
			else
			{
				RefreshProFilesList();
			}

			if (_selectedDetailsFile == file)
			{
				RefreshDetailsModalState();
			}
		}

		/// <summary>
		/// Replaces the displayed set for a new node. With clearSearch the search box and filter go
		/// back to their defaults. The filter is run without a search status so the caller's own
		/// status message stays, and the counts are passed in directly so the summary uses them
		/// before the fields are read back.
		/// </summary>
		private void SetCurrentDisplayedFiles(
			List<ModernProFileItem> files,
			int categoryCount,
			int packageOrNodeCount,
			ModernProNavigationNode searchScopeNode,
			bool clearSearch = true)
		{
			_currentDisplayedFiles = files != null
				? new List<ModernProFileItem>(files)
				: new List<ModernProFileItem>();
			_currentSearchCategoryCount = categoryCount;
			_currentSearchPackageOrNodeCount = packageOrNodeCount;
			_currentSearchScopeNode = searchScopeNode;

			if (clearSearch)
			{
				ResetSearchText();
				_activeFilter = LibraryFileFilter.All;
				UpdateFilterButtons();
			}

			ApplyLocalSearchFilter(false, true, categoryCount, packageOrNodeCount);
		}

		/// <summary>
		/// Empties both lists and the pager and resets search and filter; the card timer is stopped
		/// first because the hovered card is going away.
		/// </summary>
		private void ClearCurrentDisplayedFiles()
		{
			StopCardPreviewTimer();
			_currentDisplayedFiles = new List<ModernProFileItem>();
			_currentFilteredFiles = new List<ModernProFileItem>();
			_currentPage = 1;
			_activeFilter = LibraryFileFilter.All;
			ProFilesList.ItemsSource = null;
			ResetSearchText();
			UpdatePaginationUi(0);
			UpdateFilterButtons();
			SetSearchAvailability();
		}

		/// <summary>
		/// Overload that keeps the current page and reuses the stored summary counts.
		/// </summary>
		private void ApplyLocalSearchFilter(bool showSearchStatus)
		{
			ApplyLocalSearchFilter(showSearchStatus, false, _currentSearchCategoryCount, _currentSearchPackageOrNodeCount);
		}

		private void ApplyLocalSearchFilter(bool showSearchStatus, bool resetPage)
		{
			ApplyLocalSearchFilter(showSearchStatus, resetPage, _currentSearchCategoryCount, _currentSearchPackageOrNodeCount);
		}

		/// <summary>
		/// Without a query the whole displayed set passes. With one, the latest view matches the
		/// displayed files in memory, while other views ask the service to search its cached files
		/// under the current scope node; that result can include files not on screen and may be
		/// capped, reported through LastSearchMatchCount and LastSearchWasLimited. The active
		/// filter is applied afterwards, then the page, summary and status are refreshed.
		/// </summary>
		private void ApplyLocalSearchFilter(bool showSearchStatus, bool resetPage, int categoryCount, int packageOrNodeCount)
		{
			string query = GetActiveSearchQuery();
			List<ModernProFileItem> filteredFiles = new List<ModernProFileItem>();
			int? searchMatchCount = null;
			bool searchWasLimited = false;
			if (string.IsNullOrWhiteSpace(query))
			{
				filteredFiles.AddRange(_currentDisplayedFiles);
			}
			else
			{
				List<string> normalizedTerms = SplitSearchTerms(query);
				if (_isLatestView)
				{
					filteredFiles = _currentDisplayedFiles
						.Where(file => FileMatchesSearch(file, normalizedTerms))
						.ToList();
					searchMatchCount = filteredFiles.Count;
					searchWasLimited = false;
				}
				else
				{
					filteredFiles = _proFilesService.SearchCachedFiles(
						_currentSearchScopeNode,
						normalizedTerms,
						NormalizeSearchText);
					searchMatchCount = _proFilesService.LastSearchMatchCount;
					searchWasLimited = _proFilesService.LastSearchWasLimited;
				}

				// Search results may be new item objects, so their local, insert and favorite
				// flags are set before display.
				MarkLocalInsertAvailability(filteredFiles);
			}

			filteredFiles = ApplyActiveFilter(filteredFiles);
			_currentFilteredFiles = filteredFiles;
			if (resetPage)
			{
				_currentPage = 1;
			}

			bool hasSearch = !string.IsNullOrWhiteSpace(query);
			bool usesPersistentFilter = _activeFilter != LibraryFileFilter.All;
			// The service match count is shown only for a plain search. Example: 500 matches with
			// 200 returned shows 500 in the summary while paging covers 200; with a filter active
			// the filtered list count is used.
			int? summaryFilteredCount = hasSearch && !usesPersistentFilter
				? searchMatchCount
				: null;
			RenderCurrentPage();
			UpdateSummary(categoryCount, packageOrNodeCount, filteredFiles, summaryFilteredCount);
			SetSearchAvailability();
			// Parsed as !showSearchStatus || (!hasSearch && !usesPersistentFilter): with neither a
			// search nor a filter the caller's status is kept.
			if (!showSearchStatus || !hasSearch && !usesPersistentFilter)
			{
				return;
			}

			if (filteredFiles.Count == 0)
			{
				if (_activeFilter == LibraryFileFilter.MyLibrary && !hasSearch)
				{
					SetLibraryStatus(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryMyLibraryEmpty);
				}
				else if (hasSearch && usesPersistentFilter)
				{
					SetLibraryStatus(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryNoItemsForSearchAndFilter);
				}
				else if (hasSearch)
				{
					SetLibraryStatus(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryNoItemsForSearch);
				}
				else
				{
					SetLibraryStatus(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryNoItemsForFilter);
				}
			}
			else if (hasSearch)
			{
				// A capped search reports the returned count along with the page size.
				string limitLabel = searchWasLimited
					? PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibrarySearchLimitedPageSizeFormat, FormatNumber(filteredFiles.Count), FormatNumber(_pageSize))
					: PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibrarySearchPageSizeFormat, FormatNumber(_pageSize));
				int displayedCount = usesPersistentFilter ? filteredFiles.Count : (searchMatchCount ?? filteredFiles.Count);
				SetLibraryStatus(PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibrarySearchStatusFormat, FormatNumber(displayedCount), BuildPageStatusText(filteredFiles.Count), limitLabel, GetSearchScopeLabel()));
			}
			else
			{
				if (_activeFilter == LibraryFileFilter.MyLibrary)
				{
					SetLibraryStatus(PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryMyLibraryStatusFormat, FormatNumber(filteredFiles.Count), BuildPageStatusText(filteredFiles.Count)));
				}
				else
				{
					SetLibraryStatus(PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryFilterStatusFormat, GetActiveFilterLabel(), FormatNumber(filteredFiles.Count), BuildPageStatusText(filteredFiles.Count)));
				}
			}
		}

		/// <summary>
		/// Normalizes the query, splits on whitespace and drops duplicate terms. Example: "Café
		/// cafe\tbar" becomes "CAFE  CAFE\tBAR" and then the terms ["CAFE", "BAR"].
		/// </summary>
		private List<string> SplitSearchTerms(string query)
		{
			return NormalizeSearchText(query)
				.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(term => term.Trim())
				.Where(term => !string.IsNullOrWhiteSpace(term))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();
		}

		/// <summary>
		/// For All, the same list instance is returned rather than a copy; a null list becomes an
		/// empty one.
		/// </summary>
		private List<ModernProFileItem> ApplyActiveFilter(List<ModernProFileItem> files)
		{
			if (files == null || _activeFilter == LibraryFileFilter.All)
			{
				return files ?? new List<ModernProFileItem>();
			}

			return files.Where(FileMatchesActiveFilter).ToList();
		}

		private bool FileMatchesActiveFilter(ModernProFileItem file)
		{
			if (file == null)
			{
				return false;
			}

			switch (_activeFilter)
			{
				case LibraryFileFilter.Curated:
					// An item counts as curated by its flag or by any non-blank curated label.
					return file.IsCurated || !string.IsNullOrWhiteSpace(file.CuratedLabel);
				case LibraryFileFilter.New:
					return file.IsNew;
				case LibraryFileFilter.WithImage:
					return file.HasPreviewImage;
				case LibraryFileFilter.Favorites:
					return file.IsFavorite;
				case LibraryFileFilter.MyLibrary:
					return file.IsInMyLibrary;
				default:
					return true;
			}
		}

		/// <summary>
		/// Clicking the active filter again does nothing; a change restyles the buttons and
		/// refilters from page 1.
		/// </summary>
		private void SetActiveFilter(LibraryFileFilter filter)
		{
			if (_activeFilter == filter)
			{
				return;
			}

			_activeFilter = filter;
			UpdateFilterButtons();
			ApplyLocalSearchFilter(true, true);
		}

		private void UpdateFilterButtons()
		{
			SetFilterButtonStyle(AllFilterButton, LibraryFileFilter.All);
			SetFilterButtonStyle(CuratedFilterButton, LibraryFileFilter.Curated);
			SetFilterButtonStyle(NewFilterButton, LibraryFileFilter.New);
			SetFilterButtonStyle(ImageFilterButton, LibraryFileFilter.WithImage);
			SetFilterButtonStyle(FavoritesFilterButton, LibraryFileFilter.Favorites);
			SetFilterButtonStyle(MyLibraryFilterButton, LibraryFileFilter.MyLibrary);
			// The latest button is styled by the latest-view flag, not by the file filter.
			SetStandaloneButtonStyle(LatestItemsButton, _isLatestView);
		}

		private void SetFilterButtonStyle(Button button, LibraryFileFilter filter)
		{
			if (button == null)
			{
				return;
			}

			// Both style keys are looked up in the window's resources; FindResource throws when a
			// key cannot be found.
			button.Style = (Style)FindResource(_activeFilter == filter ? "ActiveFilterButtonStyle" : "FilterButtonStyle");
		}

		private void SetStandaloneButtonStyle(Button button, bool isActive)
		{
			if (button == null)
			{
				return;
			}

			button.Style = (Style)FindResource(isActive ? "ActiveFilterButtonStyle" : "FilterButtonStyle");
		}

		/// <summary>
		/// Returns fixed text for the status message of the active filter.
		/// </summary>
		private string GetActiveFilterLabel()
		{
			switch (_activeFilter)
			{
				case LibraryFileFilter.Curated:
					return "Curados";
				case LibraryFileFilter.New:
					return "Novos";
				case LibraryFileFilter.WithImage:
					return "Com imagem";
				case LibraryFileFilter.Favorites:
					return "Favoritos";
				case LibraryFileFilter.MyLibrary:
					return "Minha Biblioteca";
				default:
					return "Todos";
			}
		}

		/// <summary>
		/// Stops the card carousel because the card elements are replaced, clamps the page and
		/// binds one slice. Example: 95 files with page size 40 give 3 pages; page 3 skips 80 and
		/// takes 15. If the page size then becomes 100 the page clamps to 1.
		/// </summary>
		private void RenderCurrentPage()
		{
			StopCardPreviewTimer();
			int totalCount = _currentFilteredFiles != null ? _currentFilteredFiles.Count : 0;
			int totalPages = GetTotalPages(totalCount);
			if (_currentPage < 1)
			{
				_currentPage = 1;
			}

			if (_currentPage > totalPages)
			{
				_currentPage = totalPages;
			}

			List<ModernProFileItem> pageItems = totalCount == 0
				? new List<ModernProFileItem>()
				: _currentFilteredFiles.Skip((_currentPage - 1) * _pageSize).Take(_pageSize).ToList();

			ProFilesList.ItemsSource = pageItems;
			UpdatePaginationUi(totalCount);
		}

		/// <summary>
		/// Never returns less than 1, so the clamp in RenderCurrentPage cannot produce page 0.
		/// Example: 0 gives 1, 80 gives 2 and 81 gives 3 with page size 40.
		/// </summary>
		private int GetTotalPages(int totalCount)
		{
			if (totalCount <= 0)
			{
				return 1;
			}

			return (int)Math.Ceiling(totalCount / (double)_pageSize);
		}

		/// <summary>
		/// Both pager buttons are disabled on an empty list, and the page size box also while
		/// loading.
		/// </summary>
		private void UpdatePaginationUi(int totalCount)
		{
			int totalPages = GetTotalPages(totalCount);
			if (PaginationInfoText != null)
			{
				PaginationInfoText.Text = totalCount == 0 ? PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryPageEmpty : PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryPageFormat, FormatNumber(_currentPage), FormatNumber(totalPages));
			}

			if (PreviousPageButton != null)
			{
				PreviousPageButton.IsEnabled = totalCount > 0 && _currentPage > 1;
			}

			if (NextPageButton != null)
			{
				NextPageButton.IsEnabled = totalCount > 0 && _currentPage < totalPages;
			}

			if (PageSizeComboBox != null)
			{
				PageSizeComboBox.IsEnabled = totalCount > 0 && !_isLoading;
			}
		}

		/// <summary>
		/// Text for the current page out of the total for the given count.
		/// </summary>
		private string BuildPageStatusText(int totalCount)
		{
			return PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryPageFormat, FormatNumber(_currentPage), FormatNumber(GetTotalPages(totalCount)));
		}

		/// <summary>
		/// Selecting the matching item raises PageSizeComboBox_SelectionChanged, which returns
		/// early because the value equals _pageSize.
		/// </summary>
		private void SetInitialPageSizeSelection()
		{
			if (PageSizeComboBox == null)
			{
				return;
			}

			foreach (object item in PageSizeComboBox.Items)
			{
				ComboBoxItem comboBoxItem = item as ComboBoxItem;
				if (comboBoxItem != null && string.Equals(comboBoxItem.Content as string, DefaultPageSize.ToString(), StringComparison.Ordinal))
				{
					PageSizeComboBox.SelectedItem = comboBoxItem;
					break;
				}
			}
		}

		/// <summary>
		/// Returns the raw, untrimmed text; callers test it with IsNullOrWhiteSpace.
		/// </summary>
		private string GetActiveSearchQuery()
		{
			if (SearchTextBox == null || _isSearchPlaceholderVisible)
			{
				return string.Empty;
			}

			return SearchTextBox.Text ?? string.Empty;
		}

		/// <summary>
		/// Writes the placeholder text and its colour under the guard flag so no search runs, then
		/// hides the clear button.
		/// </summary>
		private void ResetSearchText()
		{
			if (SearchTextBox == null)
			{
				return;
			}

			_isUpdatingSearchText = true;
			_isSearchPlaceholderVisible = true;
			SearchTextBox.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibrarySearchPlaceholder;
			SearchTextBox.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#94A3B8"));
			_isUpdatingSearchText = false;
			UpdateClearSearchButton();
		}

		/// <summary>
		/// Used after a reload; blank text falls back to the placeholder, other text is written
		/// under the guard flag so it does not trigger a filter pass.
		/// </summary>
		private void RestoreSearchText(string query)
		{
			if (SearchTextBox == null)
			{
				return;
			}

			if (string.IsNullOrWhiteSpace(query))
			{
				ResetSearchText();
				return;
			}

			_isUpdatingSearchText = true;
			_isSearchPlaceholderVisible = false;
			SearchTextBox.Text = query;
			SearchTextBox.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0F172A"));
			_isUpdatingSearchText = false;
			UpdateClearSearchButton();
		}

		/// <summary>
		/// Search and filter controls need a loaded navigation level and no load in progress.
		/// </summary>
		private void SetSearchAvailability()
		{
			if (SearchTextBox == null)
			{
				return;
			}

			SearchTextBox.IsEnabled = !_isLoading && _hasNavigationIndex;
			SetFilterAvailability(!_isLoading && _hasNavigationIndex);
			UpdateClearSearchButton();
		}

		private void UpdateClearSearchButton()
		{
			if (ClearSearchButton == null)
			{
				return;
			}

			// The clear button is shown only for real, non-blank text and is disabled while
			// loading.
			bool hasSearch = !_isSearchPlaceholderVisible
				&& SearchTextBox != null
				&& !string.IsNullOrWhiteSpace(SearchTextBox.Text);
			ClearSearchButton.Visibility = hasSearch ? Visibility.Visible : Visibility.Collapsed;
			ClearSearchButton.IsEnabled = hasSearch && !_isLoading;
		}

		/// <summary>
		/// Covers the latest-items button too, so it follows the same loading rule as the filters.
		/// </summary>
		private void SetFilterAvailability(bool isEnabled)
		{
			if (AllFilterButton != null)
			{
				AllFilterButton.IsEnabled = isEnabled;
			}

			if (CuratedFilterButton != null)
			{
				CuratedFilterButton.IsEnabled = isEnabled;
			}

			if (NewFilterButton != null)
			{
				NewFilterButton.IsEnabled = isEnabled;
			}

			if (ImageFilterButton != null)
			{
				ImageFilterButton.IsEnabled = isEnabled;
			}

			if (FavoritesFilterButton != null)
			{
				FavoritesFilterButton.IsEnabled = isEnabled;
			}

			if (MyLibraryFilterButton != null)
			{
				MyLibraryFilterButton.IsEnabled = isEnabled;
			}

			if (LatestItemsButton != null)
			{
				LatestItemsButton.IsEnabled = isEnabled;
			}
		}

		/// <summary>
		/// Scope label for search status: the latest view, the whole library when no node is set,
		/// else the node's display path, its title, or a fixed fallback text.
		/// </summary>
		private string GetSearchScopeLabel()
		{
			if (_isLatestView)
			{
				return PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryLatestScope;
			}

			if (_currentSearchScopeNode == null)
			{
				return PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryWholeScope;
			}

			if (!string.IsNullOrWhiteSpace(_currentSearchScopeNode.DisplayPath))
			{
				return _currentSearchScopeNode.DisplayPath;
			}

			if (!string.IsNullOrWhiteSpace(_currentSearchScopeNode.Title))
			{
				return _currentSearchScopeNode.Title;
			}

			return "o escopo atual";
		}

		/// <summary>
		/// Decomposes to form D, drops non-spacing marks, uppercases with the invariant culture and
		/// recomposes, so accents and case do not affect matching. Example: "Ação" becomes "ACAO".
		/// Null or whitespace gives an empty string.
		/// </summary>
		private static string NormalizeSearchText(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
			{
				return string.Empty;
			}

			string normalized = value.Normalize(NormalizationForm.FormD);
			StringBuilder builder = new StringBuilder(normalized.Length);
			foreach (char character in normalized)
			{
				if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
				{
					builder.Append(char.ToUpperInvariant(character));
				}
			}

			return builder.ToString().Normalize(NormalizationForm.FormC);
		}

		/// <summary>
		/// Every term must occur as a substring of one combined text built from the listed fields,
		/// so the terms are ANDed. Example: terms ["CAFE", "BAR"] match the title "Café Bar" but
		/// not "Café" alone, and "BAR" also matches "BARN". An empty term list matches nothing.
		/// </summary>
		private static bool FileMatchesSearch(ModernProFileItem file, List<string> normalizedTerms)
		{
			if (file == null || normalizedTerms == null || normalizedTerms.Count == 0)
			{
				return false;
			}

			// string.Join writes null fields as empty text, so missing fields do not break the
			// join.
			string combined = NormalizeSearchText(string.Join(" ", new[]
			{
				file.Title,
				file.Description,
				file.FileName,
				file.Category,
				file.Subcategory,
				file.PackageGroup,
				file.TaxonomyTitle,
				file.TaxonomyPath,
				file.Tags,
				file.CategoryDisplay,
				file.SubcategoryDisplay,
				file.PackageGroupDisplay,
				file.TaxonomyPathDisplay
			}));

			foreach (string term in normalizedTerms)
			{
				if (string.IsNullOrWhiteSpace(term))
				{
					continue;
				}

				if (combined.IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Item properties change in place, so the bound list has to refresh its containers to show
		/// them; the details overlay is refreshed at the same time.
		/// </summary>
		private void RefreshProFilesList()
		{
			if (ProFilesList != null)
			{
				ProFilesList.Items.Refresh();
			}

			RefreshDetailsModalState();
		}

		/// <summary>
		/// Stops itself when the hovered file is gone or no longer has several images.
		/// </summary>
		private void CardPreviewTimer_Tick(object sender, EventArgs e)
		{
			if (_hoveredPreviewFile == null || !_hoveredPreviewFile.HasMultiplePreviewImages)
			{
				StopCardPreviewTimer();
				return;
			}

			_hoveredPreviewFile.ShowNextPreviewImage();
		}

		/// <summary>
		/// Stops itself once the overlay is hidden or the item cannot rotate any more.
		/// </summary>
		private void DetailsPreviewTimer_Tick(object sender, EventArgs e)
		{
			if (_selectedDetailsFile == null
				|| ItemDetailsOverlay == null
				|| ItemDetailsOverlay.Visibility != Visibility.Visible
				|| !_selectedDetailsFile.HasMultiplePreviewImages)
			{
				StopDetailsPreviewTimer();
				return;
			}

			_selectedDetailsFile.ShowNextPreviewImage();
		}

		/// <summary>
		/// Stopped so neither timer ticks after the window closes.
		/// </summary>
		private void ModernLibraryWindow_Closed(object sender, EventArgs e)
		{
			StopCardPreviewTimer();
			StopDetailsPreviewTimer();
		}

		/// <summary>
		/// Resets the carousel to its first image, binds the overlay to the item and fills its
		/// buttons. The admin form fills itself asynchronously, and the details carousel starts
		/// only for items with several images.
		/// </summary>
		private void ShowItemDetails(ModernProFileItem file)
		{
			StopCardPreviewTimer();
			file.ResetPreviewCarousel();
			_selectedDetailsFile = file;
			ItemDetailsOverlay.DataContext = file;
			ItemDetailsOverlay.Visibility = Visibility.Visible;
			RefreshDetailsModalState();
			SyncAdminCurationFields(file);
			RestartDetailsPreviewTimer();
		}

		/// <summary>
		/// Stops the timer before clearing the item so a tick cannot act on a hidden overlay.
		/// </summary>
		private void HideItemDetails()
		{
			StopDetailsPreviewTimer();
			ItemDetailsOverlay.Visibility = Visibility.Collapsed;
			ItemDetailsOverlay.DataContext = null;
			_selectedDetailsFile = null;
		}

		/// <summary>
		/// The overlay buttons are set from code, not bindings, so this copies text, enabled state
		/// and Tag from the item; the Tag lets the shared click handlers find the item. Does
		/// nothing unless the overlay is visible with an item.
		/// </summary>
		private void RefreshDetailsModalState()
		{
			if (_selectedDetailsFile == null || ItemDetailsOverlay == null || ItemDetailsOverlay.Visibility != Visibility.Visible)
			{
				return;
			}

			DetailDownloadButton.Tag = _selectedDetailsFile;
			DetailInsertButton.Tag = _selectedDetailsFile;
			DetailFavoriteButton.Tag = _selectedDetailsFile;
			DetailFavoriteButton.Content = _selectedDetailsFile.FavoriteButtonText;
			DetailFavoriteButton.ToolTip = _selectedDetailsFile.FavoriteTooltip;
			DetailDownloadButton.Content = _selectedDetailsFile.DownloadButtonText;
			DetailInsertButton.Content = _selectedDetailsFile.InsertButtonText;
			DetailDownloadButton.IsEnabled = _selectedDetailsFile.CanDownloadButtonEnabled;
			DetailInsertButton.IsEnabled = _selectedDetailsFile.CanInsertButtonEnabled;
			DetailLocalFilePathText.Text = _selectedDetailsFile.LocalFilePathDisplay;
			bool hasPreviewImage = _selectedDetailsFile.HasPreviewImage;
			DetailPreviewImage.Visibility = hasPreviewImage ? Visibility.Visible : Visibility.Collapsed;
			DetailNoPreviewPanel.Visibility = hasPreviewImage ? Visibility.Collapsed : Visibility.Visible;
			UpdateDetailsPreviewTimer();
		}

		/// <summary>
		/// Fills the admin form for the item as a cascade: root nodes, taken from CategoriesList or
		/// fetched when it is empty, then the children of the selected category, then the children
		/// of the selected subcategory. Each level is matched by the matching part of the item's
		/// taxonomy path first and its raw field second. The sync flag keeps the combo handlers
		/// from clearing lower levels during this fill; on failure the combos get the item's
		/// display texts instead.
		/// </summary>
		private async void SyncAdminCurationFields(ModernProFileItem file)
		{
			if (!_canAdminCurate || file == null || AdminCurationPanel == null)
			{
				return;
			}

			try
			{
				_isSyncingAdminCurationFields = true;
				AdminCurationPanel.Visibility = Visibility.Visible;
				AdminCurationRoleText.Text = string.IsNullOrWhiteSpace(_adminRole) ? "admin" : _adminRole;
				AdminTitleTextBox.Text = file.Title ?? string.Empty;

				List<ModernProNavigationNode> rootNodes = GetListItems<ModernProNavigationNode>(CategoriesList);
				if (rootNodes.Count == 0)
				{
					rootNodes = await _proFilesService.GetRootNodesAsync(_accessToken);
				}

				AdminCategoryComboBox.ItemsSource = rootNodes;
				// Index 0 is the first segment of the item's taxonomy path.
				SelectAdminNodeOrText(AdminCategoryComboBox, rootNodes, file.Category, GetTaxonomyPart(file, 0));

				ModernProNavigationNode categoryNode = AdminCategoryComboBox.SelectedItem as ModernProNavigationNode;
				List<ModernProNavigationNode> subcategories = categoryNode != null
					? await _proFilesService.GetChildNodesAsync(_accessToken, categoryNode)
					: new List<ModernProNavigationNode>();
				AdminSubcategoryComboBox.ItemsSource = subcategories;
				SelectAdminNodeOrText(AdminSubcategoryComboBox, subcategories, file.Subcategory, GetTaxonomyPart(file, 1));

				ModernProNavigationNode subcategoryNode = AdminSubcategoryComboBox.SelectedItem as ModernProNavigationNode;
				List<ModernProNavigationNode> packages = subcategoryNode != null
					? await _proFilesService.GetChildNodesAsync(_accessToken, subcategoryNode)
					: new List<ModernProNavigationNode>();
				AdminPackageComboBox.ItemsSource = packages;
				SelectAdminNodeOrText(AdminPackageComboBox, packages, file.PackageGroup, GetTaxonomyPart(file, 2));

				AdminTaxonomyPathTextBox.Text = file.TaxonomyPath ?? string.Empty;
				AdminTaxonomyTitleTextBox.Text = file.TaxonomyTitle ?? string.Empty;
				SetAdminCurationFeedback(null, false);
			}
			catch
			{
				AdminCategoryComboBox.Text = file.CategoryDisplay;
				AdminSubcategoryComboBox.Text = file.SubcategoryDisplay;
				AdminPackageComboBox.Text = file.PackageGroupDisplay;
				AdminTaxonomyPathTextBox.Text = file.TaxonomyPath ?? string.Empty;
				AdminTaxonomyTitleTextBox.Text = file.TaxonomyTitle ?? string.Empty;
			}
			finally
			{
				_isSyncingAdminCurationFields = false;
			}
		}

		/// <summary>
		/// A user-chosen category reloads the subcategory list and empties the subcategory and
		/// package fields, since they belonged to the old category. The flag stops the cascade from
		/// re-entering these handlers; the taxonomy preview is rebuilt even after an error.
		/// </summary>
		private async void AdminCategoryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_isSyncingAdminCurationFields)
			{
				return;
			}

			try
			{
				_isSyncingAdminCurationFields = true;
				ModernProNavigationNode categoryNode = AdminCategoryComboBox.SelectedItem as ModernProNavigationNode;
				List<ModernProNavigationNode> subcategories = categoryNode != null
					? await _proFilesService.GetChildNodesAsync(_accessToken, categoryNode)
					: new List<ModernProNavigationNode>();
				AdminSubcategoryComboBox.ItemsSource = subcategories;
				AdminSubcategoryComboBox.SelectedItem = null;
				AdminSubcategoryComboBox.Text = string.Empty;
				AdminPackageComboBox.ItemsSource = null;
				AdminPackageComboBox.SelectedItem = null;
				AdminPackageComboBox.Text = string.Empty;
			}
			catch (Exception ex)
			{
				SetAdminCurationFeedback("Não foi possível carregar as subcategorias: " + ex.Message, true);
			}
			finally
			{
				_isSyncingAdminCurationFields = false;
				UpdateAdminTaxonomyPreview();
			}
		}

		/// <summary>
		/// Same as the category handler one level down: reloads packages and clears the package
		/// field.
		/// </summary>
		private async void AdminSubcategoryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_isSyncingAdminCurationFields)
			{
				return;
			}

			try
			{
				_isSyncingAdminCurationFields = true;
				ModernProNavigationNode subcategoryNode = AdminSubcategoryComboBox.SelectedItem as ModernProNavigationNode;
				List<ModernProNavigationNode> packages = subcategoryNode != null
					? await _proFilesService.GetChildNodesAsync(_accessToken, subcategoryNode)
					: new List<ModernProNavigationNode>();
				AdminPackageComboBox.ItemsSource = packages;
				AdminPackageComboBox.SelectedItem = null;
				AdminPackageComboBox.Text = string.Empty;
			}
			catch (Exception ex)
			{
				SetAdminCurationFeedback("Não foi possível carregar os pacotes: " + ex.Message, true);
			}
			finally
			{
				_isSyncingAdminCurationFields = false;
				UpdateAdminTaxonomyPreview();
			}
		}

		/// <summary>
		/// The package is the lowest level, so only the taxonomy preview changes.
		/// </summary>
		private void AdminPackageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_isSyncingAdminCurationFields)
			{
				return;
			}

			UpdateAdminTaxonomyPreview();
		}

		/// <summary>
		/// Catches text typed into the editable combos, which raises no selection change.
		/// </summary>
		private void AdminTaxonomyComboBox_LostFocus(object sender, RoutedEventArgs e)
		{
			if (_isSyncingAdminCurationFields)
			{
				return;
			}

			UpdateAdminTaxonomyPreview();
		}

		/// <summary>
		/// Sends the form values and applies the returned fields to the open item so the card and
		/// overlay update at once; the navigation tree is not rebuilt until the library is
		/// reloaded. Both admin buttons stay disabled during the request and are enabled again in
		/// finally.
		/// </summary>
		private async void AdminSaveCurationButton_Click(object sender, RoutedEventArgs e)
		{
			if (!_canAdminCurate || _selectedDetailsFile == null)
			{
				return;
			}

			try
			{
				AdminSaveCurationButton.IsEnabled = false;
				AdminHideFileButton.IsEnabled = false;
				SetLibraryStatus("Salvando curadoria...");

				ModernProAdminCurationResult result = await _adminCurationService.UpdateAsync(
					_selectedDetailsFile,
					_accessToken,
					AdminTitleTextBox.Text,
					GetAdminCategoryText(),
					GetAdminSubcategoryText(),
					GetAdminPackageText(),
					AdminTaxonomyPathTextBox.Text,
					AdminTaxonomyTitleTextBox.Text);

				ApplyAdminCurationResult(_selectedDetailsFile, result);
				RefreshProFilesList();
				RefreshDetailsModalState();
				SetAdminCurationFeedback("Alterações salvas com sucesso. Recarregue a Biblioteca para reorganizar a navegação.", false);
				SetLibraryStatus("Curadoria salva. Recarregue a Biblioteca para reorganizar a navegação.");
			}
			catch (UnauthorizedAccessException ex)
			{
				SetAdminCurationFeedback(ex.Message, true);
				SetLibraryStatus(ex.Message);
			}
			catch (Exception ex)
			{
				SetAdminCurationFeedback("Não foi possível salvar a curadoria: " + ex.Message, true);
				SetLibraryStatus("Não foi possível salvar a curadoria: " + ex.Message);
			}
			finally
			{
				AdminSaveCurationButton.IsEnabled = true;
				AdminHideFileButton.IsEnabled = true;
			}
		}

		/// <summary>
		/// Asks for confirmation, then hides the item on the server, removes it from both local
		/// lists, closes the overlay and refilters from page 1.
		/// </summary>
		private async void AdminHideFileButton_Click(object sender, RoutedEventArgs e)
		{
			if (!_canAdminCurate || _selectedDetailsFile == null)
			{
				return;
			}

			MessageBoxResult confirm = MessageBox.Show(
				"Ocultar este arquivo da Biblioteca PRO? O arquivo no S3 não será apagado.",
				"Ocultar arquivo",
				MessageBoxButton.YesNo,
				MessageBoxImage.Warning);
			if (confirm != MessageBoxResult.Yes)
			{
				return;
			}

			try
			{
				AdminSaveCurationButton.IsEnabled = false;
				AdminHideFileButton.IsEnabled = false;
				SetLibraryStatus("Ocultando arquivo da Biblioteca...");
				await _adminCurationService.HideAsync(_selectedDetailsFile, _accessToken);
				_currentDisplayedFiles.Remove(_selectedDetailsFile);
				_currentFilteredFiles.Remove(_selectedDetailsFile);
				HideItemDetails();
				ApplyLocalSearchFilter(false, true);
				SetLibraryStatus("Arquivo ocultado da Biblioteca. O arquivo no S3 não foi apagado.");
			}
			catch (UnauthorizedAccessException ex)
			{
				SetLibraryStatus(ex.Message);
			}
			catch (Exception ex)
			{
				SetLibraryStatus("Não foi possível ocultar o arquivo: " + ex.Message);
			}
			finally
			{
				AdminSaveCurationButton.IsEnabled = true;
				AdminHideFileButton.IsEnabled = true;
			}
		}

		/// <summary>
		/// Copies the server's returned values onto the item; a null item or result leaves it
		/// unchanged.
		/// </summary>
		private static void ApplyAdminCurationResult(ModernProFileItem file, ModernProAdminCurationResult result)
		{
			if (file == null || result == null)
			{
				return;
			}

			file.UpdateCurationFields(
				result.Title,
				result.Category,
				result.Subcategory,
				result.PackageGroup,
				result.TaxonomyPath,
				result.TaxonomyTitle);
		}

		/// <summary>
		/// The deepest selected node that has a taxonomy path wins. Otherwise the path is built
		/// from the typed texts. Example: typed "02_Doors" and "Interior/Wood" with no package give
		/// the parts "Doors" and "Interior Wood", so the path "Doors/Interior Wood" and the title
		/// "Doors &gt; Interior Wood".
		/// </summary>
		private void UpdateAdminTaxonomyPreview()
		{
			if (AdminTaxonomyPathTextBox == null || AdminTaxonomyTitleTextBox == null)
			{
				return;
			}

			ModernProNavigationNode selectedNode = AdminPackageComboBox.SelectedItem as ModernProNavigationNode
				?? AdminSubcategoryComboBox.SelectedItem as ModernProNavigationNode
				?? AdminCategoryComboBox.SelectedItem as ModernProNavigationNode;
			if (selectedNode != null && !string.IsNullOrWhiteSpace(selectedNode.TaxonomyPath))
			{
				AdminTaxonomyPathTextBox.Text = selectedNode.TaxonomyPath.Trim();
				AdminTaxonomyTitleTextBox.Text = string.IsNullOrWhiteSpace(selectedNode.DisplayPath)
					? BuildAdminDisplayPath(SplitAdminPath(selectedNode.TaxonomyPath))
					: selectedNode.DisplayPath.Trim();
				return;
			}

			List<string> parts = new[]
			{
				GetAdminCategoryText(),
				GetAdminSubcategoryText(),
				GetAdminPackageText()
			}
			.Select(NormalizeAdminPathPart)
			.Where(part => !string.IsNullOrWhiteSpace(part))
			.ToList();

			AdminTaxonomyPathTextBox.Text = string.Join("/", parts);
			AdminTaxonomyTitleTextBox.Text = BuildAdminDisplayPath(parts);
		}

		/// <summary>
		/// Reads the bound source rather than the Items view, keeping only items of type T.
		/// </summary>
		private static List<T> GetListItems<T>(ListBox listBox)
		{
			if (listBox == null || listBox.ItemsSource == null)
			{
				return new List<T>();
			}

			return listBox.ItemsSource.OfType<T>().ToList();
		}

		/// <summary>
		/// Selects the first node matching the taxonomy part or the raw field; with no match the
		/// combo is left unselected and shows the cleaned text instead, taking the taxonomy part
		/// when it is not blank.
		/// </summary>
		private static void SelectAdminNodeOrText(ComboBox comboBox, List<ModernProNavigationNode> nodes, string rawValue, string taxonomyValue)
		{
			if (comboBox == null)
			{
				return;
			}

			ModernProNavigationNode match = nodes.FirstOrDefault(node => TextMatchesNode(node, taxonomyValue) || TextMatchesNode(node, rawValue));
			comboBox.SelectedItem = match;
			comboBox.Text = match != null
				? match.Title
				: CleanAdminDisplayText(!string.IsNullOrWhiteSpace(taxonomyValue) ? taxonomyValue : rawValue);
		}

		/// <summary>
		/// The title is compared with the cleaned value, the other fields with the trimmed raw
		/// value, all ignoring case. Example: "03_Kitchen" matches a node titled "Kitchen" or one
		/// whose QueryValue is "03_Kitchen".
		/// </summary>
		private static bool TextMatchesNode(ModernProNavigationNode node, string value)
		{
			if (node == null || string.IsNullOrWhiteSpace(value))
			{
				return false;
			}

			string clean = value.Trim();
			return string.Equals(node.Title, CleanAdminDisplayText(clean), StringComparison.OrdinalIgnoreCase)
				|| string.Equals(node.QueryValue, clean, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(node.Category, clean, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(node.Subcategory, clean, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(node.PackageGroup, clean, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Example: "Doors&gt;Interior&gt;Wood" with index 1 gives "Interior"; a missing path or an
		/// index out of range gives an empty string.
		/// </summary>
		private static string GetTaxonomyPart(ModernProFileItem file, int index)
		{
			if (file == null || string.IsNullOrWhiteSpace(file.TaxonomyPath))
			{
				return string.Empty;
			}

			List<string> parts = SplitAdminPath(file.TaxonomyPath);
			return index >= 0 && index < parts.Count ? parts[index] : string.Empty;
		}

		private string GetAdminCategoryText()
		{
			return GetAdminComboText(AdminCategoryComboBox);
		}

		private string GetAdminSubcategoryText()
		{
			return GetAdminComboText(AdminSubcategoryComboBox);
		}

		private string GetAdminPackageText()
		{
			return GetAdminComboText(AdminPackageComboBox);
		}

		/// <summary>
		/// A selected node supplies its QueryValue; otherwise the typed text is used. Both are
		/// cleaned of a numeric prefix and underscores.
		/// </summary>
		private static string GetAdminComboText(ComboBox comboBox)
		{
			if (comboBox == null)
			{
				return string.Empty;
			}

			ModernProNavigationNode node = comboBox.SelectedItem as ModernProNavigationNode;
			if (node != null)
			{
				return CleanAdminDisplayText(node.QueryValue);
			}

			return CleanAdminDisplayText(comboBox.Text);
		}

		/// <summary>
		/// Accepts several separators so paths written with slash, "&gt;", backslash, "|" or ";"
		/// split the same way; blank segments are dropped.
		/// </summary>
		private static List<string> SplitAdminPath(string path)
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
		/// Replaces " &gt; ", "/" and "\" inside one level with spaces so that joining the parts
		/// with "/" does not add extra levels. Example: "Interior/Wood" becomes "Interior Wood".
		/// </summary>
		private static string NormalizeAdminPathPart(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
			{
				return string.Empty;
			}

			return value.Trim().Replace(" > ", " ").Replace("/", " ").Replace("\\", " ");
		}

		/// <summary>
		/// Joins the cleaned, non-blank parts with " &gt; ".
		/// </summary>
		private static string BuildAdminDisplayPath(IEnumerable<string> parts)
		{
			return string.Join(" > ", parts.Select(CleanAdminDisplayText).Where(part => !string.IsNullOrWhiteSpace(part)));
		}

		/// <summary>
		/// Strips a leading run of digits when it is followed by '_', '-' or whitespace, then turns
		/// underscores into spaces. Example: "12_Wall_Panels" gives "Wall Panels"; "3D_Model" keeps
		/// its digit because 'D' follows it and gives "3D Model"; all-digit text stays as it is.
		/// </summary>
		private static string CleanAdminDisplayText(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
			{
				return string.Empty;
			}

			string clean = value.Trim();
			int digitsPrefix = 0;
			while (digitsPrefix < clean.Length && char.IsDigit(clean[digitsPrefix]))
			{
				digitsPrefix++;
			}

			if (digitsPrefix > 0 && digitsPrefix < clean.Length)
			{
				char separator = clean[digitsPrefix];
				if (separator == '_' || separator == '-' || char.IsWhiteSpace(separator))
				{
					clean = clean.Substring(digitsPrefix + 1).Trim();
				}
			}

			return clean.Replace("_", " ");
		}

		/// <summary>
		/// A blank message hides the feedback box; otherwise isAlert picks the alert or the normal
		/// colour set.
		/// </summary>
		private void SetAdminCurationFeedback(string message, bool isAlert)
		{
			if (AdminCurationFeedbackBorder == null || AdminCurationFeedbackText == null)
			{
				return;
			}

			if (string.IsNullOrWhiteSpace(message))
			{
				AdminCurationFeedbackBorder.Visibility = Visibility.Collapsed;
				AdminCurationFeedbackText.Text = string.Empty;
				return;
			}

			AdminCurationFeedbackBorder.Visibility = Visibility.Visible;
			AdminCurationFeedbackBorder.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(isAlert ? "#FEF2F2" : "#DCFCE7"));
			AdminCurationFeedbackBorder.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(isAlert ? "#FCA5A5" : "#86EFAC"));
			AdminCurationFeedbackText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(isAlert ? "#991B1B" : "#166534"));
			AdminCurationFeedbackText.Text = message;
		}

		/// <summary>
		/// Card buttons carry the item in Tag; other card elements fall back to their DataContext.
		/// </summary>
		private ModernProFileItem GetFileFromSender(object sender)
		{
			FrameworkElement element = sender as FrameworkElement;
			if (element == null)
			{
				return null;
			}

			ModernProFileItem taggedFile = element.Tag as ModernProFileItem;
			if (taggedFile != null)
			{
				return taggedFile;
			}

			return element.DataContext as ModernProFileItem;
		}

		/// <summary>
		/// Only the card under the mouse restarts the countdown, so clicks on another card's
		/// buttons do not affect the running carousel.
		/// </summary>
		private void RestartCardPreviewTimer(ModernProFileItem file)
		{
			if (file == null || _hoveredPreviewFile != file || !file.HasMultiplePreviewImages)
			{
				return;
			}

			_cardPreviewTimer.Stop();
			_cardPreviewTimer.Start();
		}

		/// <summary>
		/// Clearing the hovered item keeps the tick handler from advancing it later.
		/// </summary>
		private void StopCardPreviewTimer()
		{
			_cardPreviewTimer.Stop();
			_hoveredPreviewFile = null;
		}

		private void RestartDetailsPreviewTimer()
		{
			_detailsPreviewTimer.Stop();
			UpdateDetailsPreviewTimer();
		}

		/// <summary>
		/// Starts the timer only when it is stopped, so the frequent refresh calls do not reset its
		/// countdown; stops it whenever the overlay cannot rotate.
		/// </summary>
		private void UpdateDetailsPreviewTimer()
		{
			if (_selectedDetailsFile != null
				&& ItemDetailsOverlay != null
				&& ItemDetailsOverlay.Visibility == Visibility.Visible
				&& _selectedDetailsFile.HasMultiplePreviewImages)
			{
				if (!_detailsPreviewTimer.IsEnabled)
				{
					_detailsPreviewTimer.Start();
				}

				return;
			}

			StopDetailsPreviewTimer();
		}

		private void StopDetailsPreviewTimer()
		{
			_detailsPreviewTimer.Stop();
		}

		/// <summary>
		/// The service holds one callback, replaced on each insert so it refers to the current
		/// item. BeginInvoke queues the work onto the UI thread, where the message is shown, the
		/// item's local state is read again and its busy state cleared.
		/// </summary>
		private void ConfigureInsertStatusCallback(ModernProFileItem file)
		{
			if (App.FamilyInsertService == null)
			{
				return;
			}

			App.FamilyInsertService.StatusMessageCallback = message =>
			{
				Dispatcher.BeginInvoke(new Action(() =>
				{
					SetLibraryStatus(message);
					if (file != null)
					{
						string localPath = ResolveLocalFilePath(file);
						file.LocalFilePath = localPath;
						file.IsDownloadedLocal = !string.IsNullOrWhiteSpace(localPath) && File.Exists(localPath);
						file.CanInsertLocal = IsLocalInsertableFile(localPath);
						file.IsInserting = false;
						RefreshProFilesList();
					}
				}));
			};
		}

		/// <summary>
		/// One-shot timer using the service's maximum pending age. It clears the request only if
		/// one is still pending for the same path, ignoring case, so a later request for another
		/// file is left alone; the item's busy state is then reset.
		/// </summary>
		private void ScheduleInsertRequestTimeout(ModernProFileItem file, string localPath)
		{
			if (App.FamilyInsertService == null)
			{
				return;
			}

			DispatcherTimer timer = new DispatcherTimer
			{
				Interval = App.FamilyInsertService.PendingRequestMaxAge
			};

			timer.Tick += delegate
			{
				timer.Stop();
				if (App.FamilyInsertService != null
					&& App.FamilyInsertService.HasPendingRequest
					&& string.Equals(App.FamilyInsertService.PendingFilePath, localPath, StringComparison.OrdinalIgnoreCase))
				{
					App.FamilyInsertService.ClearPendingRequest();
					SetLibraryStatus(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryInsertActiveCommand);
					if (file != null)
					{
						string localFilePath = ResolveLocalFilePath(file);
						file.LocalFilePath = localFilePath;
						file.IsDownloadedLocal = !string.IsNullOrWhiteSpace(localFilePath) && File.Exists(localFilePath);
						file.CanInsertLocal = IsLocalInsertableFile(localFilePath);
						file.IsInserting = false;
						RefreshProFilesList();
					}
				}
			};

			timer.Start();
		}

		/// <summary>
		/// Exception messages containing any of these English phrases are reported with the
		/// active-command message; any other failure gets the generic start-failure text.
		/// </summary>
		private static string BuildFriendlyInsertStartError(Exception ex)
		{
			string message = ex == null ? string.Empty : ex.Message ?? string.Empty;
			if (ContainsIgnoreCase(message, "active command")
				|| ContainsIgnoreCase(message, "currently in a mode")
				|| ContainsIgnoreCase(message, "modal")
				|| ContainsIgnoreCase(message, "not allowed")
				|| ContainsIgnoreCase(message, "not permitted")
				|| ContainsIgnoreCase(message, "cannot be executed"))
			{
				return PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryInsertActiveCommand;
			}

			return PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryInsertStartFailed;
		}

		/// <summary>
		/// False when either text is blank, so a missing message never matches.
		/// </summary>
		private static bool ContainsIgnoreCase(string text, string value)
		{
			return !string.IsNullOrWhiteSpace(text)
				&& !string.IsNullOrWhiteSpace(value)
				&& text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// Prefers the path stored on the item when the file still exists there, then the path the
		/// download service expects for it; returns null when neither exists.
		/// </summary>
		private string ResolveLocalFilePath(ModernProFileItem file)
		{
			if (file == null)
			{
				return null;
			}

			if (!string.IsNullOrWhiteSpace(file.LocalFilePath) && File.Exists(file.LocalFilePath))
			{
				return file.LocalFilePath;
			}

			string expectedLocalFilePath = _downloadService.GetExpectedLocalFilePath(file);
			if (string.IsNullOrWhiteSpace(expectedLocalFilePath) || !File.Exists(expectedLocalFilePath))
			{
				return null;
			}

			return expectedLocalFilePath;
		}

		/// <summary>
		/// Insertable means the file exists and has the .rfa extension, ignoring case.
		/// </summary>
		private static bool IsLocalInsertableFile(string path)
		{
			return !string.IsNullOrWhiteSpace(path)
				&& File.Exists(path)
				&& string.Equals(Path.GetExtension(path), ".rfa", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Resets all navigation state and the three lists; _hasNavigationIndex becomes false,
		/// which disables search until the next successful load.
		/// </summary>
		private void ClearNavigation()
		{
			_selectedCategoryNode = null;
			_selectedSubcategoryNode = null;
			_deepNavigationStack.Clear();
			_hasNavigationIndex = false;
			_isLatestView = false;
			_currentSearchScopeNode = null;
			_currentSearchCategoryCount = 0;
			_currentSearchPackageOrNodeCount = 0;
			CategoriesList.ItemsSource = null;
			SubcategoriesList.ItemsSource = null;
			PackageGroupsList.ItemsSource = null;
			ClearCurrentDisplayedFiles();
			UpdateSummary(0, 0, null);
			UpdateDeepNavigationUi(null);
		}

		/// <summary>
		/// Needs a loaded navigation index and a token. The button path clears the three list
		/// selections, while the reload path passes false because the lists are already empty. The
		/// latest flag is set before SetCurrentDisplayedFiles so later searches run in memory over
		/// these files, and the summary counts are derived from the files. finally restyles the
		/// filter row so the latest button shows its state.
		/// </summary>
		private async System.Threading.Tasks.Task LoadLatestItemsAsync(bool clearNavigationSelection)
		{
			if (!_hasNavigationIndex || string.IsNullOrWhiteSpace(_accessToken))
			{
				return;
			}

			try
			{
				SetLoading(true, PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryLoadingLatest);
				if (clearNavigationSelection)
				{
					CategoriesList.SelectedItem = null;
					SubcategoriesList.SelectedItem = null;
					PackageGroupsList.SelectedItem = null;
				}

				_selectedCategoryNode = null;
				_selectedSubcategoryNode = null;
				_deepNavigationStack.Clear();
				SubcategoriesList.ItemsSource = null;
				PackageGroupsList.ItemsSource = null;
				UpdateDeepNavigationUi(null);

				List<ModernProFileItem> files = await _proFilesService.GetLatestFilesAsync(_accessToken, LatestItemsLimit);
				MarkLocalInsertAvailability(files);
				_isLatestView = true;
				// No scope node: GetSearchScopeLabel reports the latest scope from the flag
				// instead.
				SetCurrentDisplayedFiles(files, CountDistinctCategories(files), CountDistinctPackagesOrPaths(files), null);
				TaxonomyBreadcrumbText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryLatestScope;
				SetLibraryStatus(PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryLatestStatusFormat, FormatNumber(files != null ? files.Count : 0), BuildPageStatusText(_currentFilteredFiles != null ? _currentFilteredFiles.Count : 0)));
			}
			catch (UnauthorizedAccessException ex)
			{
				ClearCurrentDisplayedFiles();
				SetLibraryStatus(ex.Message);
			}
			catch
			{
				ClearCurrentDisplayedFiles();
				SetLibraryStatus(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryLatestLoadFailed);
			}
			finally
			{
				SetLoading(false);
				UpdateFilterButtons();
			}
		}

		/// <summary>
		/// Enables or disables the lists and buttons; Back also needs a non-empty deep stack.
		/// Search, filters and pager are updated through their own helpers, and a status is applied
		/// only when one is given.
		/// </summary>
		private void SetLoading(bool isLoading, string status = null)
		{
			_isLoading = isLoading;
			CategoriesList.IsEnabled = !isLoading;
			SubcategoriesList.IsEnabled = !isLoading;
			PackageGroupsList.IsEnabled = !isLoading;
			ProFilesList.IsEnabled = !isLoading;
			BackTaxonomyButton.IsEnabled = !isLoading && _deepNavigationStack.Count > 0;
			if (ReloadLibraryButton != null)
			{
				ReloadLibraryButton.IsEnabled = !isLoading;
			}
			SetSearchAvailability();
			UpdatePaginationUi(_currentFilteredFiles != null ? _currentFilteredFiles.Count : 0);
			if (!string.IsNullOrWhiteSpace(status))
			{
				SetLibraryStatus(status);
			}
		}

		/// <summary>
		/// Chooses alert or normal colours from keywords in the message and adds the alert prefix
		/// once. Example: "Download failed: disk full" contains "failed", so it becomes the prefix,
		/// a space and the message, unless it already starts with the prefix. Assigning
		/// LibraryStatusText.Text directly elsewhere changes the text but keeps the previous
		/// colours.
		/// </summary>
		private void SetLibraryStatus(string message)
		{
			bool isAlert = IsAlertStatusMessage(message);
			LibraryStatusBorder.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(isAlert ? "#FEF2F2" : "#FFFFFF"));
			LibraryStatusBorder.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(isAlert ? "#FCA5A5" : "#E2E8F0"));
			LibraryStatusText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(isAlert ? "#991B1B" : "#0F172A"));
			LibraryStatusText.FontWeight = FontWeights.SemiBold;
			LibraryStatusText.Text = isAlert && !StartsWithIgnoreCase(message, PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryAlertPrefix)
				? PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryAlertPrefix + " " + message
				: message;
		}

		/// <summary>
		/// After a reload, a restored search gets its own message that includes the query.
		/// </summary>
		private string BuildReloadCompleteStatus(string searchQuery)
		{
			if (!string.IsNullOrWhiteSpace(searchQuery))
			{
				return PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryReloadedSearchFormat, SafeText(searchQuery));
			}

			return PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryReloadedMessage;
		}

		/// <summary>
		/// Recognises alerts by substrings in Portuguese and English, ignoring case; any message
		/// containing one of them is shown as an alert.
		/// </summary>
		private static bool IsAlertStatusMessage(string message)
		{
			return ContainsIgnoreCase(message, "Finalize ou cancele")
				|| ContainsIgnoreCase(message, "Finish or cancel")
				|| ContainsIgnoreCase(message, "não foi possível")
				|| ContainsIgnoreCase(message, "could not")
				|| ContainsIgnoreCase(message, "falha")
				|| ContainsIgnoreCase(message, "failed")
				|| ContainsIgnoreCase(message, "expirada")
				|| ContainsIgnoreCase(message, "expired")
				|| ContainsIgnoreCase(message, "não libera")
				|| ContainsIgnoreCase(message, "Baixe o arquivo")
				|| ContainsIgnoreCase(message, "Download the file")
				|| ContainsIgnoreCase(message, "apenas arquivos .rfa")
				|| ContainsIgnoreCase(message, "only accepts .rfa")
				|| ContainsIgnoreCase(message, "não inicializado")
				|| ContainsIgnoreCase(message, "not initialized")
				|| ContainsIgnoreCase(message, "cancelada");
		}

		private static bool StartsWithIgnoreCase(string text, string value)
		{
			return !string.IsNullOrWhiteSpace(text)
				&& !string.IsNullOrWhiteSpace(value)
				&& text.StartsWith(value, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// A null node shows the default title and prompt and disables Back; otherwise the title is
		/// the label for the next level and the breadcrumb prefers the display path over the title.
		/// </summary>
		private void UpdateDeepNavigationUi(ModernProNavigationNode parentNode)
		{
			if (parentNode == null)
			{
				DeepLevelTitleText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryDeepLevelTitle;
				TaxonomyBreadcrumbText.Text = PelnoTia.Addin.Modern.Localization.ModernLocalization.LibrarySelectSubcategory;
				BackTaxonomyButton.IsEnabled = false;
				return;
			}

			DeepLevelTitleText.Text = GetLevelLabel(parentNode.Level + 1);
			TaxonomyBreadcrumbText.Text = string.IsNullOrWhiteSpace(parentNode.DisplayPath)
				? parentNode.Title
				: parentNode.DisplayPath;
			BackTaxonomyButton.IsEnabled = !_isLoading && _deepNavigationStack.Count > 0;
		}

		/// <summary>
		/// Reports whether the last navigation call used taxonomy paths or its fallback grouping.
		/// </summary>
		private void UpdateTaxonomyModeText()
		{
			TaxonomyModeText.Text = _proFilesService.LastNavigationUsedTaxonomyPath
				? PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryTaxonomyPathStatus
				: PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryTaxonomyFallbackStatus;
		}

		/// <summary>
		/// Zero counts show "-". The override replaces only the file count; the image count is
		/// always taken from the given list.
		/// </summary>
		private void UpdateSummary(int categoryCount, int packageOrNodeCount, List<ModernProFileItem> files, int? displayedFileCountOverride = null)
		{
			int displayedFileCount = displayedFileCountOverride ?? (files != null ? files.Count : 0);
			int imageFileCount = CountFilesWithImage(files);
			SummaryCategoriesText.Text = categoryCount > 0 ? FormatNumber(categoryCount) : "-";
			SummaryPackagesText.Text = packageOrNodeCount > 0 ? FormatNumber(packageOrNodeCount) : "-";
			SummaryFilesText.Text = displayedFileCount > 0 ? FormatNumber(displayedFileCount) : "-";
			SummaryImagesText.Text = imageFileCount > 0 ? FormatNumber(imageFileCount) : "-";
			DisplayedItemsText.Text = displayedFileCount > 0 ? FormatNumber(displayedFileCount) : "-";
		}

		/// <summary>
		/// Counts the items the list currently shows; zero for a missing list.
		/// </summary>
		private static int GetListCount(ListBox listBox)
		{
			if (listBox == null || listBox.Items == null)
			{
				return 0;
			}

			return listBox.Items.Count;
		}

		private static int CountFilesWithImage(List<ModernProFileItem> files)
		{
			if (files == null)
			{
				return 0;
			}

			int count = 0;
			foreach (ModernProFileItem file in files)
			{
				if (file != null && file.HasPreviewImage)
				{
					count++;
				}
			}

			return count;
		}

		/// <summary>
		/// Distinct trimmed categories, ignoring case; blank categories are skipped.
		/// </summary>
		private static int CountDistinctCategories(List<ModernProFileItem> files)
		{
			if (files == null)
			{
				return 0;
			}

			return files
				.Where(file => file != null && !string.IsNullOrWhiteSpace(file.Category))
				.Select(file => file.Category.Trim())
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.Count();
		}

		/// <summary>
		/// Each file contributes its most specific non-blank value: taxonomy path, then package
		/// group, subcategory and category. Example: two files with paths "A/B" and "a/b" and one
		/// with only package "P" give 2.
		/// </summary>
		private static int CountDistinctPackagesOrPaths(List<ModernProFileItem> files)
		{
			if (files == null)
			{
				return 0;
			}

			return files
				.Where(file => file != null)
				.Select(file => !string.IsNullOrWhiteSpace(file.TaxonomyPath) ? file.TaxonomyPath.Trim() : !string.IsNullOrWhiteSpace(file.PackageGroup) ? file.PackageGroup.Trim() : !string.IsNullOrWhiteSpace(file.Subcategory) ? file.Subcategory.Trim() : file.Category != null ? file.Category.Trim() : string.Empty)
				.Where(value => !string.IsNullOrWhiteSpace(value))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.Count();
		}

		/// <summary>
		/// Wording changes for zero, one and many files.
		/// </summary>
		private static string FormatFilesStatus(List<ModernProFileItem> files)
		{
			int count = files != null ? files.Count : 0;
			if (count == 0)
			{
				return PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryNoFilesInPackage;
			}

			if (count == 1)
			{
				return PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryOneFileFound;
			}

			return PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryFilesFoundFormat, FormatNumber(count));
		}

		/// <summary>
		/// Same three cases as FormatFilesStatus, for files attached directly to a node that also
		/// has children.
		/// </summary>
		private static string FormatDirectFilesStatus(List<ModernProFileItem> files)
		{
			int count = files != null ? files.Count : 0;
			if (count == 0)
			{
				return PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryNoDirectFiles;
			}

			if (count == 1)
			{
				return PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryOneDirectFile;
			}

			return PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryDirectFilesFormat, FormatNumber(count));
		}

		private static string FormatCombinedStatus(string navigationStatus, List<ModernProFileItem> files)
		{
			return navigationStatus + " " + FormatDirectFilesStatus(files);
		}

		/// <summary>
		/// The partial flag chooses the wording for an incomplete analysis.
		/// </summary>
		private static string FormatNavigationStatus(string label, int analyzedCount, bool isPartial)
		{
			return PelnoTia.Addin.Modern.Localization.ModernLocalization.FormatText(isPartial ? PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryNavigationPartiallyLoadedFormat : PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryNavigationLoadedFormat, label, FormatNumber(analyzedCount));
		}

		/// <summary>
		/// "N0" gives group separators and no decimals in the presentation culture, so the
		/// separator character depends on that culture.
		/// </summary>
		private static string FormatNumber(int value)
		{
			return value.ToString("N0", PelnoTia.Addin.Modern.Localization.ModernLocalization.PresentationCulture);
		}

		/// <summary>
		/// Levels 0 to 3 have their own labels; any other level, higher or negative, gets the
		/// sublevel label.
		/// </summary>
		private static string GetLevelLabel(int level)
		{
			switch (level)
			{
				case 0:
					return PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryLevelCategory;
				case 1:
					return PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryLevelSubcategory;
				case 2:
					return PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryLevelGroup;
				case 3:
					return PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryLevelPackage;
				default:
					return PelnoTia.Addin.Modern.Localization.ModernLocalization.LibraryLevelSublevel;
			}
		}

		/// <summary>
		/// Shows "-" for missing or blank text.
		/// </summary>
		private static string SafeText(string value)
		{
			return string.IsNullOrWhiteSpace(value) ? "-" : value;
		}

		/// <summary>
		/// Active badges get one colour set and inactive badges another.
		/// </summary>
		private static void SetBadge(Border badge, TextBlock text, bool isActive)
		{
			badge.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(isActive ? "#DCFCE7" : "#F8FAFC"));
			badge.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(isActive ? "#16A34A" : "#D8E2EF"));
			text.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(isActive ? "#166534" : "#64748B"));
		}

		/// <summary>
		/// Stores favorites as a set of item keys in a per-user JSON file under the local
		/// application data folder. Keys compare without case, and each real change rewrites the
		/// whole file.
		/// </summary>
		private sealed class ModernFavoritesService
		{
			private readonly string _favoritesPath;
			private readonly HashSet<string> _favoriteKeys;

			public ModernFavoritesService(string userEmail)
			{
				string folder = Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
					"BrisaToPro",
					"ModernTemp",
					"Favorites");
				// CreateDirectory also creates missing parent folders and does nothing when the
				// folder exists.
				Directory.CreateDirectory(folder);
				_favoritesPath = Path.Combine(folder, "favorites-" + NormalizeUserEmail(userEmail) + ".json");
				_favoriteKeys = Load();
			}

			/// <summary>
			/// Items without any usable key are never favorites.
			/// </summary>
			public bool IsFavorite(ModernProFileItem item)
			{
				string key = GetFavoriteKey(item);
				return !string.IsNullOrWhiteSpace(key) && _favoriteKeys.Contains(key);
			}

			public void Add(ModernProFileItem item)
			{
				string key = GetFavoriteKey(item);
				if (string.IsNullOrWhiteSpace(key))
				{
					return;
				}

				// HashSet.Add returns false for a duplicate key, so nothing is written then.
				if (_favoriteKeys.Add(key))
				{
					Save();
				}
			}

			public void Remove(ModernProFileItem item)
			{
				string key = GetFavoriteKey(item);
				if (string.IsNullOrWhiteSpace(key))
				{
					return;
				}

				if (_favoriteKeys.Remove(key))
				{
					Save();
				}
			}

			/// <summary>
			/// A missing or unreadable file gives an empty set; blank entries in a saved file are
			/// dropped.
			/// </summary>
			private HashSet<string> Load()
			{
				try
				{
					if (!File.Exists(_favoritesPath))
					{
						return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					}

					List<string> saved = System.Text.Json.JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_favoritesPath));
					return saved != null
						? new HashSet<string>(saved.Where(value => !string.IsNullOrWhiteSpace(value)), StringComparer.OrdinalIgnoreCase)
						: new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				}
				catch
				{
					return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				}
			}

			/// <summary>
			/// Writes indented, case-insensitively sorted keys so the file content does not depend
			/// on set order. Write errors are not caught here.
			/// </summary>
			private void Save()
			{
				string json = System.Text.Json.JsonSerializer.Serialize(
					_favoriteKeys
						.Where(value => !string.IsNullOrWhiteSpace(value))
						.OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
						.ToList(),
					new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
				File.WriteAllText(_favoritesPath, json);
			}

			/// <summary>
			/// Uses the first non-blank of ReferenceId, Id, S3Key and Title, trimmed; returns null
			/// when all are blank.
			/// </summary>
			private static string GetFavoriteKey(ModernProFileItem item)
			{
				if (item == null)
				{
					return null;
				}

				if (!string.IsNullOrWhiteSpace(item.ReferenceId))
				{
					return item.ReferenceId.Trim();
				}

				if (!string.IsNullOrWhiteSpace(item.Id))
				{
					return item.Id.Trim();
				}

				if (!string.IsNullOrWhiteSpace(item.S3Key))
				{
					return item.S3Key.Trim();
				}

				if (!string.IsNullOrWhiteSpace(item.Title))
				{
					return item.Title.Trim();
				}

				return null;
			}

			/// <summary>
			/// Trims, lowercases and replaces each character not allowed in file names with '-'.
			/// Example: "Team:A" becomes "team-a". Blank input gives "anonymous".
			/// </summary>
			private static string NormalizeUserEmail(string userEmail)
			{
				if (string.IsNullOrWhiteSpace(userEmail))
				{
					return "anonymous";
				}

				string normalized = userEmail.Trim().ToLowerInvariant();
				char[] invalid = Path.GetInvalidFileNameChars();
				StringBuilder builder = new StringBuilder(normalized.Length);
				foreach (char character in normalized)
				{
					builder.Append(invalid.Contains(character) ? '-' : character);
				}

				return builder.Length > 0 ? builder.ToString() : "anonymous";
			}
		}

		/// <summary>
		/// Chips that narrow the current file list after search; All leaves it unchanged.
		/// </summary>
		private enum LibraryFileFilter
		{
			All,
			Curated,
			New,
			WithImage,
			Favorites,
			MyLibrary
		}
	}
}
