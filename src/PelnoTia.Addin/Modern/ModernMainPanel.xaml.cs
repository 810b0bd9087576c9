/*
 * Code-behind for a WPF panel, shown inside Revit, that signs the user in, checks their plan,
 * opens the library window and suite products, and hosts admin-only catalog maintenance tools. On
 * load it starts the product-list and audit-history refreshes without awaiting them, then tries to
 * restore a stored session. Login and restore both end in LoadPlanStatusAsync, and its result in
 * _currentPlanAccess decides library access and whether the admin panels show. The admin tools
 * scan fixed local folders on worker threads, build plain-text reports and write them under the
 * per-user diagnostics folder. Audit runs feed the dashboard, health, work-queue, simulation and
 * history views in a fixed order, and the last report path is kept so it can be reopened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelnoTia.Addin.Modern.Localization;
using PelnoTia.Addin.Modern.Models;
using PelnoTia.Addin.Modern.Services;

namespace PelnoTia.Addin.Modern
{
    public partial class ModernMainPanel : UserControl
    {
        /// <summary>
        /// Each service instance is created once per panel and reused by every login, restore, plan
        /// check and product refresh for the panel's whole lifetime.
        /// </summary>
        private readonly ModernAuthService _authService = new ModernAuthService();
        private readonly ModernPlanAccessService _planAccessService = new ModernPlanAccessService();
        private readonly ModernSessionStore _sessionStore = new ModernSessionStore();
        private readonly ModernSuiteProductsService _suiteProductsService = new ModernSuiteProductsService();
        /// <summary>
        /// Function name appended to EdgeFunctionsUrl when requesting the textures installer link,
        /// giving a POST target of &lt;project url&gt;/functions/v1/&lt;this name&gt;.
        /// </summary>
        private const string TexturesInstallerFunctionName = "revitblocks-texturas-generate-download";
        /// <summary>
        /// Derived from the shared project URL each time it is read, so the functions endpoint
        /// always follows whatever ModernProLibraryService.SupabaseUrl returns.
        /// </summary>
        private static string EdgeFunctionsUrl => ModernProLibraryService.SupabaseUrl + "/functions/v1";
        /// <summary>
        /// Sent as the "apikey" header by CreateFunctionClient, alongside the signed-in user's
        /// bearer token.
        /// </summary>
        private static string SupabaseAnonKey => ModernProLibraryService.SupabaseAnonKey;
        /// <summary>
        /// Fixed local roots used by the admin catalog tools. Every scan, folder-open and path
        /// check works against these exact locations and reports them as not found when they are
        /// absent on the machine.
        /// </summary>
        private const string CatalogToolsDirectory = @"D:\RBPRO_REPOS\RevitBlocks.CatalogTools";
        private const string CatalogThumbnailsDirectory = @"D:\RBPROSITE\catalogo\thumbnails_pro\isometric_poc\thumbs_consolidated";
        private const string PublicationReportsDirectory = @"D:\RBPROSITE\catalogo\relatorios\publicacao";
        private const string ThumbnailImportCsvPath = @"D:\RBPROSITE\catalogo\relatorios\publicacao\isometric_thumbnail_import_minimal.csv";
        /// <summary>
        /// Extensions collected by the script map. The set ignores case, so "Build.PS1" matches
        /// ".ps1".
        /// </summary>
        private static readonly HashSet<string> CatalogScriptExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".ps1",
            ".bat",
            ".cmd",
            ".exe"
        };
        /// <summary>
        /// Extensions collected by the file map. ".ps1" is in both this set and the script set, so
        /// a PowerShell script appears in both maps.
        /// </summary>
        private static readonly HashSet<string> CatalogFileExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".cs",
            ".csproj",
            ".sln",
            ".ps1",
            ".json",
            ".csv",
            ".md",
            ".txt"
        };
        /// <summary>
        /// Only files with these extensions are read as text by the command map, so binaries are
        /// never loaded into memory by that scan.
        /// </summary>
        private static readonly HashSet<string> CatalogCommandMapExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".cs",
            ".ps1",
            ".md",
            ".json"
        };
        /// <summary>
        /// Folder names skipped at any depth during the recursive scan, compared by exact folder
        /// name while ignoring case, so "Bin" or "OBJ" are skipped too.
        /// </summary>
        private static readonly HashSet<string> CatalogToolsIgnoredDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".git",
            ".vs",
            "bin",
            "node_modules",
            "obj",
            "packages"
        };
        /// <summary>
        /// Each keyword found anywhere in a relative path adds 10 to a script's sort priority, and
        /// any single match marks the line as related in the script map.
        /// </summary>
        private static readonly string[] CatalogScriptKeywords =
        {
            "thumbnail",
            "isometric",
            "shading",
            "publish",
            "import",
            "upload",
            "catalog"
        };
        /// <summary>
        /// Each keyword found in a relative path adds 10 to a file's priority. Keywords overlap, so
        /// a path containing "thumbnail" also contains "thumb" and scores 20 from those two alone.
        /// </summary>
        private static readonly string[] CatalogFileKeywords =
        {
            "thumbnail",
            "thumb",
            "isometric",
            "shading",
            "queue",
            "postprocess",
            "upload",
            "import",
            "publish",
            "catalog",
            "scanner",
            "manifest"
        };
        /// <summary>
        /// Serves two jobs: collecting the matched-terms list for a file or member and scoring
        /// names at 15 per keyword. Overlap counts twice, for example "ThumbnailCommand" hits
        /// command, thumbnail and thumb for 45.
        /// </summary>
        private static readonly string[] CatalogCommandKeywords =
        {
            "command",
            "thumbnail",
            "thumb",
            "isometric",
            "shading",
            "queue",
            "upload",
            "s3",
            "supabase",
            "import",
            "publish",
            "catalog",
            "manifest",
            "validate",
            "validation",
            "report"
        };
        /// <summary>
        /// Group 1 captures the declaring keyword and group 2 the type name; for "public sealed
        /// class UploadRunner" the candidate becomes kind "class" and name "UploadRunner".
        /// </summary>
        private static readonly Regex CatalogTypeRegex = new Regex(
            @"\b(class|interface|record|enum)\s+([A-Za-z_][A-Za-z0-9_]*)",
            RegexOptions.Compiled);
        /// <summary>
        /// Matches an access keyword, optional static and async, a return-type token, then the
        /// captured name directly before "(". "public static async Task&lt;int&gt; RunImport("
        /// captures RunImport; constructors and declarations with another modifier such as override
        /// before the type are not captured.
        /// </summary>
        private static readonly Regex CatalogMethodRegex = new Regex(
            @"\b(?:public|private|protected|internal)\s+(?:static\s+)?(?:async\s+)?[A-Za-z0-9_<>,\[\]\?\.]+\s+([A-Za-z_][A-Za-z0-9_]*)\s*\(",
            RegexOptions.Compiled);
        /// <summary>
        /// Case-insensitive property matching lets the installer response deserialize even when its
        /// JSON casing differs from the attributed names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
        /// <summary>
        /// Path of the last report written or opened. Audits and most exports set it, and
        /// OpenLatestAuditReportButton_Click prefers it before falling back to the newest .txt
        /// file.
        /// </summary>
        private string _lastAuditReportPath;
        /// <summary>
        /// Results kept from the last plan generation and audit run. The export handlers reuse them
        /// and rebuild from the service when they are still null.
        /// </summary>
        private CatalogMaintenancePlanSnapshot _lastMaintenancePlanSnapshot;
        private List<CatalogMaintenanceWorkItem> _lastMaintenanceWorkQueue;
        private List<CatalogMaintenanceSimulationSnapshot> _lastMaintenanceSimulation;

        /// <summary>
        /// A non-null session with a non-blank access token is the single test for "signed in" used
        /// by SetAuthBusy, LoginAsync, TryOpenLibrary and the textures installer request.
        /// </summary>
        private ModernAuthSession _currentSession;
        /// <summary>
        /// Set only by LoadPlanStatusAsync when the plan check returns a plan without an error
        /// message; null blocks the library window with the refresh-needed message.
        /// </summary>
        private ModernPlanAccess _currentPlanAccess;
        /// <summary>
        /// Reused while it is still loaded; logout and session clearing close it because it was
        /// built with the previous session's token.
        /// </summary>
        private ModernLibraryWindow _modernLibraryWindow;
        private string _currentUserEmail;
        /// <summary>
        /// True only while InitializeLanguageSelector selects the current language, so that the
        /// programmatic change does not reach the selection handler.
        /// </summary>
        private bool _initializingLanguageSelector;


        public ModernMainPanel()
        {
            // Must run first, since every named element touched below is created by the XAML load.
            InitializeComponent();
            InitializeLanguageSelector();
            // The installed library version is formatted first, and that text is then placed with
            // the Revit label into the panel's target-version format.
            TargetVersionText.Text = ModernLocalization.FormatText(
                ModernLocalization.MainPanelTargetVersionFormat,
                ModernLocalization.FormatText(ModernLocalization.LibraryVersionFormat, ModernAppInfo.InstalledModernVersion),
                RevitVersionLabel);
            UpdateStatusText.Text = ModernLocalization.FormatText(
                ModernLocalization.MainPanelUpdateStatusFormat,
                ModernLocalization.LocalizeLibraryUpdateStatus(ModernAppInfo.UpdateStatusLabel));
            // The panel starts in the not-verified state; only a later plan check can change the
            // access badge.
            SetAccessStatus(ModernLocalization.MainPanelAccessNotVerified, "#FFF1F2", "#FDA4AF", "#9F1239");
            // Fills the product list synchronously so the cards have content right away; the
            // asynchronous refresh started on Loaded replaces it later.
            RefreshSuiteProductsStatus();
            // Admin panels stay hidden until a plan check proves an admin account.
            UpdateAdminToolsVisibility(null);
            // With no session yet, this enables the login fields and hides the signed-in panel.
            SetAuthBusy(false);
            // Network work (product refresh, history load, session restore) waits for Loaded,
            // after the visual tree exists.
            Loaded += ModernMainPanel_Loaded;
        }

        /// <summary>
        /// Selects the combo item whose Tag equals the current language code, ignoring case. If no
        /// item matches, the selection stays at whatever the XAML set.
        /// </summary>
        private void InitializeLanguageSelector()
        {
            // Raised before touching the selection so the SelectionChanged handler returns early;
            // the finally block lowers it even if the loop throws.
            _initializingLanguageSelector = true;

            try
            {
                foreach (ComboBoxItem item in LanguageComboBox.Items)
                {
                    if (string.Equals(item.Tag as string, ModernLocalization.CurrentLanguageCode, StringComparison.OrdinalIgnoreCase))
                    {
                        LanguageComboBox.SelectedItem = item;
                        break;
                    }
                }
            }
            finally
            {
                _initializingLanguageSelector = false;
            }
        }

        /// <summary>
        /// A new choice hides any earlier save notice and enables Apply only when a real item is
        /// selected.
        /// </summary>
        private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores the change made during initialization so the notice and Apply button keep
            // their initial state.
            if (_initializingLanguageSelector)
            {
                return;
            }

            LanguageChangeNoticeText.Visibility = Visibility.Collapsed;
            ApplyLanguageButton.IsEnabled = LanguageComboBox.SelectedItem is ComboBoxItem;
        }

        /// <summary>
        /// Saves the code stored in the selected item's Tag. On success the restart notice shows
        /// and Apply is disabled until another choice is made; on failure the error text shows and
        /// Apply stays enabled for a retry.
        /// </summary>
        private void ApplyLanguageButton_Click(object sender, RoutedEventArgs e)
        {
            // A missing selection or a non-string Tag both give null here and the click does
            // nothing.
            string selectedLanguageCode = (LanguageComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
            if (string.IsNullOrWhiteSpace(selectedLanguageCode))
            {
                return;
            }

            bool saved = ModernLanguageSettings.SaveLanguage(selectedLanguageCode);
            LanguageChangeNoticeText.Text = saved
                ? ModernLocalization.LanguageRestartNotice
                : ModernLocalization.LanguageSaveError;
            LanguageChangeNoticeText.Visibility = Visibility.Visible;
            ApplyLanguageButton.IsEnabled = !saved;
        }

        /// <summary>
        /// Runs after the control is in the visual tree. The two refreshes run alongside the
        /// session restore, and each catches its own errors, so a failed refresh never stops the
        /// restore.
        /// </summary>
        private async void ModernMainPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // Resets button enablement from the current session before any background work starts.
            SetAuthBusy(false);
            _ = RefreshSuiteProductsStatusAsync();
            _ = RefreshAuditHistoryAsync();
            await RestoreSavedSessionAsync();
        }

        /// <summary>
        /// Loads history on the thread pool; after the await, execution resumes on the UI thread,
        /// so UpdateAuditHistory can touch controls directly.
        /// </summary>
        private async Task RefreshAuditHistoryAsync()
        {
            try
            {
                List<CatalogAuditHistoryEntry> history = await Task.Run(
                    CatalogToolsValidationAuditService.LoadAuditHistory);
                UpdateAuditHistory(history);
            }
            catch
            {
                // Any failure, including in UpdateAuditHistory itself, leaves the two history
                // labels showing "unavailable" text instead of stale values.
                AuditHistoryLastRunText.Text = "Última auditoria: indisponível";
                AuditHistoryVariationText.Text = "Variação: indisponível";
            }
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            await LoginAsync();
        }

        /// <summary>
        /// Opens the sign-up page in the default browser through the shell. If no handler can open
        /// it, the failure text goes to the session status line rather than the general status
        /// line.
        /// </summary>
        private void CreateAccountButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://portal.example/signup",
                    UseShellExecute = true
                });
                SessionStatusText.Text = ModernLocalization.MainPanelSignupOpened;
            }
            catch
            {
                SessionStatusText.Text = ModernLocalization.MainPanelSignupOpenFailed;
            }
        }

        private void ForgotPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            OpenAuthenticationHelpUrl(
                "https://portal.example/forgot-password",
                ModernLocalization.MainPanelPasswordRecoveryOpened,
                ModernLocalization.MainPanelPasswordRecoveryOpenFailed);
        }

        private void LoginHelpButton_Click(object sender, RoutedEventArgs e)
        {
            OpenAuthenticationHelpUrl(
                "https://portal.example/tutorial/pro",
                ModernLocalization.MainPanelLoginHelpOpened,
                ModernLocalization.MainPanelLoginHelpOpenFailed);
        }

        /// <summary>
        /// Shared by the password-recovery and login-help buttons. UseShellExecute is needed so the
        /// address is passed to the shell and opened in the default browser rather than started as
        /// an executable.
        /// </summary>
        private void OpenAuthenticationHelpUrl(string url, string openedMessage, string failedMessage)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
                StatusText.Text = openedMessage;
            }
            catch
            {
                StatusText.Text = failedMessage;
            }
        }

        /// <summary>
        /// Enter submits only when the Login button is enabled, which SetAuthBusy allows only when
        /// not busy and not signed in; Handled stops the key from being processed further.
        /// </summary>
        private async void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && LoginButton.IsEnabled)
            {
                e.Handled = true;
                await LoginAsync();
            }
        }

        /// <summary>
        /// Signs in with the typed credentials, resolves the user's email, loads the plan and only
        /// then stores the session. Any exception maps to an error code that HandleLoginFailure
        /// turns into a message and a full state reset.
        /// </summary>
        private async Task LoginAsync()
        {
            // A live session blocks a second sign-in; the user must log out first.
            if (_currentSession != null && !string.IsNullOrWhiteSpace(_currentSession.AccessToken))
            {
                StatusText.Text = ModernLocalization.MainPanelSessionAlreadyAuthenticated;
                return;
            }

            // The email is trimmed but the password is passed exactly as typed, since spaces can
            // belong to a password.
            string email = EmailTextBox.Text.Trim();
            string password = PasswordBox.Password;

            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                SessionStatusText.Text = "Informe e-mail e senha.";
                StatusText.Text = "Preencha e-mail e senha para entrar no RevitBlocks Pro.";
                return;
            }

            try
            {
                // Disables the fields during the request; because _currentSession is still null,
                // the login fields stay visible.
                SetAuthBusy(true);
                SessionStatusText.Text = "Estado atual: autenticando...";
                StatusText.Text = "Validando credenciais...";

                ModernAuthSession session = await _authService.SignInAsync(email, password);
                ModernAuthUser user = session.User;

                // When the sign-in response carries a token but no user, the user is fetched with
                // that token. If there is still no email, the typed email is shown instead.
                if (user == null && !string.IsNullOrWhiteSpace(session.AccessToken))
                {
                    user = await _authService.GetCurrentUserAsync(session.AccessToken);
                }

                // Stored before the plan check so that SetAuthBusy in the finally block sees a
                // signed-in state and switches to the authenticated panel.
                _currentSession = session;
                _currentUserEmail = user != null && !string.IsNullOrWhiteSpace(user.Email) ? user.Email : email;
                AuthenticatedUserText.Text = _currentUserEmail;
                SessionStatusText.Text = string.Format(ModernLocalization.MainPanelAuthenticatedAsFormat, _currentUserEmail);
                StatusText.Text = ModernLocalization.FormatText(ModernLocalization.MainPanelLoginCompletedFormat, DateTime.Now.ToString("HH:mm:ss"));
                // Runs before Save, so if the plan check throws, the catch treats the whole login
                // as failed and nothing is saved.
                await LoadPlanStatusAsync(session.AccessToken);
                _sessionStore.Save(session, _currentUserEmail);
                // Not awaited; the login result does not depend on the telemetry call.
                ModernTelemetryService.TrackAsync("login_completed", session.AccessToken, null, null, null, null, null);
            }
            catch (ModernAuthException ex)
            {
                HandleLoginFailure(ex.ErrorCode);
            }
            catch (HttpRequestException)
            {
                HandleLoginFailure("network_unavailable");
            }
            catch (TaskCanceledException)
            {
                HandleLoginFailure("connection_timeout");
            }
            catch (Exception)
            {
                HandleLoginFailure("authentication_failed");
            }
            finally
            {
                SetAuthBusy(false);
            }
        }

        /// <summary>
        /// Records the failed attempt without a token, clears session and plan state and the
        /// password but keeps the typed email so the user can retry. Known codes get specific
        /// messages; any other code, including null, falls to the generic authentication message.
        /// </summary>
        private void HandleLoginFailure(string errorCode)
        {
            ModernTelemetryService.TrackAsync("operation_failed", null, null, null, null, "login", errorCode);
            _currentSession = null;
            _currentPlanAccess = null;
            _currentUserEmail = null;
            AuthenticatedUserText.Text = string.Empty;
            PasswordBox.Clear();
            SessionStatusText.Text = ModernLocalization.MainPanelNotAuthenticated;
            ResetPlanStatus();

            switch (errorCode)
            {
                case "invalid_credentials":
                    StatusText.Text = ModernLocalization.MainPanelInvalidCredentials;
                    break;
                case "email_not_confirmed":
                    StatusText.Text = ModernLocalization.MainPanelEmailNotConfirmed;
                    break;
                case "rate_limited":
                    StatusText.Text = ModernLocalization.MainPanelRateLimited;
                    break;
                case "network_unavailable":
                    StatusText.Text = ModernLocalization.MainPanelNetworkUnavailable;
                    break;
                case "connection_timeout":
                    StatusText.Text = ModernLocalization.MainPanelConnectionTimeout;
                    break;
                default:
                    StatusText.Text = ModernLocalization.MainPanelAuthenticationFailed;
                    break;
            }
        }

        /// <summary>
        /// Passing true also deletes the stored session, so the next panel load starts signed out.
        /// The status line then shows the session-ended text, and any open library window is
        /// closed.
        /// </summary>
        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            ClearSessionState(true);
            _currentSession = null;
            _currentPlanAccess = null;
            _currentUserEmail = null;
            EmailTextBox.Clear();
            PasswordBox.Clear();
            SessionStatusText.Text = ModernLocalization.MainPanelNotAuthenticated;
            ResetPlanStatus();
            StatusText.Text = ModernLocalization.MainPanelSessionEnded;
            SetAuthBusy(false);
            if (_modernLibraryWindow != null && _modernLibraryWindow.IsLoaded)
            {
                _modernLibraryWindow.Close();
            }
        }

        /// <summary>
        /// Resets every piece of session and plan state and the sign-in UI. The flag decides
        /// whether the stored session is also deleted: restore passes false for network and timeout
        /// errors so a later start can try again with the same stored session.
        /// </summary>
        private void ClearSessionState(bool clearSavedSession)
        {
            if (clearSavedSession)
            {
                _sessionStore.Clear();
            }

            _currentSession = null;
            _currentPlanAccess = null;
            _currentUserEmail = null;
            EmailTextBox.Clear();
            PasswordBox.Clear();
            AuthenticatedUserText.Text = "";
            SessionStatusText.Text = ModernLocalization.MainPanelNotAuthenticated;
            ResetPlanStatus();
            SetAuthBusy(false);
            // The library window was built with the cleared session's token, so it is closed
            // rather than left open.
            if (_modernLibraryWindow != null && _modernLibraryWindow.IsLoaded)
            {
                _modernLibraryWindow.Close();
            }
        }

        /// <summary>
        /// Tries to resume a stored session on load: refresh the tokens if they are expired, read
        /// the user, probe the plan for auth failures, then load the plan UI and store the possibly
        /// refreshed session again. Returns quietly when nothing is stored.
        /// </summary>
        private async Task RestoreSavedSessionAsync()
        {
            try
            {
                ModernStoredSession stored = _sessionStore.Load();
                // No stored session means no busy state and no status change; the panel stays in
                // its initial signed-out view.
                if (stored == null)
                {
                    return;
                }

                SetAuthBusy(true);
                SessionStatusText.Text = ModernLocalization.MainPanelRestoringSession;
                StatusText.Text = ModernLocalization.MainPanelRestoringSavedSession;

                ModernAuthSession session = _authService.FromStoredSession(stored);
                // Stored data that cannot be turned back into a session is deleted so the next
                // load does not retry it.
                if (session == null)
                {
                    ClearSessionState(true);
                    return;
                }

                if (_authService.IsExpired(session))
                {
                    // An expired session without a refresh token cannot be renewed, so it is
                    // deleted and the expired message shown.
                    if (string.IsNullOrWhiteSpace(session.RefreshToken))
                    {
                        ClearSessionState(true);
                        StatusText.Text = ModernLocalization.MainPanelSessionExpired;
                        return;
                    }

                    // A failed refresh throws and lands in the catches below; the first two keep
                    // the stored session, and any other exception deletes it.
                    session = await _authService.RefreshSessionAsync(session.RefreshToken);
                }

                ModernAuthUser user = await _authService.GetCurrentUserAsync(session.AccessToken);
                _currentSession = session;
                // Falls back to the email saved with the session when the user lookup gives none.
                _currentUserEmail = user != null && !string.IsNullOrWhiteSpace(user.Email) ? user.Email : stored.UserEmail;
                EmailTextBox.Text = _currentUserEmail;
                PasswordBox.Clear();
                AuthenticatedUserText.Text = _currentUserEmail;
                SessionStatusText.Text = string.Format(ModernLocalization.MainPanelAuthenticatedAsFormat, _currentUserEmail);

                // A first plan check only detects auth-type failures, so an expired or rejected
                // token clears the stored session with the expired message instead of leaving a
                // plan-not-verified state.
                ModernPlanAccess restoredPlan = await _planAccessService.CheckPlanAccessAsync(session.AccessToken);
                if (IsSessionExpiredPlan(restoredPlan))
                {
                    ClearSessionState(true);
                    StatusText.Text = ModernLocalization.MainPanelSessionExpired;
                    return;
                }

                // LoadPlanStatusAsync checks the plan again to fill the badges and status; the
                // probe above does not update the UI.
                await LoadPlanStatusAsync(session.AccessToken);
                // Saved again because a refresh above may have produced new tokens.
                _sessionStore.Save(session, _currentUserEmail);
                StatusText.Text = ModernLocalization.FormatText(ModernLocalization.MainPanelSessionRestoredFormat, DateTime.Now.ToString("HH:mm:ss"));
            }
            catch (HttpRequestException)
            {
                ClearSessionState(false);
                StatusText.Text = ModernLocalization.MainPanelNetworkUnavailable;
            }
            catch (TaskCanceledException)
            {
                ClearSessionState(false);
                StatusText.Text = ModernLocalization.MainPanelConnectionTimeout;
            }
            catch
            {
                ClearSessionState(true);
                StatusText.Text = ModernLocalization.MainPanelSavedSessionExpired;
            }
            finally
            {
                SetAuthBusy(false);
            }
        }

        /// <summary>
        /// Decides whether a failed plan check means the token itself was rejected. A null or
        /// successful plan is never expired; otherwise, for example, Error "HTTP 401 from gateway"
        /// or Status "unauthorized" both return true.
        /// </summary>
        private static bool IsSessionExpiredPlan(ModernPlanAccess plan)
        {
            if (plan == null || plan.Success)
            {
                return false;
            }

            string status = plan.Status ?? "";
            string error = plan.Error ?? "";
            return ContainsIgnoreCase(status, "unauthorized")
                || ContainsIgnoreCase(status, "unauthenticated")
                || ContainsIgnoreCase(error, "JWT expired")
                || ContainsIgnoreCase(error, "invalid JWT")
                || ContainsIgnoreCase(error, "401")
                || ContainsIgnoreCase(error, "403")
                || ContainsIgnoreCase(error, "Unauthorized")
                || ContainsIgnoreCase(error, "Forbidden");
        }

        /// <summary>
        /// Case-insensitive substring test; a blank text or blank search value returns false.
        /// </summary>
        private static bool ContainsIgnoreCase(string text, string value)
        {
            return !string.IsNullOrWhiteSpace(text)
                && !string.IsNullOrWhiteSpace(value)
                && text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void OpenLibraryButton_Click(object sender, RoutedEventArgs e)
        {
            TryOpenLibrary(out _);
        }

        /// <summary>
        /// Public entry that opens or focuses the library window and reports why it could not. The
        /// gates run in order: signed in, plan loaded, plan successful; each refusal writes the
        /// same message to the out value and the status line.
        /// </summary>
        public bool TryOpenLibrary(out string statusMessage)
        {
            if (_currentSession == null || string.IsNullOrWhiteSpace(_currentSession.AccessToken))
            {
                statusMessage = ModernLocalization.MainPanelLoginRequiredForLibrary;
                StatusText.Text = statusMessage;
                return false;
            }

            if (_currentPlanAccess == null)
            {
                statusMessage = ModernLocalization.MainPanelPlanRefreshNeeded;
                StatusText.Text = statusMessage;
                return false;
            }

            if (!HasModernLibraryAccess(_currentPlanAccess))
            {
                statusMessage = ModernLocalization.MainPanelPlanRequiredForLibrary;
                StatusText.Text = statusMessage;
                return false;
            }

            // A closed WPF window cannot be shown again and its IsLoaded is false, so a new one is
            // built. Session and plan data are copied in at construction, so an already open
            // window keeps the values it was created with.
            if (_modernLibraryWindow == null || !_modernLibraryWindow.IsLoaded)
            {
                _modernLibraryWindow = new ModernLibraryWindow(
                    _currentUserEmail,
                    _currentSession.AccessToken,
                    PlanStatusText.Text,
                    _currentPlanAccess.CommercialPlanBadgeText,
                    HasProBadgeAccess(_currentPlanAccess),
                    HasAddinBadgeAccess(_currentPlanAccess),
                    HasCuradoriaBadgeAccess(_currentPlanAccess),
                    IsAdminAccount(_currentPlanAccess),
                    _currentPlanAccess.AdminRole);

                // When the panel sits inside a window, that window becomes the owner, so the
                // library window stays above it and minimizes with it; without one the window is
                // left unowned.
                Window ownerWindow = Window.GetWindow(this);
                if (ownerWindow != null)
                {
                    _modernLibraryWindow.Owner = ownerWindow;
                }
            }

            _modernLibraryWindow.Show();
            _modernLibraryWindow.Activate();
            statusMessage = ModernLocalization.MainPanelLibraryOpened;
            StatusText.Text = statusMessage;
            return true;
        }

        /// <summary>
        /// The clicked button's DataContext is the product card's item. Families open the library,
        /// textures open the textures add-in, and every other product goes to the installer action.
        /// </summary>
        private void SuiteProductButton_Click(object sender, RoutedEventArgs e)
        {
            ModernSuiteProductItem product = (sender as Button)?.DataContext as ModernSuiteProductItem;
            if (product == null)
            {
                return;
            }

            if (product.ProductKey == "revitblocks-families")
            {
                OpenLibraryButton_Click(sender, e);
                return;
            }

            if (product.ProductKey == "revitblocks-textures")
            {
                OpenTexturesProduct(product);
                return;
            }

            HandleInstallerAction(product);
        }

        /// <summary>
        /// Secondary card action, which downloads or updates the product's installer.
        /// </summary>
        private async void SuiteProductSecondaryButton_Click(object sender, RoutedEventArgs e)
        {
            ModernSuiteProductItem product = (sender as Button)?.DataContext as ModernSuiteProductItem;
            if (product == null)
            {
                return;
            }

            await OpenInstallerUrlWithNoticeAsync(product);
        }

        /// <summary>
        /// Products that are not installed take the normal installer path. For installed products
        /// an update notice is shown in the status line and in a Revit task dialog before the
        /// installer is opened.
        /// </summary>
        private async Task OpenInstallerUrlWithNoticeAsync(ModernSuiteProductItem product)
        {
            if (!product.IsInstalled)
            {
                HandleInstallerAction(product);
                return;
            }

            // Texturas: botão secundário abre instalador via endpoint authenticated com JWT
            bool isTexturesProduct = string.Equals(product.ProductKey, "revitblocks-textures", StringComparison.OrdinalIgnoreCase);
            // Products other than textures need a direct installer address; without one the
            // message says whether installer data exists without a public address or none exists
            // at all.
            if (!isTexturesProduct && !product.HasInstallerUrl)
            {
                StatusText.Text = product.HasInstallerMetadata
                    ? ModernLocalization.MainPanelUpdateInstallerNoPublicUrl
                    : ModernLocalization.MainPanelUpdateAutomaticFuture;
                return;
            }

            string noticeText = ModernLocalization.MainPanelUpdateNotice;
            StatusText.Text = noticeText;

            try
            {
                // The task dialog is modal, so the installer opens only after the user dismisses
                // the notice; if the dialog cannot be shown, the installer is not opened at all.
                Autodesk.Revit.UI.TaskDialog.Show(ModernLocalization.MainPanelUpdateNoticeTitle, noticeText);
            }
            catch
            {
                StatusText.Text = ModernLocalization.MainPanelUpdateNoticeDisplayFailed;
                return;
            }

            if (isTexturesProduct)
            {
                await OpenTexturesInstallerUrlAsync();
                return;
            }

            OpenInstallerUrl(product);
        }

        /// <summary>
        /// Clipboard access can fail, for example while another process holds the clipboard; any
        /// exception shows the retry message.
        /// </summary>
        private void CopyDiagnosticsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(BuildAdminDiagnosticsText());
                StatusText.Text = "Diagnóstico copiado para a área de transferência.";
            }
            catch
            {
                StatusText.Text = "Não foi possível copiar o diagnóstico. Tente novamente.";
            }
        }

        /// <summary>
        /// Writes the same text as the copy action to a new file in the diagnostics folder;
        /// UTF8Encoding(false) writes no byte-order mark.
        /// </summary>
        private void ExportDiagnosticsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string diagnosticsDirectory = GetDiagnosticsDirectory();
                Directory.CreateDirectory(diagnosticsDirectory);

                string filePath = GetUniqueDiagnosticsFilePath(diagnosticsDirectory);
                File.WriteAllText(filePath, BuildAdminDiagnosticsText(), new UTF8Encoding(false));
                StatusText.Text = "Diagnóstico exportado com sucesso. Caminho: " + filePath;
            }
            catch
            {
                StatusText.Text = "Não foi possível exportar o diagnóstico. Tente novamente.";
            }
        }

        /// <summary>
        /// Diagnostics, temp and session folders are created on demand before opening; the add-in
        /// folder is only opened if it already exists.
        /// </summary>
        private void OpenDiagnosticsFolderButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderSafely(() => GetDiagnosticsDirectory(), createIfMissing: true, folderLabel: "Pasta de diagnósticos");
        }

        private void OpenAddinFolderButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderSafely(() => GetModernAssemblyDirectory(), createIfMissing: false, folderLabel: "Pasta do Add-in");
        }

        private void OpenModernTempFolderButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderSafely(() => GetModernTempDirectory(), createIfMissing: true, folderLabel: "Pasta temporária");
        }

        private void OpenSessionFolderButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderSafely(() => GetSessionDirectory(), createIfMissing: true, folderLabel: "Pasta de sessão");
        }

        /// <summary>
        /// The path provider runs inside the try, so a provider that throws (for example when
        /// LocalAppData is unavailable) also ends in the "could not open" message. The path is made
        /// absolute, optionally created, checked for existence and then opened through the shell in
        /// the file explorer.
        /// </summary>
        private void OpenFolderSafely(Func<string> folderPathProvider, bool createIfMissing, string folderLabel)
        {
            try
            {
                string folderPath = folderPathProvider?.Invoke();
                if (string.IsNullOrWhiteSpace(folderPath))
                {
                    throw new InvalidOperationException("Caminho da pasta indisponível.");
                }

                folderPath = Path.GetFullPath(folderPath);
                if (createIfMissing)
                {
                    Directory.CreateDirectory(folderPath);
                }

                if (!Directory.Exists(folderPath))
                {
                    StatusText.Text = folderLabel + " não foi encontrada.";
                    return;
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = folderPath,
                    UseShellExecute = true
                });
                StatusText.Text = folderLabel + " aberta: " + folderPath;
            }
            catch
            {
                // The label is lower-cased here because it is placed mid-sentence.
                StatusText.Text = "Não foi possível abrir " + folderLabel.ToLowerInvariant() + ". Tente novamente.";
            }
        }

        /// <summary>
        /// Builds the plain-text report used by both the copy and export actions. Version and
        /// installer values come from the families card currently in the list, so before the
        /// product refresh finishes they show as "indisponível"; the last line has no trailing
        /// newline.
        /// </summary>
        private string BuildAdminDiagnosticsText()
        {
            ModernSuiteProductItem familiesProduct = FindCurrentSuiteProduct("revitblocks-families");
            StringBuilder report = new StringBuilder();
            report.AppendLine("RevitBlocks Pro Modern");
            report.AppendLine("Versão: " + DiagnosticValue(ModernAppInfo.VersionLabel));
            report.AppendLine("Revit: " + DiagnosticValue(RevitVersionLabel));
            report.AppendLine("DLL: " + GetModernAssemblyPath());
            report.AppendLine("Hub: carregado");
            report.AppendLine("Ribbon: carregada");
            report.AppendLine("Texturas PRO: " + GetTexturesAssemblyStatus());
            report.AppendLine("Versão disponível: " + DiagnosticValue(familiesProduct?.AvailableVersion));
            report.Append("installer_url: " + DiagnosticValue(familiesProduct?.InstallerUrl));
            return report.ToString();
        }

        /// <summary>
        /// Resolves to &lt;LocalAppData&gt;\RevitBlocksPro\ModernTemp\Diagnostics, the folder
        /// shared by every report export and by the latest-report fallback.
        /// </summary>
        private static string GetDiagnosticsDirectory()
        {
            return Path.Combine(GetModernTempDirectory(), "Diagnostics");
        }

        /// <summary>
        /// Throws instead of returning a relative path when the per-user local data folder cannot
        /// be resolved; callers report that through their own catch blocks.
        /// </summary>
        private static string GetModernTempDirectory()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localAppData))
            {
                throw new InvalidOperationException("LocalAppData indisponível.");
            }

            return Path.Combine(localAppData, "RevitBlocksPro", "ModernTemp");
        }

        private static string GetSessionDirectory()
        {
            return Path.Combine(GetModernTempDirectory(), "Session");
        }

        /// <summary>
        /// Assembly.Location can be empty, for example for an assembly loaded from bytes, so an
        /// empty directory is turned into an exception.
        /// </summary>
        private static string GetModernAssemblyDirectory()
        {
            string location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrWhiteSpace(location))
            {
                throw new InvalidOperationException("Diretório do Add-in indisponível.");
            }

            return location;
        }

        /// <summary>
        /// Names files &lt;prefix&gt;-&lt;yyyyMMdd-HHmmss&gt;.txt to the second. A second export in
        /// the same second becomes &lt;prefix&gt;-&lt;stamp&gt;-1.txt, then -2 and so on, so
        /// earlier reports are not overwritten.
        /// </summary>
        private static string GetUniqueDiagnosticsFilePath(
            string diagnosticsDirectory,
            string fileNamePrefix = "revitblocks-modern-diagnostics")
        {
            string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string baseName = fileNamePrefix + "-" + timestamp;
            string candidate = Path.Combine(diagnosticsDirectory, baseName + ".txt");
            int counter = 1;
            while (File.Exists(candidate))
            {
                candidate = Path.Combine(diagnosticsDirectory, baseName + "-" + counter + ".txt");
                counter++;
            }

            return candidate;
        }

        /// <summary>
        /// Shows a one-line registry summary for the families product, and needs a listed available
        /// version; the installer address is reported only as available or unavailable.
        /// </summary>
        private void CheckSuiteRegistryButton_Click(object sender, RoutedEventArgs e)
        {
            ModernSuiteProductItem familiesProduct = FindCurrentSuiteProduct("revitblocks-families");
            if (familiesProduct == null || !familiesProduct.HasAvailableVersion)
            {
                StatusText.Text = "Dados do registry da suíte ainda não estão disponíveis no Hub.";
                return;
            }

            StatusText.Text = "Registry da suíte: "
                + DiagnosticValue(familiesProduct.ProductKey)
                + " • versão " + DiagnosticValue(familiesProduct.AvailableVersion)
                + " • canal " + DiagnosticValue(familiesProduct.Channel)
                + " • installer_url: " + (familiesProduct.HasInstallerUrl ? "disponível" : "indisponível") + ".";
        }

        /// <summary>
        /// Sends the families product through the same notice-then-installer flow as the secondary
        /// card button.
        /// </summary>
        private async void OpenDevInstallerUrlButton_Click(object sender, RoutedEventArgs e)
        {
            ModernSuiteProductItem familiesProduct = FindCurrentSuiteProduct("revitblocks-families");
            if (familiesProduct == null)
            {
                StatusText.Text = "Dados do instalador DEV ainda não estão disponíveis no Hub.";
                return;
            }

            await OpenInstallerUrlWithNoticeAsync(familiesProduct);
        }

        private void LibraryDiagnosticsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ModernSuiteProductItem familiesProduct = FindCurrentSuiteProduct("revitblocks-families");
                // Counts items currently shown in the product list, not the product service's
                // data.
                int productCount = SuiteProductsItemsControl.Items.Count;
                StatusText.Text = "Diagnóstico Biblioteca PRO: produtos carregados no Hub: "
                    + productCount
                    + " • versão do registry: " + DiagnosticValue(familiesProduct?.AvailableVersion)
                    + " • canal: " + DiagnosticValue(familiesProduct?.Channel)
                    + ". Auditoria real da Biblioteca PRO será integrada em próxima fase.";
            }
            catch
            {
                StatusText.Text = "Auditoria real da Biblioteca PRO será integrada em próxima fase.";
            }
        }

        private void FamiliesWithoutCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StatusText.Text = "A consulta de famílias sem categoria será integrada em uma próxima fase.";
            }
            catch
            {
                StatusText.Text = "Não foi possível exibir a informação desta ferramenta.";
            }
        }

        private void FamiliesWithoutThumbnailButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StatusText.Text = "A consulta de famílias sem thumbnail será integrada em uma próxima fase.";
            }
            catch
            {
                StatusText.Text = "Não foi possível exibir a informação desta ferramenta.";
            }
        }

        private void CheckLibraryDuplicatesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StatusText.Text = "A verificação de famílias duplicadas será integrada em uma próxima fase.";
            }
            catch
            {
                StatusText.Text = "Não foi possível exibir a informação desta ferramenta.";
            }
        }

        private void GenerateNormalThumbsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StatusText.Text = "Gerar thumbs normais será integrado ao pipeline CatalogTools em uma próxima fase.";
            }
            catch
            {
                StatusText.Text = "Não foi possível exibir a informação desta ferramenta.";
            }
        }

        private void GenerateShadingThumbsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StatusText.Text = "Gerar thumbs shading será integrado ao pipeline CatalogTools em uma próxima fase.";
            }
            catch
            {
                StatusText.Text = "Não foi possível exibir a informação desta ferramenta.";
            }
        }

        private void InsertCatalogThumbsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StatusText.Text = "Inserir thumbs no catálogo/Supabase será integrado em próxima fase, com validação e relatório.";
            }
            catch
            {
                StatusText.Text = "Não foi possível exibir a informação desta ferramenta.";
            }
        }

        /// <summary>
        /// These folder buttons never create the fixed catalog folders; a missing folder gives the
        /// not-found message.
        /// </summary>
        private void OpenCatalogToolsFolderButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderSafely(() => CatalogToolsDirectory, createIfMissing: false, folderLabel: "Pasta CatalogTools");
        }

        private void OpenCatalogThumbnailsFolderButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderSafely(() => CatalogThumbnailsDirectory, createIfMissing: false, folderLabel: "Pasta de thumbnails");
        }

        private void OpenPublicationReportsFolderButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderSafely(() => PublicationReportsDirectory, createIfMissing: false, folderLabel: "Pasta de relatórios de publicação");
        }

        /// <summary>
        /// Reports each fixed path on its own line. Directory.Exists and File.Exists return false
        /// rather than throwing for missing or unreachable paths.
        /// </summary>
        private void CheckCatalogToolsPathsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StatusText.Text =
                    "CatalogTools: " + PathAvailability(Directory.Exists(CatalogToolsDirectory)) + Environment.NewLine +
                    "Thumbnails: " + PathAvailability(Directory.Exists(CatalogThumbnailsDirectory)) + Environment.NewLine +
                    "Relatórios: " + PathAvailability(Directory.Exists(PublicationReportsDirectory)) + Environment.NewLine +
                    "CSV import: " + PathAvailability(File.Exists(ThumbnailImportCsvPath));
            }
            catch
            {
                StatusText.Text = "Não foi possível verificar os caminhos CatalogTools. Tente novamente.";
            }
        }

        private static string PathAvailability(bool exists)
        {
            return exists ? "encontrado" : "não encontrado";
        }

        /// <summary>
        /// The report is built on the thread pool; the button is disabled so the same scan is not
        /// started twice, and the finally block re-enables it on success or failure.
        /// </summary>
        private async void CatalogThumbnailAuditReportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CatalogThumbnailAuditReportButton.IsEnabled = false;
                StatusText.Text = "Gerando relatório local de thumbnails...";
                StatusText.Text = await Task.Run(BuildCatalogThumbnailAuditReport);
            }
            catch
            {
                StatusText.Text = "Não foi possível gerar o relatório local de thumbnails. Tente novamente.";
            }
            finally
            {
                CatalogThumbnailAuditReportButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Writes the thumbnail report to a new diagnostics file and remembers it for the
        /// open-latest-report button.
        /// </summary>
        private async void ExportCatalogThumbnailAuditReportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExportCatalogThumbnailAuditReportButton.IsEnabled = false;
                StatusText.Text = "Exportando relatório local de thumbnails...";
                string reportPath = await Task.Run(ExportCatalogThumbnailAuditReport);
                _lastAuditReportPath = reportPath;
                StatusText.Text = "Relatório de thumbnails exportado com sucesso. Caminho: " + reportPath;
            }
            catch
            {
                StatusText.Text = "Não foi possível exportar o relatório de thumbnails. Tente novamente.";
            }
            finally
            {
                ExportCatalogThumbnailAuditReportButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Scans the folders again rather than reusing a report shown earlier, so the file reflects
        /// the state at export time.
        /// </summary>
        private static string ExportCatalogThumbnailAuditReport()
        {
            string diagnosticsDirectory = GetDiagnosticsDirectory();
            Directory.CreateDirectory(diagnosticsDirectory);
            string filePath = GetUniqueDiagnosticsFilePath(diagnosticsDirectory, "revitblocks-catalog-audit");
            File.WriteAllText(filePath, BuildCatalogThumbnailAuditReport(), new UTF8Encoding(false));
            return filePath;
        }

        /// <summary>
        /// The three map handlers share one pattern: disable the button, build the map off the UI
        /// thread, show the result or a retry message, then re-enable.
        /// </summary>
        private async void MapCatalogToolsScriptsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MapCatalogToolsScriptsButton.IsEnabled = false;
                StatusText.Text = "Mapeando scripts CatalogTools...";
                StatusText.Text = await Task.Run(BuildCatalogToolsScriptMap);
            }
            catch
            {
                StatusText.Text = "Não foi possível mapear os scripts CatalogTools. Tente novamente.";
            }
            finally
            {
                MapCatalogToolsScriptsButton.IsEnabled = true;
            }
        }

        private async void MapCatalogToolsFilesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MapCatalogToolsFilesButton.IsEnabled = false;
                StatusText.Text = "Mapeando arquivos CatalogTools...";
                StatusText.Text = await Task.Run(BuildCatalogToolsFileMap);
            }
            catch
            {
                StatusText.Text = "Não foi possível mapear os arquivos CatalogTools. Tente novamente.";
            }
            finally
            {
                MapCatalogToolsFilesButton.IsEnabled = true;
            }
        }

        private async void MapCatalogToolsCommandsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MapCatalogToolsCommandsButton.IsEnabled = false;
                StatusText.Text = "Mapeando comandos CatalogTools...";
                StatusText.Text = await Task.Run(BuildCatalogToolsCommandMap);
            }
            catch
            {
                StatusText.Text = "Não foi possível mapear os comandos CatalogTools. Tente novamente.";
            }
            finally
            {
                MapCatalogToolsCommandsButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Unlike the audit exports, this does not set _lastAuditReportPath; the open-latest button
        /// reaches the file only through its newest-file fallback.
        /// </summary>
        private async void ExportCatalogToolsFilesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExportCatalogToolsFilesButton.IsEnabled = false;
                StatusText.Text = "Exportando arquivos CatalogTools...";
                string reportPath = await Task.Run(ExportCatalogToolsFileMap);
                StatusText.Text = "Arquivos CatalogTools exportados com sucesso. Caminho: " + reportPath;
            }
            catch
            {
                StatusText.Text = "Não foi possível exportar os arquivos CatalogTools. Tente novamente.";
            }
            finally
            {
                ExportCatalogToolsFilesButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Rescans the catalog folder and writes the file map to a new diagnostics file.
        /// </summary>
        private static string ExportCatalogToolsFileMap()
        {
            string diagnosticsDirectory = GetDiagnosticsDirectory();
            Directory.CreateDirectory(diagnosticsDirectory);
            string filePath = GetUniqueDiagnosticsFilePath(diagnosticsDirectory, "revitblocks-catalogtools-file-map");
            File.WriteAllText(filePath, BuildCatalogToolsFileMap(), new UTF8Encoding(false));
            return filePath;
        }

        private async void ExportCatalogToolsCommandsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExportCatalogToolsCommandsButton.IsEnabled = false;
                StatusText.Text = "Exportando comandos CatalogTools...";
                string reportPath = await Task.Run(ExportCatalogToolsCommandMap);
                StatusText.Text = "Comandos CatalogTools exportados com sucesso. Caminho: " + reportPath;
            }
            catch
            {
                StatusText.Text = "Não foi possível exportar os comandos CatalogTools. Tente novamente.";
            }
            finally
            {
                ExportCatalogToolsCommandsButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Rescans and writes the command map; reading every candidate file's text makes this the
        /// slowest of the map exports.
        /// </summary>
        private static string ExportCatalogToolsCommandMap()
        {
            string diagnosticsDirectory = GetDiagnosticsDirectory();
            Directory.CreateDirectory(diagnosticsDirectory);
            string filePath = GetUniqueDiagnosticsFilePath(diagnosticsDirectory, "revitblocks-catalogtools-command-map");
            File.WriteAllText(filePath, BuildCatalogToolsCommandMap(), new UTF8Encoding(false));
            return filePath;
        }

        private void CatalogMaintenanceRunbookButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StatusText.Text = BuildCatalogMaintenanceRunbook();
            }
            catch
            {
                StatusText.Text = "Não foi possível exibir o runbook de manutenção. Tente novamente.";
            }
        }

        /// <summary>
        /// Fixed text listing the recommended order of the read-only checks; it reads no files.
        /// </summary>
        private static string BuildCatalogMaintenanceRunbook()
        {
            StringBuilder report = new StringBuilder();
            report.AppendLine("Runbook de Manutenção da Biblioteca PRO");
            report.AppendLine("Auditoria recomendada:");
            report.AppendLine("1. Verificar caminhos CatalogTools");
            report.AppendLine("2. Relatório local de thumbnails");
            report.AppendLine("3. Mapear scripts CatalogTools");
            report.AppendLine("4. Mapear arquivos CatalogTools");
            report.AppendLine("5. Mapear comandos CatalogTools");
            report.AppendLine("6. Exportar relatórios se necessário");
            report.AppendLine("Os botões atuais são somente leitura.");
            report.AppendLine("Fases futuras separadas: categorias; duplicados; thumbnails normais; shading/isométricos; inserção no Supabase; upload S3.");
            report.Append("Segurança: nenhuma alteração automática deve ser feita sem validação/exportação prévia.");
            return report.ToString();
        }

        private void PrepareCatalogToolsCommandButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StatusText.Text = BuildCatalogToolsSafeLaunchPlan();
            }
            catch
            {
                StatusText.Text = "Não foi possível preparar o plano CatalogTools. Tente novamente.";
            }
        }

        /// <summary>
        /// Builds suggested shell commands as text only; nothing here starts a process.
        /// </summary>
        private static string BuildCatalogToolsSafeLaunchPlan()
        {
            StringBuilder report = new StringBuilder();
            report.AppendLine("Plano somente leitura");
            report.AppendLine("Nenhum comando foi executado.");
            report.AppendLine("Comandos sugeridos:");
            report.AppendLine("Set-Location \"D:\\RBPRO_REPOS\\RevitBlocks.CatalogTools\"");
            report.AppendLine("dotnet build \".\\RevitBlocks.CatalogTools.sln\" -c Release");
            report.Append("Copie e execute manualmente no PowerShell somente após revisar.");
            return report.ToString();
        }

        private async void ExportCatalogToolsLaunchPlanButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExportCatalogToolsLaunchPlanButton.IsEnabled = false;
                StatusText.Text = "Exportando plano CatalogTools...";
                string reportPath = await Task.Run(ExportCatalogToolsLaunchPlan);
                StatusText.Text = "Plano CatalogTools exportado com sucesso. Caminho: " + reportPath;
            }
            catch
            {
                StatusText.Text = "Não foi possível exportar o plano CatalogTools. Tente novamente.";
            }
            finally
            {
                ExportCatalogToolsLaunchPlanButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Writes the same launch-plan text to a new diagnostics file.
        /// </summary>
        private static string ExportCatalogToolsLaunchPlan()
        {
            string diagnosticsDirectory = GetDiagnosticsDirectory();
            Directory.CreateDirectory(diagnosticsDirectory);
            string filePath = GetUniqueDiagnosticsFilePath(
                diagnosticsDirectory,
                "revitblocks-catalogtools-launch-plan");
            File.WriteAllText(filePath, BuildCatalogToolsSafeLaunchPlan(), new UTF8Encoding(false));
            return filePath;
        }

        /// <summary>
        /// The three audit buttons differ only in the report builder passed in; all share the
        /// dashboard and history pipeline below.
        /// </summary>
        private async void AuditCatalogLibraryButton_Click(object sender, RoutedEventArgs e)
        {
            await RunCatalogValidationAudit(
                AuditCatalogLibraryButton,
                "Auditando Biblioteca PRO...",
                CatalogToolsValidationAuditService.BuildFullAudit,
                "Não foi possível auditar a Biblioteca PRO. Tente novamente.");
        }

        private async void AuditCatalogDuplicatesButton_Click(object sender, RoutedEventArgs e)
        {
            await RunCatalogValidationAudit(
                AuditCatalogDuplicatesButton,
                "Auditando duplicados...",
                CatalogToolsValidationAuditService.BuildDuplicatesAudit,
                "Não foi possível auditar duplicados. Tente novamente.");
        }

        private async void AuditCatalogCategoriesButton_Click(object sender, RoutedEventArgs e)
        {
            await RunCatalogValidationAudit(
                AuditCatalogCategoriesButton,
                "Auditando categorias...",
                CatalogToolsValidationAuditService.BuildCategoriesAudit,
                "Não foi possível auditar categorias. Tente novamente.");
        }

        /// <summary>
        /// Runs one audit end to end. On a worker thread it writes the builder's text to a file and
        /// builds a dashboard snapshot. On the UI thread it derives the priority snapshot, work
        /// queue and simulation from that snapshot and fills each view. Last, it saves a history
        /// entry on a worker thread and redraws the history. The priority snapshot must exist
        /// before the work queue and history save, which both take it.
        /// </summary>
        private async Task RunCatalogValidationAudit(
            Button button,
            string progressMessage,
            Func<string> auditBuilder,
            string errorMessage)
        {
            try
            {
                button.IsEnabled = false;
                StatusText.Text = progressMessage;
                var auditResult = await Task.Run(() =>
                {
                    // The report file is written before the dashboard snapshot is built, so the
                    // two come from separate reads of the catalog.
                    string path = ExportAuditResultText(auditBuilder());
                    CatalogAuditDashboardSnapshot snapshot = CatalogToolsValidationAuditService.BuildDashboardSnapshot();
                    return Tuple.Create(path, snapshot);
                });
                // Remembered before the views update so the open-latest button points at this run
                // even if a later step throws.
                _lastAuditReportPath = auditResult.Item1;
                UpdateAuditDashboard(auditResult.Item2, _lastAuditReportPath);
                CatalogMaintenancePrioritySnapshot prioritySnapshot =
                    CatalogToolsValidationAuditService.BuildMaintenancePrioritySnapshot(auditResult.Item2);
                UpdateLibraryHealth(prioritySnapshot);
                _lastMaintenanceWorkQueue =
                    CatalogToolsValidationAuditService.BuildMaintenanceWorkQueue(auditResult.Item2, prioritySnapshot);
                UpdateMaintenanceWorkQueue(_lastMaintenanceWorkQueue);
                _lastMaintenanceSimulation =
                    CatalogToolsValidationAuditService.BuildMaintenanceSimulation(auditResult.Item2);
                UpdateMaintenanceSimulation(_lastMaintenanceSimulation);
                List<CatalogAuditHistoryEntry> history = await Task.Run(() =>
                    CatalogToolsValidationAuditService.SaveAuditSnapshot(
                        auditResult.Item2,
                        prioritySnapshot,
                        _lastAuditReportPath));
                UpdateAuditHistory(history);
                StatusText.Text = "Auditoria concluída." + Environment.NewLine + "Relatório disponível em:" + Environment.NewLine + _lastAuditReportPath;
            }
            catch
            {
                StatusText.Text = errorMessage;
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        private async void ExportCatalogValidationAuditButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExportCatalogValidationAuditButton.IsEnabled = false;
                StatusText.Text = "Exportando auditoria da Biblioteca PRO...";
                string reportPath = await Task.Run(ExportCatalogValidationAudit);
                _lastAuditReportPath = reportPath;
                StatusText.Text = "Auditoria PRO exportada com sucesso. Caminho: " + reportPath;
            }
            catch
            {
                StatusText.Text = "Não foi possível exportar a auditoria PRO. Tente novamente.";
            }
            finally
            {
                ExportCatalogValidationAuditButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Exports only the full audit text; unlike the audit buttons it does not refresh the
        /// dashboard or add a history entry.
        /// </summary>
        private static string ExportCatalogValidationAudit()
        {
            string diagnosticsDirectory = GetDiagnosticsDirectory();
            Directory.CreateDirectory(diagnosticsDirectory);
            string filePath = GetUniqueDiagnosticsFilePath(diagnosticsDirectory, "revitblocks-catalogtools-validation-audit");
            File.WriteAllText(filePath, CatalogToolsValidationAuditService.BuildFullAudit(), new UTF8Encoding(false));
            return filePath;
        }

        /// <summary>
        /// The detail listings reuse the audit pipeline, so each also refreshes the dashboard,
        /// health and queues and adds a history entry.
        /// </summary>
        private async void ListMissingCategoryFamiliesButton_Click(object sender, RoutedEventArgs e)
        {
            await RunCatalogValidationAudit(
                ListMissingCategoryFamiliesButton,
                "Listando famílias sem categoria...",
                CatalogToolsValidationAuditService.BuildMissingCategoriesDetails,
                "Não foi possível listar famílias sem categoria. Tente novamente.");
        }

        private async void ListMissingThumbnailFamiliesButton_Click(object sender, RoutedEventArgs e)
        {
            await RunCatalogValidationAudit(
                ListMissingThumbnailFamiliesButton,
                "Listando famílias sem thumbnail...",
                CatalogToolsValidationAuditService.BuildMissingThumbnailsDetails,
                "Não foi possível listar famílias sem thumbnail. Tente novamente.");
        }

        private async void ListDuplicateFamiliesButton_Click(object sender, RoutedEventArgs e)
        {
            await RunCatalogValidationAudit(
                ListDuplicateFamiliesButton,
                "Listando duplicados...",
                CatalogToolsValidationAuditService.BuildDuplicateDetails,
                "Não foi possível listar duplicados. Tente novamente.");
        }

        private async void ExportCatalogAuditDetailsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExportCatalogAuditDetailsButton.IsEnabled = false;
                StatusText.Text = "Exportando detalhes da auditoria...";
                // The service returns the status text itself, which is shown as is.
                StatusText.Text = await Task.Run(() =>
                    CatalogToolsValidationAuditService.ExportDetailCsvFiles(GetDiagnosticsDirectory()));
            }
            catch
            {
                StatusText.Text = "Não foi possível exportar os detalhes da auditoria. Tente novamente.";
            }
            finally
            {
                ExportCatalogAuditDetailsButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Builds the plan off the UI thread, caches it for the export button and shows its report
        /// in the status line.
        /// </summary>
        private async void GenerateMaintenancePlanButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GenerateMaintenancePlanButton.IsEnabled = false;
                StatusText.Text = "Gerando plano de manutenção...";
                CatalogMaintenancePlanSnapshot snapshot =
                    await Task.Run(CatalogToolsValidationAuditService.BuildMaintenancePlanSnapshot);
                _lastMaintenancePlanSnapshot = snapshot;
                StatusText.Text = CatalogToolsValidationAuditService.BuildMaintenancePlanReport(snapshot);
            }
            catch
            {
                StatusText.Text = "Não foi possível gerar o plano de manutenção. Tente novamente.";
            }
            finally
            {
                GenerateMaintenancePlanButton.IsEnabled = true;
            }
        }

        private async void ExportMaintenancePlanButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExportMaintenancePlanButton.IsEnabled = false;
                StatusText.Text = "Exportando plano de manutenção...";
                // Copied on the UI thread before the worker starts, so the export uses the plan
                // that existed when it was clicked.
                CatalogMaintenancePlanSnapshot snapshot = _lastMaintenancePlanSnapshot;
                string reportPath = await Task.Run(() => ExportMaintenancePlan(snapshot));
                _lastAuditReportPath = reportPath;
                StatusText.Text = "Plano de manutenção exportado com sucesso. Caminho: " + reportPath;
            }
            catch
            {
                StatusText.Text = "Não foi possível exportar o plano de manutenção. Tente novamente.";
            }
            finally
            {
                ExportMaintenancePlanButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Without a cached plan (none generated this session), a fresh one is built so the export
        /// still produces a file.
        /// </summary>
        private static string ExportMaintenancePlan(CatalogMaintenancePlanSnapshot snapshot)
        {
            if (snapshot == null)
            {
                snapshot = CatalogToolsValidationAuditService.BuildMaintenancePlanSnapshot();
            }

            string diagnosticsDirectory = GetDiagnosticsDirectory();
            Directory.CreateDirectory(diagnosticsDirectory);
            string filePath = GetUniqueDiagnosticsFilePath(diagnosticsDirectory, "revitblocks-maintenance-plan");
            File.WriteAllText(
                filePath,
                CatalogToolsValidationAuditService.BuildMaintenancePlanReport(snapshot),
                new UTF8Encoding(false));
            return filePath;
        }

        /// <summary>
        /// Writes whichever audit text the pipeline produced to a new library-audit-result file.
        /// </summary>
        private static string ExportAuditResultText(string auditText)
        {
            string diagnosticsDirectory = GetDiagnosticsDirectory();
            Directory.CreateDirectory(diagnosticsDirectory);
            string filePath = GetUniqueDiagnosticsFilePath(diagnosticsDirectory, "revitblocks-library-audit-result");
            File.WriteAllText(filePath, auditText, new UTF8Encoding(false));
            return filePath;
        }

        /// <summary>
        /// Fills the audit counters from the snapshot; negative counts show as unavailable and a
        /// null invalid-hash count does too. The timestamp is the local time of display, not the
        /// time inside the snapshot.
        /// </summary>
        private void UpdateAuditDashboard(CatalogAuditDashboardSnapshot snapshot, string reportPath)
        {
            AuditTotalFamiliesText.Text = DashboardCount(snapshot.TotalFamilies);
            AuditMissingCategoriesText.Text = DashboardCount(snapshot.MissingCategories);
            AuditMissingThumbnailsText.Text = DashboardCount(snapshot.MissingThumbnails);
            AuditDuplicatesText.Text = DashboardCount(snapshot.Duplicates);
            AuditInvalidHashesText.Text = snapshot.InvalidHashes.HasValue
                ? DashboardCount(snapshot.InvalidHashes.Value)
                : "não disponível";
            AuditLastRunText.Text = "Última auditoria: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            LibrarySummaryLastAuditText.Text = AuditLastRunText.Text;
            AuditLastReportPathText.Text = "Relatório: " + reportPath;
        }

        /// <summary>
        /// Negative values mean "not measured". Non-negative values use "N0" in the current
        /// culture, so 12345 shows as "12,345" under en-US or "12.345" under pt-BR.
        /// </summary>
        private static string DashboardCount(int value)
        {
            return value >= 0 ? value.ToString("N0") : "não disponível";
        }

        /// <summary>
        /// The indicator is picked by exact status text: "Saudável" gives green, "Atenção" yellow,
        /// and any other text, including null, red. The summary card mirrors the status and score,
        /// and up to three recommendations are shown.
        /// </summary>
        private void UpdateLibraryHealth(CatalogMaintenancePrioritySnapshot snapshot)
        {
            string indicator = snapshot.HealthStatus == "Saudável"
                ? "🟢"
                : snapshot.HealthStatus == "Atenção"
                    ? "🟡"
                    : "🔴";
            LibraryHealthStatusText.Text = indicator + " " + snapshot.HealthStatus;
            LibraryHealthScoreText.Text = "Score: " + snapshot.OverallScore + " / 100";
            LibrarySummaryStatusText.Text = "Status: " + snapshot.HealthStatus;
            LibrarySummaryScoreText.Text = snapshot.OverallScore + " / 100";
            HealthTotalFamiliesText.Text = DashboardCount(snapshot.TotalFamilies);
            HealthMissingCategoriesText.Text = DashboardCount(snapshot.MissingCategories);
            HealthMissingThumbnailsText.Text = DashboardCount(snapshot.MissingThumbnails);
            HealthDuplicatesText.Text = DashboardCount(snapshot.DuplicateFamilies);
            HealthInvalidHashesText.Text = snapshot.InvalidHashes.HasValue
                ? DashboardCount(snapshot.InvalidHashes.Value)
                : "não disponível";
            SetHealthRecommendation(HealthRecommendation1Text, snapshot, 0);
            SetHealthRecommendation(HealthRecommendation2Text, snapshot, 1);
            SetHealthRecommendation(HealthRecommendation3Text, snapshot, 2);
        }

        /// <summary>
        /// Shows recommendation number index+1 when the list has that many items, otherwise hides
        /// the line and clears its text so no stale value remains.
        /// </summary>
        private static void SetHealthRecommendation(
            TextBlock textBlock,
            CatalogMaintenancePrioritySnapshot snapshot,
            int index)
        {
            bool exists = index < snapshot.Recommendations.Count;
            textBlock.Visibility = exists ? Visibility.Visible : Visibility.Collapsed;
            textBlock.Text = exists ? "- " + snapshot.Recommendations[index] : string.Empty;
        }

        /// <summary>
        /// Counts high and medium items across the whole queue, then shows the first three items
        /// twice: in the detailed queue view and as numbered executive actions.
        /// </summary>
        private void UpdateMaintenanceWorkQueue(List<CatalogMaintenanceWorkItem> queue)
        {
            int highCount = queue.Count(item => item.Priority == MaintenancePriority.Alta);
            int mediumCount = queue.Count(item => item.Priority == MaintenancePriority.Media);
            MaintenanceQueueSummaryText.Text =
                "Prioridade alta: " + highCount + " | média: " + mediumCount;
            SetMaintenanceQueueItem(MaintenanceQueueItem1Text, queue, 0);
            SetMaintenanceQueueItem(MaintenanceQueueItem2Text, queue, 1);
            SetMaintenanceQueueItem(MaintenanceQueueItem3Text, queue, 2);
            SetExecutiveAction(ExecutiveAction1Text, queue, 0);
            SetExecutiveAction(ExecutiveAction2Text, queue, 1);
            SetExecutiveAction(ExecutiveAction3Text, queue, 2);
        }

        /// <summary>
        /// Numbered lines start at 1; for example index 0 with title "Thumbnails", description
        /// "Catálogo" and quantity 1200 gives "1. Thumbnails | Impacto: Catálogo | Quantidade
        /// afetada: 1,200" (separator per culture).
        /// </summary>
        private static void SetExecutiveAction(
            TextBlock textBlock,
            List<CatalogMaintenanceWorkItem> queue,
            int index)
        {
            bool exists = index < queue.Count && index < 3;
            textBlock.Visibility = exists ? Visibility.Visible : Visibility.Collapsed;
            if (!exists)
            {
                textBlock.Text = string.Empty;
                return;
            }

            CatalogMaintenanceWorkItem item = queue[index];
            textBlock.Text = (index + 1) + ". " + item.Title + " | Impacto: " + item.Description + " | Quantidade afetada: " + DashboardCount(item.Quantity);
        }

        /// <summary>
        /// Two-line item: priority label and affected count, then title and description.
        /// </summary>
        private static void SetMaintenanceQueueItem(
            TextBlock textBlock,
            List<CatalogMaintenanceWorkItem> queue,
            int index)
        {
            bool exists = index < queue.Count;
            textBlock.Visibility = exists ? Visibility.Visible : Visibility.Collapsed;
            if (!exists)
            {
                textBlock.Text = string.Empty;
                return;
            }

            CatalogMaintenanceWorkItem item = queue[index];
            textBlock.Text = MaintenancePriorityLabel(item.Priority) + " | " + DashboardCount(item.Quantity)
                + Environment.NewLine + item.Title + " - " + item.Description;
        }

        /// <summary>
        /// Only Media needs an accented label; every other priority uses its enum name, such as
        /// "Alta".
        /// </summary>
        private static string MaintenancePriorityLabel(MaintenancePriority priority)
        {
            return priority == MaintenancePriority.Media ? "Média" : priority.ToString();
        }

        private async void ExportMaintenanceWorkQueueButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExportMaintenanceWorkQueueButton.IsEnabled = false;
                StatusText.Text = "Exportando fila de manutenção...";
                List<CatalogMaintenanceWorkItem> queue = _lastMaintenanceWorkQueue;
                string reportPath = await Task.Run(() => ExportMaintenanceWorkQueue(queue));
                _lastAuditReportPath = reportPath;
                StatusText.Text = "Fila de manutenção exportada com sucesso. Caminho: " + reportPath;
            }
            catch
            {
                StatusText.Text = "Não foi possível exportar a fila de manutenção. Tente novamente.";
            }
            finally
            {
                ExportMaintenanceWorkQueueButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Without a queue from an audit run this session, the service's parameterless builder
        /// supplies one so the export still works.
        /// </summary>
        private static string ExportMaintenanceWorkQueue(List<CatalogMaintenanceWorkItem> queue)
        {
            if (queue == null)
            {
                queue = CatalogToolsValidationAuditService.BuildMaintenanceWorkQueue();
            }

            string diagnosticsDirectory = GetDiagnosticsDirectory();
            Directory.CreateDirectory(diagnosticsDirectory);
            string filePath = GetUniqueDiagnosticsFilePath(diagnosticsDirectory, "revitblocks-maintenance-workqueue");
            File.WriteAllText(
                filePath,
                CatalogToolsValidationAuditService.BuildMaintenanceWorkQueueReport(queue),
                new UTF8Encoding(false));
            return filePath;
        }

        /// <summary>
        /// Sorts entries newest first, shows the count and last run time, and compares the two
        /// newest entries. The trend view is built from the list in its original order.
        /// </summary>
        private void UpdateAuditHistory(List<CatalogAuditHistoryEntry> history)
        {
            List<CatalogAuditHistoryEntry> ordered = history.OrderByDescending(entry => entry.DateTime).ToList();
            CatalogAuditHistoryEntry latest = ordered.FirstOrDefault();
            AuditHistoryCountText.Text = "Auditorias registradas: " + ordered.Count;
            UpdateAuditTrend(CatalogToolsValidationAuditService.BuildAuditTrendSnapshot(history));
            if (latest == null)
            {
                AuditHistoryLastRunText.Text = "Última auditoria: ainda não registrada";
                AuditHistoryVariationText.Text = "Variação: histórico anterior indisponível";
                return;
            }

            AuditHistoryLastRunText.Text = "Última auditoria: " + latest.DateTime.ToString("dd/MM/yyyy HH:mm:ss");
            if (ordered.Count < 2)
            {
                AuditHistoryVariationText.Text = "Variação: histórico anterior indisponível";
                return;
            }

            // Differences are latest minus previous; for example scores 82 and 75 give "score +7",
            // and missing thumbnails 40 after 52 give "thumbnails -12".
            CatalogAuditHistoryEntry previous = ordered[1];
            AuditHistoryVariationText.Text = "Variação: score "
                + SignedVariation(latest.HealthScore - previous.HealthScore)
                + " | thumbnails "
                + SignedVariation(latest.MissingThumbnail - previous.MissingThumbnail)
                + " | duplicados "
                + SignedVariation(latest.Duplicates - previous.Duplicates);
        }

        /// <summary>
        /// Positive values get an explicit plus sign; zero prints "0" and negatives keep their own
        /// minus sign.
        /// </summary>
        private static string SignedVariation(int value)
        {
            return value > 0 ? "+" + value : value.ToString();
        }

        /// <summary>
        /// A negative current score means there is no trend data, and a negative previous score
        /// means there is no earlier run to compare. TrendStatus arrives in English and is mapped
        /// to the Portuguese labels, with any other value shown as critical.
        /// </summary>
        private void UpdateAuditTrend(CatalogAuditTrendSnapshot trend)
        {
            if (trend.CurrentScore < 0)
            {
                AuditTrendStatusText.Text = "Status atual: indisponível";
                AuditTrendScoreText.Text = "Score atual: -";
                AuditTrendEvolutionText.Text = "Evolução do score: -";
                AuditTrendIndicatorsText.Text = "Variações: histórico anterior indisponível";
                return;
            }

            string statusText = trend.TrendStatus == "Healthy"
                ? "Saudável"
                : trend.TrendStatus == "Attention"
                    ? "Atenção"
                    : "Crítico";
            AuditTrendStatusText.Text = "Status atual: " + statusText;
            AuditTrendScoreText.Text = "Score atual: " + trend.CurrentScore + " / 100";
            if (trend.PreviousScore < 0)
            {
                AuditTrendEvolutionText.Text = "Evolução do score: histórico anterior indisponível";
                AuditTrendIndicatorsText.Text = "Variações: histórico anterior indisponível";
                return;
            }

            AuditTrendEvolutionText.Text = "Evolução do score: " + SignedVariation(trend.ScoreVariation);
            AuditTrendIndicatorsText.Text =
                "Variações: thumbnails " + SignedVariation(trend.MissingThumbnailVariation)
                + " | duplicados " + SignedVariation(trend.DuplicateVariation)
                + " | hash " + SignedVariation(trend.HashVariation);
        }

        private async void ExportAuditHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExportAuditHistoryButton.IsEnabled = false;
                StatusText.Text = "Exportando histórico de auditorias...";
                string reportPath = await Task.Run(ExportAuditHistory);
                _lastAuditReportPath = reportPath;
                StatusText.Text = "Histórico de auditorias exportado. Caminho: " + reportPath;
            }
            catch
            {
                StatusText.Text = "Não foi possível exportar o histórico de auditorias. Tente novamente.";
            }
            finally
            {
                ExportAuditHistoryButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Uses one fixed file name, so each export overwrites the previous history file instead of
        /// adding a numbered copy.
        /// </summary>
        private static string ExportAuditHistory()
        {
            string diagnosticsDirectory = GetDiagnosticsDirectory();
            Directory.CreateDirectory(diagnosticsDirectory);
            string filePath = Path.Combine(diagnosticsDirectory, "revitblocks-audit-history.txt");
            File.WriteAllText(filePath, CatalogToolsValidationAuditService.BuildAuditHistoryReport(), new UTF8Encoding(false));
            return filePath;
        }

        /// <summary>
        /// Shows at most the first three simulations; missing slots are hidden.
        /// </summary>
        private void UpdateMaintenanceSimulation(List<CatalogMaintenanceSimulationSnapshot> simulations)
        {
            SetMaintenanceSimulation(MaintenanceSimulation1Text, simulations, 0);
            SetMaintenanceSimulation(MaintenanceSimulation2Text, simulations, 1);
            SetMaintenanceSimulation(MaintenanceSimulation3Text, simulations, 2);
        }

        /// <summary>
        /// Three-line entry: operation name, affected count with priority, then the estimated
        /// impact text.
        /// </summary>
        private static void SetMaintenanceSimulation(
            TextBlock textBlock,
            List<CatalogMaintenanceSimulationSnapshot> simulations,
            int index)
        {
            bool exists = index < simulations.Count;
            textBlock.Visibility = exists ? Visibility.Visible : Visibility.Collapsed;
            if (!exists)
            {
                textBlock.Text = string.Empty;
                return;
            }

            CatalogMaintenanceSimulationSnapshot simulation = simulations[index];
            textBlock.Text = simulation.OperationName
                + Environment.NewLine + "Afetados: " + DashboardCount(simulation.AffectedCount)
                + " | prioridade: " + MaintenancePriorityLabel(simulation.Priority)
                + Environment.NewLine + simulation.EstimatedImpact;
        }

        private async void ExportMaintenanceSimulationButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExportMaintenanceSimulationButton.IsEnabled = false;
                StatusText.Text = "Exportando simulação de manutenção...";
                List<CatalogMaintenanceSimulationSnapshot> simulations = _lastMaintenanceSimulation;
                string reportPath = await Task.Run(() => ExportMaintenanceSimulation(simulations));
                _lastAuditReportPath = reportPath;
                StatusText.Text = "Simulação de manutenção exportada. Caminho: " + reportPath;
            }
            catch
            {
                StatusText.Text = "Não foi possível exportar a simulação. Tente novamente.";
            }
            finally
            {
                ExportMaintenanceSimulationButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Falls back to a freshly built simulation when no audit has run this session.
        /// </summary>
        private static string ExportMaintenanceSimulation(
            List<CatalogMaintenanceSimulationSnapshot> simulations)
        {
            if (simulations == null)
            {
                simulations = CatalogToolsValidationAuditService.BuildMaintenanceSimulation();
            }

            string diagnosticsDirectory = GetDiagnosticsDirectory();
            Directory.CreateDirectory(diagnosticsDirectory);
            string filePath = GetUniqueDiagnosticsFilePath(diagnosticsDirectory, "revitblocks-maintenance-simulation");
            File.WriteAllText(
                filePath,
                CatalogToolsValidationAuditService.BuildMaintenanceSimulationReport(simulations),
                new UTF8Encoding(false));
            return filePath;
        }

        private async void ExportExecutiveReportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExportExecutiveReportButton.IsEnabled = false;
                StatusText.Text = "Exportando relatório executivo da Biblioteca PRO...";
                string reportPath = await Task.Run(ExportExecutiveReport);
                _lastAuditReportPath = reportPath;
                StatusText.Text = "Relatório executivo exportado. Caminho: " + reportPath;
            }
            catch
            {
                StatusText.Text = "Não foi possível exportar o relatório executivo. Tente novamente.";
            }
            finally
            {
                ExportExecutiveReportButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Always builds a fresh snapshot from the service rather than using the cached audit
        /// results.
        /// </summary>
        private static string ExportExecutiveReport()
        {
            CatalogMaintenanceReportSnapshot snapshot =
                CatalogToolsValidationAuditService.BuildMaintenanceReportSnapshot();
            string diagnosticsDirectory = GetDiagnosticsDirectory();
            Directory.CreateDirectory(diagnosticsDirectory);
            string filePath = GetUniqueDiagnosticsFilePath(
                diagnosticsDirectory,
                "revitblocks-library-executive-report");
            File.WriteAllText(
                filePath,
                CatalogToolsValidationAuditService.BuildMaintenanceReport(snapshot),
                new UTF8Encoding(false));
            return filePath;
        }

        /// <summary>
        /// Opens the remembered report if it still exists; otherwise opens the .txt file with the
        /// latest write time in the top level of the diagnostics folder. The path actually opened
        /// becomes the remembered one.
        /// </summary>
        private void OpenLatestAuditReportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string reportPath = _lastAuditReportPath;
                if (string.IsNullOrWhiteSpace(reportPath) || !File.Exists(reportPath))
                {
                    string diagnosticsDirectory = GetDiagnosticsDirectory();
                    if (!Directory.Exists(diagnosticsDirectory))
                    {
                        StatusText.Text = "Nenhum relatório TXT foi encontrado.";
                        return;
                    }

                    // FirstOrDefault gives null for an empty folder, which the next check turns
                    // into the no-report message.
                    reportPath = Directory.EnumerateFiles(diagnosticsDirectory, "*.txt", SearchOption.TopDirectoryOnly)
                        .OrderByDescending(File.GetLastWriteTimeUtc)
                        .FirstOrDefault();
                }

                if (string.IsNullOrWhiteSpace(reportPath))
                {
                    StatusText.Text = "Nenhum relatório TXT foi encontrado.";
                    return;
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = reportPath,
                    UseShellExecute = true
                });
                _lastAuditReportPath = reportPath;
                StatusText.Text = "Relatório aberto: " + reportPath;
            }
            catch
            {
                StatusText.Text = "Não foi possível abrir o relatório. Tente novamente.";
            }
        }

        /// <summary>
        /// Lists up to 20 script candidates, highest priority first and then by path ignoring case.
        /// For example "Scripts\publish-thumbnails.ps1" matches publish and thumbnail for 20, plus
        /// 1 for .ps1, giving 21.
        /// </summary>
        private static string BuildCatalogToolsScriptMap()
        {
            if (!Directory.Exists(CatalogToolsDirectory))
            {
                return "CatalogTools: não encontrado";
            }

            List<string> candidates = FindCatalogToolsCandidates(CatalogScriptExtensions);
            candidates.Sort(CompareCatalogScriptCandidates);

            StringBuilder report = new StringBuilder();
            report.AppendLine("CatalogTools: encontrado");
            report.AppendLine("Candidatos encontrados: " + candidates.Count);
            report.Append("Principais candidatos:");

            int displayCount = Math.Min(20, candidates.Count);
            if (displayCount == 0)
            {
                report.Append(" nenhum arquivo .ps1, .bat, .cmd ou .exe encontrado");
            }
            else
            {
                for (int index = 0; index < displayCount; index++)
                {
                    string relativePath = candidates[index];
                    report.AppendLine();
                    report.Append(IsCatalogScriptRelated(relativePath) ? "- [relacionado] " : "- ");
                    report.Append(relativePath);
                }
            }

            return report.ToString();
        }

        /// <summary>
        /// Takes the top 30 files by keyword priority, then prints them in fixed groups: projects,
        /// scripts, config/reports, source. Priority order is kept inside each group, and empty
        /// groups print no header.
        /// </summary>
        private static string BuildCatalogToolsFileMap()
        {
            if (!Directory.Exists(CatalogToolsDirectory))
            {
                return "CatalogTools: não encontrado";
            }

            List<string> candidates = FindCatalogToolsCandidates(CatalogFileExtensions);
            candidates.Sort(CompareCatalogFileCandidates);

            var selected = new List<string>();
            int displayCount = Math.Min(30, candidates.Count);
            for (int index = 0; index < displayCount; index++)
            {
                selected.Add(candidates[index]);
            }

            StringBuilder report = new StringBuilder();
            report.AppendLine("CatalogTools: encontrado");
            report.AppendLine("Arquivos candidatos encontrados: " + candidates.Count);
            report.Append("Principais candidatos (até 30):");

            if (selected.Count == 0)
            {
                report.Append(" nenhum arquivo candidato encontrado");
                return report.ToString();
            }

            AppendCatalogFileGroup(report, selected, "Projetos/Soluções", "project");
            AppendCatalogFileGroup(report, selected, "Scripts", "script");
            AppendCatalogFileGroup(report, selected, "Config/relatórios", "config");
            AppendCatalogFileGroup(report, selected, "Código fonte", "source");
            return report.ToString();
        }

        /// <summary>
        /// Analyzes every candidate file, collects all type, method and file-level candidates,
        /// sorts them by score and prints the top 30 with the terms that matched.
        /// </summary>
        private static string BuildCatalogToolsCommandMap()
        {
            if (!Directory.Exists(CatalogToolsDirectory))
            {
                return "CatalogTools: não encontrado";
            }

            List<string> files = FindCatalogToolsCandidates(CatalogCommandMapExtensions);
            List<CatalogCommandCandidate> candidates = new List<CatalogCommandCandidate>();
            foreach (string relativePath in files)
            {
                candidates.AddRange(AnalyzeCatalogCommandFile(relativePath));
            }

            candidates.Sort(CompareCatalogCommandCandidates);

            StringBuilder report = new StringBuilder();
            report.AppendLine("CatalogTools: encontrado");
            report.AppendLine("Arquivos analisados: " + files.Count);
            report.AppendLine("Candidatos encontrados: " + candidates.Count);
            report.Append("Principais comandos/classes/funções (até 30):");

            int displayCount = Math.Min(30, candidates.Count);
            if (displayCount == 0)
            {
                report.Append(" nenhum candidato encontrado");
                return report.ToString();
            }

            for (int index = 0; index < displayCount; index++)
            {
                CatalogCommandCandidate candidate = candidates[index];
                report.AppendLine();
                report.Append("- [" + candidate.Kind + "] ");
                report.Append(candidate.Name);
                report.Append(" - ");
                report.Append(candidate.RelativePath);
                if (!string.IsNullOrWhiteSpace(candidate.MatchedTerms))
                {
                    report.Append(" (termos: " + candidate.MatchedTerms + ")");
                }
            }

            return report.ToString();
        }

        /// <summary>
        /// Returns the candidates for one file. An unreadable file or one whose path and text
        /// contain no keyword gives none. For example "Tools\UploadService.cs" mentioning upload
        /// and supabase scores 20 for two terms, 15 for "upload" in the path and 5 for .cs, giving
        /// 40; its class UploadService then scores 40+30+15 = 85.
        /// </summary>
        private static List<CatalogCommandCandidate> AnalyzeCatalogCommandFile(string relativePath)
        {
            var candidates = new List<CatalogCommandCandidate>();
            string absolutePath = Path.Combine(CatalogToolsDirectory, relativePath);
            string content;
            try
            {
                content = File.ReadAllText(absolutePath);
            }
            catch
            {
                return candidates;
            }

            // The relative path is searched together with the content so a keyword only in the
            // folder or file name still counts.
            List<string> fileTerms = FindCatalogCommandTerms(relativePath + Environment.NewLine + content);
            if (fileTerms.Count == 0)
            {
                return candidates;
            }

            string matchedTermsText = string.Join(", ", fileTerms);
            int fileScore = CatalogCommandScore(relativePath, fileTerms);
            if (string.Equals(Path.GetExtension(relativePath), ".cs", StringComparison.OrdinalIgnoreCase))
            {
                AddCatalogCodeCandidates(candidates, relativePath, content, matchedTermsText, fileScore);
            }

            // Files that gave no type or method candidates, including every non-.cs file, are
            // listed once under the file name with the file's own score.
            if (candidates.Count == 0)
            {
                candidates.Add(new CatalogCommandCandidate
                {
                    RelativePath = relativePath,
                    Kind = CatalogCommandFileKind(relativePath),
                    Name = Path.GetFileName(relativePath),
                    MatchedTerms = matchedTermsText,
                    Score = fileScore
                });
            }

            return candidates;
        }

        /// <summary>
        /// Adds a candidate for each declared type or method whose name contains a keyword or ends
        /// like a command name. Types score file score + 30, methods + 20, plus 15 per keyword in
        /// the name. The regexes run over the whole text, so declarations inside comments or
        /// strings count, and overloads add one entry each.
        /// </summary>
        private static void AddCatalogCodeCandidates(
            List<CatalogCommandCandidate> candidates,
            string relativePath,
            string content,
            string matchedTermsText,
            int fileScore)
        {
            foreach (Match typeMatch in CatalogTypeRegex.Matches(content))
            {
                string name = typeMatch.Groups[2].Value;
                List<string> terms = FindCatalogCommandTerms(name);
                if (terms.Count > 0 || IsLikelyCatalogCommandName(name))
                {
                    candidates.Add(new CatalogCommandCandidate
                    {
                        RelativePath = relativePath,
                        Kind = typeMatch.Groups[1].Value,
                        Name = name,
                        MatchedTerms = MergeCatalogTerms(matchedTermsText, terms),
                        Score = fileScore + 30 + CatalogCommandNameScore(name)
                    });
                }
            }

            foreach (Match methodMatch in CatalogMethodRegex.Matches(content))
            {
                string name = methodMatch.Groups[1].Value;
                List<string> terms = FindCatalogCommandTerms(name);
                if (terms.Count > 0 || IsLikelyCatalogCommandName(name))
                {
                    candidates.Add(new CatalogCommandCandidate
                    {
                        RelativePath = relativePath,
                        Kind = "method",
                        Name = name,
                        MatchedTerms = MergeCatalogTerms(matchedTermsText, terms),
                        Score = fileScore + 20 + CatalogCommandNameScore(name)
                    });
                }
            }
        }

        /// <summary>
        /// Returns each keyword contained in the text, in the keyword array's order and at most
        /// once; "ThumbnailQueue" gives thumbnail, thumb, queue.
        /// </summary>
        private static List<string> FindCatalogCommandTerms(string text)
        {
            var terms = new List<string>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return terms;
            }

            foreach (string keyword in CatalogCommandKeywords)
            {
                if (text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    terms.Add(keyword);
                }
            }

            return terms;
        }

        /// <summary>
        /// Puts the member's own terms first, then adds the file's terms not already present,
        /// ignoring case; member [thumb] with file "catalog, thumb" gives "thumb, catalog".
        /// </summary>
        private static string MergeCatalogTerms(string fileTerms, List<string> memberTerms)
        {
            if (memberTerms == null || memberTerms.Count == 0)
            {
                return fileTerms;
            }

            var merged = new List<string>();
            foreach (string term in memberTerms)
            {
                merged.Add(term);
            }

            // The file terms arrive joined by ", ", so they are split on exactly that separator to
            // rebuild the list.
            string[] fileTermParts = fileTerms.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string term in fileTermParts)
            {
                if (!ContainsTerm(merged, term))
                {
                    merged.Add(term);
                }
            }

            return string.Join(", ", merged);
        }

        private static bool ContainsTerm(List<string> terms, string term)
        {
            foreach (string existing in terms)
            {
                if (string.Equals(existing, term, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A name with no keyword still qualifies by its suffix, so "ExportRunner" or "SyncHandler"
        /// is listed.
        /// </summary>
        private static bool IsLikelyCatalogCommandName(string name)
        {
            return name.EndsWith("Command", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("Handler", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("Service", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("Runner", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Label for file-level candidates. A .cs file only reaches this when no type or method
        /// qualified, and it is then labelled "file".
        /// </summary>
        private static string CatalogCommandFileKind(string relativePath)
        {
            string extension = Path.GetExtension(relativePath);
            if (string.Equals(extension, ".ps1", StringComparison.OrdinalIgnoreCase))
            {
                return "script";
            }

            if (string.Equals(extension, ".md", StringComparison.OrdinalIgnoreCase))
            {
                return "doc";
            }

            if (string.Equals(extension, ".json", StringComparison.OrdinalIgnoreCase))
            {
                return "config";
            }

            return "file";
        }

        /// <summary>
        /// Higher score first; ties fall back to path and then name, both ignoring case, so equal
        /// scores print in a stable order.
        /// </summary>
        private static int CompareCatalogCommandCandidates(CatalogCommandCandidate left, CatalogCommandCandidate right)
        {
            int scoreComparison = right.Score.CompareTo(left.Score);
            if (scoreComparison != 0)
            {
                return scoreComparison;
            }

            int pathComparison = StringComparer.OrdinalIgnoreCase.Compare(left.RelativePath, right.RelativePath);
            return pathComparison != 0
                ? pathComparison
                : StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name);
        }

        /// <summary>
        /// A file's score is 10 per matched term, 15 per keyword in its path, and 5 more for C#
        /// source.
        /// </summary>
        private static int CatalogCommandScore(string relativePath, List<string> matchedTerms)
        {
            int score = matchedTerms.Count * 10;
            score += CatalogCommandNameScore(relativePath);
            if (string.Equals(Path.GetExtension(relativePath), ".cs", StringComparison.OrdinalIgnoreCase))
            {
                score += 5;
            }

            return score;
        }

        private static int CatalogCommandNameScore(string name)
        {
            int score = 0;
            foreach (string keyword in CatalogCommandKeywords)
            {
                if (name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 15;
                }
            }

            return score;
        }

        /// <summary>
        /// Walks the catalog tree depth-first with an explicit stack and returns matching files as
        /// paths relative to the root. A directory that cannot be listed is skipped with no error,
        /// and ignored folder names and reparse points (junctions, symbolic links) are never
        /// entered, so a linked loop cannot cause an endless walk. Output order follows the stack,
        /// so callers sort it.
        /// </summary>
        private static List<string> FindCatalogToolsCandidates(HashSet<string> extensions)
        {
            List<string> candidates = new List<string>();
            Stack<string> pending = new Stack<string>();
            pending.Push(CatalogToolsDirectory);

            while (pending.Count > 0)
            {
                string directory = pending.Pop();
                string[] files;
                try
                {
                    files = Directory.GetFiles(directory, "*", SearchOption.TopDirectoryOnly);
                }
                catch
                {
                    files = Array.Empty<string>();
                }

                foreach (string filePath in files)
                {
                    if (extensions.Contains(Path.GetExtension(filePath)))
                    {
                        candidates.Add(Path.GetRelativePath(CatalogToolsDirectory, filePath));
                    }
                }

                string[] directories;
                try
                {
                    directories = Directory.GetDirectories(directory, "*", SearchOption.TopDirectoryOnly);
                }
                catch
                {
                    directories = Array.Empty<string>();
                }

                foreach (string childDirectory in directories)
                {
                    try
                    {
                        var info = new DirectoryInfo(childDirectory);
                        // Reading Attributes can throw for an inaccessible folder; the empty catch
                        // below just skips that folder.
                        if (CatalogToolsIgnoredDirectories.Contains(info.Name) || (info.Attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            continue;
                        }

                        pending.Push(childDirectory);
                    }
                    catch
                    {
                    }
                }
            }

            return candidates;
        }

        /// <summary>
        /// Writes one group's header the first time a matching path is found, preceded by a blank
        /// line, then one "- path" line per member.
        /// </summary>
        private static void AppendCatalogFileGroup(
            StringBuilder report,
            List<string> candidates,
            string groupTitle,
            string groupKey)
        {
            bool hasGroup = false;
            foreach (string relativePath in candidates)
            {
                if (!string.Equals(CatalogFileGroup(relativePath), groupKey, StringComparison.Ordinal))
                {
                    continue;
                }

                if (!hasGroup)
                {
                    report.AppendLine();
                    report.AppendLine();
                    report.Append(groupTitle + ":");
                    hasGroup = true;
                }

                report.AppendLine();
                report.Append("- " + relativePath);
            }
        }

        /// <summary>
        /// ".csproj" and ".sln" are projects, ".ps1" scripts and ".cs" source; every other
        /// collected extension (json, csv, md, txt) is counted as config.
        /// </summary>
        private static string CatalogFileGroup(string relativePath)
        {
            string extension = Path.GetExtension(relativePath);
            if (string.Equals(extension, ".csproj", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(extension, ".sln", StringComparison.OrdinalIgnoreCase))
            {
                return "project";
            }

            if (string.Equals(extension, ".ps1", StringComparison.OrdinalIgnoreCase))
            {
                return "script";
            }

            if (string.Equals(extension, ".cs", StringComparison.OrdinalIgnoreCase))
            {
                return "source";
            }

            return "config";
        }

        /// <summary>
        /// Higher keyword priority first, then path ignoring case.
        /// </summary>
        private static int CompareCatalogFileCandidates(string left, string right)
        {
            int priorityComparison = CatalogFilePriority(right).CompareTo(CatalogFilePriority(left));
            return priorityComparison != 0
                ? priorityComparison
                : StringComparer.OrdinalIgnoreCase.Compare(left, right);
        }

        private static int CatalogFilePriority(string relativePath)
        {
            int priority = 0;
            foreach (string keyword in CatalogFileKeywords)
            {
                if (relativePath.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    priority += 10;
                }
            }

            return priority;
        }

        private static int CompareCatalogScriptCandidates(string left, string right)
        {
            int priorityComparison = CatalogScriptPriority(right).CompareTo(CatalogScriptPriority(left));
            return priorityComparison != 0
                ? priorityComparison
                : StringComparer.OrdinalIgnoreCase.Compare(left, right);
        }

        /// <summary>
        /// True when any script keyword appears in the path; this drives the "[relacionado]"
        /// marker.
        /// </summary>
        private static bool IsCatalogScriptRelated(string relativePath)
        {
            foreach (string keyword in CatalogScriptKeywords)
            {
                if (relativePath.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 10 per keyword in the path plus 1 for .ps1, so PowerShell scripts come first among
        /// scripts with equal keyword hits.
        /// </summary>
        private static int CatalogScriptPriority(string relativePath)
        {
            int priority = 0;
            foreach (string keyword in CatalogScriptKeywords)
            {
                if (relativePath.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    priority += 10;
                }
            }

            if (string.Equals(Path.GetExtension(relativePath), ".ps1", StringComparison.OrdinalIgnoreCase))
            {
                priority += 1;
            }

            return priority;
        }

        /// <summary>
        /// Gathers the thumbnail, import CSV and report-folder status into one text. Size adds
        /// every top-level file in the thumbnail folder, while count and latest time use PNG files
        /// only. The CSV count includes every line, header included. The ten newest report files
        /// are listed. A folder that disappears mid-scan throws to the caller's catch.
        /// </summary>
        private static string BuildCatalogThumbnailAuditReport()
        {
            bool thumbsDirectoryExists = Directory.Exists(CatalogThumbnailsDirectory);
            long pngCount = 0;
            long approximateBytes = 0;
            DateTime? latestThumbWrite = null;
            if (thumbsDirectoryExists)
            {
                foreach (string filePath in Directory.EnumerateFiles(CatalogThumbnailsDirectory, "*", SearchOption.TopDirectoryOnly))
                {
                    var file = new FileInfo(filePath);
                    approximateBytes += file.Length;
                    if (string.Equals(file.Extension, ".png", StringComparison.OrdinalIgnoreCase))
                    {
                        pngCount++;
                        // Uses local LastWriteTime because the value is shown to the user; the
                        // report list below is sorted by UTC time instead.
                        if (!latestThumbWrite.HasValue || file.LastWriteTime > latestThumbWrite.Value)
                        {
                            latestThumbWrite = file.LastWriteTime;
                        }
                    }
                }
            }

            bool reportsDirectoryExists = Directory.Exists(PublicationReportsDirectory);
            bool csvExists = File.Exists(ThumbnailImportCsvPath);
            long csvLineCount = 0;
            if (csvExists)
            {
                foreach (string line in File.ReadLines(ThumbnailImportCsvPath))
                {
                    csvLineCount++;
                }
            }

            var recentFiles = new List<FileInfo>();
            if (reportsDirectoryExists)
            {
                foreach (string filePath in Directory.EnumerateFiles(PublicationReportsDirectory, "*", SearchOption.TopDirectoryOnly))
                {
                    recentFiles.Add(new FileInfo(filePath));
                }

                recentFiles.Sort((left, right) => right.LastWriteTimeUtc.CompareTo(left.LastWriteTimeUtc));
            }

            var report = new StringBuilder();
            report.AppendLine("Thumbs: " + (thumbsDirectoryExists ? pngCount + " PNGs" : "pasta não encontrada"));
            report.AppendLine("Tamanho aproximado: " + FormatApproximateSize(approximateBytes));
            report.AppendLine("Último thumb: " + (latestThumbWrite.HasValue ? latestThumbWrite.Value.ToString("dd/MM/yyyy HH:mm:ss") : "indisponível"));
            report.AppendLine("CSV import: " + (csvExists ? "encontrado, " + csvLineCount + " linhas" : "não encontrado"));
            report.AppendLine("Relatórios: " + PathAvailability(reportsDirectoryExists));
            report.Append("Arquivos recentes:");
            int recentFileCount = Math.Min(10, recentFiles.Count);
            if (recentFileCount == 0)
            {
                report.Append(" nenhum arquivo encontrado");
            }
            else
            {
                for (int index = 0; index < recentFileCount; index++)
                {
                    report.AppendLine();
                    report.Append("- " + recentFiles[index].Name);
                }
            }

            return report.ToString();
        }

        /// <summary>
        /// Sizes of at least 1 GiB show in GB, everything else in MB with up to two decimals:
        /// 3,221,225,472 bytes gives "3 GB", 1,572,864 gives "1.5 MB", and 10,240 gives "0.01 MB".
        /// </summary>
        private static string FormatApproximateSize(long sizeInBytes)
        {
            if (sizeInBytes >= 1024L * 1024L * 1024L)
            {
                return (sizeInBytes / (1024d * 1024d * 1024d)).ToString("0.##") + " GB";
            }

            return (sizeInBytes / (1024d * 1024d)).ToString("0.##") + " MB";
        }

        /// <summary>
        /// Searches the items currently bound to the product list, ignoring case on the key; any
        /// error while enumerating gives null, the same as not found.
        /// </summary>
        private ModernSuiteProductItem FindCurrentSuiteProduct(string productKey)
        {
            try
            {
                foreach (object item in SuiteProductsItemsControl.Items)
                {
                    ModernSuiteProductItem product = item as ModernSuiteProductItem;
                    if (product != null && string.Equals(product.ProductKey, productKey, StringComparison.OrdinalIgnoreCase))
                    {
                        return product;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// An empty assembly location is reported as "indisponível" through DiagnosticValue.
        /// </summary>
        private static string GetModernAssemblyPath()
        {
            try
            {
                return DiagnosticValue(Assembly.GetExecutingAssembly().Location);
            }
            catch
            {
                return "indisponível";
            }
        }

        /// <summary>
        /// "Loaded" only means an assembly with the textures name is already in the AppDomain;
        /// nothing is loaded here.
        /// </summary>
        private static string GetTexturesAssemblyStatus()
        {
            try
            {
                return GetLoadedTexturesAssembly() != null ? "carregado" : "não carregado";
            }
            catch
            {
                return "indisponível";
            }
        }

        private static string DiagnosticValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "indisponível" : value;
        }

        /// <summary>
        /// Synchronous fallback used at construction and after a failed async refresh; on failure
        /// the list is emptied and the textures-check message shown.
        /// </summary>
        private void RefreshSuiteProductsStatus()
        {
            try
            {
                SuiteProductsItemsControl.ItemsSource = LocalizeSuiteProducts(_suiteProductsService.GetProducts());
            }
            catch
            {
                SuiteProductsItemsControl.ItemsSource = Array.Empty<ModernSuiteProductItem>();
                StatusText.Text = ModernLocalization.MainPanelTexturesCheckFailed;
            }
        }

        /// <summary>
        /// On success also rewrites the update status line; any failure falls back to the
        /// synchronous read.
        /// </summary>
        private async Task RefreshSuiteProductsStatusAsync()
        {
            try
            {
                IReadOnlyList<ModernSuiteProductItem> products = await _suiteProductsService.GetProductsAsync();
                SuiteProductsItemsControl.ItemsSource = LocalizeSuiteProducts(products);
                UpdateStatusText.Text = ModernLocalization.FormatText(
                    ModernLocalization.MainPanelUpdateStatusFormat,
                    ModernLocalization.LocalizeLibraryUpdateStatus(ModernAppInfo.UpdateStatusLabel));
            }
            catch
            {
                RefreshSuiteProductsStatus();
            }
        }

        /// <summary>
        /// Textures that are not installed go to the installer action; installed ones are opened
        /// through reflection and the result message is shown.
        /// </summary>
        private void OpenTexturesProduct(ModernSuiteProductItem product)
        {
            if (product == null || !product.IsInstalled)
            {
                HandleInstallerAction(product);
                return;
            }

            StatusText.Text = TryOpenTexturesPro();
        }

        /// <summary>
        /// Rewrites display texts on the product items in place and returns the same list; null
        /// becomes an empty array. Status texts are set first and key-specific texts after, so the
        /// families card always says "open library", even when marked coming soon, while textures
        /// changes its action only when installed.
        /// </summary>
        private static IReadOnlyList<ModernSuiteProductItem> LocalizeSuiteProducts(IReadOnlyList<ModernSuiteProductItem> products)
        {
            if (products == null)
            {
                return Array.Empty<ModernSuiteProductItem>();
            }

            foreach (ModernSuiteProductItem product in products)
            {
                if (product == null)
                {
                    continue;
                }

                if (product.IsComingSoon)
                {
                    product.StatusText = ModernLocalization.SuiteProductComingSoon;
                    product.RegistryStatusText = ModernLocalization.SuiteProductComingSoon;
                    product.PrimaryActionText = ModernLocalization.SuiteProductComingSoon;
                }
                else
                {
                    product.StatusText = product.IsInstalled
                        ? ModernLocalization.SuiteProductInstalled
                        : ModernLocalization.SuiteProductNotInstalled;
                }

                if (product.ProductKey == "revitblocks-families")
                {
                    product.Description = ModernLocalization.SuiteProductFamiliesDescription;
                    product.PrimaryActionText = ModernLocalization.SuiteProductOpenLibrary;
                }
                else if (product.ProductKey == "revitblocks-textures")
                {
                    product.Description = ModernLocalization.SuiteProductTexturesDescription;
                    if (product.IsInstalled)
                    {
                        product.PrimaryActionText = ModernLocalization.SuiteProductOpenTextures;
                    }
                }
                else if (product.ProductKey == "revitblocks-store")
                {
                    product.DisplayName = ModernLocalization.SuiteProductStoreName;
                    product.Description = ModernLocalization.SuiteProductStoreDescription;
                }
                else if (product.ProductKey == "cadblocks-autocad")
                {
                    product.DisplayName = ModernLocalization.SuiteProductCadBlocksName;
                    product.Description = ModernLocalization.SuiteProductCadBlocksDescription;
                }
            }

            return products;
        }

        /// <summary>
        /// Chooses the first case that applies: a downloadable installer opens; installer data
        /// without a public address reports that; an address that is present but invalid reports
        /// that; otherwise the "coming soon" message shows.
        /// </summary>
        private void HandleInstallerAction(ModernSuiteProductItem product)
        {
            if (product == null)
            {
                return;
            }

            if (product.CanDownloadInstaller)
            {
                OpenInstallerUrl(product);
                return;
            }

            if (product.HasInstallerMetadata && !product.HasInstallerUrl)
            {
                StatusText.Text = ModernLocalization.MainPanelUpdateInstallerNoPublicUrl;
                return;
            }

            if (product.HasInstallerUrl && !product.HasValidInstallerUrl)
            {
                StatusText.Text = ModernLocalization.SuiteProductInstallerUrlInvalid;
                return;
            }

            StatusText.Text = ModernLocalization.SuiteProductInstallerSoon + ".";
        }

        /// <summary>
        /// TryGetInstallerUri decides whether the product's address is usable; an error from the
        /// shell while opening it gives the open-failed message.
        /// </summary>
        private void OpenInstallerUrl(ModernSuiteProductItem product)
        {
            Uri installerUri;
            if (product == null || !product.TryGetInstallerUri(out installerUri))
            {
                StatusText.Text = ModernLocalization.SuiteProductInstallerUrlUnavailable;
                return;
            }

            try
            {
                OpenInstallerUri(installerUri);
            }
            catch
            {
                StatusText.Text = ModernLocalization.SuiteProductOpenInstallerFailed;
            }
        }

        /// <summary>
        /// Asks the textures edge function for a download link with the user's token, then opens
        /// it. A non-success status or a payload without success shows the server's error text when
        /// present, else a generic failure. A link that is missing or not absolute gives the
        /// unavailable message.
        /// </summary>
        private async Task OpenTexturesInstallerUrlAsync()
        {
            if (_currentSession == null || string.IsNullOrWhiteSpace(_currentSession.AccessToken))
            {
                StatusText.Text = ModernLocalization.MainPanelLoginRequiredForInstaller;
                return;
            }

            try
            {
                StatusText.Text = ModernLocalization.SuiteProductOpeningInstaller;
                // The body is {"source":"addin_texturas"}, using the attributed property name.
                var body = JsonSerializer.Serialize(new TexturesInstallerDownloadRequest
                {
                    Source = "addin_texturas"
                }, JsonOptions);

                using (HttpClient client = CreateFunctionClient(_currentSession.AccessToken))
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await client.PostAsync(EdgeFunctionsUrl + "/" + TexturesInstallerFunctionName, content))
                {
                    // The body is read and parsed before the status is checked, so error responses
                    // can still supply their error text; a body that is not JSON throws into the
                    // generic catch.
                    string raw = await response.Content.ReadAsStringAsync();
                    var payload = JsonSerializer.Deserialize<TexturesInstallerDownloadResponse>(raw, JsonOptions);
                    if (!response.IsSuccessStatusCode || payload == null || !payload.Success)
                    {
                        StatusText.Text = !string.IsNullOrWhiteSpace(payload?.Error)
                            ? payload.Error
                            : ModernLocalization.SuiteProductOpenInstallerFailed;
                        return;
                    }

                    Uri uri;
                    if (string.IsNullOrWhiteSpace(payload.Url) || !Uri.TryCreate(payload.Url, UriKind.Absolute, out uri))
                    {
                        StatusText.Text = ModernLocalization.SuiteProductInstallerUrlUnavailable;
                        return;
                    }

                    OpenInstallerUri(uri);
                }
            }
            catch
            {
                StatusText.Text = ModernLocalization.SuiteProductOpenInstallerFailed;
            }
        }

        /// <summary>
        /// Builds a new client for each request; the caller disposes it with its using block. The
        /// 30-second timeout surfaces as a cancellation, which the caller's catch turns into the
        /// generic failure message.
        /// </summary>
        private static HttpClient CreateFunctionClient(string accessToken)
        {
            HttpClient client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
            client.DefaultRequestHeaders.Clear();
            client.DefaultRequestHeaders.Add("apikey", SupabaseAnonKey);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        }

        /// <summary>
        /// AbsoluteUri passes the escaped form of the address to the shell, which opens it in the
        /// default browser. Exceptions propagate to the caller.
        /// </summary>
        private void OpenInstallerUri(Uri uri)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            });
            StatusText.Text = ModernLocalization.SuiteProductOpeningInstaller;
        }

        /// <summary>
        /// Opens the textures window by reflection without a compile-time reference: find the
        /// loaded assembly, its app type and a public static entry method, preferring the suite
        /// variant. Each missing piece returns its own message. A bool result of false means the
        /// window did not open, while a void method counts as success.
        /// </summary>
        private static string TryOpenTexturesPro()
        {
            try
            {
                Assembly texturesAssembly = GetLoadedTexturesAssembly();
                if (texturesAssembly == null)
                {
                    return ModernLocalization.TexturesNotLoadedMessage;
                }

                // Passing false returns null instead of throwing when the type is absent.
                Type appType = texturesAssembly.GetType("RevitBlocksPro.Textures.TexturesApp", false);
                if (appType == null)
                {
                    return ModernLocalization.TexturesEntryPointNotFoundMessage;
                }

                MethodInfo method = appType.GetMethod("ShowLibraryWindowFromSuite", BindingFlags.Public | BindingFlags.Static)
                    ?? appType.GetMethod("ShowLibraryWindow", BindingFlags.Public | BindingFlags.Static);
                if (method == null)
                {
                    return ModernLocalization.TexturesCommandNotFoundMessage;
                }

                // Invoked with no arguments; a method that needs parameters, or one that throws
                // inside, raises an exception that the catch turns into the open-failed message.
                object result = method.Invoke(null, null);
                if (method.ReturnType == typeof(bool) && !(bool)result)
                {
                    return ModernLocalization.TexturesWindowOpenFailedMessage;
                }

                return ModernLocalization.TexturesOpenedMessage;
            }
            catch
            {
                return ModernLocalization.TexturesOpenFailedMessage;
            }
        }

        /// <summary>
        /// Matches the simple assembly name ignoring case among assemblies already loaded in the
        /// current AppDomain; it never loads one.
        /// </summary>
        private static Assembly GetLoadedTexturesAssembly()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (string.Equals(assembly.GetName().Name, "RevitBlocksPro.Textures", StringComparison.OrdinalIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        /// <summary>
        /// Derives the signed-in state from _currentSession on every call, so it must run after the
        /// session field changes. When busy, every input and both buttons are disabled; when signed
        /// in, only Logout can be enabled and the login fields are hidden.
        /// </summary>
        private void SetAuthBusy(bool isBusy)
        {
            bool isAuthenticated = _currentSession != null && !string.IsNullOrWhiteSpace(_currentSession.AccessToken);

            LoginButton.IsEnabled = !isBusy && !isAuthenticated;
            LogoutButton.IsEnabled = !isBusy && isAuthenticated;
            EmailTextBox.IsEnabled = !isBusy && !isAuthenticated;
            PasswordBox.IsEnabled = !isBusy && !isAuthenticated;
            LoginFieldsPanel.Visibility = isAuthenticated ? Visibility.Collapsed : Visibility.Visible;
            AuthenticatedPanel.Visibility = isAuthenticated ? Visibility.Visible : Visibility.Collapsed;

            if (isAuthenticated)
            {
                AuthenticatedUserText.Text = _currentUserEmail ?? "";
            }
        }

        /// <summary>
        /// Sets a "checking" state, asks the service for the plan and updates badges, plan text and
        /// access banner. A null plan or one with an error text leaves _currentPlanAccess null. A
        /// failed plan with a blank error is still stored, so TryOpenLibrary later refuses it with
        /// the plan-required message.
        /// </summary>
        private async Task LoadPlanStatusAsync(string accessToken)
        {
            UpdateAdminToolsVisibility(null);
            PlanStatusText.Text = ModernLocalization.MainPanelPlanChecking;
            SetPlanBadges(false, false, false);
            SetAccessStatus("Verificando acesso...", "#EFF6FF", "#BFDBFE", "#1D4ED8");
            ModernPlanAccess plan = await _planAccessService.CheckPlanAccessAsync(accessToken);

            if (plan == null)
            {
                _currentPlanAccess = null;
                PlanStatusText.Text = ModernLocalization.MainPanelPlanCheckFailed;
                SetAccessStatus(ModernLocalization.MainPanelAccessNotVerified, "#FFF1F2", "#FDA4AF", "#9F1239");
                return;
            }

            if (!plan.Success && !string.IsNullOrWhiteSpace(plan.Error))
            {
                _currentPlanAccess = null;
                PlanStatusText.Text = ModernLocalization.MainPanelPlanCheckFailed;
                SetAccessStatus(ModernLocalization.MainPanelAccessNotVerified, "#FFF1F2", "#FDA4AF", "#9F1239");
                StatusText.Text = ModernLocalization.FormatText(ModernLocalization.MainPanelLoginPlanNotVerifiedFormat, plan.Error);
                return;
            }

            _currentPlanAccess = plan;
            UpdateAdminToolsVisibility(plan);
            bool proActive = HasProBadgeAccess(plan);
            bool addinActive = HasAddinBadgeAccess(plan);
            bool curadoriaActive = HasCuradoriaBadgeAccess(plan);
            SetPlanBadges(proActive, addinActive, curadoriaActive);
            // Shows the free-plan text only when the account is not a founder and none of the
            // three badges is active; otherwise the service's commercial status text is shown.
            PlanStatusText.Text = !plan.IsFounder && !proActive && !addinActive && !curadoriaActive
                ? ModernLocalization.MainPanelPlanFree
                : ModernLocalization.MainPanelPlanTitle + ": " + plan.CommercialPlanStatusText;

            // Banner order: founder or Pro gives full access, Add-in or Curadoria alone gives
            // partial access, and anything else gives the free-plan banner.
            if (plan.IsFounder)
            {
                SetAccessStatus(ModernLocalization.MainPanelAccessGranted, "#ECFDF5", "#86EFAC", "#047857");
            }
            else if (proActive)
            {
                SetAccessStatus(ModernLocalization.MainPanelAccessGranted, "#ECFDF5", "#86EFAC", "#047857");
            }
            else if (addinActive || curadoriaActive)
            {
                SetAccessStatus(ModernLocalization.MainPanelAccessPartial, "#FEFCE8", "#FDE68A", "#92400E");
            }
            else
            {
                SetAccessStatus(ModernLocalization.MainPanelFreePlanAccessStatus, "#EFF6FF", "#BFDBFE", "#1D4ED8");
            }
        }

        /// <summary>
        /// Returns plan display to the not-verified state and hides admin tools; it does not touch
        /// the session.
        /// </summary>
        private void ResetPlanStatus()
        {
            _currentPlanAccess = null;
            UpdateAdminToolsVisibility(null);
            PlanStatusText.Text = ModernLocalization.MainPanelPlanNotVerified;
            SetPlanBadges(false, false, false);
            SetAccessStatus(ModernLocalization.MainPanelAccessNotVerified, "#FFF1F2", "#FDA4AF", "#9F1239");
        }

        /// <summary>
        /// One switch shows or hides the admin library cards, the admin tools panel and the
        /// open-latest-report button together.
        /// </summary>
        private void UpdateAdminToolsVisibility(ModernPlanAccess plan)
        {
            Visibility visibility = IsAdminAccount(plan)
                ? Visibility.Visible
                : Visibility.Collapsed;
            AdminLibraryCardsPanel.Visibility = visibility;
            AdminToolsPanel.Visibility = visibility;
            OpenLatestAuditReportButton.Visibility = visibility;
        }

        /// <summary>
        /// Requires a successful, authenticated, admin plan and a role of admin or super_admin
        /// after trimming, lower-casing and turning hyphens and spaces into underscores; "
        /// Super-Admin " passes, "superadmin" does not.
        /// </summary>
        private static bool IsAdminAccount(ModernPlanAccess plan)
        {
            if (plan == null || !plan.Success || !plan.Authenticated || !plan.IsAdmin)
            {
                return false;
            }

            string role = (plan.AdminRole ?? string.Empty).Trim().ToLowerInvariant().Replace("-", "_").Replace(" ", "_");
            return role == "admin" || role == "super_admin";
        }

        /// <summary>
        /// Parses the three color strings on each call; an unparseable color string makes
        /// ColorConverter throw.
        /// </summary>
        private void SetAccessStatus(string text, string background, string border, string foreground)
        {
            AccessStatusText.Text = text;
            AccessStatusBorder.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(background));
            AccessStatusBorder.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(border));
            AccessStatusText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(foreground));
        }

        private void SetPlanBadges(bool proActive, bool addinActive, bool curadoriaActive)
        {
            SetBadge(ProBadge, ProBadgeText, proActive);
            SetBadge(AddinBadge, AddinBadgeText, addinActive);
            SetBadge(CuradoriaBadge, CuradoriaBadgeText, curadoriaActive);
        }

        /// <summary>
        /// Active badges get the first color of each pair and inactive badges the second; the badge
        /// text itself is not changed.
        /// </summary>
        private static void SetBadge(Border badge, TextBlock text, bool isActive)
        {
            badge.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(isActive ? "#ECFDF5" : "#F8FAFC"));
            badge.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(isActive ? "#22C55E" : "#D7E3F2"));
            text.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(isActive ? "#047857" : "#64748B"));
        }

        /// <summary>
        /// Any successful plan check opens the library, including free plans; the badge checks
        /// below only affect what the window shows.
        /// </summary>
        private static bool HasModernLibraryAccess(ModernPlanAccess plan)
        {
            return plan != null && plan.Success;
        }

        /// <summary>
        /// Founders get every badge; other accounts need both an active plan and the specific
        /// access flag.
        /// </summary>
        private static bool HasProBadgeAccess(ModernPlanAccess plan)
        {
            return plan != null && (plan.IsFounder || (plan.IsActive && plan.HasProAccess));
        }

        private static bool HasAddinBadgeAccess(ModernPlanAccess plan)
        {
            return plan != null && (plan.IsFounder || (plan.IsActive && plan.HasAddinAccess));
        }

        private static bool HasCuradoriaBadgeAccess(ModernPlanAccess plan)
        {
            return plan != null && (plan.IsFounder || (plan.IsActive && plan.HasCuradoriaAccess));
        }

        /// <summary>
        /// Fixed Revit version shown in the target-version line and the diagnostics report.
        /// </summary>
        private static string RevitVersionLabel
        {
            get
            {
                return "2027";
            }
        }


        /// <summary>
        /// Request body for the textures installer function; only the source field is sent.
        /// </summary>
        private class TexturesInstallerDownloadRequest
        {
            [JsonPropertyName("source")]
            public string Source { get; set; }
        }

        /// <summary>
        /// Response from the textures installer function; Url is used only when Success is true.
        /// </summary>
        private class TexturesInstallerDownloadResponse
        {
            [JsonPropertyName("success")]
            public bool Success { get; set; }

            [JsonPropertyName("url")]
            public string Url { get; set; }

            [JsonPropertyName("error")]
            public string Error { get; set; }
        }

        /// <summary>
        /// One row of the command map: where it was found, what kind of declaration or file it is,
        /// its name, the joined matched terms and the score used for sorting.
        /// </summary>
        private sealed class CatalogCommandCandidate
        {
            public string RelativePath { get; set; }
            public string Kind { get; set; }
            public string Name { get; set; }
            public string MatchedTerms { get; set; }
            public int Score { get; set; }
        }
    }
}
