using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using BelneDor.Core.Models;
using BelneDor.Core.Parsing;
using BelneDor.Core.Xray;
using BelneDor.Services.Beshkan;

namespace BelneDor.Services;

/// <summary>
/// Routes approved applications through one local Core. The profile link is parsed with
/// ProxyLinkParser, and the Core (the verified one of BeshkanBrokerProtocol) reads an
/// XrayConfigBuilder config on stdin: a plain SOCKS inbound for the applications and an
/// authenticated one whose credentials only this service holds, used to confirm that the Core
/// is up. Launch-proxy targets start with the Chromium proxy switch, the built-in-proxy target
/// gets its tg://socks link; full-tunnel targets need a TUN adapter that nothing here sets up.
/// </summary>
public sealed class TargetActivationService : IAsyncDisposable
{
    private readonly Func<string?> _profileLink;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _sync = new();
    private readonly Dictionary<string, Process> _active = new(StringComparer.Ordinal);
    private Process? _core;
    private WindowsJobObject? _job;
    private FileStream? _verifiedCore;
    private string? _coreLink;
    private int _appPort;

    /// <summary>
    /// profileLink returns the proxy link to route through; without one every proxy target reports
    /// no_profile.
    /// </summary>
    public TargetActivationService(Func<string?>? profileLink = null) => _profileLink = profileLink ?? (() => null);

    public NetworkCoreState CoreState { get; private set; }
    public event EventHandler<NetworkCoreState>? CoreStateChanged;
    /// <summary>
    /// Raised with the target id when an application started here exits on its own.
    /// </summary>
    public event EventHandler<string>? TargetExited;

