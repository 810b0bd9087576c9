/*
 * Picks one UI culture, Brazilian Portuguese or US English, once when the class is first used. It
 * then serves named text entries from the assembly's embedded string resources in that culture.
 * Each public string property passes its own name to GetString, which asks the ResourceManager for
 * the selected culture, then for Portuguese, and finally returns the key itself, so a lookup never
 * throws. FormatText applies the same culture to composite formatting, and the three Localize
 * methods map a few fixed Portuguese labels onto their resource entries. All state is static and
 * read-only after type initialization.
 */
using System.Globalization;
using System.Resources;

namespace PelnoTia.Addin.Modern.Localization;

/// <summary>
/// Provides the selected resource table for the authenticated suite interface.
/// Portuguese is used when reading the configured language fails.
/// </summary>
public static class ModernLocalization
{
    /// <summary>
    /// PortugueseCulture and EnglishCulture are the only two values SelectCulture can return, so
    /// SelectedCulture always holds one of these two instances. GetCultureInfo returns a read-only
    /// culture object, so both fields can be shared freely.
    /// </summary>
    private static readonly CultureInfo PortugueseCulture = CultureInfo.GetCultureInfo("pt-BR");
    private static readonly CultureInfo EnglishCulture = CultureInfo.GetCultureInfo("en-US");
    /// <summary>
    /// Looks up resources under this base name in the assembly that defines this class. The base
    /// name has to match the manifest resource name exactly. If it does not, lookups throw
    /// MissingManifestResourceException, which GetString catches, and the interface then shows raw
    /// keys.
    /// </summary>
    private static readonly ResourceManager ResourceManager = new(
        "PelnoTia.Addin.Modern.Modern.Localization.ModernStrings",
        typeof(ModernLocalization).Assembly);
    /// <summary>
    /// Static readonly fields are initialized in textual order, so this line must stay below
    /// PortugueseCulture and EnglishCulture. Moved above them, SelectCulture would return a
    /// still-null field and CurrentLanguageCode would throw. The value is computed once, during
    /// type initialization, so a language saved later through ModernLanguageSettings does not
    /// change what this class returns within the same process.
    /// </summary>
    private static readonly CultureInfo SelectedCulture = SelectCulture();

    /// <summary>
    /// Each property reads its resource on every access; this class does not store the result.
    /// Because nameof ties the key to the property name, renaming a property also renames the
    /// resource key it asks for. A key missing from every resource shows up as the property name
    /// itself: LibraryTitle would display the text "LibraryTitle".
    /// </summary>
    public static string LibraryWindowTitle => GetString(nameof(LibraryWindowTitle));
    public static string LibraryTitle => GetString(nameof(LibraryTitle));
    public static string LibraryDescription => GetString(nameof(LibraryDescription));
    public static string ReloadButton => GetString(nameof(ReloadButton));
    public static string UpdateButton => GetString(nameof(UpdateButton));
    public static string CloseButton => GetString(nameof(CloseButton));
    public static string LibrarySearchPlaceholder => GetString(nameof(LibrarySearchPlaceholder));
    public static string ClearSearchToolTip => GetString(nameof(ClearSearchToolTip));
    public static string PreviousImageToolTip => GetString(nameof(PreviousImageToolTip));
    public static string NextImageToolTip => GetString(nameof(NextImageToolTip));
    public static string BackButton => GetString(nameof(BackButton));
    public static string FilterAll => GetString(nameof(FilterAll));
    public static string FilterCurated => GetString(nameof(FilterCurated));
    public static string FilterNew => GetString(nameof(FilterNew));
    public static string FilterWithImage => GetString(nameof(FilterWithImage));
    public static string FilterFavorites => GetString(nameof(FilterFavorites));
    public static string FilterMyLibrary => GetString(nameof(FilterMyLibrary));
    public static string FilterLatestItems => GetString(nameof(FilterLatestItems));
    public static string SummaryCategoriesLabel => GetString(nameof(SummaryCategoriesLabel));
    public static string SummaryPackagesLabel => GetString(nameof(SummaryPackagesLabel));
    public static string SummaryBlocksLabel => GetString(nameof(SummaryBlocksLabel));
    public static string SummaryWithImageLabel => GetString(nameof(SummaryWithImageLabel));
    public static string DisplayedItemsLabel => GetString(nameof(DisplayedItemsLabel));
    public static string CategoriesSectionTitle => GetString(nameof(CategoriesSectionTitle));
    public static string SubcategoriesSectionTitle => GetString(nameof(SubcategoriesSectionTitle));
    public static string SelectCategoryMessage => GetString(nameof(SelectCategoryMessage));
    public static string DetailsButton => GetString(nameof(DetailsButton));
    public static string FavoriteBadge => GetString(nameof(FavoriteBadge));
    public static string DownloadedBadge => GetString(nameof(DownloadedBadge));
    public static string PreviousPageButton => GetString(nameof(PreviousPageButton));
    public static string NextPageButton => GetString(nameof(NextPageButton));
    public static string ItemsPerPageLabel => GetString(nameof(ItemsPerPageLabel));
    public static string ItemDetailsTitle => GetString(nameof(ItemDetailsTitle));
    public static string ItemDetailsDescription => GetString(nameof(ItemDetailsDescription));
    public static string PreviewUnavailableMessage => GetString(nameof(PreviewUnavailableMessage));
    public static string CategoryLabel => GetString(nameof(CategoryLabel));
    public static string SubcategoryLabel => GetString(nameof(SubcategoryLabel));
    public static string PackageLevelLabel => GetString(nameof(PackageLevelLabel));
    public static string TaxonomyLabel => GetString(nameof(TaxonomyLabel));
    public static string FamiliesLabel => GetString(nameof(FamiliesLabel));
    public static string LocalFileLabel => GetString(nameof(LocalFileLabel));

