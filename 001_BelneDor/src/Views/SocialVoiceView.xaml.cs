/*
 * Hosts an embedded WebView2 voice page for the signed-in user and connects it to the events of a
 * SocialVoiceViewModel. A start click builds a browser environment in a per-profile folder, arms a
 * two-minute microphone grant and asks the view model to start voice. The view model answers with
 * a ticket event, whose ticket is POSTed into the browser as a form body. The page reports its
 * state and device lists back through web messages, which strict JSON helpers parse; the helpers
 * throw on any bad field, and the caller swallows the exception. Creation and teardown share one
 * single-slot semaphore, and teardown clears browsing data, disposes the control and can delete
 * the profile folder.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using BelneDor.Services;
using BelneDor.Services.Social;
using BelneDor.ViewModels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BelneDor.Views;

/// <summary>Embeds the voice client in a request-scoped WebView2 only after explicit user activation.</summary>
public partial class SocialVoiceView : UserControl
{
    /// <summary>
    /// Limit on the UTF-8 byte size of an incoming web message; larger messages are dropped before
    /// any parsing.
    /// </summary>
    private const int MaximumBridgeMessageBytes = 64 * 1024;
    /// <summary>
    /// Single slot, so EnsureBrowserAsync and ResetBrowserAsync never interleave;
    /// ResetBrowserCoreAsync expects its caller to hold it already.
    /// </summary>
    private readonly SemaphoreSlim _browserLifecycleGate = new(1, 1);
    private SocialVoiceViewModel? _viewModel;
    private WebView2? _webView;
    private CoreWebView2Environment? _environment;
    /// <summary>
    /// Body of the pending ticket POST, kept alive in a field until NavigationCompleted or a reset
    /// disposes it.
    /// </summary>
    private MemoryStream? _postBody;
    /// <summary>
    /// Set when a browser is built and cleared just before its folder is deleted, so one folder is
    /// deleted at most once.
    /// </summary>
    private string? _profileDirectory;
    /// <summary>
    /// Empty until ConfigureCore runs; handed to StartEmbeddedVoiceAsync so the view model knows
    /// the agent string the browser sends.
    /// </summary>
    private string _userAgent = string.Empty;
    /// <summary>
    /// One-shot flag: the next PermissionRequested consumes it whatever that request asks for.
    /// </summary>
    private bool _microphoneGrantArmed;
    private DateTimeOffset? _microphoneGrantExpiresAt;
    /// <summary>
    /// True only while a reset navigates to about:blank, so NavigationStarting lets that one target
    /// through.
    /// </summary>
    private bool _resetting;

    public SocialVoiceView()
    {
        InitializeComponent();
        // Moves the event subscriptions to each new view model whenever the DataContext is
        // swapped.
        DataContextChanged += ViewDataContextChanged;
    }

    /// <summary>
    /// Attach skips a view model it already holds, so Loaded after DataContextChanged does not
    /// subscribe twice.
    /// </summary>
    private void ViewLoaded(object sender, RoutedEventArgs e) => Attach(DataContext as SocialVoiceViewModel);

    private void ViewSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // At a width of 900 or more the secondary panel sits in a 300-wide right column; below
        // that, the column shrinks to zero and the panel spans both columns in row 1 (e.g. width
        // 899 stacks the panels).
        bool sideRail = e.NewSize.Width >= 900d;
        SecondaryColumn.Width = sideRail ? new GridLength(300d) : new GridLength(0d);
        Grid.SetColumn(SocialSecondaryPanel, sideRail ? 1 : 0);
        Grid.SetColumnSpan(SocialSecondaryPanel, sideRail ? 1 : 2);
        Grid.SetRow(SocialSecondaryPanel, sideRail ? 0 : 1);
        SocialSecondaryPanel.Margin = sideRail ? new Thickness(0) : new Thickness(0, 4, 0, 0);
        PrimarySocialColumn.Margin = sideRail ? new Thickness(0, 0, 12, 0) : new Thickness(0);
    }
    /// <summary>
    /// Unloading tears the browser down and deletes its profile folder, so the next start click
    /// builds a fresh session.
    /// </summary>
    private async void ViewUnloaded(object sender, RoutedEventArgs e) => await ResetBrowserAsync(deleteProfile: true).ConfigureAwait(true);
    private void ViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribes from the old view model before Attach subscribes to the new one.
        Detach();
        Attach(e.NewValue as SocialVoiceViewModel);
    }

    private void Attach(SocialVoiceViewModel? viewModel)
    {
        // Same instance means the handlers are already attached; a null view model just clears the
        // field.
        if (ReferenceEquals(_viewModel, viewModel)) return;
        _viewModel = viewModel;
        if (_viewModel == null) return;
        _viewModel.VoiceTicketIssued += VoiceTicketIssued;
        _viewModel.VoiceSessionResetRequested += VoiceSessionResetRequested;
        _viewModel.VoiceSettingsChanged += VoiceSettingsChanged;
    }

    private void Detach()
    {
        // Nothing to unsubscribe when no view model is attached, so repeated calls do nothing.
        if (_viewModel == null) return;
        _viewModel.VoiceTicketIssued -= VoiceTicketIssued;
        _viewModel.VoiceSessionResetRequested -= VoiceSessionResetRequested;
        _viewModel.VoiceSettingsChanged -= VoiceSettingsChanged;
        _viewModel = null;
    }

    private async void StartEmbeddedVoiceClick(object sender, RoutedEventArgs e)
    {
        var viewModel = _viewModel;
        // Only a signed-in user can start the embedded session.
        if (viewModel is not { IsSignedIn: true }) return;
        if (!await EnsureBrowserAsync(viewModel).ConfigureAwait(true)) return;
        // The grant is armed after the browser is ready and lasts two minutes; a failed start
        // disarms it at once, so no later prompt can be allowed.
        _microphoneGrantArmed = true;
        _microphoneGrantExpiresAt = DateTimeOffset.UtcNow.AddMinutes(2);
        if (!await viewModel.StartEmbeddedVoiceAsync(_userAgent).ConfigureAwait(true)) DisarmMicrophoneGrant();
    }


    private async void RefreshVoiceDevicesClick(object sender, RoutedEventArgs e)
    {
        var viewModel = _viewModel;
        var core = _webView?.CoreWebView2;
        // Device discovery needs a connected session, a live core and a current page that passes
        // the voice navigation policy; anything else is reported as a failed discovery.
        if (viewModel == null || !viewModel.EmbeddedVoiceConnected || core == null || !Uri.TryCreate(core.Source, UriKind.Absolute, out Uri? source) || !SocialUriPolicy.IsAllowedVoiceNavigation(source))
        {
            viewModel?.ReportVoiceDeviceDiscovery(false);
            return;
        }
        try
        {
            // Lists at most 32 devices per kind and skips entries with an empty deviceId.
            // Unlabelled devices are numbered by their position in the filtered list, e.g. the
            // second microphone becomes "Microphone 2".
            string script = @"(async () => {
    if (!navigator.mediaDevices || !navigator.mediaDevices.enumerateDevices)
        throw new Error('media_devices_unavailable');
    const devices = await navigator.mediaDevices.enumerateDevices();
    const map = kind => devices
        .filter(device => device.kind === kind && device.deviceId)
        .slice(0, 32)
        .map((device, index) => ({
            id: device.deviceId,
            label: device.label || (kind === 'audioinput' ? `Microphone ${index + 1}` : `Output ${index + 1}`)
        }));
    return JSON.stringify({ microphones: map('audioinput'), outputs: map('audiooutput') });
})()";
            // Runtime.evaluate waits for the promise and returns its settled value.
            string response = await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", JsonSerializer.Serialize(new { expression = script, awaitPromise = true, returnByValue = true })).ConfigureAwait(true);
            using var evaluation = JsonDocument.Parse(response);
            // result.value holds the script's JSON string; GetRawText keeps it quoted, and
            // Deserialize<string> below unwraps it into the inner JSON text.
            string json = evaluation.RootElement.GetProperty("result").GetProperty("value").GetRawText();
            // Depth 5 is enough for root object, device arrays, device objects and their string
            // fields; comments and trailing commas are refused.
            using var document = JsonDocument.Parse(JsonSerializer.Deserialize<string>(json) ?? throw new InvalidOperationException("invalid_voice_device_result"), new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 5
            });
            // JsonDocument keeps repeated property names and TryGetProperty would pick only one of
            // them, so any repeat rejects the whole result.
            RejectDuplicates(document.RootElement);
            // Array's cap of 32 matches the script's slice, so a larger list throws and is
            // reported as failure.
            viewModel.ApplyVoiceDevices(ParseDevices(Array(document.RootElement, "microphones", 32)), ParseDevices(Array(document.RootElement, "outputs", 32)));
            viewModel.ReportVoiceDeviceDiscovery(true);
        }
        catch { viewModel.ReportVoiceDeviceDiscovery(false); }
    }

    /// <summary>
    /// Returns true at once when a core already exists. Otherwise it creates the sessions folder,
    /// the profile folder, the environment and the control, and reports each stage through
    /// SetBrowserRuntimeState. Any failure resets the browser, deletes the profile and returns
    /// false.
    /// </summary>
    private async Task<bool> EnsureBrowserAsync(SocialVoiceViewModel viewModel)
    {
        await _browserLifecycleGate.WaitAsync().ConfigureAwait(true);
        try
        {
            if (_webView?.CoreWebView2 != null)
            {
                viewModel.SetBrowserRuntimeState(true, "ready");
                return true;
            }
            viewModel.SetBrowserRuntimeState(false, "initializing_webview2");
            // The shared Voice folder gets the current-user ACL before any profile folder is
            // created in it.
            string sessions = Path.GetFullPath(Path.Combine(ProductPaths.BrowserSessionsDirectory, "Voice"));
            Directory.CreateDirectory(sessions);
            CurrentUserAcl.ApplyToDirectory(sessions);
            string key = viewModel.BrowserProfileKey;
            // The key must be exactly 32 ASCII hex digits, so it can hold no separators or dots;
            // the child-path check after the combine is a second guard.
            if (key.Length != 32 || key.Any(character => !char.IsAsciiHexDigit(character))) throw new InvalidOperationException("invalid_voice_profile_key");
            _profileDirectory = Path.GetFullPath(Path.Combine(sessions, key));
            if (!IsChildPath(sessions, _profileDirectory)) throw new InvalidOperationException("invalid_voice_profile_path");
            Directory.CreateDirectory(_profileDirectory);
            CurrentUserAcl.ApplyToDirectory(_profileDirectory);
            // Extensions are disabled through a browser argument; the other options are left at
            // their defaults.
            var options = new CoreWebView2EnvironmentOptions(null, null, null, false, null) { AdditionalBrowserArguments = "--disable-extensions" };
            // The profile folder is used as the user data folder, so cookies and storage stay per
            // key.
            _environment = await CoreWebView2Environment.CreateAsync(null, _profileDirectory, options).ConfigureAwait(true);
            var webView = new WebView2 { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
            // Clearing the host first leaves exactly one WebView2 in it.
            BrowserHost.Children.Clear();
            BrowserHost.Children.Add(webView);
            // Stored before EnsureCoreWebView2Async so that, if it throws, the reset in the catch
            // blocks can still remove and dispose this control.
            _webView = webView;
            await webView.EnsureCoreWebView2Async(_environment).ConfigureAwait(true);
            // ConfigureCore throws on a bad user agent, which lands in the generic catch below.
            ConfigureCore(webView.CoreWebView2);
            viewModel.SetBrowserRuntimeState(true, "ready");
            return true;
        }
        catch (WebView2RuntimeNotFoundException)
        {
            viewModel.SetBrowserRuntimeState(false, "webview2_runtime_missing");
            // The core variant is used because this method already holds the lifecycle gate.
            await ResetBrowserCoreAsync(deleteProfile: true).ConfigureAwait(true);
            return false;
        }
        catch
        {
            viewModel.SetBrowserRuntimeState(false, "webview2_initialization_failed");
            await ResetBrowserCoreAsync(deleteProfile: true).ConfigureAwait(true);
            return false;
        }
        finally { _browserLifecycleGate.Release(); }
    }

    private void ConfigureCore(CoreWebView2 core)
    {
        // Keeps the text before the first '+' of the informational version, e.g. "1.2.3+abc"
        // becomes "1.2.3"; without the attribute it falls back to "0.0.0".
        string version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+', 2)[0] ?? "0.0.0";
        // Spaces become underscores so the runtime version stays a single user-agent token.
        string runtime = (_environment?.BrowserVersionString ?? "unknown").Replace(' ', '_');
        _userAgent = $"PSPlay/{version} WebView2/{runtime}";
        if (_userAgent.Length > 512 || _userAgent.Any(char.IsControl)) throw new InvalidOperationException("invalid_webview_user_agent");
        var settings = core.Settings;
        settings.UserAgent = _userAgent;
        // Menus, dialogs, dev tools, host objects, autofill, password saving, status bar and zoom
        // are turned off; only web messages stay on, for the bridge.
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.IsBuiltInErrorPageEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsWebMessageEnabled = true;
        core.NavigationStarting += NavigationStarting;
        core.NavigationCompleted += NavigationCompleted;
        core.NewWindowRequested += NewWindowRequested;
        core.DownloadStarting += DownloadStarting;
        core.PermissionRequested += PermissionRequested;
        core.WebMessageReceived += WebMessageReceived;
        core.ProcessFailed += ProcessFailed;
        core.ServerCertificateErrorDetected += ServerCertificateErrorDetected;
        // The "*" filter over all contexts routes every request through WebResourceRequested,
        // which blocks anything off-origin.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += WebResourceRequested;
    }

    /// <summary>
    /// Sends the ticket only with a live core and environment, an unexpired ticket, a consume URI
    /// equal to the policy's and transport "post_body"; otherwise the microphone grant is disarmed
    /// and nothing is sent.
    /// </summary>
    private void VoiceTicketIssued(object? sender, VoiceTicketIssuedEventArgs e)
    {
        var core = _webView?.CoreWebView2;
        if (core == null || _environment == null || e.Ticket.ExpiresAt <= DateTimeOffset.UtcNow || e.Ticket.ConsumeUri != SocialUriPolicy.VoiceTicketConsumeUri || e.Ticket.Transport != "post_body")
        {
            DisarmMicrophoneGrant();
            return;
        }
        // Copies the encoded form into the stream and then zeroes the array, so the stream holds
        // the only copy until NavigationCompleted disposes it.
        byte[] body = VoiceTicketFormEncoder.Encode(e.Ticket.Ticket);
        _postBody?.Dispose();
        _postBody = new MemoryStream(body.Length);
        _postBody.Write(body, 0, body.Length);
        // Rewinds to the start so the request reads the whole body.
        _postBody.Position = 0;
        System.Array.Clear(body);
        // The no-store and no-cache headers ask that the ticket POST not be cached.
        string headers = "Content-Type: application/x-www-form-urlencoded\r\nCache-Control: no-store\r\nPragma: no-cache";
        var request = _environment.CreateWebResourceRequest(e.Ticket.ConsumeUri.AbsoluteUri, "POST", _postBody, headers);
        core.NavigateWithWebResourceRequest(request);
    }

    private void NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Unparseable targets are cancelled and end the grant.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? target)) { DisarmMicrophoneGrant(); e.Cancel = true; return; }
        // about:blank passes only during a reset; at any other time it must pass the policy like
        // any other target.
        bool resetBlank = _resetting && target.Scheme == "about" && target.OriginalString == "about:blank";
        // The ticket consume URI is allowed by exact match, in addition to the general navigation
        // policy.
        bool ticket = target == SocialUriPolicy.VoiceTicketConsumeUri;
        if (!resetBlank && !ticket && !SocialUriPolicy.IsAllowedVoiceNavigation(target))
        {
            DisarmMicrophoneGrant();
            e.Cancel = true;
        }
    }

    private void NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // The ticket body is released on success and on failure alike.
        _postBody?.Dispose();
        _postBody = null;
        if (!e.IsSuccess)
        {
            DisarmMicrophoneGrant();
            // The browser itself still exists, so the runtime flag stays true while the status
            // reports the failed page.
            _viewModel?.SetBrowserRuntimeState(true, "voice_navigation_failed");
            return;
        }
        // The placeholder is hidden only once a navigation succeeds; a reset shows it again.
        BrowserPlaceholder.Visibility = Visibility.Collapsed;
        _viewModel?.SetBrowserRuntimeState(true, "voice_page_ready");
    }

    /// <summary>
    /// Marking the request handled without supplying a window suppresses every popup.
    /// </summary>
    private static void NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e) => e.Handled = true;
    /// <summary>
    /// All downloads are cancelled.
    /// </summary>
    private static void DownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e) => e.Cancel = true;

    private void PermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        // Handled and not saved, so no prompt appears and no decision persists in the profile.
        e.Handled = true;
        e.SavesInProfile = false;
        bool origin = Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? uri) && SocialUriPolicy.IsSameOrigin(uri);
        bool currentPage = sender is CoreWebView2 core && Uri.TryCreate(core.Source, UriKind.Absolute, out Uri? currentUri) && SocialUriPolicy.IsAllowedVoiceNavigation(currentUri);
        bool armed = _microphoneGrantArmed && _microphoneGrantExpiresAt is { } expiresAt && expiresAt > DateTimeOffset.UtcNow;
        // Disarming before deciding makes the grant one-shot: if a camera request comes first it
        // consumes the grant and is denied, and a microphone request after it is denied too.
        DisarmMicrophoneGrant();
        // Allows only a microphone request from the same origin, made while the current page
        // passes the policy and the grant is armed and unexpired; everything else is denied.
        e.State = origin && currentPage && armed && e.PermissionKind == CoreWebView2PermissionKind.Microphone ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
    }

    private void WebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Without an environment no response can be built, so the request passes unchanged.
        if (_environment == null) return;
        if (Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out Uri? uri) && SocialUriPolicy.IsSameOrigin(uri)) return;
        // Every off-origin request is answered locally with a 403 "blocked" text body and never
        // reaches the network.
        e.Response = _environment.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes("blocked"), false), 403, "Forbidden", "Content-Type: text/plain\r\nCache-Control: no-store");
    }

    /// <summary>
    /// Any certificate error cancels the request instead of proceeding.
    /// </summary>
    private static void ServerCertificateErrorDetected(object? sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e) => e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
    private async void ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        // A crashed browser process leads to a full reset with profile deletion.
        _viewModel?.SetBrowserRuntimeState(false, "webview2_process_failed");
        await ResetBrowserAsync(deleteProfile: true).ConfigureAwait(true);
    }

    private void WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only messages whose source passes the bridge-source policy are read; others are ignored.
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out Uri? source) || !SocialUriPolicy.IsAllowedVoiceBridgeSource(source)) return;
        string json = e.WebMessageAsJson;
        // The limit is measured in UTF-8 bytes, not characters.
        if (Encoding.UTF8.GetByteCount(json) > MaximumBridgeMessageBytes) return;
        try
        {
            // Depth 10 covers root, members, member objects, badges and badge fields. Any
            // exception in the try block is swallowed, so a bad message changes nothing.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 10 });
            RejectDuplicates(document.RootElement);
            JsonElement root = document.RootElement;
            // The schema must be exactly 1.
            if (Int32(root, "schema", 1, 1) != 1) return;
            // Any type other than the two handled below is ignored.
            string type = String(root, "type", 32);
            if (type == "voice.state") ApplyVoiceState(root);
            else if (type == "voice.devices") ApplyVoiceDevices(root);
        }
        catch { }
    }

    private void ApplyVoiceState(JsonElement root)
    {
        // At most 64 members are accepted.
        JsonElement membersElement = Array(root, "members", 64);
        var members = new List<VoiceWebMemberState>(membersElement.GetArrayLength());
        var ids = new HashSet<Guid>();
        foreach (JsonElement element in membersElement.EnumerateArray())
        {
            Guid publicId = Guid(element, "public_id");
            // A repeated member id rejects the whole message.
            if (!ids.Add(publicId)) throw new InvalidOperationException("duplicate_voice_member");
            members.Add(new VoiceWebMemberState(
                publicId,
                Username(element, "username"),
                DisplayString(element, "display_name", 120),
                OptionalProfileAsset(element, "avatar_url"),
                Badges(element),
                Boolean(element, "speaking"),
                Int32(element, "volume", 0, 200)));
        }
        bool connected = Boolean(root, "connected");
        Guid? roomId = OptionalGuid(root, "room_id");
        // connected and room_id must agree, e.g. connected true with a null room_id throws and
        // nothing is applied.
        if (connected != roomId.HasValue) throw new InvalidOperationException("invalid_voice_room_state");
        // Every field is validated before this call, so a message that fails part-way never
        // reaches the view model.
        _viewModel?.ApplyVoiceWebState(new VoiceWebState(
            connected,
            roomId,
            Quality(String(root, "quality", 16)),
            OptionalDeviceId(root, "microphone_device_id"),
            OptionalDeviceId(root, "output_device_id"),
            Boolean(root, "muted"),
            Boolean(root, "deafened"),
            members));
    }

    private void ApplyVoiceDevices(JsonElement root)
    {
        // Same caps and checks as the devtools discovery path, applied to devices the page pushes
        // itself.
        _viewModel?.ApplyVoiceDevices(ParseDevices(Array(root, "microphones", 32)), ParseDevices(Array(root, "outputs", 32)));
    }

    /// <summary>
    /// Each device needs a non-empty id of up to 256 characters and a non-empty label of up to 120;
    /// a repeated id (ordinal compare) throws and fails the whole list.
    /// </summary>
    private static IReadOnlyList<VoiceDeviceOption> ParseDevices(JsonElement array)
    {
        var devices = new List<VoiceDeviceOption>(array.GetArrayLength());
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonElement element in array.EnumerateArray())
        {
            string id = String(element, "id", 256);
            string label = String(element, "label", 120);
            if (id.Any(char.IsControl) || !ids.Add(id)) throw new InvalidOperationException("invalid_voice_device");
            devices.Add(new VoiceDeviceOption(id, label));
        }
        return devices;
    }

    /// <summary>
    /// Nothing is posted without a live core. Validate supplies the values sent, member volumes are
    /// keyed by GUIDs in "D" form, and any quality other than Low or High is sent as "balanced".
    /// </summary>
    private void VoiceSettingsChanged(object? sender, VoiceSettingsChangedEventArgs e)
    {
        var core = _webView?.CoreWebView2;
        if (core == null) return;
        var settings = e.Settings.Validate();
        string json = JsonSerializer.Serialize(new
        {
            schema = 1,
            type = "voice.settings",
            quality = Quality(settings.Quality),
            microphone_device_id = settings.MicrophoneDeviceId,
            output_device_id = settings.OutputDeviceId,
            noise_suppression = settings.NoiseSuppression,
            echo_cancellation = settings.EchoCancellation,
            muted = settings.Muted,
            deafened = settings.Deafened,
            member_volumes = settings.MemberVolumes.ToDictionary(pair => pair.Key.ToString("D"), pair => pair.Value)
        });
        // Posted as JSON, so the page gets it as an object, not a string.
        core.PostWebMessageAsJson(json);
    }

    /// <summary>
    /// The view model asks for a full teardown; the profile folder is deleted as well.
    /// </summary>
    private async void VoiceSessionResetRequested(object? sender, EventArgs e) => await ResetBrowserAsync(deleteProfile: true).ConfigureAwait(true);

    /// <summary>
    /// Takes the lifecycle gate so a reset cannot overlap a browser being built.
    /// </summary>
    private async Task ResetBrowserAsync(bool deleteProfile)
    {
        await _browserLifecycleGate.WaitAsync().ConfigureAwait(true);
        try { await ResetBrowserCoreAsync(deleteProfile).ConfigureAwait(true); }
        finally { _browserLifecycleGate.Release(); }
    }

    /// <summary>
    /// The caller must hold the gate. The control, grant and POST body are cleared first, so
    /// handlers that fire during teardown see no browser and no armed grant.
    /// </summary>
    private async Task ResetBrowserCoreAsync(bool deleteProfile)
    {
        WebView2? webView = _webView;
        _webView = null;
        _microphoneGrantArmed = false;
        _microphoneGrantExpiresAt = null;
        _postBody?.Dispose();
        _postBody = null;
        CoreWebView2? core = webView?.CoreWebView2;
        if (core != null)
        {
            try
            {
                // Set before Navigate so NavigationStarting lets about:blank through; cleared in
                // finally once the browsing data has been cleared.
                _resetting = true;
                core.Navigate("about:blank");
                core.CookieManager.DeleteAllCookies();
                // Clears all profile data kinds; errors here are ignored because the control is
                // disposed next anyway.
                await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.AllProfile).ConfigureAwait(true);
            }
            catch { }
            finally { _resetting = false; }
        }
        if (webView != null)
        {
            // The control is removed from the host before disposal so the placeholder becomes the
            // visible content.
            BrowserHost.Children.Remove(webView);
            webView.Dispose();
        }
        BrowserPlaceholder.Visibility = Visibility.Visible;
        _environment = null;
        // The view model is told the reset finished before its runtime state returns to
        // "not_initialized".
        _viewModel?.NotifyEmbeddedVoiceResetComplete();
        _viewModel?.SetBrowserRuntimeState(false, "not_initialized");
        // The field is cleared before the await, so an overlapping or later reset will not try the
        // same folder again.
        if (deleteProfile && _profileDirectory is { } profileDirectory)
        {
            _profileDirectory = null;
            await DeleteProfileDirectoryAsync(profileDirectory).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Recomputes the Voice root and deletes nothing outside it. It tries up to three times: an IO
    /// or access error on the first two attempts waits 100 ms, then 200 ms; a third failure or any
    /// other exception stops quietly.
    /// </summary>
    private static async Task DeleteProfileDirectoryAsync(string profileDirectory)
    {
        string root = Path.GetFullPath(Path.Combine(ProductPaths.BrowserSessionsDirectory, "Voice"));
        string candidate = Path.GetFullPath(profileDirectory);
        if (!IsChildPath(root, candidate)) return;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                if (Directory.Exists(candidate)) Directory.Delete(candidate, true);
                break;
            }
            catch (IOException) when (attempt < 2) { await Task.Delay(100 * (attempt + 1)).ConfigureAwait(true); }
            catch (UnauthorizedAccessException) when (attempt < 2) { await Task.Delay(100 * (attempt + 1)).ConfigureAwait(true); }
            catch { break; }
        }
    }

    private static bool IsChildPath(string root, string candidate)
    {
        // The added separator stops prefix matches on siblings: with root "sessions\Voice",
        // "sessions\Voice\ab" matches and "sessions\VoiceX\ab" does not. The compare ignores case,
        // and the root itself is excluded.
        string fullRoot = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return candidate.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase) && !string.Equals(root, candidate, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Strict inbound mapping; any value other than the three names throws and rejects the message.
    /// </summary>
    private static VoiceQualityPreset Quality(string value) => value switch
    {
        "low" => VoiceQualityPreset.Low,
        "balanced" => VoiceQualityPreset.Balanced,
        "high" => VoiceQualityPreset.High,
        _ => throw new InvalidOperationException("invalid_voice_quality")
    };

    private static string Username(JsonElement element, string name)
    {
        string value = String(element, name, 32);
        // Usernames are 3 to 32 characters of ASCII letters, digits, '.' and '_'.
        if (value.Length < 3 || value.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '.' && character != '_'))
            throw new InvalidOperationException("invalid_voice_member_username");
        return value;
    }

    private static string DisplayString(JsonElement element, string name, int maximum)
    {
        string value = String(element, name, maximum);
        // Bidi control characters are refused so a name cannot reorder the surrounding text.
        if (value.Any(IsBidiControl)) throw new InvalidOperationException("invalid_voice_member_text");
        return value;
    }

    private static Uri? OptionalProfileAsset(JsonElement element, string name)
    {
        // An absent, null or empty value means no avatar; a present one must be an absolute URI of
        // up to 2048 characters that IsSafeProfileAsset accepts.
        string? value = OptionalString(element, name, 2048);
        if (value == null) return null;
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) || !SocialUriPolicy.IsSafeProfileAsset(uri)) throw new InvalidOperationException("invalid_voice_member_asset");
        return uri;
    }

    private static IReadOnlyList<SocialBadge> Badges(JsonElement element)
    {
        // Up to 16 badges per member.
        JsonElement array = Array(element, "badges", 16);
        var badges = new List<SocialBadge>(array.GetArrayLength());
        var slugs = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonElement badge in array.EnumerateArray())
        {
            string slug = String(badge, "slug", 48);
            string label = DisplayString(badge, "label", 80);
            string color = String(badge, "color", 9);
            string? icon = OptionalString(badge, "icon", 64);
            // Slug is at least 2 of a-z, digits and '-', unique per member; color is '#' plus 3, 6
            // or 8 hex digits (length 4, 7 or 9); icon, if present, starts with "bi-", has at
            // least 4 characters and uses only a-z, digits and '-'.
            bool validBadge = slug.Length >= 2
                && !slug.Any(character => !(character >= 'a' && character <= 'z') && !char.IsAsciiDigit(character) && character != '-')
                && slugs.Add(slug)
                && (color.Length == 4 || color.Length == 7 || color.Length == 9)
                && color[0] == '#'
                && !color[1..].Any(character => !char.IsAsciiHexDigit(character))
                && (icon == null || (icon.Length >= 4 && icon.StartsWith("bi-", StringComparison.Ordinal) && !icon.Any(character => !(character >= 'a' && character <= 'z') && !char.IsAsciiDigit(character) && character != '-')));
            if (!validBadge) throw new InvalidOperationException("invalid_voice_member_badge");
            badges.Add(new SocialBadge(slug, label, color, icon));
        }
        return badges;
    }

    private static string? OptionalDeviceId(JsonElement element, string name)
    {
        string? value = OptionalString(element, name, 256);
        // Device ids of up to 256 characters may not hold control or bidi characters; a missing or
        // empty id yields null.
        if (value?.Any(character => char.IsControl(character) || IsBidiControl(character)) == true)
            throw new InvalidOperationException("invalid_voice_device");
        return value;
    }

    private static string? OptionalString(JsonElement element, string name, int maximum)
    {
        // A missing or null property counts as absent.
        if (!element.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind != JsonValueKind.String) throw new InvalidOperationException("invalid_voice_bridge");
        string result = value.GetString() ?? string.Empty;
        if (result.Length > maximum || result.Any(char.IsControl)) throw new InvalidOperationException("invalid_voice_bridge");
        // An empty string is folded into null, the same as absent.
        return result.Length == 0 ? null : result;
    }

    /// <summary>
    /// Matches U+061C, LRM, RLM, the embeddings and overrides U+202A to U+202E, and the isolates
    /// U+2066 to U+2069.
    /// </summary>
    private static bool IsBidiControl(char value) => value == '\u061C' || value == '\u200E' || value == '\u200F' || value is >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069';

    private void DisarmMicrophoneGrant()
    {
        _microphoneGrantArmed = false;
        _microphoneGrantExpiresAt = null;
    }

    /// <summary>
    /// Outbound mapping; anything that is not Low or High is sent as "balanced".
    /// </summary>
    private static string Quality(VoiceQualityPreset value) => value switch
    {
        VoiceQualityPreset.Low => "low",
        VoiceQualityPreset.High => "high",
        _ => "balanced"
    };

    private static string String(JsonElement element, string name, int maximum)
    {
        // The element must be an object and the property must be a JSON string; anything else
        // throws.
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
            throw new InvalidOperationException("invalid_voice_bridge");
        string result = value.GetString() ?? string.Empty;
        // Required strings must be 1 to maximum characters long with no control characters.
        if (result.Length < 1 || result.Length > maximum || result.Any(char.IsControl)) throw new InvalidOperationException("invalid_voice_bridge");
        return result;
    }

    private static int Int32(JsonElement element, string name, int minimum, int maximum)
    {
        // The value must be an integer within the inclusive range; a missing or non-integer value
        // is rejected.
        if (!element.TryGetProperty(name, out JsonElement value) || !value.TryGetInt32(out int result) || result < minimum || result > maximum)
            throw new InvalidOperationException("invalid_voice_bridge");
        return result;
    }

    private static bool Boolean(JsonElement element, string name)
    {
        // Only JSON true or false count; strings such as "true" are rejected.
        if (!element.TryGetProperty(name, out JsonElement value) || value.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            throw new InvalidOperationException("invalid_voice_bridge");
        return value.GetBoolean();
    }

    private static Guid Guid(JsonElement element, string name)
    {
        // Like OptionalGuid, but an absent value throws.
        return OptionalGuid(element, name) ?? throw new InvalidOperationException("invalid_voice_bridge");
    }

    private static Guid? OptionalGuid(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null) return null;
        // The value must be a GUID string in hyphenated "D" form; the all-zero GUID is refused.
        if (value.ValueKind != JsonValueKind.String || !System.Guid.TryParseExact(value.GetString(), "D", out Guid result) || result == System.Guid.Empty)
            throw new InvalidOperationException("invalid_voice_bridge");
        return result;
    }

    private static JsonElement Array(JsonElement element, string name, int maximum)
    {
        // The property must be present, be an array and hold no more than maximum items.
        if (!element.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > maximum)
            throw new InvalidOperationException("invalid_voice_bridge");
        return value;
    }

    /// <summary>
    /// Walks every object and array, rejecting a property name that repeats within the same object
    /// (ordinal compare).
    /// </summary>
    private static void RejectDuplicates(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new InvalidOperationException("duplicate_voice_bridge_field");
                RejectDuplicates(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement child in element.EnumerateArray()) RejectDuplicates(child);
        }
    }
}
