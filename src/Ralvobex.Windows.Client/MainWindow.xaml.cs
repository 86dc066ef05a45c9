/*
 * Main window of a VPN client. It signs in or restores a saved session, registers this device with
 * the server API, caches the device configuration the server returns, and connects or disconnects
 * a tunnel over the transport the user picked. Startup runs Loaded, then InitializeAsync, then
 * SynchronizeDeviceAsync, which fills the per-transport configuration fields that
 * ConnectPreferredTunnelAsync later reads. A one-second timer polls tunnel status through
 * RefreshTunnelStatusAsync and starts latency probes over every server node every 30 seconds.
 * Shared fields such as isBusy, tunnelStatus, the active/preference pairs and the updating* guards
 * coordinate the UI handlers, and closing the window while signed in only hides it to the tray.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.IO;
using System.Windows;
using Ralvobex.Windows.Core;
using Ralvobex.Windows.Client.Services;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Forms;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Ralvobex.Windows.Client;

public partial class MainWindow : Window
{
    private static readonly Uri ProductionApi = new("https://api.shuttle-service.example");
    private readonly ClientApi api = new(ProductionApi);
    /// <summary>
    /// One secure store backs all four stores. Those stores are built in the constructor because a
    /// field initializer cannot reference another instance field.
    /// </summary>
    private readonly WindowsSecureStore secureStore = new WindowsSecureStore();
    private readonly SessionCredentialStore credentialStore;
    private readonly AccountCredentialStore accountCredentialStore;
    private readonly DeviceIdentityStore identityStore;
    private readonly DeviceConfigurationStore configurationStore;
    private readonly WireGuardTunnelService tunnelService = new();
    /// <summary>
    /// Ticks every second. The handler does nothing while an operation is busy or no account is
    /// signed in.
    /// </summary>
    private readonly DispatcherTimer statusTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly NotifyIcon trayIcon;
    private readonly ServerLatencyProbe latencyProbe = new();
    private static readonly WindowsSoftwareVersion RunningVersion =
        WindowsSoftwareVersion.FromAssembly(System.Reflection.Assembly.GetExecutingAssembly());
    private readonly WindowsSoftwareUpdateCoordinator updateCoordinator = new();
    private readonly Queue<int> latencyHistory = [];
    private static string CurrentVersion => RunningVersion.Display;
    private static string CurrentBuildNumber => RunningVersion.Build;
    /// <summary>
    /// Window sizes for ResizeWindow. The connection page uses the Connection set, while every
    /// other page and the login view use the Detail set.
    /// </summary>
    private const double DetailWindowWidth = 560;
    private const double DetailWindowHeight = 740;
    private const double MinimumDetailWindowWidth = 520;
    private const double MinimumDetailWindowHeight = 680;
    private const double ConnectionWindowWidth = 560;
    private const double ConnectionWindowHeight = 650;
    private const double MinimumConnectionWindowWidth = 540;
    private const double MinimumConnectionWindowHeight = 620;
    private readonly LinearGradientBrush connectedHeadlineBrush = CreateConnectedHeadlineBrush();
    /// <summary>
    /// The last status read from the tunnel service. BeginConnectionOperation overwrites it with
    /// Connecting or Disconnecting for the duration of an operation.
    /// </summary>
    private TunnelRuntimeStatus tunnelStatus = TunnelRuntimeStatus.Disconnected;
    private SessionCredential? credential;
    private ClientAccount? account;
    private ClientDevice? device;
    private DeviceIdentity? identity;
    private DeviceConfiguration? deviceConfiguration;
    /// <summary>
    /// The base configuration. ConnectPreferredTunnelAsync requires it whatever transport is
    /// preferred, and it is the fallback for the AmneziaWg path.
    /// </summary>
    private TunnelConfiguration? wireGuardConfiguration;
    private TunnelConfiguration? amneziaConfiguration;
    private MieruConfiguration? mieruConfiguration;
    private RealityConfiguration? realityConfiguration;
    /// <summary>
    /// The preference is what the user selected and saved. The active value is what the running
    /// tunnel uses, and it is null when nothing runs. Displays show the active value while
    /// Connected or Connecting.
    /// </summary>
    private TunnelTransport transportPreference = TunnelTransport.Reality;
    private TunnelTransport? activeTransport;
    private string selectedServerNodeId = ServerNodeCatalog.LegacyDefaultNodeId;
    private IReadOnlyList<VpnServerNode> availableServerNodes = [];
    /// <summary>
    /// Holds at most one pending probe request while a probe runs, and a later request overwrites
    /// an earlier one. latencyProbeRevision grows on each explicit refresh so that results from
    /// older refreshes are dropped.
    /// </summary>
    private (TunnelTransport Transport, long Revision)? queuedLatencyProbe;
    private long latencyProbeRevision;
    private readonly ObservableCollection<ServerNodeOption> serverNodeOptions = [];
    /// <summary>
    /// Maps a node id to its last displayed latency. The map survives rebuilds of
    /// serverNodeOptions, so a rebuilt list keeps earlier results.
    /// </summary>
    private readonly Dictionary<string, string> serverNodeLatencyTexts = new(StringComparer.Ordinal);
    private ProxyMode proxyModePreference = ProxyMode.Global;
    private ProxyMode? activeProxyMode;
    /// <summary>
    /// Starts from the bundled keyword list and is replaced by the cached or downloaded whitelist
    /// in SynchronizeProxyWhitelistAsync.
    /// </summary>
    private IReadOnlyList<string> cloudProxyKeywords = LightweightDomainPolicy.BundledFallbackKeywords;
    private IReadOnlyList<string> lightweightUserKeywords = [];
    /// <summary>
    /// Set only while a connect runs, so that a second click during Connecting can cancel that
    /// connect.
    /// </summary>
    private CancellationTokenSource? connectionOperationCancellation;
    /// <summary>
    /// Cancels the enrollment retry loop. Sign-out cancels it and swaps in a new source, because a
    /// cancelled source cannot be reused.
    /// </summary>
    private CancellationTokenSource transportEnrollmentCancellation = new();
    private Task? transportEnrollmentTask;
    private bool transportEnrollmentPending;
    private DateTimeOffset? connectedAt;
    private bool registrationMode;
    private bool isBusy;
    private bool initialized;
    private bool allowClose;
    private DateTimeOffset lastLatencyProbe = DateTimeOffset.MinValue;
    private bool isLatencyProbeRunning;
    private bool serverReachable;
    /// <summary>
    /// Raised while code itself changes a selector. The matching SelectionChanged handler then
    /// returns early, so a programmatic change is not taken as a user choice.
    /// </summary>
    private bool updatingTransportSelector;
    private bool updatingServerNodeSelector;
    private bool updatingProxyModeSelector;
    /// <summary>
    /// Once startup progress has finished, SetBusy switches the progress bar to indeterminate mode.
    /// </summary>
    private bool startupProgressCompleted;
    /// <summary>
    /// Set only after a successful server sync. A cached configuration alone shows the shell but
    /// does not enable connecting.
    /// </summary>
    private bool configurationSynchronizedThisSession;
    /// <summary>
    /// These are nullable so that the first UpdateConnectionAnimation call always applies its
    /// state.
    /// </summary>
    private bool? lastBreathingState;
    private bool? lastProgressState;
    /// <summary>
    /// One row of the node selector. Only LatencyText raises PropertyChanged, so a latency update
    /// refreshes the row's binding without rebuilding the list.
    /// </summary>
    private sealed class ServerNodeOption(
        string id,
        string displayName,
        string latencyText) : INotifyPropertyChanged
    {
        private string latencyText = latencyText;

        public string Id { get; } = id;
        public string DisplayName { get; } = displayName;

        public string LatencyText
        {
            get => latencyText;
            set
            {
                // Skips the notification when the text is unchanged.
                if (latencyText == value)
                {
                    return;
                }
                latencyText = value;
                PropertyChanged?.Invoke(
                    this,
                    new PropertyChangedEventArgs(nameof(LatencyText)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Stores are created before anything reads them. The tray icon takes the executable's
    /// associated icon and uses the shield system icon when that extraction returns null.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        credentialStore = new SessionCredentialStore(secureStore);
        accountCredentialStore = new AccountCredentialStore(secureStore);
        identityStore = new DeviceIdentityStore(secureStore);
        configurationStore = new DeviceConfigurationStore(secureStore);
        VersionText.Text = "Windows 客户端 " + RunningVersion.Display;
        VersionCardText.Text = RunningVersion.Display;
        trayIcon = new NotifyIcon
        {
            Text = "quasatro",
            Visible = true,
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(
                Environment.ProcessPath ?? string.Empty) ?? System.Drawing.SystemIcons.Shield,
            ContextMenuStrip = CreateTrayMenu()
        };
        trayIcon.DoubleClick += (_, _) => ShowFromTray();
        statusTimer.Tick += StatusTimer_Tick;
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
        // Disposing the tray icon when the window closes removes it from the notification area.
        Closed += (_, _) =>
        {
            updateCoordinator.Dispose();
            trayIcon.Dispose();
        };
    }

    /// <summary>
    /// Loaded can fire again when the window is reloaded, and the initialized flag keeps this setup
    /// to a single run. The update check is not awaited, and its failures are swallowed when it is
    /// automatic.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (initialized)
        {
            return;
        }

        initialized = true;
        AutoStartCheckBox.IsChecked = AutoStartService.IsEnabled;
        statusTimer.Start();
        _ = CheckForUpdatesAsync(automatic: true);
        BeginStartupProgress();
        await InitializeAsync();
        // A --background argument, compared case-insensitively, hides the window only after
        // initialization, so the app starts signed in and sits in the tray.
        if (Environment.GetCommandLineArgs().Contains(
            "--background",
            StringComparer.OrdinalIgnoreCase))
        {
            Hide();
        }
    }

    /// <summary>
    /// Order matters here. The whitelist sync comes first, then the session: a stored token that is
    /// missing or expired is cleared and a re-login with saved credentials is tried, while a live
    /// token is checked against the current-account call. Any exception falls to the login view
    /// with its message, and the finally block runs even on the early returns.
    /// </summary>
    private async Task InitializeAsync()
    {
        SetBusy(true, "正在登录服务器");
        try
        {
            try
            {
                var bootstrap = await api.BootstrapAsync();
                await SynchronizeProxyWhitelistAsync(bootstrap.ProxyWhitelist);

                credential = await credentialStore.LoadAsync();
                // A token whose expiry equals the current instant counts as expired.
                if (credential is null || credential.ExpiresAt <= DateTimeOffset.UtcNow)
                {
                    await credentialStore.ClearAsync();
                    if (!await TryRestoreSessionAsync())
                    {
                        ShowLogin();
                        return;
                    }
                }
                else
                {
                    // The server may reject a token that looks unexpired locally. That
                    // authentication error triggers the same restore-or-login path as a missing
                    // token.
                    try
                    {
                        account = (await api.CurrentAccountAsync(credential.AccessToken)).User;
                    }
                    catch (ClientApiException exception)
                        when (exception.IsAuthenticationRequired)
                    {
                        if (!await TryRestoreSessionAsync())
                        {
                            ShowLogin();
                            return;
                        }
                    }
                }

                // Applying the cached configuration first lets the shell show last-known server
                // details. The sync that follows uses showErrors false, so a startup failure only
                // changes the headline.
                identity = await identityStore.LoadOrCreateAsync();
                await LoadPreferencesAsync();
                var cachedConfiguration = await configurationStore.LoadAsync(identity.InstallationId);
                if (cachedConfiguration is not null)
                {
                    ApplyDeviceConfiguration(cachedConfiguration);
                }
                ShowShell();
                await SynchronizeDeviceAsync(showErrors: false);
            }
            catch (Exception exception)
            {
                ShowLogin(exception.Message);
            }
        }
        finally
        {
            await CompleteStartupProgressAsync();
            SetBusy(false);
        }
    }

    /// <summary>
    /// Logs in again with the saved username and password and stores the new token. An
    /// authentication failure means those saved credentials were rejected, so the session, the
    /// saved account and the cached configuration are all wiped. Any other failure, such as a
    /// network error, keeps stored data so a later attempt can still restore, and only clears the
    /// in-memory session.
    /// </summary>
    private async Task<bool> TryRestoreSessionAsync()
    {
        var storedAccount = await accountCredentialStore.LoadAsync();
        if (storedAccount is null)
        {
            return false;
        }

        try
        {
            var login = await api.LoginAsync(new LoginRequest(
                storedAccount.Username,
                storedAccount.Password));
            credential = new SessionCredential(login.AccessToken, login.ExpiresAt);
            account = login.User;
            await credentialStore.SaveAsync(credential);
            return true;
        }
        catch (ClientApiException exception) when (exception.IsAuthenticationRequired)
        {
            await credentialStore.ClearAsync();
            await accountCredentialStore.ClearAsync();
            await configurationStore.ClearAsync();
            credential = null;
            account = null;
            return false;
        }
        catch
        {
            credential = null;
            account = null;
            return false;
        }
    }

    /// <summary>
    /// Login and registration share one form. Only the mode flag, the labels, the invite panel and
    /// the two button colours change.
    /// </summary>
    private void LoginMode_Click(object sender, RoutedEventArgs e)
    {
        registrationMode = false;
        AccessTitle.Text = "登录";
        SubmitAccessButton.Content = "登录";
        InviteCodePanel.Visibility = Visibility.Collapsed;
        LoginModeButton.Background = BrushFrom("#32384A");
        RegistrationModeButton.Background = BrushFrom("#181C27");
        HideLoginError();
    }

    private void RegistrationMode_Click(object sender, RoutedEventArgs e)
    {
        registrationMode = true;
        AccessTitle.Text = "邀请码注册";
        SubmitAccessButton.Content = "创建账号并登录";
        InviteCodePanel.Visibility = Visibility.Visible;
        LoginModeButton.Background = BrushFrom("#181C27");
        RegistrationModeButton.Background = BrushFrom("#32384A");
        HideLoginError();
    }

    /// <summary>
    /// Registration is followed by a login with the same username and password. The username and
    /// password are then saved for TryRestoreSessionAsync, and the password and invite boxes are
    /// cleared only after success. The rest mirrors the post-login path of InitializeAsync, except
    /// that sync errors are shown.
    /// </summary>
    private async void SubmitAccess_Click(object sender, RoutedEventArgs e)
    {
        var username = UsernameBox.Text.Trim();
        var password = PasswordBox.Password;
        var inviteCode = InviteCodeBox.Text.Trim();
        // For example, registration mode with a blank invite code shows the three-field error and
        // never calls the API.
        if (username.Length == 0 || password.Length == 0 ||
            (registrationMode && inviteCode.Length == 0))
        {
            ShowLoginError(registrationMode ? "请填写用户名、密码和邀请码。" : "请输入用户名和密码。");
            return;
        }

        SetBusy(true, registrationMode ? "正在创建账号" : "正在登录");
        try
        {
            if (registrationMode)
            {
                await api.RegisterAsync(new RegistrationRequest(username, password, inviteCode));
            }

            var login = await api.LoginAsync(new LoginRequest(username, password));
            credential = new SessionCredential(login.AccessToken, login.ExpiresAt);
            account = login.User;
            await credentialStore.SaveAsync(credential);
            await accountCredentialStore.SaveAsync(
                new StoredAccountCredential(username, password));
            PasswordBox.Clear();
            InviteCodeBox.Clear();
            identity = await identityStore.LoadOrCreateAsync();
            await LoadPreferencesAsync();
            var cachedConfiguration = await configurationStore.LoadAsync(identity.InstallationId);
            if (cachedConfiguration is not null)
            {
                ApplyDeviceConfiguration(cachedConfiguration);
            }
            ShowShell();
            await SynchronizeDeviceAsync(showErrors: true);
        }
        catch (Exception exception)
        {
            ShowLoginError(exception.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Returns false when not signed in. Otherwise it registers the device public key plus
    /// per-profile transport keys, then fetches the configuration. When that fetch fails with a
    /// non-authentication error and the server reports the configuration as not ready, the connect
    /// button is disabled and the retry loop started. An authentication error allows one re-login
    /// and one retry, with allowReauthentication false to stop recursion. Any other error only
    /// updates the headline and optionally shows a message.
    /// </summary>
    private async Task<bool> SynchronizeDeviceAsync(
        bool showErrors,
        bool allowReauthentication = true)
    {
        if (credential is null || account is null)
        {
            return false;
        }

        ConnectionHeadline.Text = "准备中";
        try
        {
            identity = await identityStore.LoadOrCreateAsync();
            var transportPublicKeys = await BuildTransportPublicKeysAsync(
                deviceConfiguration);
            // The set of profile ids sent in this registration. TransportEnrollmentPolicy compares
            // it with the returned configuration to decide whether enrollment must be retried.
            var advertisedTransportKeys = transportPublicKeys
                .Select(item => item.ProfileId)
                .ToHashSet(StringComparer.Ordinal);
            // Sent as Major.Minor.Build, for example 10.0.22631.
            var operatingSystem = Environment.OSVersion.Version;
            var registration = new DeviceRegistrationRequest(
                identity.PublicKey,
                "Windows",
                SanitizeMetadata(Environment.MachineName, "Windows-PC", 64),
                $"{operatingSystem.Major}.{operatingSystem.Minor}.{operatingSystem.Build}",
                CurrentVersion,
                CurrentBuildNumber)
            {
                TransportPublicKeys = transportPublicKeys
            };
            var registered = await api.RegisterDeviceAsync(
                identity.InstallationId,
                registration,
                credential.AccessToken);
            // Assigned before the configuration fetch so that the catch below and the retry loop
            // see the server's readiness.
            transportEnrollmentPending = !registered.Device.ConfigurationReady;
            device = registered.Device;
            DeviceConfiguration configuration;
            try
            {
                configuration = await api.GetDeviceConfigurationAsync(
                    identity.InstallationId,
                    credential.AccessToken);
            }
            catch (ClientApiException exception)
                when (!exception.IsAuthenticationRequired
                    && !registered.Device.ConfigurationReady)
            {
                ConnectionButton.IsEnabled = false;
                ConnectionHeadline.Text = "配置准备中";
                StartTransportEnrollmentRetryIfNeeded();
                return false;
            }
            // The "D" format gives the hyphenated 36-character form. The case-insensitive
            // comparison accepts the server's id in either case.
            if (!configuration.InstallationId.Equals(
                identity.InstallationId.ToString("D"),
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("服务器配置与本机 installation ID 不匹配。");
            }

            // The configuration is applied and saved only after the id check passes, so a
            // mismatched configuration never reaches the cache.
            ApplyDeviceConfiguration(configuration);
            await configurationStore.SaveAsync(configuration);
            configurationSynchronizedThisSession = true;
            transportEnrollmentPending = !registered.Device.ConfigurationReady ||
                TransportEnrollmentPolicy.RequiresRetry(
                    configuration,
                    advertisedTransportKeys);
            if (transportEnrollmentPending)
            {
                StartTransportEnrollmentRetryIfNeeded();
            }
            await RefreshTunnelStatusAsync();
            return true;
        }
        catch (ClientApiException exception) when (exception.IsAuthenticationRequired)
        {
            if (allowReauthentication && await TryRestoreSessionAsync())
            {
                return await SynchronizeDeviceAsync(
                    showErrors,
                    allowReauthentication: false);
            }
            await credentialStore.ClearAsync();
            credential = null;
            account = null;
            ShowLogin("登录已失效，请重新登录。");
            return false;
        }
        catch (Exception exception)
        {
            ConnectionHeadline.Text = "无法同步配置";
            if (showErrors)
            {
                ShowMessage(exception.Message, "同步失败");
            }
            return false;
        }
    }

    /// <summary>
    /// For each profile id the policy selects from the current configuration, which may be null,
    /// this loads or creates a key pair for that profile and tags it with the fixed protocol label.
    /// These keys are kept apart from the device identity key. An empty id list yields an empty
    /// array.
    /// </summary>
    private async Task<DeviceTransportPublicKey[]> BuildTransportPublicKeysAsync(
        DeviceConfiguration? configuration)
    {
        var profileIds = TransportEnrollmentPolicy.AmneziaRegistrationProfileIds(
            configuration);
        var keys = new List<DeviceTransportPublicKey>(profileIds.Count);
        foreach (var profileId in profileIds)
        {
            var transportIdentity = await identityStore.LoadOrCreateAmneziaAsync(profileId);
            keys.Add(new DeviceTransportPublicKey(
                profileId,
                "amneziawg-3.1",
                transportIdentity.PublicKey));
        }
        return [.. keys];
    }

    /// <summary>
    /// Keeps the selected node when the catalog still accepts it, then rebuilds the node list and
    /// the validated configurations. RefreshValidatedConfigurations must run before
    /// DisplayServerName and DisplayEndpoint, because both read the fields it sets.
    /// </summary>
    private void ApplyDeviceConfiguration(DeviceConfiguration configuration)
    {
        deviceConfiguration = configuration;
        selectedServerNodeId = ServerNodeCatalog.SelectedNodeId(
            selectedServerNodeId,
            configuration);
        availableServerNodes = ServerNodeCatalog.AvailableNodes(configuration);
        RefreshValidatedConfigurations();
        ActivityServerText.Text = DisplayServerName(activeTransport ?? transportPreference);
        ActivityEndpointText.Text = DisplayEndpoint(activeTransport ?? transportPreference);
        ActivityDeviceText.Text = configuration.InstallationId;
        ActivityRevisionText.Text = configuration.ConfigurationRevision;
        UpdateServerNodeSelector();
        UpdateTransportSelector();
    }

    /// <summary>
    /// The AmneziaWg, Mieru and Reality configurations depend on the selected node, while the base
    /// configuration does not. Each one is null when that transport is not available, so this must
    /// run again whenever the node changes.
    /// </summary>
    private void RefreshValidatedConfigurations()
    {
        if (deviceConfiguration is null)
        {
            wireGuardConfiguration = null;
            amneziaConfiguration = null;
            mieruConfiguration = null;
            realityConfiguration = null;
            return;
        }
        wireGuardConfiguration = TunnelConfiguration.Validate(deviceConfiguration);
        amneziaConfiguration = TunnelConfiguration.ValidateAmneziaIfAvailable(
            deviceConfiguration,
            selectedServerNodeId);
        mieruConfiguration = MieruConfiguration.ValidateIfAvailable(
            deviceConfiguration,
            selectedServerNodeId);
        realityConfiguration = RealityConfiguration.ValidateIfAvailable(
            deviceConfiguration,
            selectedServerNodeId);
    }

    private async Task LoadPreferencesAsync()
    {
        transportPreference = await configurationStore.LoadTransportPreferenceAsync();
        proxyModePreference = await configurationStore.LoadProxyModePreferenceAsync();
        // Falls back to the legacy default node when nothing is stored. ApplyDeviceConfiguration
        // later reconciles that id with the configuration.
        selectedServerNodeId =
            await configurationStore.LoadServerNodePreferenceAsync()
            ?? ServerNodeCatalog.LegacyDefaultNodeId;
        lightweightUserKeywords = await configurationStore
            .LoadLightweightUserKeywordsAsync();
        // Has no effect before the window is loaded. ShowShell then applies the loaded
        // preferences.
        UpdateProxyModeSelector();
    }

    /// <summary>
    /// Uses the cached snapshot first, then downloads only when the bootstrap metadata is valid and
    /// its revision is newer. With no cache, the lifted comparison null &gt;= x is false, so the
    /// download proceeds. For example, cached revision 5 against metadata 6 fetches, while cached 6
    /// returns. The cached ETag makes the request conditional, and a NotModified answer keeps the
    /// cache.
    /// </summary>
    private async Task SynchronizeProxyWhitelistAsync(
        ProxyWhitelistMetadata? metadata)
    {
        var cached = await configurationStore
            .LoadCloudProxyWhitelistAsync();
        var cachedRevision = cached?.Snapshot.Revision;
        var cachedKeywords =
            cached?.Snapshot.MergedKeywords();
        if (cachedKeywords is not null)
        {
            cloudProxyKeywords = cachedKeywords;
        }
        if (metadata is null || !metadata.IsValid ||
            cachedRevision >= metadata.Revision)
        {
            return;
        }

        try
        {
            var result = await api.GetProxyWhitelistAsync(
                metadata,
                cached?.ETag);
            if (result.NotModified)
            {
                return;
            }
            var snapshot = result.Snapshot;
            var keywords =
                snapshot?.MergedKeywords(metadata.Revision);
            if (snapshot is null || keywords is null)
            {
                return;
            }
            // The snapshot is saved before the keywords are applied, so memory never holds
            // keywords the cache lacks.
            await configurationStore.SaveCloudProxyWhitelistAsync(
                snapshot,
                result.ETag);
            cloudProxyKeywords = keywords;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // 同步失败时继续使用已验证缓存或内置兜底。
        }
    }

    private void UpdateTransportSelector()
    {
        updatingTransportSelector = true;
        try
        {
            // Sets the tab from the preference, then UpdateTransportPresentation may replace it
            // with the active transport while a tunnel runs.
            TransportTabs.SelectedIndex = TransportIndex(transportPreference);
            UpdateTransportPresentation();
        }
        finally
        {
            updatingTransportSelector = false;
        }
    }

    /// <summary>
    /// Skips the update until the window is loaded. Otherwise it rebuilds the rows with the cached
    /// latency text or a placeholder, hides the selector when there are no nodes, and selects
    /// nothing when the stored id is not among the nodes. The guard keeps SelectionChanged from
    /// treating the rebuild as a choice.
    /// </summary>
    private void UpdateServerNodeSelector()
    {
        if (!IsLoaded)
        {
            return;
        }
        updatingServerNodeSelector = true;
        try
        {
            serverNodeOptions.Clear();
            foreach (var node in availableServerNodes)
            {
                serverNodeOptions.Add(new ServerNodeOption(
                    node.Id,
                    node.DisplayName,
                    serverNodeLatencyTexts.TryGetValue(node.Id, out var latency)
                        ? latency
                        : "测速中"));
            }
            ServerNodeSelector.ItemsSource = serverNodeOptions;
            ServerNodeSelector.Visibility = availableServerNodes.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            ServerNodeSelector.SelectedValue = availableServerNodes.Any(
                node => node.Id == selectedServerNodeId)
                    ? selectedServerNodeId
                    : null;
            UpdateServerCardLatencyText();
        }
        finally
        {
            updatingServerNodeSelector = false;
        }
    }

    /// <summary>
    /// While Connected or Connecting, the tab shows the transport actually running. The transport
    /// label is written here only for Disconnected or Unavailable, because RefreshTunnelStatusAsync
    /// sets it from the snapshot when connected.
    /// </summary>
    private void UpdateTransportPresentation()
    {
        var displayedTransport = tunnelStatus is TunnelRuntimeStatus.Connected or TunnelRuntimeStatus.Connecting
            ? activeTransport ?? transportPreference
            : transportPreference;
        updatingTransportSelector = true;
        try
        {
            TransportTabs.SelectedIndex = TransportIndex(displayedTransport);
        }
        finally
        {
            updatingTransportSelector = false;
        }
        if (tunnelStatus is TunnelRuntimeStatus.Disconnected or TunnelRuntimeStatus.Unavailable)
        {
            ActivityTransportText.Text = TransportRuntimeName(displayedTransport);
        }
        ActivityServerText.Text = DisplayServerName(displayedTransport);
        ActivityEndpointText.Text = DisplayEndpoint(displayedTransport);
    }

    /// <summary>
    /// Tab order is Reality 0, AmneziaWg 1, Mieru 2. Any other transport is shown on tab 0.
    /// </summary>
    private static int TransportIndex(TunnelTransport transport) => transport switch
    {
        TunnelTransport.Reality => 0,
        TunnelTransport.AmneziaWg => 1,
        TunnelTransport.Mieru => 2,
        _ => 0
    };

    /// <summary>
    /// Every index other than 0 or 1 maps to Mieru. The selection handler rejects negative indices
    /// before calling this.
    /// </summary>
    private static TunnelTransport TransportAtIndex(int index) => index switch
    {
        0 => TunnelTransport.Reality,
        1 => TunnelTransport.AmneziaWg,
        _ => TunnelTransport.Mieru
    };

    private static string TransportRuntimeName(TunnelTransport transport) => transport switch
    {
        TunnelTransport.Mieru => "Mieru TCP",
        TunnelTransport.Reality => "REALITY",
        TunnelTransport.AmneziaWg => "AmneziaWG",
        _ => "WireGuard"
    };

    private void UpdateProxyModeSelector()
    {
        if (!IsLoaded)
        {
            return;
        }
        updatingProxyModeSelector = true;
        try
        {
            // Tab 1 is Lightweight, and every other mode shows as tab 0, Global.
            ProxyModeTabs.SelectedIndex = proxyModePreference == ProxyMode.Lightweight ? 1 : 0;
            LightweightKeywordsList.ItemsSource = lightweightUserKeywords.ToArray();
            UpdateProxyModePresentation();
        }
        finally
        {
            updatingProxyModeSelector = false;
        }
    }

    private void UpdateProxyModePresentation()
    {
        var displayedMode = tunnelStatus is TunnelRuntimeStatus.Connected or TunnelRuntimeStatus.Connecting
            ? activeProxyMode ?? proxyModePreference
            : proxyModePreference;
        updatingProxyModeSelector = true;
        try
        {
            ProxyModeTabs.SelectedIndex = displayedMode == ProxyMode.Lightweight ? 1 : 0;
        }
        finally
        {
            updatingProxyModeSelector = false;
        }
    }

    /// <summary>
    /// Starts the retry loop only when enrollment is pending, a session exists and no loop is
    /// already running. A completed task is simply replaced, so at most one loop runs at a time.
    /// </summary>
    private void StartTransportEnrollmentRetryIfNeeded()
    {
        if (!transportEnrollmentPending
            || credential is null
            || account is null
            || transportEnrollmentTask is { IsCompleted: false })
        {
            return;
        }
        transportEnrollmentTask = RetryTransportEnrollmentAsync(
            transportEnrollmentCancellation.Token);
    }

    /// <summary>
    /// Each pass waits the policy delay, then syncs unless an operation is busy. The loop ends when
    /// a sync clears transportEnrollmentPending or the session is gone. Cancellation ends it
    /// silently, and the finally lets a later call start a new loop.
    /// </summary>
    private async Task RetryTransportEnrollmentAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            while (transportEnrollmentPending
                && credential is not null
                && account is not null)
            {
                await Task.Delay(
                    TransportEnrollmentPolicy.RetryDelay,
                    cancellationToken);
                if (isBusy)
                {
                    continue;
                }
                await SynchronizeDeviceAsync(showErrors: false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            transportEnrollmentTask = null;
        }
    }

    /// <summary>
    /// Programmatic changes and events before initialization are ignored. The handler also does
    /// nothing when the tab matches the preference and either no tunnel is connected or the
    /// connected tunnel already uses it. Otherwise it saves the preference and reconnects if a
    /// tunnel was connected. A failure redraws the tabs and shows the error.
    /// </summary>
    private async void TransportTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (updatingTransportSelector || !initialized || TransportTabs.SelectedIndex < 0)
        {
            return;
        }
        var requestedTransport = TransportAtIndex(TransportTabs.SelectedIndex);
        if (requestedTransport == transportPreference &&
            (tunnelStatus != TunnelRuntimeStatus.Connected || activeTransport == requestedTransport))
        {
            return;
        }

        var shouldReconnect = tunnelStatus == TunnelRuntimeStatus.Connected;
        transportPreference = requestedTransport;
        UpdateTransportPresentation();
        // Probes again right away, because the probe endpoint and method depend on the transport.
        RequestLatencyRefresh(requestedTransport);
        try
        {
            await configurationStore.SaveTransportPreferenceAsync(requestedTransport);
            if (shouldReconnect)
            {
                await ReconnectForPreferenceChangeAsync();
            }
            else
            {
                await RefreshTunnelStatusAsync();
            }
        }
        catch (Exception exception)
        {
            UpdateTransportPresentation();
            ShowMessage(exception.Message, "无法保存连接协议");
        }
    }

    /// <summary>
    /// The node configurations are revalidated before anything reads them. If saving or
    /// reconnecting fails, the stored node id is reloaded, reconciled with the configuration and
    /// redrawn, so the selector matches what is persisted.
    /// </summary>
    private async void ServerNodeSelector_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        if (updatingServerNodeSelector || !initialized ||
            ServerNodeSelector.SelectedValue is not string nodeId ||
            nodeId == selectedServerNodeId)
        {
            return;
        }
        selectedServerNodeId = nodeId;
        RefreshValidatedConfigurations();
        UpdateTransportPresentation();
        var shouldReconnect = tunnelStatus == TunnelRuntimeStatus.Connected;
        try
        {
            await configurationStore.SaveServerNodePreferenceAsync(nodeId);
            if (shouldReconnect)
            {
                await ReconnectForPreferenceChangeAsync();
            }
            else
            {
                await RefreshTunnelStatusAsync();
            }
        }
        catch (Exception exception)
        {
            var storedNodeId = await configurationStore.LoadServerNodePreferenceAsync();
            selectedServerNodeId = ServerNodeCatalog.SelectedNodeId(
                storedNodeId,
                deviceConfiguration);
            RefreshValidatedConfigurations();
            UpdateServerNodeSelector();
            UpdateTransportPresentation();
            ShowMessage(exception.Message, "无法切换服务器节点");
        }
    }

    /// <summary>
    /// Follows the same pattern as transport selection. When no tunnel is connected, it only saves
    /// the preference, which the next connect picks up.
    /// </summary>
    private async void ProxyModeTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (updatingProxyModeSelector || !initialized ||
            ProxyModeTabs.SelectedIndex < 0)
        {
            return;
        }
        var requestedMode = ProxyModeTabs.SelectedIndex == 1
            ? ProxyMode.Lightweight
            : ProxyMode.Global;
        if (requestedMode == proxyModePreference &&
            (tunnelStatus != TunnelRuntimeStatus.Connected || activeProxyMode == requestedMode))
        {
            return;
        }
        var shouldReconnect = tunnelStatus == TunnelRuntimeStatus.Connected;
        proxyModePreference = requestedMode;
        UpdateProxyModeSelector();
        try
        {
            await configurationStore.SaveProxyModePreferenceAsync(
                proxyModePreference);
            if (shouldReconnect)
            {
                await ReconnectForPreferenceChangeAsync();
            }
        }
        catch (Exception exception)
        {
            UpdateProxyModePresentation();
            ShowMessage(exception.Message, "无法保存代理模式");
        }
    }

    /// <summary>
    /// NormalizeKeyword returns null for input it rejects, and the box is cleared only for accepted
    /// input. A keyword already in the cloud list is dropped silently. The list is saved without
    /// reconnecting, so a running tunnel keeps the keywords it was started with until the next
    /// connect.
    /// </summary>
    private async void AddLightweightKeyword_Click(object sender, RoutedEventArgs e)
    {
        var keyword = LightweightDomainPolicy.NormalizeKeyword(
            LightweightKeywordBox.Text);
        if (keyword is null)
        {
            ShowMessage(
                "关键字最多 63 个字符，只能包含字母、数字和“-”。",
                "白名单关键字无效");
            return;
        }
        LightweightKeywordBox.Clear();
        // Passing an empty user list checks against the cloud keywords alone.
        if (LightweightDomainPolicy.EffectiveKeywords(
            cloudProxyKeywords,
            []).Contains(keyword, StringComparer.Ordinal))
        {
            return;
        }
        lightweightUserKeywords = LightweightDomainPolicy.NormalizeUserKeywords(
            lightweightUserKeywords.Append(keyword));
        UpdateProxyModeSelector();
        await SaveLightweightKeywordsAsync();
    }

    private async void RemoveLightweightKeyword_Click(object sender, RoutedEventArgs e)
    {
        // The remove button carries its keyword in Tag. Every entry equal to it is removed.
        if (sender is not Button { Tag: string keyword })
        {
            return;
        }
        lightweightUserKeywords = LightweightDomainPolicy.NormalizeUserKeywords(
            lightweightUserKeywords.Where(value => value != keyword));
        UpdateProxyModeSelector();
        await SaveLightweightKeywordsAsync();
    }

    private async Task SaveLightweightKeywordsAsync()
    {
        try
        {
            await configurationStore.SaveLightweightUserKeywordsAsync(
                lightweightUserKeywords);
        }
        catch (Exception exception)
        {
            ShowMessage(exception.Message, "无法保存网站白名单");
        }
    }

    /// <summary>
    /// There are three cases. While busy, a click only matters during Connecting, where it cancels
    /// the connect, which is why the button stays enabled in that state. While connected or
    /// connecting it disconnects. Otherwise it connects with its own cancellation source. Every
    /// path ends by clearing isBusy and refreshing the status.
    /// </summary>
    private async void ConnectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (isBusy)
        {
            if (tunnelStatus == TunnelRuntimeStatus.Connecting)
            {
                // The cancelled connect ends in the OperationCanceledException branch of the
                // original click, and that branch performs the disconnect.
                connectionOperationCancellation?.Cancel();
                BeginConnectionOperation(TunnelRuntimeStatus.Disconnecting);
            }
            return;
        }

        if (tunnelStatus is TunnelRuntimeStatus.Connecting or TunnelRuntimeStatus.Connected)
        {
            BeginConnectionOperation(TunnelRuntimeStatus.Disconnecting);
            try
            {
                await DisconnectCurrentTunnelAsync();
            }
            catch (Exception exception)
            {
                ShowMessage(exception.Message, "无法断开");
            }
            finally
            {
                isBusy = false;
                await RefreshTunnelStatusAsync();
            }
            return;
        }

        BeginConnectionOperation(TunnelRuntimeStatus.Connecting);
        // The using declaration disposes the source when the method ends, after the finally block.
        using var operationCancellation = new CancellationTokenSource();
        try
        {
            connectionOperationCancellation = operationCancellation;
            await ConnectPreferredTunnelAsync(operationCancellation.Token);
        }
        catch (OperationCanceledException)
        {
            try
            {
                await DisconnectCurrentTunnelAsync();
            }
            catch
            {
                // 用户取消是主动操作，失败的收尾尝试不能覆盖取消语义。
            }
        }
        catch (Exception exception)
        {
            activeProxyMode = null;
            activeTransport = null;
            ShowMessage(exception.Message, "无法连接");
        }
        finally
        {
            // The field is cleared only when it still holds this source, so one set by a later
            // operation is left alone.
            if (ReferenceEquals(connectionOperationCancellation, operationCancellation))
            {
                connectionOperationCancellation = null;
            }
            isBusy = false;
            await RefreshTunnelStatusAsync();
        }
    }

    /// <summary>
    /// Returns without doing anything when another operation is busy. Otherwise it disconnects,
    /// marks the status Disconnected, and connects with the current preferences. The catch handles
    /// cancellation like any other error and clears the active values.
    /// </summary>
    private async Task ReconnectForPreferenceChangeAsync()
    {
        if (isBusy)
        {
            return;
        }
        BeginConnectionOperation(TunnelRuntimeStatus.Disconnecting);
        try
        {
            await DisconnectCurrentTunnelAsync();
            tunnelStatus = TunnelRuntimeStatus.Disconnected;
            BeginConnectionOperation(TunnelRuntimeStatus.Connecting);
            using var operationCancellation = new CancellationTokenSource();
            connectionOperationCancellation = operationCancellation;
            await ConnectPreferredTunnelAsync(operationCancellation.Token);
        }
        catch (Exception exception)
        {
            activeProxyMode = null;
            activeTransport = null;
            ShowMessage(exception.Message, "无法应用代理设置");
        }
        finally
        {
            connectionOperationCancellation = null;
            isBusy = false;
            await RefreshTunnelStatusAsync();
        }
    }

    /// <summary>
    /// Clears the connection time and the active values only after the service call returns. A
    /// throwing disconnect leaves them set.
    /// </summary>
    private async Task DisconnectCurrentTunnelAsync()
    {
        await tunnelService.DisconnectAsync();
        connectedAt = null;
        activeProxyMode = null;
        activeTransport = null;
    }

    /// <summary>
    /// Requires a sync in this session and the base configuration. The active values are set before
    /// connecting so the display shows the target. Reality and Mieru need their own configuration.
    /// AmneziaWg without its configuration connects the base tunnel with the device key and reports
    /// a fallback. Any other transport connects the base tunnel directly.
    /// </summary>
    private async Task ConnectPreferredTunnelAsync(CancellationToken cancellationToken)
    {
        if (!configurationSynchronizedThisSession || wireGuardConfiguration is null)
        {
            throw new InvalidOperationException("本次登录尚未完成设备配置同步。");
        }
        var configuration = wireGuardConfiguration;
        var usedFallback = false;
        var connectionDisplayName = configuration.DisplayName;
        activeProxyMode = proxyModePreference;
        activeTransport = transportPreference;
        if (transportPreference == TunnelTransport.Reality)
        {
            if (realityConfiguration is null)
            {
                throw new InvalidOperationException("标准协议（REALITY）配置未就绪，请同步设备配置。");
            }
            await tunnelService.ConnectRealityAsync(
                realityConfiguration,
                proxyModePreference,
                cloudProxyKeywords,
                lightweightUserKeywords,
                cancellationToken);
            connectionDisplayName = realityConfiguration.DisplayName;
        }
        else if (transportPreference == TunnelTransport.Mieru)
        {
            if (mieruConfiguration is null)
            {
                throw new InvalidOperationException("最强协议配置未就绪，请同步设备配置。");
            }
            await tunnelService.ConnectMieruAsync(
                mieruConfiguration,
                proxyModePreference,
                cloudProxyKeywords,
                lightweightUserKeywords,
                cancellationToken);
            connectionDisplayName = mieruConfiguration.DisplayName;
        }
        else if (transportPreference == TunnelTransport.AmneziaWg)
        {
            if (amneziaConfiguration is null)
            {
                // This is the fallback when no AmneziaWg configuration exists for the selected
                // node. It uses the device identity key, not a transport profile key.
                var privateKey = await identityStore.GetPrivateKeyBase64Async();
                await tunnelService.ConnectAsync(
                    configuration,
                    privateKey,
                    proxyModePreference,
                    cloudProxyKeywords,
                    lightweightUserKeywords,
                    cancellationToken);
                usedFallback = true;
            }
            else
            {
                configuration = amneziaConfiguration;
                connectionDisplayName = configuration.DisplayName;
                try
                {
                    // AWG 私钥按协议身份本地保存；旧 WireGuard 身份与密钥保持独立。
                    var privateKey =
                        await identityStore.GetAmneziaPrivateKeyBase64Async(
                            configuration.ProfileId ?? "awg-fallback-1");
                    await tunnelService.ConnectAsync(
                        configuration,
                        privateKey,
                        proxyModePreference,
                        cloudProxyKeywords,
                        lightweightUserKeywords,
                        cancellationToken);
                }
                catch
                {
                    // The fallback is allowed only when the service confirms the failed tunnel is
                    // fully Disconnected. Otherwise this throws rather than start a second tunnel.
                    var fallbackSnapshot =
                        await tunnelService.GetSnapshotAsync();
                    if (fallbackSnapshot.Status != TunnelRuntimeStatus.Disconnected)
                    {
                        throw new InvalidOperationException(
                            "增强协议连接失败且旧隧道未确认停止，已阻止不安全回退。");
                    }
                    configuration = wireGuardConfiguration;
                    // 可选 AWG 降级启动失败时，回退必须继续使用旧 WireGuard 身份。
                    var privateKey = await identityStore.GetPrivateKeyBase64Async();
                    await tunnelService.ConnectAsync(
                        configuration,
                        privateKey,
                        proxyModePreference,
                        cloudProxyKeywords,
                        lightweightUserKeywords,
                        cancellationToken);
                    usedFallback = true;
                }
            }
        }
        else
        {
            var privateKey = await identityStore.GetPrivateKeyBase64Async();
            await tunnelService.ConnectAsync(
                configuration,
                privateKey,
                proxyModePreference,
                cloudProxyKeywords,
                lightweightUserKeywords,
                cancellationToken);
        }
        // Reached only after a successful connect. A fallback changes the title and text of the
        // tray notification.
        connectedAt = DateTimeOffset.Now;
        var notificationTitle = usedFallback ? "已安全回退" : "已连接";
        var notificationText = usedFallback
            ? "增强协议未通过真实握手，已在旧隧道完全停止后切换到 WireGuard 443。"
            : $"已通过 {connectionDisplayName} 启用{(proxyModePreference == ProxyMode.Lightweight ? "轻量代理" : "全局代理")}。";
        ActivateTrayNotification(
            notificationTitle,
            notificationText,
            ToolTipIcon.Info);
    }

    private async void Sync_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true, "正在同步设备配置");
        try
        {
            await SynchronizeDeviceAsync(showErrors: true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// The retry loop is stopped first, by clearing the flag and cancelling it, so it cannot sync
    /// during sign-out. Deleting the server session is best effort. The saved token and credentials
    /// are cleared, while the device identity, cached configuration and preferences stay on disk.
    /// If an earlier step throws, the reset below is skipped and an error message is shown.
    /// </summary>
    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true, "正在安全退出");
        try
        {
            transportEnrollmentPending = false;
            transportEnrollmentCancellation.Cancel();
            await tunnelService.DisconnectAsync();
            if (credential is not null)
            {
                try { await api.DeleteSessionAsync(credential.AccessToken); }
                catch { }
            }
            await credentialStore.ClearAsync();
            await accountCredentialStore.ClearAsync();
            credential = null;
            account = null;
            device = null;
            deviceConfiguration = null;
            wireGuardConfiguration = null;
            amneziaConfiguration = null;
            mieruConfiguration = null;
            realityConfiguration = null;
            selectedServerNodeId = ServerNodeCatalog.LegacyDefaultNodeId;
            availableServerNodes = [];
            configurationSynchronizedThisSession = false;
            connectedAt = null;
            activeProxyMode = null;
            activeTransport = null;
            transportEnrollmentCancellation.Dispose();
            transportEnrollmentCancellation = new CancellationTokenSource();
            ShowLogin();
        }
        catch (Exception exception)
        {
            ShowMessage(exception.Message, "无法退出");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void StatusTimer_Tick(object? sender, EventArgs e)
    {
        if (isBusy || account is null)
        {
            return;
        }
        await RefreshTunnelStatusAsync();
        if (connectedAt is not null && tunnelStatus == TunnelRuntimeStatus.Connected)
        {
            var elapsed = DateTimeOffset.Now - connectedAt.Value;
            // Hours are not wrapped at 24. For example, 26 h 3 min 4 s shows as 26:03:04.
            SessionDurationText.Text = $@"{(int)elapsed.TotalHours:00}:{elapsed:mm\:ss}";
        }
        else
        {
            SessionDurationText.Text = "--:--:--";
        }

        // 正常运行时使用低频时延巡检。
        if (DateTimeOffset.UtcNow - lastLatencyProbe >= TimeSpan.FromSeconds(30) && deviceConfiguration is not null)
        {
            // Probes the running transport when there is one, otherwise the preferred transport.
            // Timer probes carry no revision, so their results always apply.
            lastLatencyProbe = DateTimeOffset.UtcNow;
            _ = MeasureLatencyAsync(activeTransport ?? transportPreference);
        }
    }

    /// <summary>
    /// Bumping the revision makes results from probes started before this refresh get discarded.
    /// Every node shows the placeholder until the new results arrive.
    /// </summary>
    private void RequestLatencyRefresh(TunnelTransport transport)
    {
        if (deviceConfiguration is null)
        {
            return;
        }
        latencyHistory.Clear();
        lastLatencyProbe = DateTimeOffset.UtcNow;
        var revision = ++latencyProbeRevision;
        LatencyText.Text = "测速中";
        serverReachable = false;
        foreach (var node in availableServerNodes)
        {
            serverNodeLatencyTexts[node.Id] = "测速中";
            UpdateServerNodeLatency(node.Id, "测速中");
        }
        _ = MeasureLatencyAsync(transport, revision);
    }

    /// <summary>
    /// Keeps the previous active values when a Connected or Connecting snapshot omits them, clears
    /// them for Disconnected or Unavailable, and leaves them alone for Disconnecting.
    /// hasSynchronizedConfiguration asks whether the preferred transport's own configuration exists
    /// after this session's sync, and that decides whether the connect button is enabled.
    /// </summary>
    private async Task RefreshTunnelStatusAsync()
    {
        var snapshot = await tunnelService.GetSnapshotAsync();
        tunnelStatus = snapshot.Status;
        if (snapshot.Status is TunnelRuntimeStatus.Connected or TunnelRuntimeStatus.Connecting)
        {
            activeProxyMode = snapshot.ProxyMode ?? activeProxyMode;
            activeTransport = snapshot.Transport ?? activeTransport;
        }
        else if (snapshot.Status is TunnelRuntimeStatus.Disconnected or TunnelRuntimeStatus.Unavailable)
        {
            activeProxyMode = null;
            activeTransport = null;
        }
        if (snapshot.Status == TunnelRuntimeStatus.Connected)
        {
            ActivityTransportText.Text = TransportRuntimeName(
                snapshot.Transport ?? transportPreference);
        }
        else if (snapshot.Status is TunnelRuntimeStatus.Disconnected or TunnelRuntimeStatus.Unavailable)
        {
            ActivityTransportText.Text = TransportRuntimeName(transportPreference);
        }

        var hasSynchronizedConfiguration = configurationSynchronizedThisSession &&
            (transportPreference switch
            {
                TunnelTransport.Reality => realityConfiguration is not null,
                TunnelTransport.Mieru => mieruConfiguration is not null,
                TunnelTransport.AmneziaWg => amneziaConfiguration is not null,
                _ => wireGuardConfiguration is not null
            });
        var isTransition = tunnelStatus is TunnelRuntimeStatus.Connecting or TunnelRuntimeStatus.Disconnecting;
        ConnectionHeadline.Visibility = isTransition ? Visibility.Collapsed : Visibility.Visible;
        ConnectionActionText.Visibility = isTransition ? Visibility.Collapsed : Visibility.Visible;
        ConnectionGlyph.Visibility = isTransition ? Visibility.Collapsed : Visibility.Visible;
        switch (tunnelStatus)
        {
            case TunnelRuntimeStatus.Connected:
                // When Connected is seen with no recorded start time, the session duration counts
                // from this refresh.
                connectedAt ??= DateTimeOffset.Now;
                ConnectionHeadline.Text = "已连接";
                ConnectionActionText.Text = "断开";
                ConnectionGlyph.Text = "✓";
                ConnectionButton.IsEnabled = true;
                trayIcon.Text = "quasatro · 已连接";
                break;
            case TunnelRuntimeStatus.Connecting:
                ConnectionGlyph.Text = "⌑";
                ConnectionButton.IsEnabled = true;
                break;
            case TunnelRuntimeStatus.Disconnecting:
                ConnectionGlyph.Text = "✓";
                ConnectionButton.IsEnabled = false;
                break;
            case TunnelRuntimeStatus.Unavailable:
                ConnectionHeadline.Text = "可以连接";
                ConnectionActionText.Text = "连接";
                ConnectionGlyph.Text = "!";
                ConnectionButton.IsEnabled = false;
                trayIcon.Text = "quasatro · 未连接";
                break;
            // The default case covers Disconnected. The headline names the transport configuration
            // still awaited when the base configuration exists but the preferred one does not.
            default:
                connectedAt = null;
                ConnectionHeadline.Text = hasSynchronizedConfiguration
                    ? "点击连接"
                    : transportPreference == TunnelTransport.Reality &&
                        wireGuardConfiguration is not null
                        ? "正在同步标准协议"
                        : transportPreference == TunnelTransport.Mieru &&
                          wireGuardConfiguration is not null
                        ? "正在同步最强协议"
                        : transportPreference == TunnelTransport.AmneziaWg &&
                          wireGuardConfiguration is not null
                        ? "正在生成增强配置"
                        : "准备中";
                ConnectionActionText.Text = "连接";
                ConnectionGlyph.Text = "⌁";
                ConnectionButton.IsEnabled = hasSynchronizedConfiguration;
                trayIcon.Text = "quasatro · 未连接";
                break;
        }
        var isConnected = tunnelStatus == TunnelRuntimeStatus.Connected;
        UpdateTransportPresentation();
        UpdateProxyModePresentation();
        UpdateServerCardLatencyText();
        ConnectionHeadline.Foreground = isConnected
            ? connectedHeadlineBrush
            : FindBrush("PrimaryText");

        // 进度外环与呼吸互斥：只在 Disconnected 且已同步配置时呼吸。
        var breathes = tunnelStatus == TunnelRuntimeStatus.Disconnected && hasSynchronizedConfiguration;
        var showsProgress = tunnelStatus is TunnelRuntimeStatus.Connecting or TunnelRuntimeStatus.Disconnecting;
        UpdateConnectionAnimation(breathes, showsProgress);
        // Selectors stay disabled while any operation is busy.
        ConnectionSelectorsPanel.IsEnabled = !isBusy;
    }

    /// <summary>
    /// Only one probe run happens at a time, and overlapping requests are queued with the last one
    /// winning. Every node is probed concurrently with one attempt each, using the catalog's probe
    /// endpoint or else the displayed endpoint for that transport and node. Results apply when the
    /// run has no revision or its revision is at least the current one. A null latency is shown as
    /// a timeout.
    /// </summary>
    private async Task MeasureLatencyAsync(
        TunnelTransport transport,
        long? requestedRevision = null)
    {
        if (deviceConfiguration is null)
        {
            return;
        }
        if (isLatencyProbeRunning)
        {
            // A timer request takes the current revision when queued, so its results still apply
            // unless another refresh happens before it runs.
            queuedLatencyProbe = (transport, requestedRevision ?? latencyProbeRevision);
            return;
        }
        var nodes = availableServerNodes;
        if (nodes.Count == 0)
        {
            return;
        }

        isLatencyProbeRunning = true;
        try
        {
            var orderedResults = new Task<(string NodeId, int? Latency)>[nodes.Count];
            for (var index = 0; index < nodes.Count; index += 1)
            {
                var node = nodes[index];
                orderedResults[index] = ProbeNodeAsync(node);
            }

            async Task<(string NodeId, int? Latency)> ProbeNodeAsync(
                VpnServerNode node)
            {
                var endpoint =
                    ServerNodeCatalog.LatencyProbeEndpoint(
                        deviceConfiguration,
                        node.Id)
                    ?? DisplayEndpoint(transport, node.Id);
                var latency = await this.latencyProbe.MeasureAsync(
                    endpoint,
                    transport,
                    attempts: 1);
                return (node.Id, latency);
            }

            var results = await Task.WhenAll(orderedResults);
            // When the selected node is not among the results, FirstOrDefault returns a default
            // tuple whose latency is null, so the main label shows a timeout.
            var currentResult = results.FirstOrDefault(item =>
                item.NodeId == selectedServerNodeId);
            if (requestedRevision is null ||
                requestedRevision >= latencyProbeRevision)
            {
                LatencyText.Text = currentResult.Latency is { } selectedLatency
                    ? $"{selectedLatency} ms"
                    : "超时";
                foreach (var result in results)
                {
                    var displayedLatency = result.Latency is { } latencyValue
                        ? $"{latencyValue} ms"
                        : "超时";
                    serverNodeLatencyTexts[result.NodeId] = displayedLatency;
                    UpdateServerNodeLatency(result.NodeId, displayedLatency);
                }
                serverReachable = currentResult.Latency is not null;
                UpdateServerCardLatencyText();
            }
        }
        finally
        {
            isLatencyProbeRunning = false;
            if (queuedLatencyProbe is { } queued)
            {
                queuedLatencyProbe = null;
                // The queued request starts only after the flag is cleared, so it does not queue
                // itself again.
                _ = MeasureLatencyAsync(queued.Transport, queued.Revision);
            }
        }
    }

    private void UpdateServerNodeLatency(string nodeId, string latency)
    {
        var option = serverNodeOptions.FirstOrDefault(
            item => item.Id == nodeId);
        if (option is not null)
        {
            option.LatencyText = latency;
        }
    }

    private void UpdateServerCardLatencyText()
    {
        // Copies the main latency label into the selected node's entry and row. A blank label
        // falls back to the placeholder.
        var latency = string.IsNullOrWhiteSpace(LatencyText.Text)
            ? "测速中"
            : LatencyText.Text.Trim();
        if (availableServerNodes.Count > 0
            && !string.IsNullOrWhiteSpace(selectedServerNodeId))
        {
            serverNodeLatencyTexts[selectedServerNodeId] = latency;
            UpdateServerNodeLatency(selectedServerNodeId, latency);
        }
    }

    private void ConnectionNav_Click(object sender, RoutedEventArgs e) => ShowPage(ConnectionPage);
    private void ActivityNav_Click(object sender, RoutedEventArgs e) => ShowPage(ActivityPage);
    private void SettingsNav_Click(object sender, RoutedEventArgs e) => ShowPage(SettingsPage);
    private void AboutNav_Click(object sender, RoutedEventArgs e) => ShowPage(AboutPage);
    /// <summary>
    /// Resizes before switching pages, so each page appears at its own size, centred. Exactly one
    /// of the four pages stays visible.
    /// </summary>
    private void ShowPage(UIElement page)
    {
        if (page == ConnectionPage)
        {
            ResizeWindow(
                ConnectionWindowWidth,
                ConnectionWindowHeight,
                MinimumConnectionWindowWidth,
                MinimumConnectionWindowHeight);
        }
        else
        {
            ResizeWindow(
                DetailWindowWidth,
                DetailWindowHeight,
                MinimumDetailWindowWidth,
                MinimumDetailWindowHeight);
        }
        foreach (var content in new UIElement[] { ConnectionPage, ActivityPage, SettingsPage, AboutPage })
        {
            content.Visibility = content == page ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void AutoStart_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores changes before the first Loaded run. Write failures are reported instead of
        // being thrown.
        if (!initialized)
        {
            return;
        }
        try
        {
            AutoStartService.IsEnabled = AutoStartCheckBox.IsChecked == true;
        }
        catch (Exception exception)
        {
            ShowMessage(exception.Message, "无法修改开机启动");
        }
    }

    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync(automatic: false);
    }

    /// <summary>
    /// A null result means the update server gave no answer. Manual checks report that and the
    /// up-to-date case, while automatic checks stay silent. An exception reaches the message only
    /// for manual checks, through the filter, and the bare catch swallows it for automatic checks.
    /// Accepting the prompt opens the install page through the shell.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool automatic)
    {
        try
        {
            var result = automatic
                ? await updateCoordinator.CheckAutomaticallyAsync(RunningVersion)
                : await updateCoordinator.CheckManuallyAsync(RunningVersion);
            if (result is null)
            {
                if (!automatic)
                {
                    ShowMessage("暂时无法连接更新服务器，请稍后重试。", "检查更新失败");
                }
                return;
            }
            if (!result.UpdateAvailable)
            {
                if (!automatic)
                {
                    ShowMessage(
                        $"当前已是官网版本 {result.LatestVersion} ({result.LatestBuild})。",
                        "已是最新版本");
                }
                return;
            }

            var prompt = new UpdatePromptWindow(
                result.LatestVersion,
                result.LatestBuild)
            {
                Owner = this
            };
            if (prompt.ShowDialog() == true)
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = result.InstallPageUrl.AbsoluteUri,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception exception) when (!automatic)
        {
            ShowMessage(exception.Message, "检查更新失败");
        }
        catch
        {
            // 检查更新失败不中断当前登录或隧道操作。
        }
    }

    private void OpenDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        // Logs live under the machine-wide application data folder. ArgumentList passes the path
        // as one argument, so spaces in it are not split.
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Ralvobex",
            "Logs");
        if (!Directory.Exists(directory))
        {
            ShowMessage("诊断日志将在下一次连接或断开操作后生成。", "暂无诊断日志");
            return;
        }
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            UseShellExecute = false,
            ArgumentList = { directory }
        });
    }

    private void ShowLogin(string? error = null)
    {
        ResizeWindow(
            DetailWindowWidth,
            DetailWindowHeight,
            MinimumDetailWindowWidth,
            MinimumDetailWindowHeight);
        // The login view fades in over the shell.
        CrossFadeViews(LoginView, ShellView);
        if (error is null)
        {
            HideLoginError();
        }
        else
        {
            ShowLoginError(error);
        }
    }

    private void ShowShell()
    {
        AccountSettingsNameText.Text = account?.Username ?? "--";
        // The connect button stays disabled until a status refresh decides whether a synchronized
        // configuration allows connecting.
        ConnectionButton.IsEnabled = false;
        UpdateTransportSelector();
        UpdateProxyModeSelector();
        ShowPage(ConnectionPage);
        CrossFadeViews(ShellView, LoginView);
    }

    // 登录 <-> 主布局用淡入淡出避免视觉突兀感。
    private static void CrossFadeViews(UIElement incoming, UIElement outgoing)
    {
        // Clears any animation left from an interrupted fade, so an animated value cannot override
        // the Opacity set below.
        incoming.BeginAnimation(UIElement.OpacityProperty, null);
        outgoing.BeginAnimation(UIElement.OpacityProperty, null);
        incoming.Visibility = Visibility.Visible;

        // 旧视图未显示或系统禁用了动画时直接呈现终态，以免停在不透明度 0 的状态。
        if (outgoing.Visibility != Visibility.Visible || !SystemParameters.ClientAreaAnimation)
        {
            incoming.Opacity = 1;
            outgoing.Opacity = 0;
            outgoing.Visibility = Visibility.Collapsed;
            return;
        }

        incoming.Opacity = 0;
        outgoing.Opacity = 1;
        var duration = TimeSpan.FromMilliseconds(260);
        // FillBehavior.Stop removes the animated value on completion. The local values set in
        // Completed then hold the final state.
        var inFade = new DoubleAnimation(0, 1, duration) { FillBehavior = FillBehavior.Stop };
        var outFade = new DoubleAnimation(1, 0, duration) { FillBehavior = FillBehavior.Stop };
        outFade.Completed += (_, _) =>
        {
            incoming.BeginAnimation(UIElement.OpacityProperty, null);
            outgoing.BeginAnimation(UIElement.OpacityProperty, null);
            incoming.Opacity = 1;
            outgoing.Opacity = 0;
            outgoing.Visibility = Visibility.Collapsed;
        };
        incoming.BeginAnimation(UIElement.OpacityProperty, inFade);
        outgoing.BeginAnimation(UIElement.OpacityProperty, outFade);
    }

    private void ResizeWindow(
        double width,
        double height,
        double minimumWidth,
        double minimumHeight)
    {
        WindowState = WindowState.Normal;
        MinWidth = minimumWidth;
        MinHeight = minimumHeight;
        Width = width;
        Height = height;
        var workArea = SystemParameters.WorkArea;
        // Centres the window in the work area. Math.Max pins an oversized window to the top-left
        // corner. For example, a 1920-wide area and a width of 560 give Left = 680.
        Left = workArea.Left + Math.Max(0, (workArea.Width - width) / 2);
        Top = workArea.Top + Math.Max(0, (workArea.Height - height) / 2);
    }

    private void SetBusy(bool value, string message = "正在处理")
    {
        isBusy = value;
        BusyText.Text = message;
        // After startup the bar is reused as an indeterminate indicator. Clearing the value
        // animation first keeps it from fighting indeterminate mode.
        if (value && startupProgressCompleted)
        {
            StartupProgressBar.BeginAnimation(RangeBase.ValueProperty, null);
            StartupProgressBar.IsIndeterminate = true;
        }
        BusyOverlay.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BeginStartupProgress()
    {
        startupProgressCompleted = false;
        StartupProgressBar.IsIndeterminate = false;
        StartupProgressBar.Value = 0;
        if (!SystemParameters.ClientAreaAnimation)
        {
            StartupProgressBar.Value = 92;
            return;
        }

        // Eases to 92 over 2.6 seconds and leaves the last 8 points to
        // CompleteStartupProgressAsync.
        var progress = new DoubleAnimation(0, 92, TimeSpan.FromSeconds(2.6))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        StartupProgressBar.BeginAnimation(RangeBase.ValueProperty, progress);
    }

    private async Task CompleteStartupProgressAsync()
    {
        if (startupProgressCompleted)
        {
            return;
        }

        startupProgressCompleted = true;
        // Reading the value and then clearing the animation freezes the bar where it is, so the
        // finish starts from there.
        var currentValue = StartupProgressBar.Value;
        StartupProgressBar.BeginAnimation(RangeBase.ValueProperty, null);
        StartupProgressBar.Value = currentValue;
        StartupProgressBar.IsIndeterminate = false;

        if (!SystemParameters.ClientAreaAnimation)
        {
            StartupProgressBar.Value = 100;
            return;
        }

        // The continuation runs asynchronously rather than inside the Completed handler. The
        // method finishes only once, guarded by startupProgressCompleted.
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var finish = new DoubleAnimation(
            currentValue,
            100,
            TimeSpan.FromMilliseconds(180)) { FillBehavior = FillBehavior.Stop };
        finish.Completed += (_, _) => completion.TrySetResult();
        StartupProgressBar.BeginAnimation(RangeBase.ValueProperty, finish);
        await completion.Task;
        StartupProgressBar.BeginAnimation(RangeBase.ValueProperty, null);
        StartupProgressBar.Value = 100;
    }

    /// <summary>
    /// The button stays clickable only for Connecting, so the user can cancel. Selectors are
    /// locked, and the progress ring replaces the breathing animation.
    /// </summary>
    private void BeginConnectionOperation(TunnelRuntimeStatus operation)
    {
        isBusy = true;
        tunnelStatus = operation;
        ConnectionButton.IsEnabled = operation == TunnelRuntimeStatus.Connecting;
        ConnectionSelectorsPanel.IsEnabled = false;
        ConnectionHeadline.Visibility = Visibility.Collapsed;
        ConnectionActionText.Visibility = Visibility.Collapsed;
        ConnectionGlyph.Visibility = Visibility.Collapsed;
        ConnectionGlyph.Text = operation == TunnelRuntimeStatus.Disconnecting ? "✓" : "⌑";
        UpdateConnectionAnimation(breathes: false, showsProgress: true);
    }

    private void ShowLoginError(string message)
    {
        LoginErrorText.Text = message;
        LoginErrorText.Visibility = Visibility.Visible;
    }

    private void HideLoginError()
    {
        LoginErrorText.Text = string.Empty;
        LoginErrorText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Without a nodeId, this prefers the display name of the validated configuration for the
    /// transport. Otherwise, or when that configuration is missing, it uses the catalog name for
    /// the node, then the peer's display name, then a fixed label.
    /// </summary>
    private string DisplayServerName(
        TunnelTransport? transport = null,
        string? nodeId = null)
    {
        var displayedTransport = transport ?? transportPreference;
        return displayedTransport switch
        {
            TunnelTransport.Reality when nodeId is null && realityConfiguration is not null =>
                realityConfiguration.DisplayName,
            TunnelTransport.Mieru when nodeId is null && mieruConfiguration is not null =>
                mieruConfiguration.DisplayName,
            TunnelTransport.AmneziaWg when nodeId is null && amneziaConfiguration is not null =>
                amneziaConfiguration.DisplayName,
            _ => ServerNodeCatalog.DisplayName(
                     nodeId ?? selectedServerNodeId,
                     deviceConfiguration)
                 ?? (string.IsNullOrWhiteSpace(deviceConfiguration?.Peer.DisplayName)
                     ? "东京节点"
                     : deviceConfiguration.Peer.DisplayName)
        };
    }

    /// <summary>
    /// With a nodeId, this validates that node's configuration on demand instead of reading the
    /// cached fields. "--" means no endpoint is available.
    /// </summary>
    private string DisplayEndpoint(
        TunnelTransport? transport = null,
        string? nodeId = null)
    {
        var displayedTransport = transport ?? transportPreference;
        return displayedTransport switch
        {
            TunnelTransport.Reality when nodeId is null && realityConfiguration is not null =>
                realityConfiguration.Endpoint,
            TunnelTransport.Mieru when nodeId is null && mieruConfiguration is not null =>
                mieruConfiguration.Endpoint,
            TunnelTransport.AmneziaWg when nodeId is null && amneziaConfiguration is not null =>
                amneziaConfiguration.Endpoint,
            TunnelTransport.Reality when deviceConfiguration is not null =>
                RealityConfiguration.ValidateIfAvailable(
                                    deviceConfiguration,
                                    nodeId ?? selectedServerNodeId)
                                ?.Endpoint
                    ?? "--",
            TunnelTransport.Mieru when deviceConfiguration is not null =>
                MieruConfiguration.ValidateIfAvailable(
                                    deviceConfiguration,
                                    nodeId ?? selectedServerNodeId)
                                ?.Endpoint
                    ?? "--",
            TunnelTransport.AmneziaWg when deviceConfiguration is not null =>
                TunnelConfiguration.ValidateAmneziaIfAvailable(
                                    deviceConfiguration,
                                    nodeId ?? selectedServerNodeId)
                                ?.Endpoint
                    ?? "--",
            _ => wireGuardConfiguration?.Endpoint ?? "--"
        };
    }

    /// <summary>
    /// Keeps only ASCII letters, digits and the listed punctuation, trims, substitutes the fallback
    /// when nothing is left, and cuts the result to maximumLength. For example, "Büro-PC" becomes
    /// "Bro-PC".
    /// </summary>
    private static string SanitizeMetadata(string value, string fallback, int maximumLength)
    {
        var safe = new string(value.Where(character =>
            char.IsAsciiLetterOrDigit(character) || "._,+()- ".Contains(character, StringComparison.Ordinal)).ToArray()).Trim();
        if (safe.Length == 0)
        {
            safe = fallback;
        }
        return safe[..Math.Min(safe.Length, maximumLength)];
    }

    // 进度外环与背板呼吸严格互斥，避免同一控件上 double 动画叠加。
    // ClientAreaAnimation 关闭时直接回到静态终态。只有两个动画状态变化时才
    // 写 null 或重启，避免无关的文本刷新中断已有动画造成闪烁。
    private void UpdateConnectionAnimation(bool breathes, bool showsProgress)
    {
        // Returns early when the state is unchanged, so a frequent status refresh does not restart
        // a running animation.
        if (lastBreathingState == breathes &&
            lastProgressState == showsProgress)
        {
            return;
        }

        lastBreathingState = breathes;
        lastProgressState = showsProgress;
        var animate = SystemParameters.ClientAreaAnimation;

        ConnectionProgressRing.Visibility =
            showsProgress ? Visibility.Visible : Visibility.Collapsed;
        // Passing null stops the rotation.
        ConnectionProgressRotation.BeginAnimation(
            RotateTransform.AngleProperty,
            showsProgress && animate
                ? new DoubleAnimation(
                    0,
                    360,
                    TimeSpan.FromMilliseconds(850))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                }
                : null);

        if (breathes && animate)
        {
            var breath = new DoubleAnimation(
                0.95,
                1.035,
                TimeSpan.FromMilliseconds(550))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };
            ConnectionButtonScale.BeginAnimation(ScaleTransform.ScaleXProperty, breath);
            ConnectionButtonScale.BeginAnimation(ScaleTransform.ScaleYProperty, breath);
        }
        else
        {
            // After the animation is removed, the scale is set back to its rest size.
            ConnectionButtonScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            ConnectionButtonScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            ConnectionButtonScale.ScaleX = 1;
            ConnectionButtonScale.ScaleY = 1;
        }
    }

    private static LinearGradientBrush CreateConnectedHeadlineBrush()
    {
        var stops = new GradientStopCollection();
        stops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#B86D14"), 0));
        stops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#FFD65A"), 0.5));
        stops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#DB8F1F"), 1));
        // A diagonal gradient from the top-left to the bottom-right corner, used for the headline
        // while connected.
        return new LinearGradientBrush(stops, new Point(0, 0), new Point(1, 1));
    }

    private static SolidColorBrush BrushFrom(string value) =>
        new((Color)ColorConverter.ConvertFromString(value));

    private Brush FindBrush(string key) => (Brush)FindResource(key);

    private void ShowMessage(string message, string title)
    {
        MessageBox.Show(this, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private ContextMenuStrip CreateTrayMenu()
    {
        var menu = new ContextMenuStrip();
        // Tray menu callbacks are marshalled onto the window's dispatcher before they touch the
        // window.
        menu.Items.Add("打开岁月穿梭", null, (_, _) => Dispatcher.Invoke(ShowFromTray));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("退出客户端", null, (_, _) => Dispatcher.Invoke(() =>
        {
            // allowClose lets MainWindow_Closing pass this close instead of hiding the window.
            allowClose = true;
            Close();
        }));
        return menu;
    }

    private void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // With no signed-in account, the window closes normally. Otherwise closing is cancelled
        // and the window hides, leaving the tunnel as it is.
        if (allowClose || account is null)
        {
            return;
        }
        e.Cancel = true;
        Hide();
        ActivateTrayNotification(
            "岁月穿梭仍在运行",
            "关闭窗口不会断开 VPN，可从系统托盘重新打开。",
            ToolTipIcon.Info);
    }

    private void ActivateTrayNotification(
        string title,
        string text,
        ToolTipIcon icon)
    {
        trayIcon.BalloonTipTitle = title;
        trayIcon.BalloonTipText = text;
        trayIcon.BalloonTipIcon = icon;
        // Requests a 2500 ms balloon and reuses the single tray icon for every notification.
        trayIcon.ShowBalloonTip(2500);
    }
}