    /// <summary>
    /// These entries come from the single culture chosen at startup, not from the option the user
    /// is about to pick, because SelectedCulture does not change after initialization.
    /// </summary>
    public static string LanguageSectionTitle => GetString(nameof(LanguageSectionTitle));
    public static string LanguageLabel => GetString(nameof(LanguageLabel));
    public static string PortugueseLanguageOption => GetString(nameof(PortugueseLanguageOption));
    public static string EnglishLanguageOption => GetString(nameof(EnglishLanguageOption));
    public static string ApplyLanguageButton => GetString(nameof(ApplyLanguageButton));
    public static string LanguageRestartNotice => GetString(nameof(LanguageRestartNotice));
    public static string LanguageSaveError => GetString(nameof(LanguageSaveError));

    /// <summary>
    /// Properties ending in Format return the raw resource text, unformatted. The two used in this
    /// file go through FormatText with one argument. Placeholders in a resource must fit the
    /// arguments supplied, or string.Format throws FormatException.
    /// </summary>
    public static string MainPanelSessionTitle => GetString(nameof(MainPanelSessionTitle));
    public static string MainPanelStatusLabel => GetString(nameof(MainPanelStatusLabel));
    public static string MainPanelAuthenticatedUserLabel => GetString(nameof(MainPanelAuthenticatedUserLabel));
    public static string MainPanelSignOutButton => GetString(nameof(MainPanelSignOutButton));
    public static string MainPanelSignupTitle => GetString(nameof(MainPanelSignupTitle));
    public static string MainPanelSignupDescription => GetString(nameof(MainPanelSignupDescription));
    public static string MainPanelCreateAccountButton => GetString(nameof(MainPanelCreateAccountButton));
    public static string MainPanelSignupOpened => GetString(nameof(MainPanelSignupOpened));
    public static string MainPanelSignupOpenFailed => GetString(nameof(MainPanelSignupOpenFailed));
    public static string MainPanelPlanTitle => GetString(nameof(MainPanelPlanTitle));
    public static string MainPanelPlanNotVerified => GetString(nameof(MainPanelPlanNotVerified));
    public static string MainPanelPlanFree => GetString(nameof(MainPanelPlanFree));
    public static string MainPanelProBadge => GetString(nameof(MainPanelProBadge));
    public static string MainPanelAddinBadge => GetString(nameof(MainPanelAddinBadge));
    public static string MainPanelCurationBadge => GetString(nameof(MainPanelCurationBadge));
    public static string MainPanelSuiteProductsTitle => GetString(nameof(MainPanelSuiteProductsTitle));
    public static string MainPanelAuthenticatedAsFormat => GetString(nameof(MainPanelAuthenticatedAsFormat));
    public static string SuiteProductInstalled => GetString(nameof(SuiteProductInstalled));
    public static string SuiteProductNotInstalled => GetString(nameof(SuiteProductNotInstalled));
    public static string SuiteProductComingSoon => GetString(nameof(SuiteProductComingSoon));
    public static string SuiteProductOpenLibrary => GetString(nameof(SuiteProductOpenLibrary));
    public static string SuiteProductOpenTextures => GetString(nameof(SuiteProductOpenTextures));
    public static string SuiteProductFamiliesDescription => GetString(nameof(SuiteProductFamiliesDescription));
    public static string SuiteProductTexturesDescription => GetString(nameof(SuiteProductTexturesDescription));
    public static string SuiteProductStoreName => GetString(nameof(SuiteProductStoreName));
    public static string SuiteProductStoreDescription => GetString(nameof(SuiteProductStoreDescription));
    public static string SuiteProductCadBlocksName => GetString(nameof(SuiteProductCadBlocksName));
    public static string SuiteProductCadBlocksDescription => GetString(nameof(SuiteProductCadBlocksDescription));
    public static string SuiteProductNoUrl => GetString(nameof(SuiteProductNoUrl));
    public static string SuiteProductUpdateAvailable => GetString(nameof(SuiteProductUpdateAvailable));
    public static string SuiteProductDownloadUpdate => GetString(nameof(SuiteProductDownloadUpdate));
    public static string SuiteProductDownloadInstaller => GetString(nameof(SuiteProductDownloadInstaller));
    public static string SuiteProductInstallerSoon => GetString(nameof(SuiteProductInstallerSoon));
    public static string SuiteProductInstallerRegistered => GetString(nameof(SuiteProductInstallerRegistered));
    public static string SuiteProductInstallerRegisteredNoPublicUrl => GetString(nameof(SuiteProductInstallerRegisteredNoPublicUrl));
    public static string SuiteProductAvailableVersionFormat => GetString(nameof(SuiteProductAvailableVersionFormat));
    public static string SuiteProductChannelFormat => GetString(nameof(SuiteProductChannelFormat));
    public static string SuiteProductInstallerUrlInvalid => GetString(nameof(SuiteProductInstallerUrlInvalid));
    public static string SuiteProductInstallerUrlUnavailable => GetString(nameof(SuiteProductInstallerUrlUnavailable));
    public static string SuiteProductOpeningInstaller => GetString(nameof(SuiteProductOpeningInstaller));
    public static string SuiteProductOpenInstallerFailed => GetString(nameof(SuiteProductOpenInstallerFailed));

