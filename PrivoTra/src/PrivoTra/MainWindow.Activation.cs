/*
 * Handles license activation and deactivation from the settings panel, checks entitlement at
 * startup and on a timer with an offline grace window, shows the trial upsell dialog, rebuilds the
 * title bar, and counts per-session recording stats, plus a few recording-indicator animation
 * helpers. Nearly every path mutates the shared _appSettings object and then persists it through
 * _settingsService.SaveSettings. Activation changes also go to
 * _recordingService.ApplyRecordingEntitlement so the recorder's entitlement follows IsActivated.
 * On startup, ValidateOnStartupAsync reports the previous session's stats before it queries
 * entitlement. SetupRevalidationTimer ticks every six hours, but TryPeriodicRevalidateAsync
 * throttles itself to RevalidateEveryDays.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Threading.Tasks;
using PrivoTra.Services;
using PrivoTra.ViewModels;
using PrivoTra.Core.Models;

namespace PrivoTra
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Async void click handler that runs online activation with the trimmed email and key and
        /// picks one of four outcomes. A licensed entitlement is applied directly. A failed
        /// entitlement query falls back to the legacy activated state. A non-licensed state gets a
        /// chance through legacy key validation. Otherwise the non-licensed state is applied and a
        /// failure message is shown. Install reporting runs only on the three accepting paths. The
        /// button is re-enabled at the end, after the message box closes.
        /// </summary>
        internal async void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            var email = EmailTextBox.Text.Trim();
            var key = LicenseKeyTextBox.Text.Trim();

            // Trimming happens first, so whitespace-only input counts as empty and no request is
            // sent.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(key))
            {
                ShowStyledMessage(R("ErrEnterEmailAndKey"), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            RegisterButton.IsEnabled = false;
            // The visual state is kept in a field so RefreshActivationButtonLanguage can redraw
            // the in-progress caption if the UI language changes while the request is pending.
            _registerButtonVisualState = ActivationButtonVisualState.Activating;
            RegisterButton.Content = R("BtnActivating");

            var result = await _activationService.ActivateAsync(email, key);
            if (result.Success)
            {
                // Email and key are persisted as soon as activation succeeds, before entitlement
                // is known. They therefore stay saved even when the later branches reject the
                // license, and UpdateActivationUI uses them to prefill the form.
                _appSettings.LicenseEmail = email;
                _appSettings.LicenseKey = key;
                _settingsService.SaveSettings(_appSettings);
                // ToPaidEntitlement is used when it returns a result; only when it returns null is
                // a separate entitlement query made.
                var entitlement = result.ToPaidEntitlement() ?? await QueryEntitlementStatusAsync();
                if (entitlement.Success && IsLicensedState(entitlement.State))
                {
                    ApplyEntitlementStatus(entitlement, "post-activate", true);
                    await ReportInstallOnceAsync();
                    ShowStyledMessage(result.Message, R("DlgWelcome"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (!entitlement.Success)
                {
                    // The query itself failed, as distinct from returning a non-licensed state, so
                    // the activation response alone is trusted.
                    LogService.Warning($"[Activation] Entitlement refresh unavailable after activation: {entitlement.Message}. Falling back to activation success.");
                    ApplyLegacyActivatedFallback("post-activate-entitlement-unavailable");
                    await ReportInstallOnceAsync();
                    ShowStyledMessage(result.Message, R("DlgWelcome"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (await TryApplyLegacyValidationFallbackAsync(
                    key,
                    "post-activate-legacy-validate",
                    $"[Activation] Entitlement state after activation was '{entitlement.State}', but legacy validation succeeded. Using compatibility fallback."))
                {
                    // Reached only when the entitlement query succeeded with a non-licensed state
                    // and legacy validation of the key accepted it.
                    await ReportInstallOnceAsync();
                    ShowStyledMessage(result.Message, R("DlgWelcome"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // Example: Code "VERSION_NOT_ALLOWED" matches case-insensitively, so the
                    // server's message is shown. Any other code shows the raw State string
                    // instead.
                    ApplyEntitlementStatus(entitlement, "post-activate-nonlicensed");
                    string reason = string.Equals(entitlement.Code, "version_not_allowed", StringComparison.OrdinalIgnoreCase)
                        ? entitlement.Message
                        : entitlement.State;
                    var msg = RF("MsgActivationEntitlementStateFmt", reason);
                    ShowStyledMessage(msg, R("DlgActivationFailed"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                // Request-level failures and blank messages are replaced by generic text in
                // GetOnlineResultMessage; other server messages are shown as they are.
                ShowStyledMessage(GetOnlineResultMessage(result.Message, result.Code), R("DlgActivationFailed"), MessageBoxButton.OK, MessageBoxImage.Error);
            }

            RegisterButton.IsEnabled = true;
            _registerButtonVisualState = ActivationButtonVisualState.Default;
            // Here the caption is read straight from Application.Current.Resources under the key
            // "BtnActivate", and the cast assumes a string resource.
            RegisterButton.Content = (string)System.Windows.Application.Current.Resources["BtnActivate"];
        }

        /// <summary>
        /// Asks for confirmation, then deactivates the stored key online. On success it clears the
        /// activated flag, the recording entitlement, LastValidatedAt and ActivationFingerprint.
        /// LicenseKey and LicenseEmail are kept, so the register form comes back prefilled. The
        /// finally block restores the button on success, failure and exception alike.
        /// </summary>
        internal async void DeactivateButton_Click(object sender, RoutedEventArgs e)
        {
            var confirmResult = ShowStyledMessage(R("MsgDeactivateConfirm"), R("DlgConfirm"), MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirmResult != MessageBoxResult.Yes) return;

            DeactivateButton.IsEnabled = false;
            _deactivateButtonVisualState = ActivationButtonVisualState.Processing;
            DeactivateButton.Content = R("StatusProcessing");

            try
            {
                // Fills in a missing license key from the server first, because the deactivation
                // call below needs it. A still-missing key is sent as an empty string.
                await RefreshLicenseDetailsBeforeDeactivationAsync();
                // The key is masked before logging; see MaskSecretForUiLog.
                LogService.Info($"[Deactivation] Attempting to deactivate License: {MaskSecretForUiLog(_appSettings.LicenseKey)}");
                LogService.Info($"[Deactivation] Current IsActivated status: {_appSettings.IsActivated}");
                var result = await _activationService.DeactivateLicenseAsync(_appSettings.LicenseKey ?? string.Empty);
                LogService.Info($"[Deactivation] API Response: Success={result.Success}, Message={result.Message}");

                if (result.Success)
                {
                    _appSettings.IsActivated = false;
                    _recordingService.ApplyRecordingEntitlement(false, null);
                    // With LastValidatedAt cleared, IsWithinGracePeriod returns false until the
                    // next successful validation.
                    _appSettings.LastValidatedAt = null;
                    _appSettings.ActivationFingerprint = string.Empty;
                    _settingsService.SaveSettings(_appSettings);
                    UpdateActivationUI();
                    ShowStyledMessage(R("MsgDeactivateSuccess"), R("DlgSuccess"), MessageBoxButton.OK, MessageBoxImage.Information);
                    LogService.Info("[Deactivation] License deactivated successfully");
                }
                else
                {
                    ShowStyledMessage(RF("MsgDeactivateFailed", GetOnlineResultMessage(result.Message, result.Code)), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error);
                    LogService.Warning($"[Deactivation] Failed: {result.Message}");
                }
            }
            catch (Exception ex)
            {
                // Any thrown exception is reported to the user as a generic online failure, with
                // the details going only to the log.
                ShowStyledMessage(RF("MsgDeactivateFailed", R("MsgOnlineRequestFailed")), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error);
                LogService.Error($"[Deactivation] Exception", ex);
            }
            finally
            {
                DeactivateButton.IsEnabled = true;
                _deactivateButtonVisualState = ActivationButtonVisualState.Default;
                DeactivateButton.Content = R("BtnDeactivate");
            }
        }

        /// <summary>
        /// Re-applies both button captions for the current visual state, so an in-progress caption
        /// stays in progress after a language switch. Null buttons are skipped.
        /// </summary>
        private void RefreshActivationButtonLanguage()
        {
            if (RegisterButton != null)
            {
                RegisterButton.Content = _registerButtonVisualState == ActivationButtonVisualState.Activating
                    ? R("BtnActivating")
                    : R("BtnActivate");
            }

            if (DeactivateButton != null)
            {
                DeactivateButton.Content = _deactivateButtonVisualState == ActivationButtonVisualState.Processing
                    ? R("StatusProcessing")
                    : R("BtnDeactivate");
            }
        }

        /// <summary>
        /// Returns an empty string on any exception, and UpdateActivationUI then shows the title
        /// without a version.
        /// </summary>
        private string GetAppVersionString()
        {
            try
            {
                return AppVersion.GetCurrentVersionString(true);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Switches between the register and activated panels and rebuilds the window title and the
        /// styled title-bar text from the same title string. When not activated, the title shows
        /// TotalRecordedCount against the trial limit, and a saved key plus email are copied back
        /// into the input boxes.
        /// </summary>
        private void UpdateActivationUI()
        {
            var versionStr = GetAppVersionString();
            string titleText;
            if (_appSettings.IsActivated)
            {
                RegisterPanel.Visibility = Visibility.Collapsed;
                ActivatedPanel.Visibility = Visibility.Visible;
                LicenseInfoText.Text = GetLicenseInfoText();
                titleText = R("WindowTitleActivated");
            }
            else
            {
                RegisterPanel.Visibility = Visibility.Visible;
                ActivatedPanel.Visibility = Visibility.Collapsed;
                if (!string.IsNullOrEmpty(_appSettings.LicenseKey))
                {
                    EmailTextBox.Text = _appSettings.LicenseEmail ?? "";
                    LicenseKeyTextBox.Text = _appSettings.LicenseKey;
                }
                // A TrialLimit of zero or less falls back to 9. Example: TrialLimit 0 with
                // TotalRecordedCount 3 passes (3, 9) to the title format.
                int trialLimit = _appSettings.TrialLimit > 0 ? _appSettings.TrialLimit : 9;
                titleText = RF("WindowTitleTrialFmt", _appSettings.TotalRecordedCount, trialLimit);
            }

            // The version is inserted only right after the literal product name. A title string
            // that lacks that literal is left unchanged.
            Title = !string.IsNullOrEmpty(versionStr)
                ? titleText.Replace("PrivoTra Ultimate", $"PrivoTra Ultimate {versionStr}")
                : titleText;

            // The suffix is taken from the final Title, so it is the last parenthesised part of
            // the title, such as the trial counter.
            var statusSuffix = ExtractLocalizedTitleStatusSuffix(Title);
            if (TitleBarText != null)
            {
                // The inlines are cleared before they are rebuilt, so repeated calls replace the
                // title runs instead of adding more.
                TitleBarText.Inlines.Clear();
                TitleBarText.Inlines.Add(new Run("PrivoTra ") { Foreground = new SolidColorBrush(Color.FromRgb(217, 222, 230)) });
                TitleBarText.Inlines.Add(new Run("Ultimate") { Foreground = new SolidColorBrush(Color.FromRgb(255, 154, 46)), FontWeight = FontWeights.SemiBold });
                if (!string.IsNullOrEmpty(versionStr))
                {
                    // The version run is added only when a version string was found, matching the
                    // Title logic above.
                    TitleBarText.Inlines.Add(new Run(" " + versionStr) { Foreground = new SolidColorBrush(Color.FromRgb(143, 151, 163)), FontSize = 12 });
                }
                if (!string.IsNullOrWhiteSpace(statusSuffix))
                {
                    TitleBarText.Inlines.Add(new Run(" " + statusSuffix) { Foreground = new SolidColorBrush(Color.FromRgb(120, 128, 140)), FontSize = 11 });
                }
            }
        }

        /// <summary>
        /// A null email yields the format applied to an empty string, not an exception.
        /// </summary>
        private string GetLicenseInfoText()
        {
            var email = _appSettings.LicenseEmail?.Trim() ?? string.Empty;
            return RF("FormatLicensedTo", email);
        }

        /// <summary>
        /// Does nothing when a key is already stored. Otherwise it queries entitlement, and only
        /// for a licensed state does it copy the email and key and save. A failed or non-licensed
        /// query leaves the settings untouched.
        /// </summary>
        private async Task RefreshLicenseDetailsBeforeDeactivationAsync()
        {
            if (!string.IsNullOrWhiteSpace(_appSettings.LicenseKey))
            {
                return;
            }

            var entitlement = await QueryEntitlementStatusAsync();
            if (!entitlement.Success || !IsLicensedState(entitlement.State))
            {
                return;
            }

            SyncLicenseDetailsFromEntitlement(entitlement);
            _settingsService.SaveSettings(_appSettings);
        }

        private void SyncLicenseDetailsFromEntitlement(EntitlementStatusResult entitlement)
        {
            var email = GetEntitlementLicenseEmail(entitlement);
            if (!string.IsNullOrWhiteSpace(email))
            {
                var normalizedEmail = email.Trim();
                var currentEmail = _appSettings.LicenseEmail?.Trim() ?? string.Empty;
                if (!string.Equals(currentEmail, normalizedEmail, StringComparison.OrdinalIgnoreCase))
                {
                    _appSettings.LicenseEmail = normalizedEmail;
                }
            }

            var key = entitlement.License?.LicenseKey?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(key))
            {
                var currentKey = _appSettings.LicenseKey?.Trim() ?? string.Empty;
                if (!string.Equals(currentKey, key, StringComparison.Ordinal))
                {
                    _appSettings.LicenseKey = key;
                }
            }
        }

        /// <summary>
        /// The license-level email wins when it is non-blank. Otherwise the top-level Email is
        /// used, and null becomes an empty string.
        /// </summary>
        private static string GetEntitlementLicenseEmail(EntitlementStatusResult entitlement)
        {
            if (!string.IsNullOrWhiteSpace(entitlement.License?.Email))
            {
                return entitlement.License.Email;
            }

            return entitlement.Email ?? string.Empty;
        }

        /// <summary>
        /// Returns the last parenthesised segment, brackets included, trying ASCII parentheses
        /// first and then full-width ones. Example: "Title (Trial 3/9)" gives "(Trial 3/9)". Both
        /// brackets are located with LastIndexOf, so "a) b (c" has its last ')' before its last '('
        /// and falls through to the full-width check, then to an empty result.
        /// </summary>
        private static string ExtractLocalizedTitleStatusSuffix(string titleText)
        {
            if (string.IsNullOrWhiteSpace(titleText))
            {
                return string.Empty;
            }

            int latinStart = titleText.LastIndexOf('(');
            int latinEnd = titleText.LastIndexOf(')');
            if (latinStart >= 0 && latinEnd > latinStart)
            {
                return titleText[latinStart..(latinEnd + 1)];
            }

            int cjkStart = titleText.LastIndexOf('（');
            int cjkEnd = titleText.LastIndexOf('）');
            if (cjkStart >= 0 && cjkEnd > cjkStart)
            {
                return titleText[cjkStart..(cjkEnd + 1)];
            }

            return string.Empty;
        }

        /// <summary>
        /// Async void entry point that queues the upsell through DialogCoordinator under the
        /// "trial-upsell" key. Failures are logged rather than thrown back to the caller.
        /// </summary>
        private async void ShowTrialUpsellAndHandle()
        {
            try
            {
                await DialogCoordinator.RunPromptAsync(this, "trial-upsell", () =>
                {
                    // Re-check activation so the upsell is never shown after the user has already activated.
                    if (!_appSettings.IsActivated) ShowTrialUpsellCore();
                    return System.Threading.Tasks.Task.CompletedTask;
                });
            }
            catch (Exception ex)
            {
                LogService.Warning("[Trial] Upsell prompt failed", ex);
            }
        }

        /// <summary>
        /// Guards against duplicate upsells: a request is skipped while one is open or within two
        /// seconds of the last one shown. Example: a second request 1.5 s after the first is
        /// dropped. The timestamp is set before the dialog opens, so the window is measured from
        /// opening, not closing.
        /// </summary>
        private void ShowTrialUpsellCore()
        {
            var now = DateTime.UtcNow;
            if (_isTrialUpsellOpen || (now - _lastTrialUpsellShownAt) < TimeSpan.FromSeconds(2))
            {
                LogService.Info("[Trial] Upsell dialog already shown recently; skipping duplicate request.");
                return;
            }

            _isTrialUpsellOpen = true;
            _lastTrialUpsellShownAt = now;

            try
            {
                // Price, currency and call-to-action text come from settings, so the dialog
                // content can change without code changes.
                var w = new UpsellWindow(new UpsellDisplayOptions
                {
                    OriginalPrice = _appSettings.UpsellPriceOriginal,
                    CurrentPrice = _appSettings.UpsellPriceCurrent,
                    Currency = _appSettings.UpsellPriceCurrency,
                    CtaText = _appSettings.UpsellCtaText
                });

                // The chosen action is acted on only when ShowModal returns true; any other action
                // value falls through the switch and does nothing.
                if (DialogCoordinator.ShowModal(w, this) == true)
                {
                    switch (w.Action)
                    {
                        case UpsellAction.Buy:
                            OpenPurchasePageWithParams();
                            break;
                        case UpsellAction.EnterKey:
                            NavigateToLicenseKeyInputFromUpsell();
                            break;
                    }
                }
                return;
            }
            catch
            {
                // Fallback to simple message box if upsell window fails
                try { ShowStyledMessage(R("MsgTrialLimit"), R("DlgInfo"), MessageBoxButton.OK, MessageBoxImage.Warning); }
                catch (Exception ex) { LogService.Warning("[Activation] Failed to show trial limit message", ex); }
                return;
            }
            finally
            {
                // Clears the open flag on every exit, including the fallback path. The timestamp
                // is left as it was, so the two-second debounce still applies.
                _isTrialUpsellOpen = false;
            }
        }

        private void NavigateToLicenseKeyInputFromUpsell()
        {
            // Upsell entry point that shares the navigation used elsewhere for license activation.
            NavigateToLicenseActivation();
        }

        /// <summary>
        /// Selects the settings tab, then moves focus at ContextIdle priority. That priority runs
        /// after pending layout and render work, so the newly shown tab content exists before
        /// BringIntoView and Focus are called.
        /// </summary>
        private void NavigateToLicenseActivation()
        {
            try
            {
                if (MainTabs != null && SettingsTab != null)
                {
                    MainTabs.SelectedItem = SettingsTab;
                }

                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
                {
                    try
                    {
                        // The deactivate button is focused only when the app is activated and the
                        // activated panel is actually visible. Otherwise the key box is focused
                        // with its text selected, so typing replaces it.
                        if (_appSettings.IsActivated && ActivatedPanel.Visibility == Visibility.Visible)
                        {
                            ActivatedPanel.BringIntoView();
                            DeactivateButton.Focus();
                            Keyboard.Focus(DeactivateButton);
                        }
                        else
                        {
                            RegisterPanel.BringIntoView();
                            LicenseKeyTextBox.Focus();
                            Keyboard.Focus(LicenseKeyTextBox);
                            LicenseKeyTextBox.SelectAll();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogService.Warning("[Activation] Failed to focus license activation area", ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                LogService.Warning("[Activation] Failed to navigate to license activation area", ex);
            }
        }

        /// <summary>
        /// Opens the purchase page in the default browser with tracking and machine parameters
        /// appended. A non-blank PurchaseUrl setting overrides the URL_PURCHASE constant. Any
        /// failure is logged and nothing is shown to the user.
        /// </summary>
        private void OpenPurchasePageWithParams()
        {
            try
            {
                string url = !string.IsNullOrWhiteSpace(_appSettings.PurchaseUrl)
                    ? _appSettings.PurchaseUrl
                    : URL_PURCHASE;

                string machineId = MachineInfo.GetMachineId();
                string appVersion = GetAppVersionForUtm();
                // A null Language falls back to "en-US". Each appended value goes through
                // Uri.EscapeDataString.
                string language = _appSettings.Language ?? "en-US";
                string os = "win";

                // A base URL that already contains '?' gets '&', so the existing query string is
                // extended rather than broken.
                string separator = url.Contains("?") ? "&" : "?";
                string fullUrl = url + separator +
                    "utm_source=app&utm_medium=modal&utm_campaign=trial_ended&utm_content=primary_cta" +
                    "&machine_id=" + Uri.EscapeDataString(machineId) +
                    "&app_version=" + Uri.EscapeDataString(appVersion) +
                    "&lang=" + Uri.EscapeDataString(language) +
                    "&os=" + Uri.EscapeDataString(os);

                // The download report is fire-and-forget: the discarded task is not awaited, so
                // the browser opens without waiting on it.
                _ = _activationService.ReportDownloadAsync(fullUrl, "buy_now");
                // UseShellExecute must be true for Process.Start to hand a URL to the default
                // browser on .NET Core and later.
                Process.Start(new ProcessStartInfo(fullUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogService.Error("Failed to open Purchase (Upsell)", ex);
            }
        }

        /// <summary>
        /// Prefers the assembly's informational version, then the product version of the DLL in the
        /// base directory, and strips build metadata after '+'. Example: "1.4.2+abc123" gives
        /// "1.4.2". Any exception yields an empty string.
        /// </summary>
        private static string GetAppVersionForUtm()
        {
            try
            {
                var attr = Attribute.GetCustomAttribute(
                    System.Reflection.Assembly.GetExecutingAssembly(),
                    typeof(System.Reflection.AssemblyInformationalVersionAttribute))
                    as System.Reflection.AssemblyInformationalVersionAttribute;

                var version = attr?.InformationalVersion
                    ?? System.Diagnostics.FileVersionInfo.GetVersionInfo(
                        System.IO.Path.Combine(AppContext.BaseDirectory, "PrivoTra.dll")).ProductVersion
                    ?? string.Empty;

                return version.Split('+')[0] ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Request-failure codes and blank messages map to the generic online-failure text;
        /// otherwise the server message is returned as is.
        /// </summary>
        private string GetOnlineResultMessage(string? message, string? code)
        {
            return LicenseApiResponse.IsRequestFailure(code) || string.IsNullOrWhiteSpace(message)
                ? R("MsgOnlineRequestFailed")
                : message!;
        }

        /// <summary>
        /// Without a LastValidatedAt value there is no grace. OfflineGraceHours is raised to at
        /// least 1, and the boundary is inclusive. Example: a setting of 0 becomes 1 hour, so a
        /// validation 30 minutes ago passes and one 2 hours ago fails.
        /// </summary>
        private bool IsWithinGracePeriod()
        {
            if (!_appSettings.LastValidatedAt.HasValue)
            {
                return false;
            }

            var graceHours = Math.Max(1, _appSettings.OfflineGraceHours);
            var grace = TimeSpan.FromHours(graceHours);
            return DateTime.UtcNow - _appSettings.LastValidatedAt.Value <= grace;
        }

        /// <summary>
        /// Persists the activation flag and pushes it to the recorder. LastValidatedAt is stamped
        /// only when activating, so deactivation leaves the previous timestamp in place. The UI
        /// refresh is marshalled to the dispatcher thread when the call arrives from elsewhere.
        /// </summary>
        private void UpdateActivationStatus(bool isActivated, bool updateUI = true)
        {
            _appSettings.IsActivated = isActivated;
            _recordingService.ApplyRecordingEntitlement(isActivated, null);
            if (isActivated)
            {
                _appSettings.LastValidatedAt = DateTime.UtcNow;
            }
            _settingsService.SaveSettings(_appSettings);
            if (updateUI)
            {
                if (Dispatcher.CheckAccess())
                {
                    UpdateActivationUI();
                }
                else
                {
                    RunOnUiThread(() => UpdateActivationUI());
                }
            }
        }

        private void SetupRevalidationTimer()
        {
            try
            {
                // Stops any earlier timer before replacing it, so calling this twice leaves only
                // one timer running.
                _revalidateTimer?.Stop();
                // The six-hour tick only polls; the real cadence comes from the
                // RevalidateEveryDays check in TryPeriodicRevalidateAsync.
                _revalidateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
                _revalidateTimer.Tick += async (s, e) => await TryPeriodicRevalidateAsync();
                _revalidateTimer.Start();
            }
            catch (Exception ex)
            {
                LogService.Warning("[Activation] Failed to start revalidation timer", ex);
            }
        }

        /// <summary>
        /// Runs only while activated and at most once per RevalidateEveryDays, with a minimum of 1
        /// day. Example: a setting of 0 becomes 1 day, and an attempt 20 hours ago returns early.
        /// The attempt time is saved before the query, so a failing query is not retried until the
        /// next window.
        /// </summary>
        private async Task TryPeriodicRevalidateAsync()
        {
            try
            {
                if (!_appSettings.IsActivated) return;
                var everyDays = Math.Max(1, _appSettings.RevalidateEveryDays);
                if (_appSettings.LastRevalidateAttemptAt.HasValue)
                {
                    var since = DateTime.UtcNow - _appSettings.LastRevalidateAttemptAt.Value;
                    if (since < TimeSpan.FromDays(everyDays)) return;
                }

                _appSettings.LastRevalidateAttemptAt = DateTime.UtcNow;
                _settingsService.SaveSettings(_appSettings);

                var entitlement = await QueryEntitlementStatusAsync();
                if (entitlement.Success && IsLicensedState(entitlement.State))
                {
                    ApplyEntitlementStatus(entitlement, "periodic-revalidate", false);
                    LogService.Info("[Revalidation] Success, timestamp updated.");
                }
                else
                {
                    var reason = entitlement.Success ? "Unexpected entitlement state: " + entitlement.State : entitlement.Message;
                    // Only request-level failures are eligible for offline grace. A server answer
                    // with a non-licensed state, or a failure without a request-failure code,
                    // deactivates at once.
                    if (!entitlement.Success && LicenseApiResponse.IsRequestFailure(entitlement.Code))
                    {
                        if (IsWithinGracePeriod())
                        {
                            LogService.Warning($"[Revalidation] Failed ({reason}) but within grace period. Keeping activation.");
                            return;
                        }

                        LogService.Warning($"[Revalidation] Failed ({reason}) and grace period expired. Deactivating.");
                    }
                    else
                    {
                        LogService.Warning($"[Revalidation] Critical validation failure: {reason}. Deactivating.");
                    }

                    // Deactivates, saves and refreshes the UI through UpdateActivationStatus;
                    // LastValidatedAt keeps its old value.
                    UpdateActivationStatus(false);
                }
            }
            catch (Exception ex)
            {
                LogService.Error("Periodic license validation error", ex);
            }
        }

        /// <summary>
        /// Async void startup check that first reports and resets the previous session's stats,
        /// then applies the server entitlement. If the query fails, legacy validation is tried
        /// first, then the grace window, and otherwise the app is deactivated. Pending trial
        /// consumptions are settled before the final state is applied. Exceptions are logged and
        /// never rethrown.
        /// </summary>
        private async void ValidateOnStartupAsync()
        {
            try
            {
                // Report usage stats from last session first
                if (_appSettings.IsActivated && _appSettings.SessionRecordings > 0)
                {
                    LogService.Info($"[Stats] Found {_appSettings.SessionRecordings} recordings from last session, reporting...");
                    try
                    {
                        // Session length in hours since SessionStartTime, or 0 when no start time
                        // was recorded.
                        var sessionDuration = 0.0;
                        if (_appSettings.SessionStartTime.HasValue)
                        {
                            sessionDuration = (DateTime.UtcNow - _appSettings.SessionStartTime.Value).TotalHours;
                        }
                        await _activationService.ReportUsageStatsAsync(
                            _appSettings.LicenseKey,
                            _appSettings.SessionRecordings,
                            _appSettings.SessionRecognized,
                            _appSettings.SessionSpotify,
                            _appSettings.SessionBrowser,
                            _appSettings.SessionOtherApp,
                            _appSettings.SessionTotalDuration,
                            sessionDuration);

                        // Counters are reset only after the report call returns without throwing.
                        // On an exception they stay saved and are reported on a later launch.
                        _appSettings.SessionRecordings = 0;
                        _appSettings.SessionRecognized = 0;
                        _appSettings.SessionSpotify = 0;
                        _appSettings.SessionBrowser = 0;
                        _appSettings.SessionOtherApp = 0;
                        _appSettings.SessionTotalDuration = 0;
                        _appSettings.SessionStartTime = DateTime.UtcNow;
                        _settingsService.SaveSettings(_appSettings);
                    }
                    catch (Exception ex)
                    {
                        LogService.Warning($"[Stats] Failed to report usage stats: {ex.Message}");
                    }
                }
                else if (_appSettings.IsActivated)
                {
                    // An activated session with nothing to report just restarts the session clock.
                    _appSettings.SessionStartTime = DateTime.UtcNow;
                    _settingsService.SaveSettings(_appSettings);
                }

                var entitlement = await QueryEntitlementStatusAsync();
                if (!entitlement.Success)
                {
                    if (await TryApplyLegacyValidationFallbackAsync(
                        _appSettings.LicenseKey,
                        "startup-legacy-validate",
                        "[Startup Validation] Entitlement unavailable, but legacy validation succeeded. Keeping activation for compatibility."))
                    {
                        return;
                    }

                    // Here any failed query qualifies for grace, whereas the periodic check allows
                    // grace only for request-failure codes.
                    if (_appSettings.IsActivated && IsWithinGracePeriod())
                    {
                        LogService.Warning($"[Startup Validation] Entitlement unavailable ({entitlement.Message}) but within grace period. Keeping activation.");
                    }
                    else
                    {
                        LogService.Warning($"[Startup Validation] Failed to fetch entitlement status: {entitlement.Message}");
                        if (_appSettings.IsActivated)
                        {
                            UpdateActivationStatus(false);
                        }
                    }
                    return;
                }

                // Settle any pending trial consumptions while not licensed.
                if (!IsLicensedState(entitlement.State) &&
                    (_appSettings.PendingTrialConsumptions > 0 || _appSettings.PendingTrialRequestIds.Count > 0))
                {
                    // SettlePendingTrialAsync runs only if the entitlement supports trial
                    // consumption, but the re-query runs either way. A failed re-query keeps the
                    // earlier entitlement.
                    if (SupportsTrialConsumption(entitlement))
                    {
                        await SettlePendingTrialAsync(null);
                    }

                    var refreshed = await QueryEntitlementStatusAsync();
                    if (refreshed.Success)
                    {
                        entitlement = refreshed;
                    }
                }

                if (!IsLicensedState(entitlement.State) &&
                    _appSettings.IsActivated &&
                    !string.IsNullOrWhiteSpace(_appSettings.LicenseKey))
                {
                    // An activated install with a stored key but a non-licensed state gets one
                    // more chance through legacy validation before that state is applied.
                    if (await TryApplyLegacyValidationFallbackAsync(
                        _appSettings.LicenseKey,
                        "startup-entitlement-nonlicensed-legacy-validate",
                        $"[Startup Validation] Entitlement state was '{entitlement.State}', but legacy validation succeeded. Keeping activation for compatibility."))
                    {
                        return;
                    }
                }

                // Applied whatever the state is, so a non-licensed result here can change
                // activation.
                ApplyEntitlementStatus(entitlement, "startup");
                LogService.Info($"[Startup Validation] Applied entitlement state: {entitlement.State}");
            }
            catch (Exception ex)
            {
                LogService.Error("Startup license validation error", ex);
            }
        }

        /// <summary>
        /// Re-posts itself to the dispatcher when raised off the UI thread, then refreshes the
        /// title and the placeholder row. Per-session counters are updated and saved only when
        /// activated. Trial handling runs only when not activated.
        /// </summary>
        private async void OnSongSaved(object? sender, SongSavedEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => OnSongSaved(sender, e));
                return;
            }

            RunOnUiThread(() =>
            {
                UpdateActivationUI();

                // Keep recording placeholder name in sync with the current recording sequence.
                // Overwrite the title only when it is empty OR still the previous
                // placeholder base name — never clobber a user's rename.
                var previousBase = _animBaseTitle;
                // The base title comes from the recorder's current sequence number, so it advances
                // after each save.
                _animBaseTitle = GetTrackPlaceholderTitle(_recordingService.GetCurrentRecordingSequenceForDisplay());
                if (_recordingPlaceholder != null)
                {
                    var currentTitle = _recordingPlaceholder.Title ?? string.Empty;
                    bool titleStillPlaceholder =
                        string.IsNullOrWhiteSpace(currentTitle) ||
                        string.Equals(currentTitle, previousBase, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(currentTitle, _animBaseTitle, StringComparison.OrdinalIgnoreCase);
                    if (titleStillPlaceholder)
                    {
                        _recordingPlaceholder.Title = _animBaseTitle;
                    }
                }
            });

            if (_appSettings.IsActivated)
            {
                _appSettings.SessionRecordings++;
                if (e.IsRecognized) _appSettings.SessionRecognized++;

                if (e.DurationSeconds.HasValue)
                {
                    _appSettings.SessionTotalDuration += e.DurationSeconds.Value;
                }

                // Each save falls into exactly one bucket, checked in order: the music-app
                // substring first, then the three browser substrings, then other. A null source id
                // becomes "" and counts as other.
                var srcApp = e.SourceAppId?.ToLowerInvariant() ?? "";
                if (srcApp.Contains("spotify"))
                    _appSettings.SessionSpotify++;
                else if (srcApp.Contains("chrome") || srcApp.Contains("edge") || srcApp.Contains("firefox"))
                    _appSettings.SessionBrowser++;
                else
                    _appSettings.SessionOtherApp++;

                // Saved after every counted song, so the stats survive a crash and are picked up
                // by ValidateOnStartupAsync.
                _settingsService.SaveSettings(_appSettings);
            }

            if (!_appSettings.IsActivated)
            {
                await HandleTrialSongSavedAsync(e);
            }
        }

        private void PrewarmUpsellWindow()
        {
            // Builds an UpsellWindow and drops it without showing it; any exception is swallowed.
            try { _ = new UpsellWindow(); }
            catch (Exception) { }
        }

        private static string MaskSecretForUiLog(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "(empty)";
            // Example: a 12-character key "ABCD1234EFGH" logs as "ABCD...EFGH". Keys of 8
            // characters or fewer log as "****", and blank keys as "(empty)".
            return value.Length <= 8 ? "****" : value[..4] + "..." + value[^4..];
        }

        private void InitializeBreathingAnimation()
        {
            // Fades from the default to the recording color over 1.2 s and back again, forever, so
            // one full pulse takes 2.4 s.
            _breathingAnimation = new ColorAnimation
            {
                From = _defaultColor,
                To = _recordingColor,
                Duration = TimeSpan.FromSeconds(1.2),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
        }

        private void StartBreathingAnimation()
        {
            if (_breathingAnimation != null)
            {
                // Does nothing until InitializeBreathingAnimation has run.
                RecordingIconBrush.BeginAnimation(SolidColorBrush.ColorProperty, _breathingAnimation);
            }
        }

        private void StopBreathingAnimation()
        {
            // Passing null detaches the animation, so the brush shows its local value again; the
            // next line resets that value to the default color.
            RecordingIconBrush.BeginAnimation(SolidColorBrush.ColorProperty, null);
            RecordingIconBrush.Color = _defaultColor;
        }

        private void UpdatePlayButtonGlow(bool isPlaying)
        {
            if (_playButtonGlowEffect == null) return;

            // Without a From value, the fade starts from the current animated opacity, so toggling
            // mid-fade continues smoothly instead of jumping.
            double targetOpacity = isPlaying ? 0.45 : 0.0;
            var glowAnimation = new DoubleAnimation
            {
                To = targetOpacity,
                Duration = TimeSpan.FromMilliseconds(220),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            _playButtonGlowEffect.BeginAnimation(DropShadowEffect.OpacityProperty, glowAnimation);
        }

        private void StartAnimTimer()
        {
            // Idempotent: a timer that already exists is left running, with no second
            // subscription.
            if (_animTimer != null) return;
            _animTimer = new DispatcherTimer();
            _animTimer.Interval = TimeSpan.FromMilliseconds(500);
            _animTimer.Tick += AnimTimer_Tick;
            _animTimer.Start();
        }

        private void StopAnimTimer()
        {
            if (_animTimer != null)
            {
                _animTimer.Stop();
                // The handler is unsubscribed and the field cleared, so the next StartAnimTimer
                // creates a fresh timer.
                _animTimer.Tick -= AnimTimer_Tick;
                _animTimer = null;
            }
        }
    }
}