    public async Task ActivateAsync(DiscoveredTarget target)
    {
        // Every check that needs no shared state runs before the gate, so a refused target never
        // waits behind another start or stop.
        if (target.ExecutablePath is not { } path || !File.Exists(path)) throw new TargetActivationException("not_installed");
        if (target.Definition.RoutingMode == TargetRoutingMode.Tun) throw new TargetActivationException("tun_pending");
        var link = _profileLink();
        if (string.IsNullOrWhiteSpace(link)) throw new TargetActivationException("no_profile");
        ProxyProfile profile;
        try { profile = new ProxyLinkParser().Parse(link); }
        catch (Exception ex) when (ex is ProxyLinkParseException or ProfileValidationException) { throw new TargetActivationException("no_profile", ex); }
        if (profile.IsBlockedInsecureVless) throw new TargetActivationException("insecure_vless");
        // A running client takes a second start as a new window and drops the proxy switch.
        var launchProxy = target.Definition.RoutingMode == TargetRoutingMode.LaunchProxy;
        // IsRunning matches by file name without extension, so any process with that name counts,
        // whatever its folder.
        if (launchProxy && IsRunning(path)) throw new TargetActivationException("discord_running");
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Activating a target that is already running does nothing. Checking under the gate
            // keeps two concurrent calls from starting it twice.
            lock (_sync) if (_active.ContainsKey(target.Definition.Id)) return;
            // One Core serves one profile; another link waits until everything is stopped.
            if (_core is not null && !string.Equals(_coreLink, link, StringComparison.Ordinal)) throw new TargetActivationException("profile_in_use");
            if (_core is null) await StartCoreAsync(profile, link).ConfigureAwait(false);
            // The path names an existing file, so it always has a directory.
            var start = new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path)! };
            if (launchProxy) start.ArgumentList.Add($"--proxy-server=socks5://127.0.0.1:{_appPort}");
            else { start.ArgumentList.Add("--"); start.ArgumentList.Add($"tg://socks?server=127.0.0.1&port={_appPort}"); }
            Process process;
            try { process = Process.Start(start) ?? throw new InvalidOperationException("launch_failed"); }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                throw new TargetActivationException(launchProxy ? "discord_launch_failed" : "launch_failed", ex);
            }
            var id = target.Definition.Id;
            // The entry is recorded before the Exited handler is attached, so OnTargetExited can
            // find it.
            lock (_sync) _active[id] = process;
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => OnTargetExited(id, process);
        }
        finally { _gate.Release(); }
    }

    public async Task DeactivateAsync(string targetId)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            Process? process;
            // The entry is removed before the kill, so OnTargetExited sees no entry and does not
            // report a requested stop.
            lock (_sync) _active.Remove(targetId, out process);
            if (process is not null) await StopProcessAsync(process).ConfigureAwait(false);
            // The Core stops with the last target.
            bool idle;
            lock (_sync) idle = _active.Count == 0;
            if (idle) await StopCoreAsync().ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task StopAllAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            Process[] processes;
            // The list is copied and cleared in one lock for the same reason as in
            // DeactivateAsync.
            lock (_sync) { processes = _active.Values.ToArray(); _active.Clear(); }
            // Every target is tried before a failure is reported.
            var failed = false;
            foreach (var process in processes)
                try { await StopProcessAsync(process).ConfigureAwait(false); } catch (TargetActivationException) { failed = true; }
            // The Core is stopped even when some target refused to stop.
            await StopCoreAsync().ConfigureAwait(false);
            if (failed) throw new TargetActivationException("stop_failed");
        }
        finally { _gate.Release(); }
    }

    public async ValueTask DisposeAsync() => await StopAllAsync().ConfigureAwait(false);

    /// <summary>
    /// Any failure releases whatever was started, sets Error and surfaces only as
    /// TargetActivationException. An InvalidOperationException's message becomes the code, such as
    /// core_start_failed or core_stopped; anything else becomes core_failed.
    /// </summary>
    private async Task StartCoreAsync(ProxyProfile profile, string link)
    {
        SetState(NetworkCoreState.Starting);
        try
        {
            // _appPort is the plain inbound the applications use; the second port below is the
            // authenticated probe inbound.
            _appPort = FreePort();
            AuthenticatedSocksInbound inbound;
            try
            {
                // Each secret is 16 random bytes as 32 hex characters, within the one-byte length
                // fields of RFC 1929.
                inbound = new AuthenticatedSocksInbound(FreePort(), Secret(), Secret());
                inbound.Validate();
            }
            catch (ArgumentException ex) { throw new TargetActivationException("internal_proxy_auth", ex); }
            // The configuration holds the probe credentials, so the buffer is cleared in finally
            // whether or not the Core took it.
            var configuration = new XrayConfigBuilder().BuildUtf8(profile, _appPort, inbound);
            try
            {
                // _verifiedCore stays open for the Core's lifetime and is disposed in
                // ReleaseCoreAsync.
                _verifiedCore = await BeshkanBrokerProtocol.OpenVerifiedCoreAsync(CancellationToken.None).ConfigureAwait(false);
                _core = new Process { StartInfo = BeshkanBrokerProtocol.CoreStartInfo("run"), EnableRaisingEvents = true };
                if (!_core.Start()) throw new InvalidOperationException("core_start_failed");
                _job = new WindowsJobObject();
                _job.Add(_core);
                // Both output pipes are drained so a full pipe can never block the Core.
                _ = _core.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
                _ = _core.StandardError.BaseStream.CopyToAsync(Stream.Null);
                await _core.StandardInput.BaseStream.WriteAsync(configuration).ConfigureAwait(false);
                // Closing stdin marks the end of the configuration.
                _core.StandardInput.Close();
            }
            finally { Array.Clear(configuration); }
            // The handler is attached only after the configuration is written. An earlier exit is
            // caught by the HasExited check in WaitForCoreAsync.
            _core.Exited += CoreExited;
            await WaitForCoreAsync(inbound).ConfigureAwait(false);
            // _coreLink is set only once the Core has answered, so ActivateAsync compares against
            // a working Core.
            _coreLink = link;
            SetState(NetworkCoreState.Online);
        }
        catch (Exception ex)
        {
            try { await ReleaseCoreAsync().ConfigureAwait(false); } catch (TargetActivationException) { }
            SetState(NetworkCoreState.Error);
            if (ex is TargetActivationException) throw;
            throw new TargetActivationException(ex is InvalidOperationException ? ex.Message : "core_failed", ex);
        }
    }

    /// <summary>
    /// The Core is up once its authenticated inbound accepts this service's credentials
    /// (SOCKS5 with username and password, RFC 1929). A refusal means the Core did not take them.
    /// </summary>
    private async Task WaitForCoreAsync(AuthenticatedSocksInbound inbound)
    {
        // One 13-second deadline covers all attempts, retried every 150 ms. When it expires,
        // OperationCanceledException becomes core_failed in StartCoreAsync.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(13));
        while (true)
        {
            if (_core is null || _core.HasExited) throw new InvalidOperationException("core_stopped");
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, inbound.Port, deadline.Token).ConfigureAwait(false);
                var stream = client.GetStream();
                // Greeting: SOCKS version 5, one method offered, method 2 (username and password).
                await stream.WriteAsync(new byte[] { 5, 1, 2 }, deadline.Token).ConfigureAwait(false);
                var reply = new byte[2];
                await stream.ReadExactlyAsync(reply, deadline.Token).ConfigureAwait(false);
                var user = System.Text.Encoding.UTF8.GetBytes(inbound.Username);
                var password = System.Text.Encoding.UTF8.GetBytes(inbound.Password);
                // Any method other than 2 falls through to the check below and fails as
                // internal_proxy_auth.
                if (reply is [5, 2])
                {
                    // Sub-negotiation version 1, then each length-prefixed field. Both lengths are
                    // 32, so they fit in a byte.
                    await stream.WriteAsync((byte[])[1, (byte)user.Length, .. user, (byte)password.Length, .. password], deadline.Token).ConfigureAwait(false);
                    await stream.ReadExactlyAsync(reply, deadline.Token).ConfigureAwait(false);
                }
                // This throw is not caught by the retry filter: a refusal ends the wait at once.
                if (reply is not [1, 0]) throw new TargetActivationException("internal_proxy_auth");
                return;
            }
            catch (Exception ex) when (ex is SocketException or IOException) { }
            await Task.Delay(150, deadline.Token).ConfigureAwait(false);
        }
    }

    private async Task StopCoreAsync()
    {
        await ReleaseCoreAsync().ConfigureAwait(false);
        // Offline is raised only when the state actually changes.
        if (CoreState != NetworkCoreState.Offline) SetState(NetworkCoreState.Offline);
    }

    private async Task ReleaseCoreAsync()
    {
        if (_core is not null)
        {
            // The handler is detached first, so a deliberate kill is not reported as Error.
            _core.Exited -= CoreExited;
            try
            {
                // Kill(true) also ends the Core's child processes.
                if (!_core.HasExited) _core.Kill(true);
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                await _core.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) { throw new TargetActivationException("stop_failed", ex); }
            catch (InvalidOperationException) { }
            _core.Dispose();
            _core = null;
        }
        _job?.Dispose();
        _job = null;
        _verifiedCore?.Dispose();
        _verifiedCore = null;
        _coreLink = null;
    }

    private static async Task StopProcessAsync(Process process)
    {
        try
        {
            if (!process.HasExited) process.Kill(true);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            process.Dispose();
        }
        catch (Exception ex) when (ex is OperationCanceledException or Win32Exception or NotSupportedException)
        {
            throw new TargetActivationException("stop_failed", ex);
        }
        catch (InvalidOperationException) { process.Dispose(); }
    }

    private void OnTargetExited(string id, Process process)
    {
        // A target stopped on request is already out of the list; only a target that exits on
        // its own is reported.
        lock (_sync)
        {
            // The reference check keeps an exit from an earlier process under the same id from
            // removing a newer one.
            if (!_active.TryGetValue(id, out var current) || current != process) return;
            _active.Remove(id);
        }
        process.Dispose();
        // Raised on the Exited callback thread, outside the lock.
        TargetExited?.Invoke(this, id);
    }

    /// <summary>
    /// Attached only while the Core runs, so this fires only for an exit not caused by
    /// ReleaseCoreAsync.
    /// </summary>
    private void CoreExited(object? sender, EventArgs e) => SetState(NetworkCoreState.Error);

    private void SetState(NetworkCoreState state)
    {
        CoreState = state;
        CoreStateChanged?.Invoke(this, state);
    }

    private static bool IsRunning(string path)
    {
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path));
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    }

    private static int FreePort()
    {
        using var reservation = new TcpListener(IPAddress.Loopback, 0);
        reservation.Start();
        var port = ((IPEndPoint)reservation.LocalEndpoint).Port;
        reservation.Stop();
        return port;
    }

    private static string Secret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
}