    /// <summary>
    /// Fallback in GetString works per key. If the English resources lack one of these entries but
    /// Portuguese has it, that single string appears in Portuguese while its neighbours stay in
    /// English.
    /// </summary>
    public static string LibraryLoadingNavigation => GetString(nameof(LibraryLoadingNavigation));
    public static string LibraryAnalyzingItemsFormat => GetString(nameof(LibraryAnalyzingItemsFormat));
    public static string LibraryAnalyzingItemsInScopeFormat => GetString(nameof(LibraryAnalyzingItemsInScopeFormat));
    public static string LibraryNoProCategories => GetString(nameof(LibraryNoProCategories));
    public static string LibraryNavigationLoadFailed => GetString(nameof(LibraryNavigationLoadFailed));
    public static string LibraryNavigationLoadedFormat => GetString(nameof(LibraryNavigationLoadedFormat));
    public static string LibraryNavigationPartiallyLoadedFormat => GetString(nameof(LibraryNavigationPartiallyLoadedFormat));
    public static string LibraryNavigationLabel => GetString(nameof(LibraryNavigationLabel));
    public static string LibrarySelectCategory => GetString(nameof(LibrarySelectCategory));
    public static string LibraryLoadingSubcategoriesFormat => GetString(nameof(LibraryLoadingSubcategoriesFormat));
    public static string LibraryNoSubcategories => GetString(nameof(LibraryNoSubcategories));
    public static string LibrarySubcategoriesLabel => GetString(nameof(LibrarySubcategoriesLabel));
    public static string LibrarySelectSubcategoryToContinue => GetString(nameof(LibrarySelectSubcategoryToContinue));
    public static string LibraryLoadingLevelFormat => GetString(nameof(LibraryLoadingLevelFormat));
    public static string LibraryNoAdditionalLevel => GetString(nameof(LibraryNoAdditionalLevel));
    public static string LibrarySelectItemToContinue => GetString(nameof(LibrarySelectItemToContinue));
    public static string LibraryNoFilesInPackage => GetString(nameof(LibraryNoFilesInPackage));
    public static string LibraryOneFileFound => GetString(nameof(LibraryOneFileFound));
    public static string LibraryFilesFoundFormat => GetString(nameof(LibraryFilesFoundFormat));
    public static string LibraryNoDirectFiles => GetString(nameof(LibraryNoDirectFiles));
    public static string LibraryOneDirectFile => GetString(nameof(LibraryOneDirectFile));
    public static string LibraryDirectFilesFormat => GetString(nameof(LibraryDirectFilesFormat));
    public static string LibraryPageEmpty => GetString(nameof(LibraryPageEmpty));
    public static string LibraryPageFormat => GetString(nameof(LibraryPageFormat));
    public static string LibraryDeepLevelTitle => GetString(nameof(LibraryDeepLevelTitle));
    public static string LibrarySelectSubcategory => GetString(nameof(LibrarySelectSubcategory));
    public static string LibraryLevelCategory => GetString(nameof(LibraryLevelCategory));
    public static string LibraryLevelSubcategory => GetString(nameof(LibraryLevelSubcategory));
    public static string LibraryLevelGroup => GetString(nameof(LibraryLevelGroup));
    public static string LibraryLevelPackage => GetString(nameof(LibraryLevelPackage));
    public static string LibraryLevelSublevel => GetString(nameof(LibraryLevelSublevel));
    public static string LibraryMyLibraryEmpty => GetString(nameof(LibraryMyLibraryEmpty));
    public static string LibraryNoItemsForSearchAndFilter => GetString(nameof(LibraryNoItemsForSearchAndFilter));
    public static string LibraryNoItemsForSearch => GetString(nameof(LibraryNoItemsForSearch));
    public static string LibraryNoItemsForFilter => GetString(nameof(LibraryNoItemsForFilter));

