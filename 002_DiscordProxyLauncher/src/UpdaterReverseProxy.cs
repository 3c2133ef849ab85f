/*
 * Runs a loopback-only HTTP/1.1 server that answers two kinds of request. The first is the
 * latest-manifest path: the upstream JSON is fetched and each "url" value in it is replaced by a
 * local tokenized URL. The second is those tokenized download paths: the upstream bytes are
 * relayed with single-range support. Start binds an OS-chosen port and launches AcceptLoopAsync,
 * which bounds concurrency with a semaphore and runs HandleConnectionAsync once per connection to
 * parse one request, route it, send one response and return. Both handlers reach upstream through
 * OpenUpstreamFollowingRedirectsAsync and OpenUpstreamAsync, which open a SOCKS5 tunnel, run TLS,
 * parse the response header and check every hop against the allowed HTTPS hosts. Manifest
 * rewriting fills the shared token maps and downloads only read them, so a download URL works only
 * after a manifest naming it has been served in the same run; Start clears the maps and Stop tears
 * everything down.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DiscordProxyLauncher
{
    // Localhost relay for Discord's official update protocol. It serves only
    // the rewritten latest-manifest response and registered official Discord
    // package URLs. Every outbound connection goes through the authenticated
    // SOCKS5 proxy.
    internal sealed class UpdaterReverseProxy : IDisposable
    {
        /// <summary>
        /// One value serves three purposes: the semaphore size, the listen backlog, and therefore
        /// the most handlers that run at once.
        /// </summary>
        private const int MaximumConnections = 32;
        /// <summary>
        /// Cap on a local request header, also reused as the cap on the total size of chunked-body
        /// trailer lines.
        /// </summary>
        private const int MaximumHeaderBytes = 32 * 1024;
        private const int MaximumUpstreamHeaderBytes = 64 * 1024;
        /// <summary>
        /// One cap for the whole manifest path: raw body read, gzip output, JSON character length
        /// and the re-serialized result are each checked against 2 MiB.
        /// </summary>
        private const int MaximumManifestBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Bounds the distinct URLs registered since Start across all manifest rewrites; reaching
        /// it makes GetOrCreateDownloadToken throw, so that manifest request ends in 502.
        /// </summary>
        private const int MaximumDownloadTokens = 4096;
        /// <summary>
        /// Counts followed redirects, so one fetch can make at most six upstream requests: the
        /// first plus five follows. A sixth redirect response throws.
        /// </summary>
        private const int MaximumRedirects = 5;
        /// <summary>
        /// A single 15 second budget used for a whole header read (one deadline, not per byte), for
        /// the TLS handshake and for the SOCKS connect write.
        /// </summary>
        private const int HeaderTimeoutMilliseconds = 15000;
        /// <summary>
        /// Every rewritten download URL is this path followed by a 64 character lowercase hex
        /// token.
        /// </summary>
        private const string DownloadPrefix = "/__dpl_fetch/";

        /// <summary>
        /// Guards _running, _listener, _cancellation, _acceptTask and _settings, so Start, Stop and
        /// the accept loop's registration step see them change together.
        /// </summary>
        private readonly object _stateLock = new object();
        /// <summary>
        /// Held while both token maps are read or changed, so a token and its reverse entry are
        /// always added as a pair.
        /// </summary>
        private readonly object _downloadMapLock = new object();
        /// <summary>
        /// Keyed by connection id; each entry is removed by its handler's continuation, and Stop
        /// walks whatever is left to close it.
        /// </summary>
        private readonly ConcurrentDictionary<int, ConnectionContext> _connections = new ConcurrentDictionary<int, ConnectionContext>();
        /// <summary>
        /// Handler tasks by the same id; Stop collects these to wait on them.
        /// </summary>
        private readonly ConcurrentDictionary<int, Task> _handlers = new ConcurrentDictionary<int, Task>();
        /// <summary>
        /// Token to absolute upstream URL. It is concurrent so HandleDownloadAsync can look tokens
        /// up without taking _downloadMapLock.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _allowedDownloads = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Reverse map, touched only under _downloadMapLock; it makes a URL that repeats within a
        /// manifest, or in a later manifest, get the same token.
        /// </summary>
        private readonly Dictionary<string, string> _downloadTokensByUrl = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// One slot per live connection. The handler continuation releases it, or the accept loop
        /// releases it itself on any path where no handler took ownership.
        /// </summary>
        private readonly SemaphoreSlim _connectionSlots = new SemaphoreSlim(MaximumConnections, MaximumConnections);

        private TcpListener _listener;
        private CancellationTokenSource _cancellation;
        private Task _acceptTask;
        private ProxySettings _settings;
        private int _nextConnectionId;
        /// <summary>
        /// Volatile so IsRunning and the unlocked check in the accept loop's catch block read the
        /// current value without the lock.
        /// </summary>
        private volatile bool _running;

        /// <summary>
        /// Base used to resolve the local manifest target; only its host is compared after
        /// resolution.
        /// </summary>
        private static readonly Uri ManifestOrigin = new Uri("https://updates.discord.com/");
        /// <summary>
        /// Matches a single range with either bound optional, for example "bytes=100-" gives groups
        /// "100" and "". A list such as "bytes=0-1,5-9" contains a comma and does not match.
        /// </summary>
        private static readonly Regex RangePattern = new Regex(
            "^bytes=([0-9]*)-([0-9]*)$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Content-Range of a 206 response; group 3 is the total length or "*" when the total is
        /// unknown.
        /// </summary>
        private static readonly Regex ContentRangePattern = new Regex(
            "^bytes ([0-9]+)-([0-9]+)/([0-9]+|\\*)$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Raised on whichever thread calls Report; handler exceptions are swallowed there.
        /// </summary>
        public event Action<string> StatusMessage;

        public bool IsRunning
        {
            get { return _running; }
        }

        public int LocalPort { get; private set; }

        /// <summary>
        /// Base embedded in every rewritten manifest URL; it is only meaningful after Start has set
        /// LocalPort, before which the port reads as 0.
        /// </summary>
        public string LocalBaseUrl
        {
            get
            {
                return "http://127.0.0.1:" + LocalPort.ToString(CultureInfo.InvariantCulture) + "/";
            }
        }

        public IPEndPoint LocalEndpoint
        {
            get
            {
                // The field is copied once so a concurrent Stop setting it to null cannot slip in
                // between the null check and the cast.
                TcpListener listener = _listener;
                return listener == null ? null : (IPEndPoint)listener.LocalEndpoint;
            }
        }

        public void Start(ProxySettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            settings.Validate();

            lock (_stateLock)
            {
                if (_running)
                {
                    throw new InvalidOperationException("The Discord updater relay is already running.");
                }

                // The caller's object is cloned so its later changes do not reach the relay; each
                // connection clones this copy again.
                _settings = settings.Clone();
                lock (_downloadMapLock)
                {
                    _allowedDownloads.Clear();
                    _downloadTokensByUrl.Clear();
                }
                _cancellation = new CancellationTokenSource();
                _listener = new TcpListener(IPAddress.Loopback, 0);
                // Exclusive use stops another socket from binding the same loopback address and
                // port.
                _listener.Server.ExclusiveAddressUse = true;
                _listener.Start(MaximumConnections);
                // Port 0 was requested, so the real port is read back from the bound endpoint.
                LocalPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
                _running = true;

                // The loop gets this run's listener and token as locals, so it keeps working on
                // them after Stop sets the fields to null.
                TcpListener listener = _listener;
                CancellationToken cancellationToken = _cancellation.Token;
                _acceptTask = Task.Run(delegate { return AcceptLoopAsync(listener, cancellationToken); });
            }

            Report(
                "Discord updater relay is listening only on 127.0.0.1:"
                + LocalPort.ToString(CultureInfo.InvariantCulture)
                + ".");
        }

        /// <summary>
        /// Safe to call when not running. Under the lock it clears _running and takes the fields;
        /// outside the lock it cancels, stops the listener to break the pending accept, closes
        /// every tracked connection and waits up to 5000 ms. Tasks still running after that are
        /// left to finish on their own.
        /// </summary>
        public void Stop()
        {
            TcpListener listener;
            CancellationTokenSource cancellation;
            Task acceptTask;

            lock (_stateLock)
            {
                if (!_running)
                {
                    return;
                }

                _running = false;
                listener = _listener;
                cancellation = _cancellation;
                acceptTask = _acceptTask;
                _listener = null;
                _cancellation = null;
                _acceptTask = null;
            }

            // Each teardown step swallows its own exceptions so the later steps still run.
            try
            {
                cancellation.Cancel();
            }
            catch
            {
            }

            try
            {
                listener.Stop();
            }
            catch
            {
            }

            // Contexts are closed before the wait, so the wait covers handlers that have already
            // been told to finish rather than waiting on each one in turn.
            foreach (KeyValuePair<int, ConnectionContext> pair in _connections)
            {
                pair.Value.Close();
            }

            List<Task> tasks = new List<Task>();
            if (acceptTask != null)
            {
                tasks.Add(acceptTask);
            }
            foreach (KeyValuePair<int, Task> pair in _handlers)
            {
                tasks.Add(pair.Value);
            }

            if (tasks.Count > 0)
            {
                try
                {
                    // WaitAll returns false on timeout; faults from the tasks surface as an
                    // exception here and are ignored.
                    Task.WaitAll(tasks.ToArray(), 5000);
                }
                catch
                {
                }
            }

            Report("Discord updater relay stopped.");
        }

        /// <summary>
        /// Each pass accepts a client, then waits for a connection slot, then registers a context
        /// and handler under the state lock. Ownership of both the client and the slot passes to
        /// the handler's continuation once accepted is true; on every other path this loop closes
        /// the client and releases the slot itself.
        /// </summary>
        private async Task AcceptLoopAsync(TcpListener listener, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                TcpClient localClient = null;
                bool slotAcquired = false;
                try
                {
                    localClient = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    localClient.NoDelay = true;
                    // Waiting after accepting means a 33rd client is taken off the backlog and
                    // held open until one of the 32 active connections ends.
                    await _connectionSlots.WaitAsync(cancellationToken).ConfigureAwait(false);
                    slotAcquired = true;

                    bool accepted = false;
                    lock (_stateLock)
                    {
                        // This is rechecked under the lock that Stop uses to clear _running. Once
                        // Stop has released that lock, no new handler can be added to the
                        // collections it enumerates.
                        if (_running && !cancellationToken.IsCancellationRequested)
                        {
                            int connectionId = Interlocked.Increment(ref _nextConnectionId);
                            ConnectionContext context = new ConnectionContext(localClient);
                            _connections[connectionId] = context;
                            // Each handler gets its own settings copy, taken under the lock from
                            // the run's copy.
                            ProxySettings connectionSettings = _settings.Clone();
                            Task handler = Task.Run(
                                delegate { return HandleConnectionAsync(context, connectionSettings, cancellationToken); });
                            _handlers[connectionId] = handler;
                            // The continuation runs however the handler ends. It removes both
                            // dictionary entries, closes the context and returns the slot;
                            // ObserveFault keeps a fault in the continuation itself from going
                            // unobserved.
                            ObserveFault(
                                handler.ContinueWith(
                                    delegate(Task completedTask)
                                    {
                                        Task ignoredTask;
                                        _handlers.TryRemove(connectionId, out ignoredTask);
                                        ConnectionContext ignoredContext;
                                        _connections.TryRemove(connectionId, out ignoredContext);
                                        context.Close();
                                        _connectionSlots.Release();
                                    },
                                    TaskScheduler.Default));
                            accepted = true;
                            // Clearing the flag hands the slot release to the continuation, so
                            // none of the catch blocks releases it a second time.
                            slotAcquired = false;
                        }
                    }

                    // Not accepted only when stopping, so the loop ends after undoing its own
                    // client and slot.
                    if (!accepted)
                    {
                        localClient.Close();
                        if (slotAcquired)
                        {
                            _connectionSlots.Release();
                        }
                        break;
                    }

                    // The handler now owns this client; nulling it keeps the catch blocks from
                    // closing it.
                    localClient = null;
                }
                catch (OperationCanceledException)
                {
                    if (localClient != null)
                    {
                        localClient.Close();
                    }
                    if (slotAcquired)
                    {
                        _connectionSlots.Release();
                    }
                    break;
                }
                catch (ObjectDisposedException)
                {
                    if (localClient != null)
                    {
                        localClient.Close();
                    }
                    if (slotAcquired)
                    {
                        _connectionSlots.Release();
                    }
                    break;
                }
                catch
                {
                    if (localClient != null)
                    {
                        localClient.Close();
                    }
                    if (slotAcquired)
                    {
                        _connectionSlots.Release();
                    }
                    if (cancellationToken.IsCancellationRequested || !_running)
                    {
                        break;
                    }
                    Report("Error while accepting a Discord updater connection.");
                }
            }
        }

        /// <summary>
        /// Handles exactly one request per connection. A request that fails to parse gets 400;
        /// after routing, any escaping exception is swallowed, since the handlers send their own
        /// 502 where a response has not started. The connection is closed afterwards by the accept
        /// loop's continuation.
        /// </summary>
        private async Task HandleConnectionAsync(
            ConnectionContext context,
            ProxySettings settings,
            CancellationToken cancellationToken)
        {
            NetworkStream localStream = context.Local.GetStream();
            LocalRequest request = null;

            try
            {
                string expectedHost = "127.0.0.1:" + LocalPort.ToString(CultureInfo.InvariantCulture);
                request = await ReadLocalRequestAsync(localStream, expectedHost, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                try
                {
                    await SendSimpleResponseAsync(localStream, 400, "Bad Request", cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                }
                return;
            }

            try
            {
                // The manifest path is tried first and then the download prefix; every other
                // target gets 404.
                if (IsManifestRequest(request.Target))
                {
                    // ReadLocalRequestAsync also admits HEAD, so a HEAD to the manifest path gets
                    // 405 here.
                    if (!string.Equals(request.Method, "GET", StringComparison.Ordinal))
                    {
                        await SendSimpleResponseAsync(localStream, 405, "Method Not Allowed", cancellationToken).ConfigureAwait(false);
                        return;
                    }

                    await HandleManifestAsync(localStream, request, settings, context, cancellationToken).ConfigureAwait(false);
                    return;
                }

                if (request.Target.StartsWith(DownloadPrefix, StringComparison.Ordinal))
                {
                    await HandleDownloadAsync(localStream, request, settings, context, cancellationToken).ConfigureAwait(false);
                    return;
                }

                await SendSimpleResponseAsync(localStream, 404, "Not Found", cancellationToken).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resolves the local target against the manifest origin and fetches it with redirects,
        /// requiring a 200. It reads and decodes the body under the size cap, parses the JSON,
        /// rewrites every url field and re-serializes it. Any exception becomes a body-less 502;
        /// success sends the JSON with an exact Content-Length and Connection: close.
        /// </summary>
        private async Task HandleManifestAsync(
            NetworkStream localStream,
            LocalRequest request,
            ProxySettings settings,
            ConnectionContext context,
            CancellationToken cancellationToken)
        {
            byte[] responseBody = null;
            Exception failure = null;

            try
            {
                // The target already passed ValidateOriginFormTarget (one leading slash, not two),
                // so resolution keeps the origin's host; the comparison below is a second check.
                Uri manifestUri = new Uri(ManifestOrigin, request.Target);
                if (!string.Equals(manifestUri.Host, ManifestOrigin.Host, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Manifest host is not allowed.");
                }

                using (UpstreamResponse response = await OpenUpstreamFollowingRedirectsAsync(
                    manifestUri,
                    request.Target,
                    "GET",
                    null,
                    settings,
                    context,
                    cancellationToken).ConfigureAwait(false))
                {
                    if (response.StatusCode != 200)
                    {
                        throw new InvalidDataException("Manifest endpoint returned HTTP "
                            + response.StatusCode.ToString(CultureInfo.InvariantCulture) + ".");
                    }

                    byte[] rawBody = await ReadManifestBodyAsync(
                        response,
                        MaximumManifestBytes,
                        cancellationToken).ConfigureAwait(false);
                    // Upstream requests advertise identity only, but a gzip-encoded body is still
                    // accepted and decoded here.
                    responseBody = DecodeContentEncoding(rawBody, response.GetSingleHeader("Content-Encoding"));
                }

                if (responseBody.Length > MaximumManifestBytes)
                {
                    throw new InvalidDataException("Manifest is too large.");
                }

                // The throwing UTF-8 decoder turns malformed bytes into an exception, and so a
                // 502, instead of replacement characters.
                string manifestText = new UTF8Encoding(false, true).GetString(responseBody);
                JavaScriptSerializer serializer = new JavaScriptSerializer
                {
                    MaxJsonLength = MaximumManifestBytes,
                    RecursionLimit = 128
                };
                object manifest = serializer.DeserializeObject(manifestText);
                int rewritten = RewriteManifestUrls(manifest);
                // A manifest with no url field at any depth is treated as a failure, giving 502.
                if (rewritten == 0)
                {
                    throw new InvalidDataException("Manifest did not contain any download URLs.");
                }

                string updatedJson = serializer.Serialize(manifest);
                // The rewritten JSON is encoded without a byte order mark and then checked against
                // the cap again, since local URLs can be longer than the originals.
                responseBody = new UTF8Encoding(false).GetBytes(updatedJson);
                if (responseBody.Length > MaximumManifestBytes)
                {
                    throw new InvalidDataException("Rewritten manifest is too large.");
                }
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            if (failure != null)
            {
                await SendSimpleResponseAsync(localStream, 502, "Bad Gateway", cancellationToken).ConfigureAwait(false);
                return;
            }

            StringBuilder header = new StringBuilder();
            header.Append("HTTP/1.1 200 OK\r\n");
            header.Append("Content-Type: application/json; charset=utf-8\r\n");
            header.Append("Content-Length: ").Append(responseBody.Length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            header.Append("Cache-Control: no-store\r\n");
            header.Append("Connection: close\r\n\r\n");
            await WriteAsciiAsync(localStream, header.ToString(), cancellationToken).ConfigureAwait(false);
            await WriteBytesAsync(localStream, responseBody, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// JavaScriptSerializer gives objects as IDictionary&lt;string, object&gt; and arrays as
        /// object[], which is an IList; the method recurses through both and counts rewrites. Every
        /// key spelled exactly "url", at any depth, must hold a non-blank absolute URL on an
        /// allowed HTTPS host, or the whole manifest is rejected. Numbers, strings and booleans
        /// elsewhere contribute 0.
        /// </summary>
        private int RewriteManifestUrls(object value)
        {
            if (value == null)
            {
                return 0;
            }

            IDictionary<string, object> dictionary = value as IDictionary<string, object>;
            if (dictionary != null)
            {
                int count = 0;
                // Keys are copied first because the loop assigns dictionary[key], and changing a
                // dictionary invalidates an enumerator over it.
                List<string> keys = new List<string>(dictionary.Keys);
                for (int i = 0; i < keys.Count; i++)
                {
                    string key = keys[i];
                    object child = dictionary[key];
                    // The match is ordinal, so keys such as "URL" are not rewritten; their string
                    // values recurse and return 0.
                    if (string.Equals(key, "url", StringComparison.Ordinal))
                    {
                        string urlText = child as string;
                        if (string.IsNullOrWhiteSpace(child as string))
                        {
                            throw new InvalidDataException("Manifest contains an invalid URL value.");
                        }
                        Uri sourceUri;
                        if (!Uri.TryCreate(urlText, UriKind.Absolute, out sourceUri))
                        {
                            throw new InvalidDataException("Manifest contains an invalid download URL.");
                        }
                        ValidateOfficialHttpsUri(sourceUri);

                        string token = GetOrCreateDownloadToken(sourceUri);
                        dictionary[key] = LocalBaseUrl.TrimEnd('/') + DownloadPrefix + token;
                        count++;
                    }
                    else
                    {
                        count += RewriteManifestUrls(child);
                    }
                }

                return count;
            }

            // Arrays reach here as object[], which implements IList.
            IList list = value as IList;
            if (list != null)
            {
                int count = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    count += RewriteManifestUrls(list[i]);
                }
                return count;
            }

            return 0;
        }

        /// <summary>
        /// Looks up by AbsoluteUri, so the same URL always gets the same token for the whole run. A
        /// new URL gets a fresh 64 hex character token, retried if it collides with an existing
        /// one. The count limit is checked before anything is added, and both maps change under one
        /// lock.
        /// </summary>
        private string GetOrCreateDownloadToken(Uri uri)
        {
            string absoluteUri = uri.AbsoluteUri;
            lock (_downloadMapLock)
            {
                string existing;
                if (_downloadTokensByUrl.TryGetValue(absoluteUri, out existing))
                {
                    return existing;
                }

                if (_downloadTokensByUrl.Count >= MaximumDownloadTokens)
                {
                    throw new InvalidDataException("Too many updater download URLs were registered.");
                }

                string token;
                do
                {
                    token = CreateRandomHexToken();
                }
                while (!_allowedDownloads.TryAdd(token, absoluteUri));

                _downloadTokensByUrl.Add(absoluteUri, token);
                return token;
            }
        }

        /// <summary>
        /// Only a registered token can be fetched, so no URL can be requested unless a rewritten
        /// manifest named it. The handler forwards Range and If-Range, accepts only 200, 206 and
        /// 416 with plain Content-Length framing, and passes on a fixed set of headers. Once the
        /// header has been written, a later error just ends the connection.
        /// </summary>
        private async Task HandleDownloadAsync(
            NetworkStream localStream,
            LocalRequest request,
            ProxySettings settings,
            ConnectionContext context,
            CancellationToken cancellationToken)
        {
            // A query after the token stays in this substring, so "/__dpl_fetch/<token>?x" fails
            // the length check and gets 404.
            string token = request.Target.Substring(DownloadPrefix.Length);
            string encodedTarget;
            if (!IsHexToken(token) || !_allowedDownloads.TryGetValue(token, out encodedTarget))
            {
                await SendSimpleResponseAsync(localStream, 404, "Not Found", cancellationToken).ConfigureAwait(false);
                return;
            }

            Uri target;
            // Stored values came from Uri.AbsoluteUri, so this parse is expected to succeed; a
            // failure still gives 404.
            if (!Uri.TryCreate(encodedTarget, UriKind.Absolute, out target))
            {
                await SendSimpleResponseAsync(localStream, 404, "Not Found", cancellationToken).ConfigureAwait(false);
                return;
            }

            string range = null;
            string ifRange = null;
            // The request headers use a case-insensitive dictionary, so any casing of Range is
            // found; an absent header leaves null.
            request.Headers.TryGetValue("Range", out range);
            request.Headers.TryGetValue("If-Range", out ifRange);

            UpstreamResponse response = null;
            Exception failure = null;
            bool responseStarted = false;

            try
            {
                // The override is null here, so every hop's request line comes from the URI's
                // PathAndQuery; the method is GET or HEAD as validated locally.
                response = await OpenUpstreamFollowingRedirectsAsync(
                    target,
                    null,
                    request.Method,
                    request.Headers,
                    settings,
                    context,
                    cancellationToken).ConfigureAwait(false);

                // Redirects have already been followed, so any other final status, such as 404 or
                // 500, ends as 502.
                if (response.StatusCode != 200 && response.StatusCode != 206 && response.StatusCode != 416)
                {
                    throw new InvalidDataException("Unexpected package response status.");
                }
                // RelayExactlyAsync copies exactly Content-Length bytes, so any Transfer-Encoding
                // framing is refused rather than passed through.
                if (!string.IsNullOrWhiteSpace(response.GetSingleHeader("Transfer-Encoding")))
                {
                    throw new InvalidDataException("Chunked package responses are not supported.");
                }

                string responseContentEncoding = response.GetSingleHeader("Content-Encoding");
                // Bytes are relayed untouched, so only an absent or identity encoding is allowed.
                if (!string.IsNullOrWhiteSpace(responseContentEncoding)
                    && !string.Equals(responseContentEncoding.Trim(), "identity", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Encoded package responses are not supported.");
                }

                // Required even for 416 and HEAD. For HEAD the length is sent to the client but no
                // body is read or relayed.
                long contentLength = response.GetRequiredContentLength();
                ValidatePackageResponse(response, range, contentLength);

                StringBuilder responseHeader = new StringBuilder();
                responseHeader.Append("HTTP/1.1 ")
                              .Append(response.StatusCode.ToString(CultureInfo.InvariantCulture))
                              .Append(' ')
                              .Append(SanitizeReason(response.ReasonPhrase))
                              .Append("\r\n");
                responseHeader.Append("Content-Length: ")
                              .Append(contentLength.ToString(CultureInfo.InvariantCulture))
                              .Append("\r\n");
                // Content-Range is forwarded only for partial and unsatisfiable responses; a 200
                // never passes one on.
                if (response.StatusCode == 206 || response.StatusCode == 416)
                {
                    AppendWhitelistedResponseHeader(responseHeader, response, "Content-Range");
                }
                // Only these names reach the client. Any other upstream header, cookies included,
                // is dropped, and conflicting duplicates throw before the response starts.
                AppendWhitelistedResponseHeader(responseHeader, response, "Accept-Ranges");
                AppendWhitelistedResponseHeader(responseHeader, response, "Content-Type");
                AppendWhitelistedResponseHeader(responseHeader, response, "ETag");
                AppendWhitelistedResponseHeader(responseHeader, response, "Last-Modified");
                responseHeader.Append("Cache-Control: no-store\r\n");
                responseHeader.Append("Connection: close\r\n\r\n");

                // This is set before the write, so if the header write fails partway, no 502 is
                // appended to a half-sent response.
                responseStarted = true;
                await WriteAsciiAsync(localStream, responseHeader.ToString(), cancellationToken).ConfigureAwait(false);
                if (!string.Equals(request.Method, "HEAD", StringComparison.Ordinal))
                {
                    await RelayExactlyAsync(response.Stream, localStream, contentLength, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            finally
            {
                if (response != null)
                {
                    // Disposing closes the upstream TLS stream and TCP client on every path,
                    // including after a full relay.
                    response.Dispose();
                }
            }

            // A 502 is sent only when nothing has been written yet, and failing to send it is
            // ignored because the local socket may already be gone.
            if (failure != null && !responseStarted)
            {
                try
                {
                    await SendSimpleResponseAsync(localStream, 502, "Bad Gateway", cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                }
            }
        }

        private static void ValidatePackageResponse(UpstreamResponse response, string requestedRange, long contentLength)
        {
            if (response.StatusCode == 206)
            {
                if (string.IsNullOrEmpty(requestedRange))
                {
                    throw new InvalidDataException("Unexpected partial package response.");
                }

                string contentRange = response.GetSingleHeader("Content-Range");
                Match match = ContentRangePattern.Match(contentRange ?? string.Empty);
                if (!match.Success)
                {
                    throw new InvalidDataException("Invalid package Content-Range.");
                }

                ulong start;
                ulong end;
                if (!ulong.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out start)
                    || !ulong.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out end)
                    || start > end)
                {
                    throw new InvalidDataException("Invalid package Content-Range.");
                }

                // With start not above end this is the inclusive span, for example 199 - 100 + 1 =
                // 100.
                ulong expectedLength = end - start + 1UL;
                if ((long)expectedLength != contentLength)
                {
                    throw new InvalidDataException("Package Content-Range length mismatch.");
                }

                ulong total;
                // A "*" total skips the check; otherwise total 0 or an end at or beyond the total
                // is refused.
                if (match.Groups[3].Value != "*" && (!ulong.TryParse(match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out total)
                    || total == 0
                    || end >= total))
                {
                    throw new InvalidDataException("Invalid package Content-Range total.");
                }
            }
            else if (response.StatusCode == 416)
            {
                string unsatisfiedRange = response.GetSingleHeader("Content-Range");
                if (!string.IsNullOrEmpty(unsatisfiedRange)
                    && !Regex.IsMatch(unsatisfiedRange, "^bytes \\*/[0-9]+$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
                {
                    throw new InvalidDataException("Invalid unsatisfied Content-Range.");
                }
            }
        }

        /// <summary>
        /// Before connecting, each hop is checked against the allowed HTTPS hosts and against the
        /// set of URIs already visited. A relative or absolute Location is resolved against the
        /// current target. The method and forwarded headers stay the same on every hop. Only one
        /// upstream connection is open at a time, and the first non-redirect response is returned
        /// for the caller to dispose.
        /// </summary>
        private static async Task<UpstreamResponse> OpenUpstreamFollowingRedirectsAsync(
            Uri initialTarget,
            string initialRequestTarget,
            string method,
            Dictionary<string, string> forwardedHeaders,
            ProxySettings settings,
            ConnectionContext context,
            CancellationToken cancellationToken)
        {
            Uri target = initialTarget;
            string requestTarget = initialRequestTarget;
            int redirects = 0;
            HashSet<string> visited = new HashSet<string>(StringComparer.Ordinal);

            while (true)
            {
                ValidateOfficialHttpsUri(target);
                // A chain A, B, A stops at the third hop before any connection to A is opened
                // again.
                if (!visited.Add(target.AbsoluteUri))
                {
                    throw new InvalidDataException("Updater redirect loop detected.");
                }

                UpstreamResponse response = await OpenUpstreamAsync(
                    target,
                    requestTarget,
                    method,
                    forwardedHeaders,
                    settings,
                    context,
                    cancellationToken).ConfigureAwait(false);
                // Only the first hop uses the caller's request line; later hops take path and
                // query from the resolved Location.
                requestTarget = null;

                if (!IsRedirectStatus(response.StatusCode))
                {
                    return response;
                }

                string location;
                try
                {
                    location = response.GetSingleHeader("Location");
                }
                catch
                {
                    response.Dispose();
                    throw;
                }
                if (string.IsNullOrWhiteSpace(location))
                {
                    response.Dispose();
                    throw new InvalidDataException("Updater redirect has no Location header.");
                }
                // Checked only once another redirect arrives: five follows are allowed and the
                // sixth redirect response throws.
                if (redirects >= MaximumRedirects)
                {
                    response.Dispose();
                    throw new InvalidDataException("Too many updater redirects.");
                }

                Uri nextTarget;
                if (!Uri.TryCreate(target, location, out nextTarget))
                {
                    response.Dispose();
                    throw new InvalidDataException("Invalid updater redirect URL.");
                }
                // An off-list Location fails here, before any connection to it is attempted.
                ValidateOfficialHttpsUri(nextTarget);

                response.Dispose();
                target = nextTarget;
                redirects++;
            }
        }

        /// <summary>
        /// One upstream exchange. It opens a SOCKS tunnel to host:443, runs a TLS 1.2 handshake
        /// validated against the host name, sends a GET or HEAD with fixed headers plus any
        /// forwarded range headers, and returns the first non-interim response. On any exception
        /// the remote client is closed; on success the client and TLS stream belong to the returned
        /// UpstreamResponse.
        /// </summary>
        private static async Task<UpstreamResponse> OpenUpstreamAsync(
            Uri target,
            string requestTargetOverride,
            string method,
            Dictionary<string, string> forwardedHeaders,
            ProxySettings settings,
            ConnectionContext context,
            CancellationToken cancellationToken)
        {
            ValidateOfficialHttpsUri(target);
            // Callers only pass GET or HEAD, but the check keeps any other method out of the
            // request line.
            if (!string.Equals(method, "GET", StringComparison.Ordinal)
                && !string.Equals(method, "HEAD", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Unsupported upstream method.");
            }

            TcpClient remoteClient = await Socks5Protocol.ConnectAndAuthenticateUpstreamAsync(settings, cancellationToken)
                .ConfigureAwait(false);
            // The remote client is attached to the connection context before any I/O is done on
            // it.
            context.SetRemote(remoteClient);
            try
            {
                NetworkStream remoteStream = remoteClient.GetStream();
                // IdnHost is the ASCII form of the host; the name, not a locally resolved address,
                // is put into the CONNECT request for port 443.
                byte[] connectRequest = Socks5Protocol.CreateDomainConnectRequest(target.IdnHost, 443);
                await Socks5Protocol.WriteAsync(
                    remoteStream,
                    connectRequest,
                    HeaderTimeoutMilliseconds,
                    cancellationToken).ConfigureAwait(false);

                SocksReply reply = await Socks5Protocol.ReadReplyAsync(remoteStream)
                    .ConfigureAwait(false);
                // SOCKS5 reply code 0x00 means the CONNECT succeeded; any other code aborts this
                // exchange.
                if (reply.ReplyCode != 0x00)
                {
                    throw new ProxyProtocolException("Upstream SOCKS CONNECT failed.");
                }

                // With leaveInnerStreamOpen false, disposing the TLS stream also disposes the
                // network stream. No validation callback is given, so the default certificate
                // checks apply, with revocation checking off.
                SslStream tls = new SslStream(remoteStream, false);
                Task tlsTask = tls.AuthenticateAsClientAsync(
                    target.IdnHost,
                    null,
                    SslProtocols.Tls12,
                    false);
                // The handshake races a delay. On timeout the handshake task's fault is observed,
                // and the catch block closes the remote client under it.
                Task completed = await Task.WhenAny(tlsTask, Task.Delay(HeaderTimeoutMilliseconds, cancellationToken))
                    .ConfigureAwait(false);
                if (!ReferenceEquals(completed, tlsTask))
                {
                    // If the delay finished because of cancellation, an OperationCanceledException
                    // is raised instead of a timeout.
                    cancellationToken.ThrowIfCancellationRequested();
                    ObserveFault(tlsTask);
                    throw new TimeoutException("TLS handshake timed out.");
                }
                await tlsTask.ConfigureAwait(false);

                string requestTarget = requestTargetOverride;
                if (string.IsNullOrEmpty(requestTarget))
                {
                    requestTarget = target.PathAndQuery;
                }
                // Both sources are checked, so no space, CR, LF or non-ASCII character can split
                // the request line or start another header.
                ValidateOriginFormTarget(requestTarget);

                StringBuilder request = new StringBuilder();
                request.Append(method).Append(' ').Append(requestTarget).Append(" HTTP/1.1\r\n");
                request.Append("Host: ").Append(target.IdnHost).Append("\r\n");
                request.Append("User-Agent: Discord-Updater/1\r\n");
                request.Append("Accept: */*\r\n");
                // Identity is requested because download bodies are relayed unmodified and encoded
                // package responses are refused.
                request.Append("Accept-Encoding: identity\r\n");
                request.Append("Connection: close\r\n");
                if (forwardedHeaders != null)
                {
                    // These values come from the local request, where they already passed
                    // IsSafeHeaderValue, and Range also passed ValidateRange.
                    AppendForwardedRequestHeader(request, forwardedHeaders, "Range");
                    AppendForwardedRequestHeader(request, forwardedHeaders, "If-Range");
                }
                request.Append("\r\n");

                await WriteAsciiAsync(tls, request.ToString(), cancellationToken).ConfigureAwait(false);

                // Interim 1xx headers are read and discarded, five at most, and the sixth throws.
                // A 101 counts as final and is returned, which the callers then reject as an
                // unexpected status.
                for (int interimCount = 0; interimCount < 5; interimCount++)
                {
                    string responseHeader = await ReadHeaderAsync(
                        tls,
                        MaximumUpstreamHeaderBytes,
                        cancellationToken).ConfigureAwait(false);
                    UpstreamResponse response = ParseUpstreamResponse(remoteClient, tls, target, responseHeader);
                    if (response.StatusCode < 100 || response.StatusCode >= 200 || response.StatusCode == 101)
                    {
                        return response;
                    }
                }

                throw new InvalidDataException("Too many interim upstream responses.");
            }
            catch
            {
                remoteClient.Close();
                throw;
            }
        }

        /// <summary>
        /// The status line must be HTTP/1.1 or HTTP/1.0 with a code from 100 to 599, for example
        /// "HTTP/1.1 206 Partial Content" gives 206 and "Partial Content". Headers go into a list
        /// that keeps order and duplicates, and GetSingleHeader decides conflicts later. Folded
        /// lines, missing colons and unsafe names or values throw.
        /// </summary>
        private static UpstreamResponse ParseUpstreamResponse(
            TcpClient client,
            SslStream stream,
            Uri requestUri,
            string header)
        {
            string[] lines = header.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            // Splitting into at most three parts keeps spaces inside the reason phrase.
            string[] statusParts = lines[0].Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            int statusCode;
            if (statusParts.Length < 2
                || (!string.Equals(statusParts[0], "HTTP/1.1", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(statusParts[0], "HTTP/1.0", StringComparison.OrdinalIgnoreCase))
                || !int.TryParse(statusParts[1], NumberStyles.None, CultureInfo.InvariantCulture, out statusCode)
                || statusCode < 100
                || statusCode > 599)
            {
                throw new InvalidDataException("Invalid upstream HTTP status.");
            }

            // A missing reason phrase is allowed; SanitizeReason later turns an empty one into
            // "Response".
            string reasonPhrase = statusParts.Length >= 3 ? statusParts[2] : string.Empty;
            List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
            for (int i = 1; i < lines.Length; i++)
            {
                // The header string ends in CRLFCRLF, so the split yields empty entries at the
                // end, and the first one ends the header block.
                if (lines[i].Length == 0)
                {
                    break;
                }
                if (lines[i][0] == ' ' || lines[i][0] == '\t')
                {
                    throw new InvalidDataException("Folded upstream headers are not allowed.");
                }

                int separator = lines[i].IndexOf(':');
                if (separator <= 0)
                {
                    throw new InvalidDataException("Invalid upstream HTTP header.");
                }

                string name = lines[i].Substring(0, separator);
                string value = lines[i].Substring(separator + 1).Trim();
                if (!IsSafeHeaderName(name) || !IsSafeHeaderValue(value))
                {
                    throw new InvalidDataException("Invalid upstream HTTP header.");
                }

                headers.Add(new KeyValuePair<string, string>(name, value));
            }

            return new UpstreamResponse(client, stream, requestUri, statusCode, reasonPhrase, headers);
        }

        /// <summary>
        /// Picks the body framing. Having both Transfer-Encoding and Content-Length is refused.
        /// Chunked is decoded, a Content-Length body is read exactly up to the cap, and with
        /// neither the body is read until the upstream closes, which its Connection: close request
        /// allows.
        /// </summary>
        private static async Task<byte[]> ReadManifestBodyAsync(
            UpstreamResponse response,
            int maximumBytes,
            CancellationToken cancellationToken)
        {
            string transferEncoding = response.GetSingleHeader("Transfer-Encoding");
            string contentLength = response.GetSingleHeader("Content-Length");
            if (!string.IsNullOrWhiteSpace(transferEncoding) && !string.IsNullOrWhiteSpace(contentLength))
            {
                throw new InvalidDataException("Ambiguous manifest response framing.");
            }

            if (!string.IsNullOrWhiteSpace(transferEncoding))
            {
                if (!string.Equals(transferEncoding.Trim(), "chunked", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Unsupported manifest transfer encoding.");
                }

                return await ReadChunkedBodyAsync(response.Stream, maximumBytes, cancellationToken).ConfigureAwait(false);
            }

            if (!string.IsNullOrWhiteSpace(contentLength))
            {
                int length;
                // Digits only, no sign or spaces, and at most the cap, for example "1234" reads
                // exactly 1234 bytes.
                if (!int.TryParse(contentLength, NumberStyles.None, CultureInfo.InvariantCulture, out length)
                    || length < 0
                    || length > maximumBytes)
                {
                    throw new InvalidDataException("Invalid manifest Content-Length.");
                }

                byte[] body = new byte[length];
                await ReadExactlyAsync(response.Stream, body, 0, body.Length, cancellationToken).ConfigureAwait(false);
                return body;
            }

            using (MemoryStream stream = new MemoryStream())
            {
                byte[] buffer = new byte[16 * 1024];
                while (true)
                {
                    int read = await response.Stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }
                    // The cap is checked before writing, so the buffer never grows past
                    // maximumBytes.
                    if (stream.Length + read > maximumBytes)
                    {
                        throw new InvalidDataException("Manifest is too large.");
                    }
                    stream.Write(buffer, 0, read);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Size lines must be shorter than 128 bytes and hex, with anything after ';' ignored. Each
        /// chunk's data is read exactly and must be followed by CRLF. A zero-size chunk ends the
        /// body, after which trailer lines are read and discarded until an empty line.
        /// </summary>
        private static async Task<byte[]> ReadChunkedBodyAsync(
            Stream stream,
            int maximumBytes,
            CancellationToken cancellationToken)
        {
            using (MemoryStream body = new MemoryStream())
            {
                while (true)
                {
                    string sizeLine = await ReadLineAsync(stream, 128, cancellationToken).ConfigureAwait(false);
                    int semicolon = sizeLine.IndexOf(';');
                    string hexSize = semicolon >= 0 ? sizeLine.Substring(0, semicolon) : sizeLine;
                    int chunkLength;
                    // HexNumber parses into int, so "FFFFFFFF" gives -1 rather than failing; the
                    // negative check rejects such sizes.
                    if (!int.TryParse(hexSize.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out chunkLength)
                        || chunkLength < 0)
                    {
                        throw new InvalidDataException("Invalid chunk size.");
                    }

                    if (chunkLength == 0)
                    {
                        int trailerBytes = 0;
                        while (true)
                        {
                            string trailerLine = await ReadLineAsync(stream, 8192, cancellationToken).ConfigureAwait(false);
                            if (trailerLine.Length == 0)
                            {
                                break;
                            }
                            // The 2 counts the CRLF that ReadLineAsync strips from each trailer
                            // line.
                            trailerBytes += trailerLine.Length + 2;
                            if (trailerBytes > MaximumHeaderBytes)
                            {
                                throw new InvalidDataException("Chunk trailers are too large.");
                            }
                        }
                        return body.ToArray();
                    }

                    // The total is checked before the chunk is allocated, so an oversized chunk
                    // size never causes an allocation.
                    if (body.Length + chunkLength > maximumBytes)
                    {
                        throw new InvalidDataException("Manifest is too large.");
                    }

                    byte[] chunk = new byte[chunkLength];
                    await ReadExactlyAsync(stream, chunk, 0, chunk.Length, cancellationToken).ConfigureAwait(false);
                    body.Write(chunk, 0, chunk.Length);

                    byte[] crlf = new byte[2];
                    await ReadExactlyAsync(stream, crlf, 0, crlf.Length, cancellationToken).ConfigureAwait(false);
                    if (crlf[0] != 0x0d || crlf[1] != 0x0a)
                    {
                        throw new InvalidDataException("Invalid chunk terminator.");
                    }
                }
            }
        }

        /// <summary>
        /// Empty and identity pass the body through; gzip is inflated; any other value, including a
        /// list such as "gzip, identity", throws. The output is capped while inflating, so a small
        /// compressed body cannot expand past 2 MiB in memory.
        /// </summary>
        private static byte[] DecodeContentEncoding(byte[] body, string contentEncoding)
        {
            if (string.IsNullOrWhiteSpace(contentEncoding)
                || string.Equals(contentEncoding.Trim(), "identity", StringComparison.OrdinalIgnoreCase))
            {
                return body;
            }
            if (!string.Equals(contentEncoding.Trim(), "gzip", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Unsupported manifest content encoding.");
            }

            using (MemoryStream compressed = new MemoryStream(body, false))
            using (GZipStream gzip = new GZipStream(compressed, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                byte[] buffer = new byte[16 * 1024];
                while (true)
                {
                    int read = gzip.Read(buffer, 0, buffer.Length);
                    if (read == 0)
                    {
                        break;
                    }
                    if (output.Length + read > MaximumManifestBytes)
                    {
                        throw new InvalidDataException("Manifest is too large.");
                    }
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// The request line must have exactly three parts: GET or HEAD in upper case, an
        /// origin-form target, and HTTP/1.1. Header names must be safe and unique in any casing,
        /// and Host must equal expectedHost. No body is allowed (no Transfer-Encoding,
        /// Content-Length only 0), no Expect, a valid Range if present, and If-Range only together
        /// with Range. Any violation throws, which the caller turns into 400.
        /// </summary>
        private static async Task<LocalRequest> ReadLocalRequestAsync(
            Stream stream,
            string expectedHost,
            CancellationToken cancellationToken)
        {
            string header = await ReadHeaderAsync(stream, MaximumHeaderBytes, cancellationToken).ConfigureAwait(false);
            string[] lines = header.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            // For example "GET /a b HTTP/1.1" splits into "GET", "/a" and "b HTTP/1.1", and so
            // fails the version check.
            string[] requestLineParts = lines[0].Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (requestLineParts.Length != 3
                || (!string.Equals(requestLineParts[0], "GET", StringComparison.Ordinal)
                    && !string.Equals(requestLineParts[0], "HEAD", StringComparison.Ordinal))
                || !string.Equals(requestLineParts[2], "HTTP/1.1", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Invalid local updater request line.");
            }

            ValidateOriginFormTarget(requestLineParts[1]);
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length == 0)
                {
                    break;
                }
                if (lines[i][0] == ' ' || lines[i][0] == '\t')
                {
                    throw new InvalidDataException("Folded local headers are not allowed.");
                }

                int separator = lines[i].IndexOf(':');
                if (separator <= 0)
                {
                    throw new InvalidDataException("Invalid local updater header.");
                }
                string name = lines[i].Substring(0, separator);
                string value = lines[i].Substring(separator + 1).Trim();
                // Duplicates are refused in any casing, for example "Range" together with "range".
                if (!IsSafeHeaderName(name) || !IsSafeHeaderValue(value) || headers.ContainsKey(name))
                {
                    throw new InvalidDataException("Invalid local updater header.");
                }
                headers.Add(name, value);
            }

            string host;
            if (!headers.TryGetValue("Host", out host) || !string.Equals(host, expectedHost, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Invalid local updater Host header.");
            }
            if (headers.ContainsKey("Transfer-Encoding"))
            {
                throw new InvalidDataException("Local updater request bodies are not allowed.");
            }
            string contentLength;
            if (headers.TryGetValue("Content-Length", out contentLength))
            {
                long parsedLength;
                // Only a literal 0 passes, so "Content-Length: 0" is accepted while any positive
                // or malformed length is refused.
                if (!long.TryParse(contentLength, NumberStyles.None, CultureInfo.InvariantCulture, out parsedLength)
                    || parsedLength != 0)
                {
                    throw new InvalidDataException("Local updater request bodies are not allowed.");
                }
            }
            if (headers.ContainsKey("Expect"))
            {
                throw new InvalidDataException("Expect is not supported.");
            }

            string rangeValue;
            if (headers.TryGetValue("Range", out rangeValue))
            {
                ValidateRange(rangeValue);
            }
            if (headers.ContainsKey("If-Range") && !headers.ContainsKey("Range"))
            {
                throw new InvalidDataException("If-Range requires Range.");
            }

            return new LocalRequest(requestLineParts[0], requestLineParts[1], headers);
        }

        /// <summary>
        /// Accepts "bytes=-500" (last 500 bytes, non-zero), "bytes=500-" (open ended) and
        /// "bytes=100-199". It refuses "bytes=-", "bytes=-0", "bytes=200-100" and values too large
        /// for ulong. The range is not compared with any file size here.
        /// </summary>
        private static void ValidateRange(string value)
        {
            Match match = RangePattern.Match(value ?? string.Empty);
            if (!match.Success || (match.Groups[1].Value.Length == 0 && match.Groups[2].Value.Length == 0))
            {
                throw new InvalidDataException("Invalid Range header.");
            }

            ulong start;
            ulong end;
            if (match.Groups[1].Value.Length == 0)
            {
                if (!ulong.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out end) || end == 0)
                {
                    throw new InvalidDataException("Invalid suffix Range header.");
                }
                return;
            }

            if (!ulong.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out start))
            {
                throw new InvalidDataException("Invalid Range start.");
            }
            if (match.Groups[2].Value.Length > 0
                && (!ulong.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out end)
                    || start > end))
            {
                throw new InvalidDataException("Invalid Range end.");
            }
        }

        /// <summary>
        /// Reads one byte at a time so nothing after the blank line is consumed; body bytes stay in
        /// the stream for the body readers and RelayExactlyAsync. One deadline covers the whole
        /// header, only ASCII without NUL is accepted, and the returned text includes the final
        /// CRLFCRLF. Reaching maximumBytes without the terminator throws.
        /// </summary>
        private static async Task<string> ReadHeaderAsync(
            Stream stream,
            int maximumBytes,
            CancellationToken cancellationToken)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(HeaderTimeoutMilliseconds);
            using (MemoryStream header = new MemoryStream())
            {
                byte[] oneByte = new byte[1];
                int matched = 0;
                byte[] terminator = new byte[] { 0x0d, 0x0a, 0x0d, 0x0a };
                while (header.Length < maximumBytes)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Rounding up keeps a fraction of a millisecond left from counting as already
                    // expired.
                    int millisecondsRemaining = (int)Math.Ceiling((deadline - DateTime.UtcNow).TotalMilliseconds);
                    if (millisecondsRemaining <= 0)
                    {
                        throw new TimeoutException("HTTP header timed out.");
                    }

                    Task<int> readTask = stream.ReadAsync(oneByte, 0, 1, cancellationToken);
                    Task timeoutTask = Task.Delay(millisecondsRemaining, cancellationToken);
                    Task completedTask = await Task.WhenAny(readTask, timeoutTask).ConfigureAwait(false);
                    // If the read finished too, even when the delay won the race, its result is
                    // used instead of timing out.
                    if (!ReferenceEquals(completedTask, readTask) && !readTask.IsCompleted)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // The read is still pending; let it complete in the
                        // background and never touch its buffer again.
                        ObserveFault(readTask);
                        throw new TimeoutException("HTTP header timed out.");
                    }

                    int read = await readTask.ConfigureAwait(false);
                    if (read == 0)
                    {
                        throw new EndOfStreamException();
                    }

                    byte value = oneByte[0];
                    if (value > 127 || value == 0)
                    {
                        throw new InvalidDataException("HTTP header must be ASCII.");
                    }

                    header.WriteByte(value);
                    // Tracks how much of CR LF CR LF has been seen in a row; a mismatch restarts
                    // at 1 if the byte is CR. For example "\r\n\r\r\n\r\n" drops back to 1 at the
                    // second CR in a row and then completes at the final LF.
                    if (value == terminator[matched])
                    {
                        matched++;
                        if (matched == terminator.Length)
                        {
                            return Encoding.ASCII.GetString(header.ToArray());
                        }
                        continue;
                    }

                    matched = value == terminator[0] ? 1 : 0;
                }
            }

            throw new InvalidDataException("HTTP header is too large.");
        }

        /// <summary>
        /// Returns one CRLF-terminated line without the CRLF. A CR followed by anything but LF
        /// throws, and a lone LF is kept as ordinary content. The limit counts content bytes, so
        /// with 128 the longest accepted line holds 127 characters.
        /// </summary>
        private static async Task<string> ReadLineAsync(Stream stream, int maximumBytes, CancellationToken cancellationToken)
        {
            using (MemoryStream line = new MemoryStream())
            {
                byte[] oneByte = new byte[1];
                bool sawCarriageReturn = false;
                while (line.Length < maximumBytes)
                {
                    int read = await stream.ReadAsync(oneByte, 0, 1, cancellationToken).ConfigureAwait(false);
                    if (read == 0)
                    {
                        throw new EndOfStreamException();
                    }

                    byte current = oneByte[0];
                    if (sawCarriageReturn)
                    {
                        if (current != 0x0a)
                        {
                            throw new InvalidDataException("Invalid HTTP line ending.");
                        }
                        return Encoding.ASCII.GetString(line.ToArray());
                    }

                    if (current == 0x0d)
                    {
                        sawCarriageReturn = true;
                        continue;
                    }

                    if (current > 127 || current == 0)
                    {
                        throw new InvalidDataException("HTTP line must be ASCII.");
                    }
                    line.WriteByte(current);
                }
            }

            throw new InvalidDataException("HTTP line is too large.");
        }

        /// <summary>
        /// ReadAsync may return fewer bytes than asked for, so it loops; reaching the end of the
        /// stream before count bytes throws EndOfStreamException.
        /// </summary>
        private static async Task ReadExactlyAsync(
            Stream stream,
            byte[] buffer,
            int offset,
            int count,
            CancellationToken cancellationToken)
        {
            int receivedTotal = 0;
            while (receivedTotal < count)
            {
                int received = await stream.ReadAsync(
                    buffer,
                    offset + receivedTotal,
                    count - receivedTotal,
                    cancellationToken).ConfigureAwait(false);
                if (received == 0)
                {
                    throw new EndOfStreamException();
                }
                receivedTotal += received;
            }
        }

        /// <summary>
        /// Copies exactly byteCount bytes in pieces of at most 64 KiB and never reads past that
        /// count. An early end of the source throws after earlier pieces were already written, so
        /// the client sees a short body and a closed connection.
        /// </summary>
        private static async Task RelayExactlyAsync(
            Stream source,
            Stream destination,
            long byteCount,
            CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[64 * 1024];
            long remaining = byteCount;
            while (remaining > 0)
            {
                // The minimum with the buffer length keeps the cast to int in range.
                int requested = (int)Math.Min(buffer.Length, remaining);
                int received = await source.ReadAsync(buffer, 0, requested, cancellationToken).ConfigureAwait(false);
                if (received == 0)
                {
                    throw new EndOfStreamException("Package response ended before Content-Length.");
                }
                await destination.WriteAsync(buffer, 0, received, cancellationToken).ConfigureAwait(false);
                remaining -= received;
            }
        }

        /// <summary>
        /// Body-less response with Content-Length 0; callers pass fixed ASCII reason phrases.
        /// </summary>
        private static async Task SendSimpleResponseAsync(
            Stream stream,
            int statusCode,
            string reason,
            CancellationToken cancellationToken)
        {
            string response = "HTTP/1.1 " + statusCode.ToString(CultureInfo.InvariantCulture) + " " + reason
                + "\r\nContent-Length: 0\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
            await WriteAsciiAsync(stream, response, cancellationToken).ConfigureAwait(false);
        }

        private static Task WriteAsciiAsync(Stream stream, string value, CancellationToken cancellationToken)
        {
            return WriteBytesAsync(stream, Encoding.ASCII.GetBytes(value), cancellationToken);
        }

        private static async Task WriteBytesAsync(Stream stream, byte[] bytes, CancellationToken cancellationToken)
        {
            await stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Routing ignores the query and compares the path exactly and case-sensitively; the query
        /// still goes upstream through HandleManifestAsync.
        /// </summary>
        private static bool IsManifestRequest(string target)
        {
            int queryIndex = target.IndexOf('?');
            string path = queryIndex < 0 ? target : target.Substring(0, queryIndex);
            return string.Equals(path, "/distributions/app/manifests/latest", StringComparison.Ordinal);
        }

        /// <summary>
        /// 304 is not in this list, so it comes back as a final response and the callers reject it.
        /// </summary>
        private static bool IsRedirectStatus(int statusCode)
        {
            return statusCode == 301 || statusCode == 302 || statusCode == 303
                || statusCode == 307 || statusCode == 308;
        }

        /// <summary>
        /// Origin form here means a single leading slash, no fragment, and only printable ASCII
        /// without spaces. "//host/x" is refused, so resolving it against a base cannot change the
        /// host.
        /// </summary>
        private static void ValidateOriginFormTarget(string target)
        {
            if (string.IsNullOrEmpty(target) || target[0] != '/' || target.StartsWith("//", StringComparison.Ordinal)
                || target.IndexOf('#') >= 0)
            {
                throw new InvalidDataException("Invalid HTTP request target.");
            }

            for (int i = 0; i < target.Length; i++)
            {
                char current = target[i];
                if (current <= ' ' || current == 127 || current > 127)
                {
                    throw new InvalidDataException("Invalid HTTP request target.");
                }
            }
        }

        /// <summary>
        /// An allowed upstream URL is absolute HTTPS on port 443, including the default port. It
        /// has a DNS host name (IP literals are refused), no user info, no fragment, and a host in
        /// the allowed domains. It is checked for manifest url values, every redirect hop and every
        /// connection.
        /// </summary>
        private static void ValidateOfficialHttpsUri(Uri uri)
        {
            if (uri == null || !uri.IsAbsoluteUri
                || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || uri.Port != 443
                || uri.HostNameType != UriHostNameType.Dns
                || !string.IsNullOrEmpty(uri.UserInfo)
                || !string.IsNullOrEmpty(uri.Fragment)
                || !IsOfficialDiscordHost(uri.IdnHost))
            {
                throw new InvalidDataException("Updater URL is not an allowed Discord HTTPS URL.");
            }
        }

        private static bool IsOfficialDiscordHost(string host)
        {
            if (string.IsNullOrEmpty(host))
            {
                return false;
            }
            // A trailing dot and letter case are removed first, so "CDN.Discord.com." matches. The
            // suffix test includes the leading dot, so "notdiscord.com" does not.
            string normalized = host.TrimEnd('.').ToLowerInvariant();
            return string.Equals(normalized, "discord.com", StringComparison.Ordinal)
                || normalized.EndsWith(".discord.com", StringComparison.Ordinal)
                || string.Equals(normalized, "discordapp.net", StringComparison.Ordinal)
                || normalized.EndsWith(".discordapp.net", StringComparison.Ordinal);
        }

        /// <summary>
        /// Exactly 64 lowercase hex characters, the shape CreateRandomHexToken produces; an
        /// uppercase copy of a valid token is refused.
        /// </summary>
        private static bool IsHexToken(string value)
        {
            if (value == null || value.Length != 64)
            {
                return false;
            }
            for (int i = 0; i < value.Length; i++)
            {
                char current = value[i];
                if ((current < '0' || current > '9') && (current < 'a' || current > 'f'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 32 bytes from the cryptographic generator, each formatted as two lowercase hex digits,
        /// give 64 characters; the byte array is cleared before returning.
        /// </summary>
        private static string CreateRandomHexToken()
        {
            byte[] randomBytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(randomBytes);
            }

            StringBuilder builder = new StringBuilder(64);
            for (int i = 0; i < randomBytes.Length; i++)
            {
                builder.Append(randomBytes[i].ToString("x2", CultureInfo.InvariantCulture));
            }
            Array.Clear(randomBytes, 0, randomBytes.Length);
            return builder.ToString();
        }

        /// <summary>
        /// Stricter than the HTTP token grammar: only letters, digits and hyphen, so a name
        /// containing an underscore fails the whole header block.
        /// </summary>
        private static bool IsSafeHeaderName(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            for (int i = 0; i < value.Length; i++)
            {
                char current = value[i];
                bool isLetter = (current >= 'A' && current <= 'Z') || (current >= 'a' && current <= 'z');
                bool isDigit = current >= '0' && current <= '9';
                if (!isLetter && !isDigit && current != '-')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Allows tab and printable ASCII; refuses every other control character including CR and
        /// LF, plus DEL and anything above ASCII.
        /// </summary>
        private static bool IsSafeHeaderValue(string value)
        {
            if (value == null)
            {
                return false;
            }
            for (int i = 0; i < value.Length; i++)
            {
                char current = value[i];
                if (current < 0x20 && current != '\t')
                {
                    return false;
                }
                if (current == 0x7f || current > 127)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The name is written in the caller's spelling whatever the client's casing; the value is
        /// written unchanged because it already passed local validation.
        /// </summary>
        private static void AppendForwardedRequestHeader(StringBuilder request, Dictionary<string, string> headers, string name)
        {
            string value;
            if (headers.TryGetValue(name, out value))
            {
                request.Append(name).Append(": ").Append(value).Append("\r\n");
            }
        }

        private static void AppendWhitelistedResponseHeader(
            StringBuilder responseHeader,
            UpstreamResponse response,
            string name)
        {
            // The lookup is case-insensitive and may throw on conflicting duplicates; an absent or
            // empty header is skipped.
            string value = response.GetSingleHeader(name);
            if (!string.IsNullOrEmpty(value))
            {
                responseHeader.Append(name).Append(": ").Append(SanitizeHeaderValue(value)).Append("\r\n");
            }
        }

        /// <summary>
        /// Removes CR, LF and NUL so an upstream value cannot end the header line early.
        /// </summary>
        private static string SanitizeHeaderValue(string value)
        {
            return (value ?? string.Empty)
                .Replace("\r", string.Empty)
                .Replace("\n", string.Empty)
                .Replace("\0", string.Empty);
        }

        /// <summary>
        /// Keeps only printable ASCII; an empty result becomes "Response" so the status line always
        /// has a reason phrase.
        /// </summary>
        private static string SanitizeReason(string value)
        {
            string sanitized = SanitizeHeaderValue(value);
            StringBuilder builder = new StringBuilder(sanitized.Length);
            for (int i = 0; i < sanitized.Length; i++)
            {
                char current = sanitized[i];
                if (current >= 0x20 && current <= 0x7e)
                {
                    builder.Append(current);
                }
            }
            return builder.Length == 0 ? "Response" : builder.ToString();
        }

        /// <summary>
        /// Reading Exception marks a faulted task's exception as observed; successful and canceled
        /// tasks skip the continuation.
        /// </summary>
        private static void ObserveFault(Task task)
        {
            task.ContinueWith(
                delegate(Task completedTask)
                {
                    AggregateException ignored = completedTask.Exception;
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion,
                TaskScheduler.Default);
        }

        private void Report(string message)
        {
            // The delegate is copied once so an unsubscribe between the null check and the call
            // cannot cause a null reference; handler exceptions are swallowed so reporting never
            // interrupts Start, Stop or the accept loop.
            Action<string> handler = StatusMessage;
            if (handler != null)
            {
                try
                {
                    handler(message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Same as Stop, which leaves the instance able to Start again.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// A parsed local request; Headers is the case-insensitive dictionary built by
        /// ReadLocalRequestAsync.
        /// </summary>
        private sealed class LocalRequest
        {
            public string Method { get; private set; }
            public string Target { get; private set; }
            public Dictionary<string, string> Headers { get; private set; }

            public LocalRequest(string method, string target, Dictionary<string, string> headers)
            {
                Method = method;
                Target = target;
                Headers = headers;
            }
        }

        /// <summary>
        /// Holds one upstream exchange after its header. Stream is positioned at the first body
        /// byte because ReadHeaderAsync reads byte by byte, and disposing closes both the TLS
        /// stream and the TCP client.
        /// </summary>
        private sealed class UpstreamResponse : IDisposable
        {
            private readonly TcpClient _client;

            public SslStream Stream { get; private set; }
            public Uri RequestUri { get; private set; }
            public int StatusCode { get; private set; }
            public string ReasonPhrase { get; private set; }
            /// <summary>
            /// A list rather than a dictionary, so order and duplicate names are kept for
            /// GetSingleHeader to check.
            /// </summary>
            public List<KeyValuePair<string, string>> Headers { get; private set; }

            public UpstreamResponse(
                TcpClient client,
                SslStream stream,
                Uri requestUri,
                int statusCode,
                string reasonPhrase,
                List<KeyValuePair<string, string>> headers)
            {
                _client = client;
                Stream = stream;
                RequestUri = requestUri;
                StatusCode = statusCode;
                ReasonPhrase = reasonPhrase;
                Headers = headers;
            }

            /// <summary>
            /// Case-insensitive lookup that never returns null: an absent header gives "". Repeats
            /// with identical values are accepted, so two "Content-Length: 10" lines give "10",
            /// while "10" and "11" throw.
            /// </summary>
            public string GetSingleHeader(string name)
            {
                string result = null;
                for (int i = 0; i < Headers.Count; i++)
                {
                    if (string.Equals(Headers[i].Key, name, StringComparison.OrdinalIgnoreCase))
                    {
                        if (result != null && !string.Equals(result, Headers[i].Value, StringComparison.Ordinal))
                        {
                            throw new InvalidDataException("Conflicting duplicate upstream header: " + name + ".");
                        }
                        result = Headers[i].Value;
                    }
                }
                return result ?? string.Empty;
            }

            /// <summary>
            /// NumberStyles.None accepts digits only, so "+10" or "0x10" is refused; any missing or
            /// unparsable value throws.
            /// </summary>
            public long GetRequiredContentLength()
            {
                string value = GetSingleHeader("Content-Length");
                long length;
                if (string.IsNullOrEmpty(value) || !long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out length) || length < 0)
                {
                    throw new InvalidDataException("Package response is missing a valid Content-Length.");
                }
                return length;
            }

            /// <summary>
            /// Each close is guarded separately so a failure in the first still lets the TCP client
            /// close.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    Stream.Dispose();
                }
                catch
                {
                }
                try
                {
                    _client.Close();
                }
                catch
                {
                }
            }
        }
    }
}
