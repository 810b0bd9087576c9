/*
 * Code-behind for the add-in's main panel: it signs a user in or restores a stored session,
 * decides which file list that user may see, and lets the user download files, renew their links
 * and hand them to Revit for insertion. Login and restore both end in LoadUserAccessStateAsync,
 * which resolves the profile, loads purchased store products, checks the plan and then fills the
 * file list from either the PRO catalog or a legacy package. The session, user id and current file
 * list live in fields that the button handlers read and that ResetSessionState clears. Any service
 * error that looks like an expired token goes through TryHandleSessionExpired, which signs the
 * user out. Each file row is a FileItemState rebuilt from disk whenever it changes, and insertion
 * ends by placing a request on App.FamilyLoadHandler and raising App.FamilyLoadExternalEvent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PelnoTia.Addin.Models;
using PelnoTia.Addin.Services;
using PelnoTia.Addin.Windows;
using PelnoTia.Addin.Modern.Models;
using PelnoTia.Addin.Modern.Services;
using WinFormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;

namespace PelnoTia.Addin
{
    public partial class MainPanel : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Each service is created once per panel and kept for its lifetime, so the handlers below
        /// share these instances instead of creating new ones per call.
        /// </summary>
        private readonly ModernAuthService _authService = new ModernAuthService();
        private readonly SupabaseDataService _dataService = new SupabaseDataService();
        private readonly ProDownloadService _downloadService = new ProDownloadService();
        private readonly ZipExtractionService _zipService = new ZipExtractionService();
        private readonly StoreDownloadsService _storeDownloadsService = new StoreDownloadsService();
        private readonly PlanAccessService _planAccessService = new PlanAccessService();

        /// <summary>
        /// Set true on a successful login or restore and false in ResetSessionState; the handlers
        /// decide whether a session exists by checking _currentSession instead.
        /// </summary>
        private bool _isAuthenticated;

        /// <summary>
        /// Null whenever the user is signed out. Every network handler checks this and its
        /// AccessToken before calling a service, and a session-expiry error sets it back to null.
        /// </summary>
        private ModernAuthSession _currentSession;
        /// <summary>
        /// Filled from the profile id in LoadUserAccessStateAsync, so it stays null until the
        /// profile lookup succeeds; it is passed to the store download calls and to the library
        /// window.
        /// </summary>
        private string _currentUserId;
        /// <summary>
        /// '-' marks an unknown email; it is not blank, so it passes the email check in
        /// LoadUserAccessStateAsync and is then used for the profile lookup.
        /// </summary>
        private string _currentUserEmail = "-";

        /// <summary>
        /// Readonly list bound directly as the cart's ItemsSource; entries are merged by product
        /// VariantId when added.
        /// </summary>
        private readonly List<StoreCartItem> _cartItems = new List<StoreCartItem>();
        /// <summary>
        /// Last list handed to LoadFiles and never null; OpenMainWindow and
        /// RefreshAllLibraryDataAsync pass it on to the library window.
        /// </summary>
        private List<ProFileItem> _currentProFiles = new List<ProFileItem>();

        /// <summary>
        /// Reused while it stays loaded; OpenMainWindow creates a new one once this one is no
        /// longer loaded.
        /// </summary>
        private PelnoTiaLibraryWindow _libraryWindow;
        /// <summary>
        /// Created on the first toast and reused, so repeated toasts restart one countdown instead
        /// of stacking several timers.
        /// </summary>
        private DispatcherTimer _mainToastTimer;

        /// <summary>
        /// View model for one row of FilesList, pairing a file with its status and badge text and
        /// brushes; every instance is built by CreateFileItemState.
        /// </summary>
        private sealed class FileItemState
        {
            public ProFileItem File { get; set; }
            /// <summary>
            /// The only flag that RefreshFileStates copies from an old state into the new one;
            /// every other property is recomputed.
            /// </summary>
            public bool CanRenew { get; set; }
            /// <summary>
            /// Derived from whether the expected local file exists at the moment the state is
            /// built.
            /// </summary>
            public bool CanInsert { get; set; }
            public string StatusText { get; set; }
            public Brush StatusBackground { get; set; }
            public Brush StatusForeground { get; set; }

            public string BadgeText { get; set; }
            public Brush BadgeBackground { get; set; }
            public Brush BadgeForeground { get; set; }
        }

        /// <summary>
        /// InitializeComponent must run first because every later call touches named controls it
        /// creates. Session restore waits for Loaded so that it runs once the panel is in the
        /// visual tree. The constructor itself puts the panel in its signed-out state: an empty
        /// file list, the current library path, an empty cart and an empty store list.
        /// </summary>
        public MainPanel()
        {
            InitializeComponent();
            InitializeThemeSafely();
            Loaded += MainPanel_Loaded;
            UpdateLoggedOutUi();
            LoadFiles(null);
            RefreshLibraryPathUi();
            RefreshCartUi();
            ShowStoreUnavailableState();
        }

        /// <summary>
        /// async void because it is an event handler; RestoreSavedSessionAsync catches the
        /// exceptions raised in its own body.
        /// </summary>
        private async void MainPanel_Loaded(object sender, RoutedEventArgs e)
        {
            await RestoreSavedSessionAsync();
        }

        /// <summary>
        /// Rebinds the store product list to a new empty list; clearing ItemsSource first makes the
        /// control drop its old items.
        /// </summary>
        private void ShowStoreUnavailableState()
        {
            if (StoreProductsList != null)
            {
                StoreProductsList.ItemsSource = null;
                StoreProductsList.ItemsSource = new List<StoreProductItem>();
            }
        }

        /// <summary>
        /// The product comes from the clicked button's Tag. A product whose VariantId already
        /// appears in the cart raises that entry's Quantity by one, so two clicks on one variant
        /// give one line with quantity 2; otherwise a new line with quantity 1 is added. Cart
        /// entries with a null Product are skipped in the comparison.
        /// </summary>
        private void AddToCartButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            var product = button?.Tag as StoreProductItem;
            if (product == null) return;

            foreach (var item in _cartItems)
            {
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
        /// Removes the exact cart entry bound to the button, matched by reference through
        /// List.Remove; a Tag that is not a StoreCartItem is ignored.
        /// </summary>
        private void RemoveFromCartButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            var item = button?.Tag as StoreCartItem;
            if (item == null) return;

            _cartItems.Remove(item);
            RefreshCartUi();
        }

        /// <summary>
        /// ItemsSource is set to null before being reassigned because a List&lt;T&gt; raises no
        /// change notifications, so rebinding the same instance is how the list picks up adds and
        /// removals. Checkout and clear are enabled only while the cart holds at least one entry.
        /// Each control is null-checked, so a missing control is simply skipped.
        /// </summary>
        private void RefreshCartUi()
        {
            if (CartList != null)
            {
                CartList.ItemsSource = null;
                CartList.ItemsSource = _cartItems;
            }

            if (CartSummaryText != null)
            {
                CartSummaryText.Text = _cartItems.Count == 0
                    ? "Nenhum item no carrinho."
                    : "Itens no carrinho: " + _cartItems.Count;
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

        private void OpenLibraryWindowButton_Click(object sender, RoutedEventArgs e)
        {
            OpenMainWindow("MeusArquivos");
        }

        private void OpenStoreWindowButton_Click(object sender, RoutedEventArgs e)
        {
            OpenMainWindow("Loja");
        }

        /// <summary>
        /// A new window is made when none exists or the old one is no longer loaded, which includes
        /// one that has been closed; its owner is the window hosting this panel. Session data is
        /// pushed only when both a session and a user id are present, so a signed-out user gets the
        /// window without files. Show, OpenTab and Activate then bring the requested tab to the
        /// front, e.g. "Loja" from the store button.
        /// </summary>
        private void OpenMainWindow(string tabName)
        {
            if (_libraryWindow == null || !_libraryWindow.IsLoaded)
            {
                _libraryWindow = new PelnoTiaLibraryWindow(this);
                _libraryWindow.Owner = Window.GetWindow(this);
            }

            if (_currentSession != null && !string.IsNullOrWhiteSpace(_currentUserId))
            {
                _libraryWindow.SetSession(_currentUserId, _currentSession.AccessToken);
                _libraryWindow.SetProFiles(_currentProFiles);

                // Purchased products are read back from the bound list, not fetched again; if that
                // list has not been filled yet, the cast yields null and SetPurchasedStoreFiles is
                // skipped.
                var purchased = PurchasedStoreFilesList?.ItemsSource as List<StorePurchasedFileItem>;
                if (purchased != null)
                {
                    _libraryWindow.SetPurchasedStoreFiles(purchased);
                }
            }

            _libraryWindow.Show();
            _libraryWindow.OpenTab(tabName);
            _libraryWindow.Activate();
        }

        /// <summary>
        /// Shows a fixed notice pointing to the PRO library or the website; no cart data is sent
        /// anywhere.
        /// </summary>
        private void CheckoutButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "Loja em atualização. Use a Biblioteca PRO ou acesse os planos pelo site.",
                "PelnoTia");
        }

        /// <summary>
        /// Does nothing without a token. The result replaces the purchased list's ItemsSource, and
        /// the status line shows its count. A session-expiry error resets the session and returns
        /// quietly, which LoadUserAccessStateAsync detects afterwards by checking _currentSession.
        /// Other errors are shown in a message box and are not rethrown.
        /// </summary>
        private async Task LoadPurchasedStoreFilesAsync()
        {
            if (_currentSession == null || string.IsNullOrWhiteSpace(_currentSession.AccessToken))
                return;

            try
            {
                var items = await _storeDownloadsService.GetPurchasedProductsAsync(
                    _currentUserId,
                    _currentUserEmail,
                    _currentSession.AccessToken);

                if (PurchasedStoreFilesList != null)
                {
                    PurchasedStoreFilesList.ItemsSource = null;
                    PurchasedStoreFilesList.ItemsSource = items;
                }

                if (PurchasedStoreStatusText != null)
                {
                    PurchasedStoreStatusText.Text = items.Count == 0
                        ? "Nenhum produto comprado encontrado."
                        : "Produtos comprados: " + items.Count;
                }
            }
            catch (Exception ex)
            {
                // The session has already been reset at this point, so no second message is shown.
                if (TryHandleSessionExpired(ex)) return;

                MessageBox.Show(
                    "Erro ao carregar produtos comprados:\n\n" + ex.Message,
                    "PelnoTia");
            }
        }

        private async void RefreshPurchasedStoreButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadPurchasedStoreFilesAsync();
        }

        /// <summary>
        /// Downloads a purchased product through the store service with the current user id and
        /// token. On success the product's NeedsNewLink flag is cleared and the list is reloaded.
        /// When the error text is recognised as a link limit, NeedsNewLink is set so the user can
        /// use the renew button. SetBusyState(false) in finally runs on every path, including the
        /// early return after a session-expiry error.
        /// </summary>
        private async void DownloadPurchasedStoreButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            var product = button?.Tag as StorePurchasedFileItem;
            if (product == null) return;

            if (_currentSession == null || string.IsNullOrWhiteSpace(_currentSession.AccessToken))
            {
                MessageBox.Show("Sessão inválida. Faça login novamente.", "PelnoTia");
                return;
            }

            try
            {
                SetBusyState(true);

                var savedPath = await _storeDownloadsService.DownloadPurchasedProductAsync(
                    product,
                    _currentUserId,
                    _currentSession.AccessToken,
                    progress: null);

                product.NeedsNewLink = false;

                MessageBox.Show(
                    "Download concluído com sucesso.\n\nArquivo salvo em:\n" + savedPath,
                    "PelnoTia");

                await LoadPurchasedStoreFilesAsync();
            }
            catch (Exception ex)
            {
                if (TryHandleSessionExpired(ex)) return;

                // The store service decides from the message text alone whether the link limit was
                // reached.
                if (_storeDownloadsService.IsLimitReached(ex.Message))
                {
                    product.NeedsNewLink = true;

                    MessageBox.Show(
                        "Este produto atingiu o limite do link atual.\n\nUse o botão 'Novo link' para gerar um novo token.",
                        "PelnoTia");
                }
                else
                {
                    MessageBox.Show(
                        "Falha no download:\n\n" + ex.Message,
                        "PelnoTia");
                }
            }
            finally
            {
                SetBusyState(false);
            }
        }

        /// <summary>
        /// Same flow as the download handler, except that it asks the store service to renew the
        /// link before downloading; a failure other than session expiry is reported without
        /// touching NeedsNewLink.
        /// </summary>
        private async void RenewPurchasedStoreButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            var product = button?.Tag as StorePurchasedFileItem;
            if (product == null) return;

            if (_currentSession == null || string.IsNullOrWhiteSpace(_currentSession.AccessToken))
            {
                MessageBox.Show("Sessão inválida. Faça login novamente.", "PelnoTia");
                return;
            }

            try
            {
                SetBusyState(true);

                var savedPath = await _storeDownloadsService.RenewAndDownloadPurchasedProductAsync(
                    product,
                    _currentUserId,
                    _currentSession.AccessToken,
                    progress: null);

                product.NeedsNewLink = false;

                MessageBox.Show(
                    "Novo link gerado e download concluído.\n\nArquivo salvo em:\n" + savedPath,
                    "PelnoTia");

                await LoadPurchasedStoreFilesAsync();
            }
            catch (Exception ex)
            {
                if (TryHandleSessionExpired(ex)) return;

                MessageBox.Show(
                    "Falha ao gerar novo link:\n\n" + ex.Message,
                    "PelnoTia");
            }
            finally
            {
                SetBusyState(false);
            }
        }

        /// <summary>
        /// A blank email or password stops before any network call. On success the email reported
        /// by the auth service is preferred over the typed one, and LoadUserAccessStateAsync then
        /// fills the panel. Any failure, including a missing profile thrown by
        /// LoadUserAccessStateAsync, goes through ResetSessionState, which also calls the auth
        /// service's Logout, so a half-finished login leaves _currentSession null.
        /// </summary>
        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // The email is trimmed, but the password is used exactly as typed.
            var email = EmailTextBox.Text?.Trim() ?? string.Empty;
            var password = PasswordTextBox.Password ?? string.Empty;

            if (string.IsNullOrWhiteSpace(email))
            {
                ShowMainToast("Informe o e-mail.", "warning");
                return;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                ShowMainToast("Informe a senha.", "warning");
                return;
            }

            try
            {
                SetBusyState(true);

                var session = await _authService.SignInAsync(email, password);
                var authUser = await _authService.GetCurrentUserAsync(session.AccessToken);

                _currentSession = session;
                _isAuthenticated = true;
                _currentUserEmail = authUser != null && !string.IsNullOrWhiteSpace(authUser.Email)
                    ? authUser.Email
                    : email;

                await LoadUserAccessStateAsync(session, _currentUserEmail);

                ShowMainToast("Login e validação concluídos.", "success");
            }
            catch (Exception ex)
            {
                ResetSessionState();
                ShowMainToast("Erro: " + ex.Message, "error");
            }
            finally
            {
                SetBusyState(false);
            }
        }

        /// <summary>
        /// Enter in the password box triggers login only while the login button is enabled, so it
        /// cannot start a second sign-in while SetBusyState has the panel disabled.
        /// </summary>
        private void PasswordTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && LoginButton.IsEnabled)
            {
                LoginButton_Click(LoginButton, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Clears the session, tells an open library window to drop its session, and empties both
        /// credential fields.
        /// </summary>
        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            _authService.Logout();
            ResetSessionState();

            if (_libraryWindow != null && _libraryWindow.IsLoaded)
            {
                _libraryWindow.ClearSessionFromMainPanelLogout();
            }

            EmailTextBox.Text = string.Empty;
            PasswordBoxClear();

            ShowMainToast("Sessão encerrada.", "info");
        }

        private void PasswordBoxClear()
        {
            if (PasswordTextBox != null)
            {
                PasswordTextBox.Password = string.Empty;
            }
        }

        /// <summary>
        /// The dialog starts at the current library path. Only an OK result saves the new path. The
        /// file rows are rebuilt afterwards because each row's local status depends on a path built
        /// from the library folder.
        /// </summary>
        private void ChangeLibraryPathButton_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new WinFormsFolderBrowserDialog())
            {
                dialog.Description = "Selecione a pasta da biblioteca PelnoTia";
                dialog.SelectedPath = PluginSettingsStore.GetLibraryPathOrDefault();
                dialog.ShowNewFolderButton = true;

                var result = dialog.ShowDialog();

                if (result == WinFormsDialogResult.OK)
                {
                    PluginSettingsStore.SaveLibraryPath(dialog.SelectedPath);
                    RefreshLibraryPathUi();
                    RefreshFileStates();

                    MessageBox.Show(
                        "Pasta da biblioteca atualizada com sucesso.",
                        "PelnoTia");
                }
            }
        }

        /// <summary>
        /// Shows the stored path, or the default returned by the settings store.
        /// </summary>
        private void RefreshLibraryPathUi()
        {
            if (LibraryPathText != null)
            {
                LibraryPathText.Text = PluginSettingsStore.GetLibraryPathOrDefault();
            }
        }

        /// <summary>
        /// Restores the stored session when the panel loads. With no stored session the panel stays
        /// signed out. An expired session is refreshed if it has a refresh token; without one, the
        /// session is reset and the method ends. The chosen session is then checked by fetching the
        /// current user before LoadUserAccessStateAsync runs.
        /// </summary>
        private async Task RestoreSavedSessionAsync()
        {
            try
            {
                var savedSession = _authService.GetSavedSession();

                if (savedSession == null)
                {
                    UpdateLoggedOutUi();
                    LoadFiles(null);
                    return;
                }

                if (_authService.IsExpired(savedSession))
                {
                    if (!string.IsNullOrWhiteSpace(savedSession.RefreshToken))
                    {
                        // The refreshed session replaces the stored one for the rest of this
                        // method.
                        savedSession = await _authService.RefreshSessionAsync(savedSession.RefreshToken);
                    }
                    else
                    {
                        ResetSessionState();
                        return;
                    }
                }

                // Any exception from this user lookup lands in the catch below instead of leaving
                // a half-set session.
                var authUser = await _authService.GetCurrentUserAsync(savedSession.AccessToken);

                _currentSession = savedSession;
                _isAuthenticated = true;
                _currentUserEmail = authUser != null && !string.IsNullOrWhiteSpace(authUser.Email)
                    ? authUser.Email
                    : "-";

                await LoadUserAccessStateAsync(savedSession, _currentUserEmail);
            }
            catch (Exception ex)
            {
                // HttpRequestException and TaskCanceledException are the usual forms of a
                // connection failure or HttpClient timeout. In that case clearSavedSession is
                // false, so the stored session is kept for the next start and a warning is shown.
                // Any other error, such as a rejected refresh, clears the stored session silently.
                var offline = ex is System.Net.Http.HttpRequestException || ex is TaskCanceledException;
                ResetSessionState(!offline);
                if (offline) ShowMainToast("Não foi possível restaurar a sessão: " + ex.Message, "warning");
            }
        }

        /// <summary>
        /// Throws on a missing token, a blank email or an unknown profile, leaving the caller to
        /// reset the session. Otherwise it stores the profile id, loads purchased products, reads
        /// the plan and ends in one of three outcomes: the PRO catalog, an empty legacy view, or
        /// the files of one legacy package. Each outcome sets the status text, the user summary and
        /// the file list, then switches to the signed-in layout.
        /// </summary>
        private async Task LoadUserAccessStateAsync(ModernAuthSession session, string email)
        {
            if (session == null || string.IsNullOrWhiteSpace(session.AccessToken))
                throw new Exception("Sessão inválida.");

            if (string.IsNullOrWhiteSpace(email))
                throw new Exception("E-mail do usuário não identificado.");

            var profile = await _dataService.GetUserProfile(email, session.AccessToken);
            if (profile == null)
                throw new Exception("Usuário não encontrado no banco.");

            _currentUserId = profile.id;

            // If this call hit an expired token, it has already reset the session through
            // TryHandleSessionExpired and left _currentSession null. The next line turns that into
            // an exception so the caller stops instead of going on with a dead token.
            await LoadPurchasedStoreFilesAsync();
            if (_currentSession == null) throw new Exception("Sessão expirada. Faça login novamente.");

            var planAccess = await LoadPlanStatusAsync(session.AccessToken);
            List<ProFileItem> catalogFiles = null;

            // Catalog access needs an active plan plus at least one of the four flags. A founder
            // whose plan is not active therefore falls through to the legacy lookup, even though
            // LoadPlanStatusAsync labels that user as Founder.
            var hasCatalogAccess = planAccess != null
                && planAccess.is_active
                && (planAccess.has_addin_access
                    || planAccess.has_pro_access
                    || planAccess.has_curadoria_access
                    || planAccess.is_founder);

            if (hasCatalogAccess)
            {
                // A failed catalog fetch is swallowed and treated like an empty catalog, so the
                // user still gets the legacy lookup below.
                try
                {
                    catalogFiles = await _dataService.GetActiveProCatalogFilesAsync(session.AccessToken);
                }
                catch (Exception)
                {
                    catalogFiles = null;
                }

                // An empty catalog also falls through to the legacy lookup. The user summary
                // passes 'Catálogo PRO' in the reference slot, so it reads 'Pacote legado:
                // Catálogo PRO' followed by the catalog count.
                if (catalogFiles != null && catalogFiles.Count > 0)
                {
                    AuthStatusText.Text = "Acesso liberado";
                    AuthStatusText.Foreground = Brushes.Green;
                    CurrentUserText.Text = BuildUserDisplay(profile.full_name, profile.email, "Catálogo PRO", catalogFiles.Count);
                    LoadFiles(catalogFiles);
                    UpdateAuthenticatedLayout();
                    return;
                }
            }

            // Legacy path: with no access rows the user is signed in but gets an empty file list
            // and an orange status.
            var accessList = await _dataService.GetUserAccess(profile.id, session.AccessToken);
            if (accessList == null || accessList.Count == 0)
            {
                AuthStatusText.Text = "Nenhum pacote legado vinculado";
                AuthStatusText.Foreground = Brushes.DarkOrange;
                CurrentUserText.Text = BuildUserDisplay(profile.full_name, profile.email, null, 0);
                LoadFiles(new List<ProFileItem>());
                UpdateAuthenticatedLayout();
                return;
            }

            // Only the first access row is used, and any further packages are not loaded. A null
            // file list counts as zero files, and LoadFiles turns it into an empty list.
            var referenceId = accessList[0].reference_id;
            var files = await _dataService.GetFilesByReference(referenceId, session.AccessToken);
            var fileCount = files != null ? files.Count : 0;

            AuthStatusText.Text = "Acesso liberado";
            AuthStatusText.Foreground = Brushes.Green;
            CurrentUserText.Text = BuildUserDisplay(profile.full_name, profile.email, referenceId, fileCount);
            LoadFiles(files);
            UpdateAuthenticatedLayout();
        }

        /// <summary>
        /// Keeps the list for the library window even when FilesList is missing, then builds one
        /// row state per file. Every new row starts with CanRenew false, so loading a list clears
        /// any pending renew flags. With null input the list is shown empty.
        /// </summary>
        private void LoadFiles(List<ProFileItem> files)
        {
            _currentProFiles = files ?? new List<ProFileItem>();

            if (FilesList == null) return;

            var states = new List<FileItemState>();
            if (files != null)
            {
                foreach (var file in files)
                {
                    states.Add(CreateFileItemState(file, false));
                }
            }

            FilesList.ItemsSource = null;
            FilesList.ItemsSource = states;
        }

        /// <summary>
        /// Rebuilds every row from the current ItemsSource, keeping each File and its CanRenew flag
        /// and recomputing local status, insert flag and badge from disk. If ItemsSource is not a
        /// sequence of FileItemState, nothing happens.
        /// </summary>
        private void RefreshFileStates()
        {
            if (FilesList == null || FilesList.ItemsSource == null) return;

            var currentStates = FilesList.ItemsSource as IEnumerable<FileItemState>;
            if (currentStates == null) return;

            var refreshed = new List<FileItemState>();
            foreach (var state in currentStates)
            {
                refreshed.Add(CreateFileItemState(state.File, state.CanRenew));
            }

            FilesList.ItemsSource = null;
            FilesList.ItemsSource = refreshed;
        }

        /// <summary>
        /// Builds a row from the file and the renew flag. CanInsert is true exactly when the
        /// expected local file exists, whatever its extension. The badge is the extension in upper
        /// case without the dot, so '.rfa' shows 'RFA', and 'FILE' is used when that comes out
        /// blank.
        /// </summary>
        private FileItemState CreateFileItemState(ProFileItem file, bool canRenew)
        {
            var existsLocally = File.Exists(BuildExpectedLocalPath(file));
            var canInsert = existsLocally;

            var extension = ResolveExtension(file);
            var badgeText = extension.Replace(".", string.Empty).ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(badgeText))
            {
                badgeText = "FILE";
            }

            Brush badgeBackground;
            Brush badgeForeground = Brushes.White;

            // The badge colour depends only on the extension, compared case-insensitively: one
            // colour for .rfa, one for .zip and a neutral one for anything else.
            if (string.Equals(extension, ".rfa", StringComparison.OrdinalIgnoreCase))
            {
                badgeBackground = BrushFromHex("#2563EB");
            }
            else if (string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase))
            {
                badgeBackground = BrushFromHex("#7C3AED");
            }
            else
            {
                badgeBackground = BrushFromHex("#6B7280");
            }

            string statusText;
            Brush statusBackground;
            Brush statusForeground;

            // Status priority: a pending renew comes first, then a local .rfa, a local .zip, any
            // other local file, and finally 'Online' when nothing is on disk. A downloaded .zip
            // that needs a new link therefore shows 'Novo link necessário', not 'ZIP baixado'.
            if (canRenew)
            {
                statusText = "Novo link necessário";
                statusBackground = BrushFromHex("#FEF3C7");
                statusForeground = BrushFromHex("#92400E");
            }
            else if (existsLocally && string.Equals(extension, ".rfa", StringComparison.OrdinalIgnoreCase))
            {
                statusText = "Pronto para inserir";
                statusBackground = BrushFromHex("#DCFCE7");
                statusForeground = BrushFromHex("#166534");
            }
            else if (existsLocally && string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase))
            {
                statusText = "ZIP baixado";
                statusBackground = BrushFromHex("#DBEAFE");
                statusForeground = BrushFromHex("#1D4ED8");
            }
            else if (existsLocally)
            {
                statusText = "Baixado";
                statusBackground = BrushFromHex("#E5E7EB");
                statusForeground = BrushFromHex("#374151");
            }
            else
            {
                statusText = "Online";
                statusBackground = BrushFromHex("#F3F4F6");
                statusForeground = BrushFromHex("#4B5563");
            }

            return new FileItemState
            {
                File = file,
                CanRenew = canRenew,
                CanInsert = canInsert,
                StatusText = statusText,
                StatusBackground = statusBackground,
                StatusForeground = statusForeground,
                BadgeText = badgeText,
                BadgeBackground = badgeBackground,
                BadgeForeground = badgeForeground
            };
        }

        /// <summary>
        /// ColorConverter parses the hex string and throws on text it cannot read; every call in
        /// this class passes a fixed literal.
        /// </summary>
        private Brush BrushFromHex(string hex)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        /// <summary>
        /// Extension rule: take it from the trimmed title, else from the storage key, else use
        /// '.zip'. For title 'Porta' with s3_key 'familias/porta.rfa' the result is '.rfa'.
        /// BuildExpectedLocalPath applies the same rule, and the two must stay in step so the badge
        /// describes the same file that is checked on disk.
        /// </summary>
        private string ResolveExtension(ProFileItem file)
        {
            var extension = Path.GetExtension(!string.IsNullOrWhiteSpace(file.title) ? file.title.Trim() : "arquivo");

            if (string.IsNullOrWhiteSpace(extension) && !string.IsNullOrWhiteSpace(file.s3_key))
            {
                extension = Path.GetExtension(file.s3_key);
            }

            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".zip";
            }

            return extension;
        }

        /// <summary>
        /// Finds the row by file id, not by reference, so a button whose Tag holds a different
        /// object for the same file still finds its row. Returns null for a null file or when no
        /// row matches.
        /// </summary>
        private FileItemState FindStateByFile(ProFileItem file)
        {
            if (FilesList == null || FilesList.ItemsSource == null || file == null) return null;

            var states = FilesList.ItemsSource as IEnumerable<FileItemState>;
            if (states == null) return null;

            foreach (var state in states)
            {
                if (state.File != null && state.File.id == file.id)
                {
                    return state;
                }
            }

            return null;
        }

        /// <summary>
        /// Stores the flag on the row and rebuilds all rows; CanRenew survives the rebuild because
        /// RefreshFileStates copies it.
        /// </summary>
        private void SetCanRenew(ProFileItem file, bool canRenew)
        {
            var state = FindStateByFile(file);
            if (state == null) return;

            state.CanRenew = canRenew;
            RefreshFileStates();
        }

        /// <summary>
        /// After the flag is stored, RefreshFileStates rebuilds the row and derives CanInsert from
        /// whether the expected local file exists.
        /// </summary>
        private void SetCanInsert(ProFileItem file, bool canInsert)
        {
            var state = FindStateByFile(file);
            if (state == null) return;

            state.CanInsert = canInsert;
            RefreshFileStates();
        }

        /// <summary>
        /// Downloads a catalog or legacy file with the current token. After success the row is
        /// rebuilt so it shows its local status. A download-limit error marks the row CanRenew,
        /// which is what lets RenewLinkButton_Click proceed, while other errors only show a
        /// message. The busy state covers the whole call and is released in finally.
        /// </summary>
        private async void DownloadFileButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            var file = button?.Tag as ProFileItem;
            if (file == null) return;

            if (_currentSession == null || string.IsNullOrWhiteSpace(_currentSession.AccessToken))
            {
                MessageBox.Show("Sessão inválida. Faça login novamente.", "PelnoTia");
                return;
            }

            try
            {
                SetBusyState(true);

                var savedPath = await _downloadService.DownloadFileAsync(file, _currentSession.AccessToken, null);

                // Both calls rebuild all rows; the second rebuild leaves CanRenew false for this
                // file.
                SetCanInsert(file, File.Exists(savedPath));
                SetCanRenew(file, false);

                MessageBox.Show(
                    "Download concluído com sucesso.\n\nArquivo salvo em:\n" + savedPath,
                    "PelnoTia");
            }
            catch (Exception ex)
            {
                if (TryHandleSessionExpired(ex)) return;

                if (_downloadService.IsDownloadLimitExceeded(ex.Message))
                {
                    SetCanRenew(file, true);

                    MessageBox.Show(
                        "Este arquivo atingiu o limite do token atual.\n\nUse o botão 'Novo link' para gerar um novo token e baixar novamente.",
                        "PelnoTia");
                }
                else
                {
                    MessageBox.Show(
                        "Falha no download:\n\n" + ex.Message,
                        "PelnoTia");
                }
            }
            finally
            {
                SetBusyState(false);
            }
        }

        /// <summary>
        /// Acts only on a row already marked CanRenew, so a click on any other row does nothing.
        /// Success clears the renew flag and rebuilds the row from disk.
        /// </summary>
        private async void RenewLinkButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            var file = button?.Tag as ProFileItem;
            if (file == null) return;

            var state = FindStateByFile(file);
            if (state == null || !state.CanRenew) return;

            if (_currentSession == null || string.IsNullOrWhiteSpace(_currentSession.AccessToken))
            {
                MessageBox.Show("Sessão inválida. Faça login novamente.", "PelnoTia");
                return;
            }

            try
            {
                SetBusyState(true);

                var savedPath = await _downloadService.RenewLinkAndDownloadFileAsync(file, _currentSession.AccessToken, null);

                SetCanRenew(file, false);
                SetCanInsert(file, File.Exists(savedPath));

                MessageBox.Show(
                    "Novo link gerado com sucesso.\n\nArquivo salvo em:\n" + savedPath,
                    "PelnoTia");
            }
            catch (Exception ex)
            {
                if (TryHandleSessionExpired(ex)) return;

                MessageBox.Show(
                    "Falha ao gerar novo link:\n\n" + ex.Message,
                    "PelnoTia");
            }
            finally
            {
                SetBusyState(false);
            }
        }

        /// <summary>
        /// Insertion needs a row marked CanInsert and a session. The local file is checked again
        /// because it may have been removed since the row was built; a missing file clears the flag
        /// and asks for a new download. The path is then resolved to one .rfa, extracting a ZIP if
        /// needed, and a request is placed on the family load handler before its external event is
        /// raised.
        /// </summary>
        private async void InsertFileButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            var file = button?.Tag as ProFileItem;
            if (file == null) return;

            var state = FindStateByFile(file);
            if (state == null || !state.CanInsert) return;

            if (_currentSession == null || string.IsNullOrWhiteSpace(_currentSession.AccessToken))
            {
                MessageBox.Show("Sessão inválida. Faça login novamente.", "PelnoTia");
                return;
            }

            try
            {
                SetBusyState(true);

                var localPath = BuildExpectedLocalPath(file);
                if (!File.Exists(localPath))
                {
                    SetCanInsert(file, false);
                    MessageBox.Show(
                        "O arquivo não foi encontrado na biblioteca local.\n\nBaixe novamente antes de inserir.",
                        "PelnoTia");
                    return;
                }

                var insertPath = await ResolveFileForInsertionAsync(localPath);
                if (string.IsNullOrWhiteSpace(insertPath) || !File.Exists(insertPath))
                {
                    MessageBox.Show(
                        "Não foi possível localizar um arquivo .rfa válido para inserção.",
                        "PelnoTia");
                    return;
                }

                if (App.FamilyLoadHandler == null || App.FamilyLoadExternalEvent == null)
                {
                    MessageBox.Show("Infraestrutura de inserção do Revit não inicializada.", "PelnoTia");
                    return;
                }

                // PendingRequest is assigned before Raise so the request is already in place when
                // the event is raised; a later insert overwrites this property.
                App.FamilyLoadHandler.PendingRequest = new RevitInsertRequest
                {
                    FilePath = insertPath,
                    FileTitle = file.title
                };
                App.FamilyLoadExternalEvent.Raise();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Falha ao preparar inserção:\n\n" + ex.Message,
                    "PelnoTia");
            }
            finally
            {
                SetBusyState(false);
            }
        }

        /// <summary>
        /// Runs on a worker thread so disk work and ZIP extraction do not hold up the UI thread. A
        /// missing file gives null, an .rfa is returned unchanged, and a .zip is extracted with its
        /// first .rfa returned and a notice when there are several. Any other extension, or a ZIP
        /// with no .rfa, throws, and the exception reaches the caller through the await.
        /// </summary>
        private async Task<string> ResolveFileForInsertionAsync(string localPath)
        {
            return await Task.Run(() =>
            {
                if (!File.Exists(localPath)) return null;

                var extension = Path.GetExtension(localPath);

                if (string.Equals(extension, ".rfa", StringComparison.OrdinalIgnoreCase))
                {
                    return localPath;
                }

                if (string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase))
                {
                    var extractedFolder = _zipService.ExtractZipToFolder(localPath);
                    var rfaFiles = _zipService.FindRfaFiles(extractedFolder);

                    if (rfaFiles == null || rfaFiles.Count == 0)
                    {
                        throw new Exception("O ZIP foi extraído, mas nenhum arquivo .rfa foi encontrado.");
                    }

                    if (rfaFiles.Count > 1)
                    {
                        MessageBox.Show(
                            "Foram encontrados " + rfaFiles.Count + " arquivos .rfa no ZIP.\n\nO plugin usará o primeiro encontrado:\n" + rfaFiles[0],
                            "PelnoTia");
                    }

                    return rfaFiles[0];
                }

                throw new Exception("Formato não suportado para inserção automática: " + extension);
            });
        }

        /// <summary>
        /// Unlike the catalog insert, this always downloads the purchased product first and inserts
        /// whatever file that call saves, then follows the same resolution and request steps. A
        /// link-limit error asks the user to renew first but, unlike the download handler, does not
        /// set NeedsNewLink.
        /// </summary>
        private async void InsertPurchasedStoreButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            var product = button?.Tag as StorePurchasedFileItem;
            if (product == null) return;

            if (_currentSession == null || string.IsNullOrWhiteSpace(_currentSession.AccessToken))
            {
                MessageBox.Show("Sessão inválida. Faça login novamente.", "PelnoTia");
                return;
            }

            try
            {
                SetBusyState(true);

                var savedPath = await _storeDownloadsService.DownloadPurchasedProductAsync(
                    product,
                    _currentUserId,
                    _currentSession.AccessToken,
                    progress: null);

                if (!File.Exists(savedPath))
                {
                    MessageBox.Show("Arquivo não encontrado após download.", "PelnoTia");
                    return;
                }

                var insertPath = await ResolveFileForInsertionAsync(savedPath);
                if (string.IsNullOrWhiteSpace(insertPath) || !File.Exists(insertPath))
                {
                    MessageBox.Show("Nenhum arquivo .rfa válido encontrado.", "PelnoTia");
                    return;
                }

                if (App.FamilyLoadHandler == null || App.FamilyLoadExternalEvent == null)
                {
                    MessageBox.Show("Infraestrutura de inserção não inicializada.", "PelnoTia");
                    return;
                }

                App.FamilyLoadHandler.PendingRequest = new RevitInsertRequest
                {
                    FilePath = insertPath,
                    FileTitle = product.Title
                };
                App.FamilyLoadExternalEvent.Raise();
            }
            catch (Exception ex)
            {
                if (TryHandleSessionExpired(ex)) return;

                if (_storeDownloadsService.IsLimitReached(ex.Message))
                {
                    MessageBox.Show(
                        "Este produto atingiu o limite do token.\n\nUse 'Novo link' antes de inserir.",
                        "PelnoTia");
                }
                else
                {
                    MessageBox.Show(
                        "Erro ao inserir:\n\n" + ex.Message,
                        "PelnoTia");
                }
            }
            finally
            {
                SetBusyState(false);
            }
        }

        /// <summary>
        /// Builds the path where a downloaded file is expected: the library folder, the title
        /// without its extension, and the extension chosen by the same rule as ResolveExtension. A
        /// blank title becomes 'arquivo'. Example: title 'Porta' with s3_key 'familias/porta.zip'
        /// gives the library folder combined with 'Porta.zip'.
        /// </summary>
        private string BuildExpectedLocalPath(ProFileItem file)
        {
            var libraryPath = PluginSettingsStore.GetLibraryPathOrDefault();
            var title = !string.IsNullOrWhiteSpace(file.title) ? file.title.Trim() : "arquivo";

            var extension = Path.GetExtension(title);
            if (string.IsNullOrWhiteSpace(extension) && !string.IsNullOrWhiteSpace(file.s3_key))
            {
                extension = Path.GetExtension(file.s3_key);
            }

            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".zip";
            }

            // Only the name part is sanitised: every character invalid in a file name becomes '_',
            // while the extension is appended unchanged.
            var fileName = Path.GetFileNameWithoutExtension(title);
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(invalidChar.ToString(), "_");
            }

            return Path.Combine(libraryPath, fileName + extension);
        }

        /// <summary>
        /// Four lines: name, email, package label and count, with '-' for a blank name or email.
        /// With no reference id the last two lines are fixed at 'nenhum' and 0, whatever fileCount
        /// is.
        /// </summary>
        private string BuildUserDisplay(string fullName, string email, string referenceId, int fileCount)
        {
            var displayName = string.IsNullOrWhiteSpace(fullName) ? "-" : fullName;
            var displayEmail = string.IsNullOrWhiteSpace(email) ? "-" : email;

            if (string.IsNullOrWhiteSpace(referenceId))
            {
                return displayName + "\n" + displayEmail + "\nPacote legado: nenhum\nArquivos legados: 0";
            }

            return displayName + "\n" + displayEmail + "\nPacote legado: " + referenceId + "\nArquivos legados: " + fileCount;
        }

        /// <summary>
        /// Returns the panel to its signed-out state. Passing false skips the auth service's Logout
        /// call, which RestoreSavedSessionAsync does after a network failure. The file list is
        /// emptied, but the cart and the purchased-store list are left as they are.
        /// </summary>
        private void ResetSessionState(bool clearSavedSession = true)
        {
            if (clearSavedSession) _authService.Logout();
            _currentSession = null;
            _currentUserId = null;
            _isAuthenticated = false;
            _currentUserEmail = "-";
            UpdateLoggedOutUi();
            LoadFiles(null);
        }

        /// <summary>
        /// Matches on error text. ex.ToString() includes the type, message, inner exceptions and
        /// stack trace, so a marker anywhere in that text counts. The 401/403 test uses only the
        /// message and needs the digits as a whole word: 'status 401' matches, '4013' does not. Any
        /// 'Unauthorized' or 'Forbidden' text is handled the same way as an expired token.
        /// </summary>
        private bool IsSessionExpiredError(Exception ex)
        {
            var text = ex != null ? ex.ToString() : "";

            return ContainsIgnoreCase(text, "PGRST303")
                || ContainsIgnoreCase(text, "JWT expired")
                || ContainsIgnoreCase(text, "invalid JWT")
                || ContainsIgnoreCase(text, "user not authenticated")
                || ContainsIgnoreCase(text, "usuário não autenticado")
                || System.Text.RegularExpressions.Regex.IsMatch(ex?.Message ?? "", @"\b40[13]\b")
                || ContainsIgnoreCase(text, "Unauthorized")
                || ContainsIgnoreCase(text, "Forbidden");
        }

        /// <summary>
        /// Shared expiry check for the network handlers: on a match it resets the session,
        /// including the stored one, shows a warning toast and returns true so the caller skips its
        /// own error message.
        /// </summary>
        private bool TryHandleSessionExpired(Exception ex)
        {
            if (!IsSessionExpiredError(ex)) return false;

            HandleSessionExpired();
            return true;
        }

        private void HandleSessionExpired()
        {
            ResetSessionState();
            ShowMainToast("Sessão expirada. Faça login novamente.", "warning");
        }

        /// <summary>
        /// Blank text or a blank search value never matches.
        /// </summary>
        private bool ContainsIgnoreCase(string text, string value)
        {
            return !string.IsNullOrWhiteSpace(text)
                && !string.IsNullOrWhiteSpace(value)
                && text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Sets the signed-out labels and shows the login panel; it touches controls without null
        /// checks, so it must run after InitializeComponent.
        /// </summary>
        private void UpdateLoggedOutUi()
        {
            AuthStatusText.Text = "Não autenticado";
            AuthStatusText.Foreground = BrushFromHex("#B91C1C");
            PlanStatusText.Text = "Plano: não verificado";
            PlanStatusText.Foreground = BrushFromHex("#4B5563");
            CurrentUserText.Text = "-";
            AuthPanelContainer.Visibility = Visibility.Visible;
            HeaderLogoutButton.Visibility = Visibility.Collapsed;
            SessionExpander.IsExpanded = true;
        }

        /// <summary>
        /// Hides the login panel, shows the header logout button and collapses the files section
        /// while keeping the session section open.
        /// </summary>
        private void UpdateAuthenticatedLayout()
        {
            AuthPanelContainer.Visibility = Visibility.Collapsed;
            HeaderLogoutButton.Visibility = Visibility.Visible;
            SessionExpander.IsExpanded = true;
            FilesExpander.IsExpanded = false;
        }

        /// <summary>
        /// Shows one toast at a time, so a new call replaces the text and colour of any visible
        /// toast. The type is matched case-insensitively against success, warning and error;
        /// anything else, including null, gets the info colour.
        /// </summary>
        private void ShowMainToast(string message, string type = "info")
        {
            if (MainToastContainer == null || MainToastText == null) return;

            MainToastText.Text = message;

            switch ((type ?? "info").ToLowerInvariant())
            {
                case "success":
                    MainToastContainer.Background = BrushFromHex("#16A34A");
                    break;
                case "warning":
                    MainToastContainer.Background = BrushFromHex("#D97706");
                    break;
                case "error":
                    MainToastContainer.Background = BrushFromHex("#DC2626");
                    break;
                default:
                    MainToastContainer.Background = BrushFromHex("#2563EB");
                    break;
            }

            MainToastContainer.Visibility = Visibility.Visible;

            // The Tick handler stops the timer, so each toast hides once, 3.5 seconds after the
            // latest call.
            if (_mainToastTimer == null)
            {
                _mainToastTimer = new DispatcherTimer();
                _mainToastTimer.Interval = TimeSpan.FromSeconds(3.5);
                _mainToastTimer.Tick += (s, args) =>
                {
                    _mainToastTimer.Stop();

                    if (MainToastContainer != null)
                    {
                        MainToastContainer.Visibility = Visibility.Collapsed;
                    }

                    if (MainToastText != null)
                    {
                        MainToastText.Text = string.Empty;
                    }
                };
            }

            // Stop followed by Start restarts the interval, giving a new toast the full time even
            // if an earlier one was still showing.
            _mainToastTimer.Stop();
            _mainToastTimer.Start();
        }

        /// <summary>
        /// Shows the plan label and returns the service response for the access decision in
        /// LoadUserAccessStateAsync. It returns null when PlanStatusText is missing, when no token
        /// is given or when the check throws, and a null result makes the caller skip the catalog.
        /// Labels: Founder whenever is_founder is set, PRO when the plan is active with PRO access,
        /// otherwise Grátis.
        /// </summary>
        private async Task<PlanAccessResponse> LoadPlanStatusAsync(string accessToken)
        {
            if (PlanStatusText == null) return null;

            if (string.IsNullOrWhiteSpace(accessToken))
            {
                PlanStatusText.Text = "Plano: não verificado";
                PlanStatusText.Foreground = BrushFromHex("#4B5563");
                return null;
            }

            try
            {
                PlanStatusText.Text = "Plano: verificando...";
                PlanStatusText.Foreground = BrushFromHex("#4B5563");

                var planAccess = await _planAccessService.CheckPlanAccessAsync(accessToken);

                if (planAccess != null && planAccess.is_founder)
                {
                    PlanStatusText.Text = "Plano: Founder";
                    PlanStatusText.Foreground = Brushes.Green;
                }
                else if (planAccess != null && planAccess.is_active && planAccess.has_pro_access)
                {
                    PlanStatusText.Text = "Plano: PRO ativo";
                    PlanStatusText.Foreground = Brushes.Green;
                }
                else
                {
                    PlanStatusText.Text = "Plano: Grátis";
                    PlanStatusText.Foreground = BrushFromHex("#4B5563");
                }

                return planAccess;
            }
            catch
            {
                PlanStatusText.Text = "Plano: não foi possível verificar";
                PlanStatusText.Foreground = Brushes.DarkOrange;
                return null;
            }
        }

        /// <summary>
        /// Turns the interactive controls off while a call runs and back on afterwards. On release,
        /// clear and checkout are recomputed from the cart so they stay disabled for an empty cart.
        /// Store-related controls are null-checked, while the login controls and FilesList are used
        /// directly. Every busy handler calls this with false in finally.
        /// </summary>
        private void SetBusyState(bool isBusy)
        {
            LoginButton.IsEnabled = !isBusy;
            LogoutButton.IsEnabled = !isBusy;
            HeaderLogoutButton.IsEnabled = !isBusy;
            ChangeLibraryPathButton.IsEnabled = !isBusy;
            EmailTextBox.IsEnabled = !isBusy;
            PasswordTextBox.IsEnabled = !isBusy;
            FilesList.IsEnabled = !isBusy;

            if (StoreProductsList != null)
            {
                StoreProductsList.IsEnabled = !isBusy;
            }

            if (CartList != null)
            {
                CartList.IsEnabled = !isBusy;
            }

            if (ClearCartButton != null)
            {
                ClearCartButton.IsEnabled = !isBusy && _cartItems.Count > 0;
            }

            if (CheckoutButton != null)
            {
                CheckoutButton.IsEnabled = !isBusy && _cartItems.Count > 0;
            }

            if (PurchasedStoreFilesList != null)
            {
                PurchasedStoreFilesList.IsEnabled = !isBusy;
            }

            if (RefreshPurchasedStoreButton != null)
            {
                RefreshPurchasedStoreButton.IsEnabled = !isBusy;
            }
        }

        /// <summary>
        /// Empties the cart, rebinds the list and disables clear and checkout through
        /// RefreshCartUi.
        /// </summary>
        private void ClearCartButton_Click(object sender, RoutedEventArgs e)
        {
            _cartItems.Clear();
            RefreshCartUi();
            MessageBox.Show("Carrinho limpo.", "PelnoTia");
        }

        /// <summary>
        /// The theme name comes from the button's Tag. Any failure, including an exception from the
        /// theme service itself, is swallowed, so a theme click does not reach the panel's other
        /// handlers.
        /// </summary>
        private void Theme_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var button = sender as System.Windows.Controls.Button;
                var themeName = button?.Tag as string;
                if (string.IsNullOrWhiteSpace(themeName)) return;

                ApplyThemeByReflection(themeName);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries three possible startup methods in turn, and each runs only if it exists as a
        /// public static method with no parameters. All three share one try, so an exception from
        /// an earlier call skips the later ones.
        /// </summary>
        private void InitializeThemeSafely()
        {
            try
            {
                CallThemeServiceMethod("ApplySavedTheme");
                CallThemeServiceMethod("LoadSavedTheme");
                CallThemeServiceMethod("Initialize");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks up the service and enum types by assembly-qualified name. Type.GetType returns
        /// null when they are absent, and the method then does nothing. The name is parsed
        /// case-insensitively, so 'x' and 'X' select the same member. The first candidate that is
        /// public, static and takes exactly one parameter of the enum type is invoked, and the
        /// search stops there.
        /// </summary>
        private void ApplyThemeByReflection(string themeName)
        {
            var themeServiceType = Type.GetType("PelnoTia.Addin.Services.ThemeService, PelnoTia.Addin");
            var themeModeType = Type.GetType("PelnoTia.Addin.Models.AppThemeMode, PelnoTia.Addin");
            if (themeServiceType == null || themeModeType == null) return;

            object themeValue;
            try
            {
                themeValue = Enum.Parse(themeModeType, themeName, true);
            }
            catch
            {
                return;
            }

            foreach (var methodName in new[] { "SetTheme", "ApplyTheme", "ChangeTheme", "SetCurrentTheme" })
            {
                var method = themeServiceType.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public);
                if (method == null) continue;

                var parameters = method.GetParameters();
                if (parameters.Length == 1 && parameters[0].ParameterType == themeModeType)
                {
                    method.Invoke(null, new[] { themeValue });
                    return;
                }
            }
        }

        /// <summary>
        /// Invokes the named public static method only when it takes no parameters; a missing type
        /// or method is skipped silently.
        /// </summary>
        private void CallThemeServiceMethod(string methodName)
        {
            var themeServiceType = Type.GetType("PelnoTia.Addin.Services.ThemeService, PelnoTia.Addin");
            if (themeServiceType == null) return;

            var method = themeServiceType.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public);
            if (method == null) return;

            if (method.GetParameters().Length == 0)
            {
                method.Invoke(null, null);
            }
        }

        /// <summary>
        /// Public entry that reloads everything for the current session and then pushes the
        /// session, file list and purchased products to an open library window. Session-expiry
        /// errors are absorbed by signing out. Any other exception is rethrown with its stack
        /// intact, and finally still releases the busy state.
        /// </summary>
        public async Task RefreshAllLibraryDataAsync()
        {
            if (_currentSession == null || string.IsNullOrWhiteSpace(_currentSession.AccessToken))
                return;

            try
            {
                SetBusyState(true);
                // The store product list is emptied on every refresh.
                ShowStoreUnavailableState();

                await LoadPurchasedStoreFilesAsync();
                // Rebuilds the profile, plan and file list with the session already held; its
                // exceptions, including the one for an expired session, land in the catch below.
                await LoadUserAccessStateAsync(_currentSession, _currentUserEmail);

                if (_libraryWindow != null && _libraryWindow.IsLoaded)
                {
                    _libraryWindow.SetSession(_currentUserId, _currentSession.AccessToken);
                    _libraryWindow.SetProFiles(_currentProFiles);

                    var purchased = PurchasedStoreFilesList?.ItemsSource as List<StorePurchasedFileItem>;
                    if (purchased != null)
                    {
                        _libraryWindow.SetPurchasedStoreFiles(purchased);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!TryHandleSessionExpired(ex))
                {
                    throw;
                }
            }
            finally
            {
                SetBusyState(false);
            }
        }
    }
}