    /// <summary>
    /// LibraryFreePlanBadge, LibraryFreeDownloadsFormat, LibraryDailyLimitReachedFormat,
    /// LibraryUpdateNewVersionAvailable and LibraryUpdateCurrent are the targets of the Localize
    /// methods below, which replace fixed Portuguese labels with these entries.
    /// </summary>
    public static string LibraryFreePlanBadge => GetString(nameof(LibraryFreePlanBadge));
    public static string LibraryFreeDownloadsLoading => GetString(nameof(LibraryFreeDownloadsLoading));
    public static string LibraryFreeDownloadsFormat => GetString(nameof(LibraryFreeDownloadsFormat));
    public static string LibraryDailyLimitReachedFormat => GetString(nameof(LibraryDailyLimitReachedFormat));
    public static string LibraryVersionFormat => GetString(nameof(LibraryVersionFormat));
    public static string LibraryUpdateNewVersionAvailable => GetString(nameof(LibraryUpdateNewVersionAvailable));
    public static string LibraryUpdateCurrent => GetString(nameof(LibraryUpdateCurrent));

    public static string RibbonHubPanel => GetString(nameof(RibbonHubPanel));
    public static string RibbonOpenHubButton => GetString(nameof(RibbonOpenHubButton));
    public static string RibbonOpenHubToolTip => GetString(nameof(RibbonOpenHubToolTip));
    public static string RibbonAccountPanel => GetString(nameof(RibbonAccountPanel));
    public static string RibbonAccountButton => GetString(nameof(RibbonAccountButton));
    public static string RibbonAccountToolTip => GetString(nameof(RibbonAccountToolTip));
    public static string RibbonFamiliesPanel => GetString(nameof(RibbonFamiliesPanel));
    public static string RibbonLibraryButton => GetString(nameof(RibbonLibraryButton));
    public static string RibbonLibraryToolTip => GetString(nameof(RibbonLibraryToolTip));
    public static string RibbonTexturesPanel => GetString(nameof(RibbonTexturesPanel));
    public static string RibbonOpenTexturesButton => GetString(nameof(RibbonOpenTexturesButton));
    public static string RibbonOpenTexturesToolTip => GetString(nameof(RibbonOpenTexturesToolTip));
    public static string RibbonStorePanel => GetString(nameof(RibbonStorePanel));
    public static string RibbonCadBlocksPanel => GetString(nameof(RibbonCadBlocksPanel));
    public static string RibbonAdminPanel => GetString(nameof(RibbonAdminPanel));
    public static string RibbonComingSoonButton => GetString(nameof(RibbonComingSoonButton));
    public static string RibbonStoreComingSoonToolTip => GetString(nameof(RibbonStoreComingSoonToolTip));
    public static string RibbonCadBlocksComingSoonToolTip => GetString(nameof(RibbonCadBlocksComingSoonToolTip));
    public static string RibbonDiagnosticsButton => GetString(nameof(RibbonDiagnosticsButton));
    public static string RibbonDiagnosticsToolTip => GetString(nameof(RibbonDiagnosticsToolTip));
    public static string MainPanelHeaderSubtitle => GetString(nameof(MainPanelHeaderSubtitle));
    public static string MainPanelTargetVersionFormat => GetString(nameof(MainPanelTargetVersionFormat));
    public static string MainPanelUpdateStatusFormat => GetString(nameof(MainPanelUpdateStatusFormat));
    public static string MainPanelAccessNotVerified => GetString(nameof(MainPanelAccessNotVerified));
    public static string ModernPanelNotFoundFormat => GetString(nameof(ModernPanelNotFoundFormat));
    public static string StoreComingSoonMessage => GetString(nameof(StoreComingSoonMessage));
    public static string CadBlocksComingSoonMessage => GetString(nameof(CadBlocksComingSoonMessage));
    public static string ModernPanelUnavailableMessage => GetString(nameof(ModernPanelUnavailableMessage));
    public static string LibraryOpenFailedMessage => GetString(nameof(LibraryOpenFailedMessage));
    public static string TexturesNotLoadedMessage => GetString(nameof(TexturesNotLoadedMessage));
    public static string TexturesNotFoundMessage => GetString(nameof(TexturesNotFoundMessage));
    public static string TexturesEntryPointNotFoundMessage => GetString(nameof(TexturesEntryPointNotFoundMessage));
    public static string TexturesCommandNotFoundMessage => GetString(nameof(TexturesCommandNotFoundMessage));
    public static string TexturesWindowOpenFailedMessage => GetString(nameof(TexturesWindowOpenFailedMessage));
    public static string TexturesOpenFailedMessage => GetString(nameof(TexturesOpenFailedMessage));
    public static string TexturesOpenedMessage => GetString(nameof(TexturesOpenedMessage));
    public static string AdminDiagnosticsTitle => GetString(nameof(AdminDiagnosticsTitle));
    public static string MainPanelEmailLabel => GetString(nameof(MainPanelEmailLabel));
    public static string MainPanelPasswordLabel => GetString(nameof(MainPanelPasswordLabel));
    public static string MainPanelSignInButton => GetString(nameof(MainPanelSignInButton));
    public static string MainPanelForgotPasswordButton => GetString(nameof(MainPanelForgotPasswordButton));
    public static string MainPanelLoginHelpButton => GetString(nameof(MainPanelLoginHelpButton));
    public static string MainPanelPasswordRecoveryOpened => GetString(nameof(MainPanelPasswordRecoveryOpened));
    public static string MainPanelPasswordRecoveryOpenFailed => GetString(nameof(MainPanelPasswordRecoveryOpenFailed));
    public static string MainPanelLoginHelpOpened => GetString(nameof(MainPanelLoginHelpOpened));
    public static string MainPanelLoginHelpOpenFailed => GetString(nameof(MainPanelLoginHelpOpenFailed));
    public static string MainPanelInvalidCredentials => GetString(nameof(MainPanelInvalidCredentials));
    public static string MainPanelEmailNotConfirmed => GetString(nameof(MainPanelEmailNotConfirmed));
    public static string MainPanelRateLimited => GetString(nameof(MainPanelRateLimited));
    public static string MainPanelNetworkUnavailable => GetString(nameof(MainPanelNetworkUnavailable));
    public static string MainPanelConnectionTimeout => GetString(nameof(MainPanelConnectionTimeout));
    public static string MainPanelAuthenticationFailed => GetString(nameof(MainPanelAuthenticationFailed));
    public static string MainPanelNotAuthenticated => GetString(nameof(MainPanelNotAuthenticated));
    public static string MainPanelMessagesTitle => GetString(nameof(MainPanelMessagesTitle));
    public static string MainPanelLoadedMessage => GetString(nameof(MainPanelLoadedMessage));
    public static string MainPanelOpenReportButton => GetString(nameof(MainPanelOpenReportButton));
    public static string MainPanelSessionAlreadyAuthenticated => GetString(nameof(MainPanelSessionAlreadyAuthenticated));
    public static string MainPanelLoginCompletedFormat => GetString(nameof(MainPanelLoginCompletedFormat));
    public static string MainPanelSessionEnded => GetString(nameof(MainPanelSessionEnded));
    public static string MainPanelRestoringSession => GetString(nameof(MainPanelRestoringSession));
    public static string MainPanelRestoringSavedSession => GetString(nameof(MainPanelRestoringSavedSession));
    public static string MainPanelSessionExpired => GetString(nameof(MainPanelSessionExpired));
    public static string MainPanelSavedSessionExpired => GetString(nameof(MainPanelSavedSessionExpired));
    public static string MainPanelSessionRestoredFormat => GetString(nameof(MainPanelSessionRestoredFormat));
    public static string MainPanelLoginRequiredForLibrary => GetString(nameof(MainPanelLoginRequiredForLibrary));
    public static string MainPanelLoginRequiredForInstaller => GetString(nameof(MainPanelLoginRequiredForInstaller));
    public static string MainPanelLibraryOpened => GetString(nameof(MainPanelLibraryOpened));
    public static string MainPanelTexturesCheckFailed => GetString(nameof(MainPanelTexturesCheckFailed));
    public static string LibraryPlanLabel => GetString(nameof(LibraryPlanLabel));
    public static string LibraryProActive => GetString(nameof(LibraryProActive));
    public static string LibraryUpdateCheckComingSoon => GetString(nameof(LibraryUpdateCheckComingSoon));
    public static string LibraryLoadingFilesFormat => GetString(nameof(LibraryLoadingFilesFormat));
    public static string LibraryLoadFailed => GetString(nameof(LibraryLoadFailed));
    public static string LibraryReloadingData => GetString(nameof(LibraryReloadingData));
    public static string LibrarySearchLimitedPageSizeFormat => GetString(nameof(LibrarySearchLimitedPageSizeFormat));
    public static string LibrarySearchPageSizeFormat => GetString(nameof(LibrarySearchPageSizeFormat));
    public static string LibrarySearchStatusFormat => GetString(nameof(LibrarySearchStatusFormat));
    public static string LibraryMyLibraryStatusFormat => GetString(nameof(LibraryMyLibraryStatusFormat));
    public static string LibraryFilterStatusFormat => GetString(nameof(LibraryFilterStatusFormat));
    public static string LibraryLoadingLatest => GetString(nameof(LibraryLoadingLatest));
    public static string LibraryLatestStatusFormat => GetString(nameof(LibraryLatestStatusFormat));
    public static string LibraryLatestLoadFailed => GetString(nameof(LibraryLatestLoadFailed));
    public static string LibraryLatestScope => GetString(nameof(LibraryLatestScope));
    public static string LibraryWholeScope => GetString(nameof(LibraryWholeScope));
    public static string LibraryReloadedMessage => GetString(nameof(LibraryReloadedMessage));
    public static string LibraryReloadedSearchFormat => GetString(nameof(LibraryReloadedSearchFormat));
    public static string LibraryTaxonomyPathStatus => GetString(nameof(LibraryTaxonomyPathStatus));
    public static string LibraryTaxonomyFallbackStatus => GetString(nameof(LibraryTaxonomyFallbackStatus));
    public static string LibraryPlanNotVerifiedStatus => GetString(nameof(LibraryPlanNotVerifiedStatus));
    public static string LibraryPlanNotVerifiedBadge => GetString(nameof(LibraryPlanNotVerifiedBadge));
    public static string LibraryUpdateUnavailable => GetString(nameof(LibraryUpdateUnavailable));
    public static string LibraryAlreadyLatestVersion => GetString(nameof(LibraryAlreadyLatestVersion));
    public static string LibraryUpdateAvailableNoticeFormat => GetString(nameof(LibraryUpdateAvailableNoticeFormat));
    public static string LibraryUpdateAvailableTitle => GetString(nameof(LibraryUpdateAvailableTitle));
    public static string LibraryUpdateLinkUnavailable => GetString(nameof(LibraryUpdateLinkUnavailable));
    public static string LibraryUpdateOpenFailed => GetString(nameof(LibraryUpdateOpenFailed));
    public static string LibrarySessionExpired => GetString(nameof(LibrarySessionExpired));
    public static string LibraryFileMissingDownloadId => GetString(nameof(LibraryFileMissingDownloadId));
    public static string LibraryGeneratingProDownload => GetString(nameof(LibraryGeneratingProDownload));
    public static string LibraryGeneratingFreeDownload => GetString(nameof(LibraryGeneratingFreeDownload));
    public static string LibraryDownloadingFormat => GetString(nameof(LibraryDownloadingFormat));
    public static string LibraryDownloadCompletedFormat => GetString(nameof(LibraryDownloadCompletedFormat));
    public static string LibraryFreeDailyLimitReached => GetString(nameof(LibraryFreeDailyLimitReached));
    public static string LibraryDownloadFailed => GetString(nameof(LibraryDownloadFailed));
    public static string LibraryDownloadFailedFormat => GetString(nameof(LibraryDownloadFailedFormat));
    public static string LibraryDownloadFirst => GetString(nameof(LibraryDownloadFirst));
    public static string LibraryInsertRfaOnly => GetString(nameof(LibraryInsertRfaOnly));
    public static string LibraryInsertServiceUnavailable => GetString(nameof(LibraryInsertServiceUnavailable));
    public static string LibraryInsertActiveCommand => GetString(nameof(LibraryInsertActiveCommand));
    public static string LibraryInsertRequestedFormat => GetString(nameof(LibraryInsertRequestedFormat));
    public static string LibraryInsertStartFailed => GetString(nameof(LibraryInsertStartFailed));
    public static string LibraryAlertPrefix => GetString(nameof(LibraryAlertPrefix));
    public static string FamilyInsertNoActiveDocument => GetString(nameof(FamilyInsertNoActiveDocument));
    public static string FamilyInsertNoSymbol => GetString(nameof(FamilyInsertNoSymbol));
    public static string FamilyInsertStarted => GetString(nameof(FamilyInsertStarted));
    public static string FamilyInsertFinished => GetString(nameof(FamilyInsertFinished));
    public static string FamilyInsertNoAutomaticCommand => GetString(nameof(FamilyInsertNoAutomaticCommand));
    public static string FamilyInsertGenericFailed => GetString(nameof(FamilyInsertGenericFailed));

    public static string MainPanelPlanChecking => GetString(nameof(MainPanelPlanChecking));
    public static string MainPanelPlanCheckFailed => GetString(nameof(MainPanelPlanCheckFailed));
    public static string MainPanelPlanRefreshNeeded => GetString(nameof(MainPanelPlanRefreshNeeded));
    public static string MainPanelPlanRequiredForLibrary => GetString(nameof(MainPanelPlanRequiredForLibrary));
    public static string MainPanelLoginPlanNotVerifiedFormat => GetString(nameof(MainPanelLoginPlanNotVerifiedFormat));
    public static string MainPanelAccessGranted => GetString(nameof(MainPanelAccessGranted));
    public static string MainPanelAccessPartial => GetString(nameof(MainPanelAccessPartial));
    public static string MainPanelFreePlanAccessStatus => GetString(nameof(MainPanelFreePlanAccessStatus));
    public static string MainPanelUpdateInstallerNoPublicUrl => GetString(nameof(MainPanelUpdateInstallerNoPublicUrl));
    public static string MainPanelUpdateAutomaticFuture => GetString(nameof(MainPanelUpdateAutomaticFuture));
    public static string MainPanelUpdateNotice => GetString(nameof(MainPanelUpdateNotice));
    public static string MainPanelUpdateNoticeTitle => GetString(nameof(MainPanelUpdateNoticeTitle));
    public static string MainPanelUpdateNoticeDisplayFailed => GetString(nameof(MainPanelUpdateNoticeDisplayFailed));

    /// <summary>
    /// Plan entries are independent keys. Nothing in this class maps plan identifiers to them, and
    /// none of the Localize methods below return them.
    /// </summary>
    public static string PlanFounder => GetString(nameof(PlanFounder));
    public static string PlanFounderActive => GetString(nameof(PlanFounderActive));
    public static string PlanFree => GetString(nameof(PlanFree));
    public static string PlanInactive => GetString(nameof(PlanInactive));
    public static string PlanProActive => GetString(nameof(PlanProActive));
    public static string PlanPartialAccess => GetString(nameof(PlanPartialAccess));
    public static string PlanPartialAccessActive => GetString(nameof(PlanPartialAccessActive));
    public static string PlanActiveFormat => GetString(nameof(PlanActiveFormat));
    public static string PlanProMonthly => GetString(nameof(PlanProMonthly));
    public static string PlanProAnnual => GetString(nameof(PlanProAnnual));
    /// <summary>
    /// Always "pt-BR" or "en-US", since SelectedCulture can only be one of the two fixed cultures.
    /// The value is the culture's Name, not the raw configured setting: a setting of "fr-FR" on a
    /// thread whose UI culture is "pt-PT" reports "pt-BR".
    /// </summary>
    public static string CurrentLanguageCode => SelectedCulture.Name;
    /// <summary>
    /// Returns the same CultureInfo instance used for lookups and FormatText. Callers that format
    /// numbers or dates with it therefore get output consistent with FormatText.
    /// </summary>
    public static CultureInfo PresentationCulture => SelectedCulture;

    /// <summary>
    /// Uses SelectedCulture as the format provider, so numeric and date placeholders follow the
    /// chosen language: "{0:N1}" with 1234.5 gives "1.234,5" under pt-BR and "1,234.5" under en-US.
    /// Exceptions from string.Format are not caught here. Examples are FormatException for a
    /// placeholder index beyond the arguments and ArgumentNullException for a null format.
    /// </summary>
    public static string FormatText(string format, params object?[] arguments)
        => string.Format(SelectedCulture, format, arguments);

    /// <summary>
    /// Compares with OrdinalIgnoreCase, so "grátis" and "Grátis" both map to LibraryFreePlanBadge.
    /// Any other label, including null, is returned unchanged, so labels this method does not know
    /// pass through untouched.
    /// </summary>
    public static string LocalizeLibraryPlanBadge(string label)
        => string.Equals(label, "Grátis", StringComparison.OrdinalIgnoreCase)
            ? LibraryFreePlanBadge
            : label;

    /// <summary>
    /// Recognizes two Portuguese label shapes by exact, case-sensitive prefix and re-renders them
    /// through a resource format. Everything after the prefix becomes the single argument. Example:
    /// "Downloads grátis hoje: 3/5" becomes FormatText(LibraryFreeDownloadsFormat, "3/5"). The tail
    /// is passed as a string, so FormatText's culture does not reformat any numbers inside it.
    /// </summary>
    public static string LocalizeLibraryFreeQuotaLabel(string label)
    {
        // The null check comes first because StartsWith on a null label would throw; a null label
        // skips both branches and is returned as null. The prefix includes its trailing space, so
        // "Downloads grátis hoje:3" does not match.
        if (label != null && label.StartsWith("Downloads grátis hoje: ", StringComparison.Ordinal))
        {
            // The range slice starts right after the prefix. A label equal to the prefix alone
            // yields an empty argument rather than an error.
            return FormatText(
                LibraryFreeDownloadsFormat,
                label["Downloads grátis hoje: ".Length..]);
        }

        // Checked only after the first prefix fails to match. The two prefixes differ in their
        // first character, so at most one branch can apply. Example: "Limite diário atingido: 5/5"
        // passes "5/5" to LibraryDailyLimitReachedFormat.
        if (label != null && label.StartsWith("Limite diário atingido: ", StringComparison.Ordinal))
        {
            return FormatText(
                LibraryDailyLimitReachedFormat,
                label["Limite diário atingido: ".Length..]);
        }

        // Labels matching neither prefix, or matching one only in a different letter case, are
        // returned exactly as given.
        return label;
    }

    /// <summary>
    /// Maps two exact Portuguese status labels to resource entries using ordinal, case-sensitive
    /// comparison, so a lower-case "atualizado" is not translated. Anything else, including null,
    /// is returned as received.
    /// </summary>
    public static string LocalizeLibraryUpdateStatus(string label)
    {
        // Only this exact text matches. Extra spaces or a trailing period leave the label
        // untranslated.
        if (string.Equals(label, "Nova versão disponível", StringComparison.Ordinal))
        {
            return LibraryUpdateNewVersionAvailable;
        }

        if (string.Equals(label, "Atualizado", StringComparison.Ordinal))
        {
            return LibraryUpdateCurrent;
        }

        return label;
    }

    /// <summary>
    /// Decides the culture in three steps. An explicit "pt-BR" or "en-US" from
    /// ModernLanguageSettings wins. Otherwise the thread's UI culture decides: any name starting
    /// with "pt" means Portuguese and everything else means English. Any exception along the way
    /// yields Portuguese. Runs once, from the SelectedCulture initializer.
    /// </summary>
    private static CultureInfo SelectCulture()
    {
        try
        {
            // Values other than the two codes, such as null, an empty string or "es-ES", fall
            // through to the UI-culture check below rather than being rejected.
            var configuredLanguage = ModernLanguageSettings.LoadLanguage();
            // OrdinalIgnoreCase lets a stored "PT-br" count as the explicit Portuguese choice. The
            // shared field is returned, so CurrentLanguageCode reports the canonical "pt-BR"
            // spelling.
            if (string.Equals(configuredLanguage, "pt-BR", StringComparison.OrdinalIgnoreCase))
            {
                return PortugueseCulture;
            }

            if (string.Equals(configuredLanguage, "en-US", StringComparison.OrdinalIgnoreCase))
            {
                return EnglishCulture;
            }

            // CurrentUICulture belongs to the thread that runs type initialization, so the result
            // depends on which thread first touches this class.
            var uiCulture = CultureInfo.CurrentUICulture;
            // StartsWith accepts "pt", "pt-BR" and "pt-PT", along with any other name beginning
            // with those two letters. The invariant culture's empty name and a null culture both
            // compare as not true and pick English. Example: UI culture "de-DE" gives
            // EnglishCulture.
            return uiCulture?.Name.StartsWith("pt", StringComparison.OrdinalIgnoreCase) == true
                ? PortugueseCulture
                : EnglishCulture;
        }
        catch
        {
            // Any failure, including one thrown by LoadLanguage, selects Portuguese instead of
            // letting the exception escape the static initializer. An escaped exception would
            // surface as TypeInitializationException on every later use of the class.
            return PortugueseCulture;
        }
    }

    /// <summary>
    /// Resolves one key with a three-level fallback and never throws: selected culture, then
    /// Portuguese, then the key text itself. ResourceManager.GetString walks a culture's parents
    /// down to the neutral resources before returning null. For en-US the order is therefore en-US,
    /// en, neutral, and then pt-BR, pt, neutral.
    /// </summary>
    private static string GetString(string key)
    {
        try
        {
            // A null result means no culture in the selected chain holds the key. The Portuguese
            // lookup only helps when a Portuguese resource holds a key the neutral resources lack.
            // When SelectedCulture is already Portuguese, the second lookup repeats the first and
            // yields null again.
            return ResourceManager.GetString(key, SelectedCulture)
                ?? ResourceManager.GetString(key, PortugueseCulture)
                ?? key;
        }
        catch
        {
            // Reached when a lookup throws, for example MissingManifestResourceException when the
            // base resources cannot be found. The retry asks only for Portuguese, skipping the
            // selected culture's lookup that may have caused the failure.
            try
            {
                // The coalescing to key covers a Portuguese lookup that finds nothing without
                // throwing.
                return ResourceManager.GetString(key, PortugueseCulture) ?? key;
            }
            catch
            {
                // Last resort: returning the key keeps the caller's text non-null, at the cost of
                // showing the property name in place of translated text.
                return key;
            }
        }
    }
}
