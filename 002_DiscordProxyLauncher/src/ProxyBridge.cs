/*
 * Runs a SOCKS5 server on loopback that relays each local client's request through an
 * authenticated upstream SOCKS5 proxy. Start opens the listener and an accept loop. Each accepted
 * socket gets a ConnectionContext, its own settings copy and a handler task, both tracked by id,
 * with at most 128 slots. The handler negotiates locally, authenticates upstream, forwards the
 * request and reply, then pumps bytes both ways. A continuation frees each connection. Stop
 * cancels, stops the listener, closes live connections and waits briefly for tasks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace DiscordProxyLauncher
{
    internal sealed class ProxyBridge : IDisposable
    {
        /// <summary>
        /// This value serves as both the semaphore size and the listener backlog. When all slots
        /// are busy, the accept loop holds the next accepted socket while it waits, so no further
        /// accepts happen until a handler finishes.
        /// </summary>
        private const int MaximumConnections = 128;

        /// <summary>
        /// Guards _running, _listener, _cancellation, _acceptTask and _settings. Start, Stop and
        /// the accept loop's registration step therefore see these fields change together.
        /// </summary>
        private readonly object _stateLock = new object();
        /// <summary>
        /// Both dictionaries use the same id from _nextConnectionId. Stop walks them to close
        /// sockets and to collect the tasks it waits for.
        /// </summary>
        private readonly ConcurrentDictionary<int, ConnectionContext> _connections = new ConcurrentDictionary<int, ConnectionContext>();
        private readonly ConcurrentDictionary<int, Task> _handlers = new ConcurrentDictionary<int, Task>();
        private readonly SemaphoreSlim _connectionSlots = new SemaphoreSlim(MaximumConnections, MaximumConnections);
        private TcpListener _listener;
        private CancellationTokenSource _cancellation;
        private Task _acceptTask;
        private ProxySettings _settings;
        private int _nextConnectionId;
        /// <summary>
        /// It is volatile so that handlers and the accept loop's catch blocks can read the current
        /// value without taking _stateLock.
        /// </summary>
        private volatile bool _running;

        /// <summary>
        /// This event is raised from pool threads. Any exception a subscriber throws is swallowed
        /// by Report.
        /// </summary>
        public event Action<string> StatusMessage;

        public bool IsRunning
        {
            get { return _running; }
        }

        public int LocalPort { get; private set; }

        public IPEndPoint LocalEndpoint
        {
            get
            {
                // The field is read once into a local, so a Stop that nulls it between the check
                // and the cast cannot cause a null dereference.
                TcpListener listener = _listener;
                return listener == null ? null : (IPEndPoint)listener.LocalEndpoint;
            }
        }

        /// <summary>
        /// Validation runs before the lock and throws on bad settings. A second Start while running
        /// throws InvalidOperationException. The settings are cloned, so later changes by the
        /// caller do not reach a running bridge.
        /// </summary>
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
                    throw new InvalidOperationException("پراکسی محلی از قبل فعال است.");
                }

                _settings = settings.Clone();
                _cancellation = new CancellationTokenSource();
                // Port 0 lets the OS choose a free port, which is read back into LocalPort after
                // the listener starts. Binding to loopback means only local processes can connect.
                _listener = new TcpListener(IPAddress.Loopback, 0);
                _listener.Server.ExclusiveAddressUse = true;
                _listener.Start(MaximumConnections);
                LocalPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
                _running = true;
                // The listener and token are copied into locals, so the accept loop keeps its own
                // references after Stop nulls the fields.
                TcpListener listener = _listener;
                CancellationToken cancellationToken = _cancellation.Token;
                _acceptTask = Task.Run(delegate { return AcceptLoopAsync(listener, cancellationToken); });
            }

            Report("پراکسی محلی فقط روی 127.0.0.1:" + LocalPort + " فعال شد.");
        }

        /// <summary>
        /// The fields are swapped to null under the lock, and the slow teardown happens outside it.
        /// A second call, or a call before Start, returns without doing anything.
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

            try
            {
                // Cancelling first makes the loop and the pumps see the token. Stopping the
                // listener then makes the pending accept throw, and the loop exits because
                // _running is already false.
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

            // Closing each connection's sockets ends blocked reads in its handler, so those tasks
            // can finish within the wait below.
            foreach (KeyValuePair<int, ConnectionContext> item in _connections)
            {
                item.Value.Close();
            }

            var pending = new System.Collections.Generic.List<Task>();
            if (acceptTask != null)
            {
                pending.Add(acceptTask);
            }
            foreach (KeyValuePair<int, Task> item in _handlers)
            {
                pending.Add(item.Value);
            }

            if (pending.Count > 0)
            {
                try
                {
                    // The wait is bounded to 3000 ms. Tasks still running after that are left
                    // behind, and the AggregateException from faulted tasks is swallowed.
                    Task.WaitAll(pending.ToArray(), 3000);
                }
                catch
                {
                }
            }

            Report("پراکسی محلی متوقف شد.");
        }

        /// <summary>
        /// Each pass accepts a socket, takes a slot and registers a handler under the lock.
        /// localClient and slotAcquired record what this pass still owns, so the catch blocks
        /// release exactly that and nothing that was already handed to a handler.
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
                    // The slot is taken after the accept. Cancelling this wait throws
                    // OperationCanceledException, whose catch closes the socket that was just
                    // accepted.
                    await _connectionSlots.WaitAsync(cancellationToken).ConfigureAwait(false);
                    slotAcquired = true;

                    bool accepted = false;
                    lock (_stateLock)
                    {
                        // This is rechecked under the lock. Stop clears _running under the same
                        // lock before it walks _connections, so a connection is either registered
                        // before that walk or refused here.
                        if (_running && !cancellationToken.IsCancellationRequested)
                        {
                            // Ids start at 1 and increase, and Interlocked keeps them unique.
                            int connectionId = Interlocked.Increment(ref _nextConnectionId);
                            var context = new ConnectionContext(localClient);
                            _connections[connectionId] = context;
                            // Each connection gets its own copy, so handlers never share one
                            // ProxySettings instance.
                            ProxySettings connectionSettings = _settings.Clone();
                            Task handler = Task.Run(delegate
                            {
                                return HandleConnectionAsync(context, connectionSettings, cancellationToken);
                            });
                            _handlers[connectionId] = handler;
                            // This cleanup runs when the handler succeeds, faults or is cancelled.
                            // For an accepted connection, it is the one place its slot is
                            // returned.
                            handler.ContinueWith(delegate(Task completedTask)
                            {
                                Task ignoredHandler;
                                _handlers.TryRemove(connectionId, out ignoredHandler);
                                ConnectionContext ignoredContext;
                                _connections.TryRemove(connectionId, out ignoredContext);
                                context.Close();
                                _connectionSlots.Release();
                            }, TaskScheduler.Default);
                            accepted = true;
                            // The continuation now owns the slot. Clearing the flag keeps the
                            // catch blocks from releasing it a second time.
                            slotAcquired = false;
                        }
                    }

                    // Refusal happens only when the bridge is stopping. The socket and slot are
                    // given back and the loop ends.
                    if (!accepted)
                    {
                        localClient.Close();
                        if (slotAcquired)
                        {
                            _connectionSlots.Release();
                        }
                        break;
                    }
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
                catch (SocketException)
                {
                    if (localClient != null)
                    {
                        localClient.Close();
                    }
                    if (slotAcquired)
                    {
                        _connectionSlots.Release();
                    }
                    // A socket error after Stop ends the loop. While the bridge is still running,
                    // the error is reported and the loop tries the next accept.
                    if (!_running)
                    {
                        break;
                    }
                    Report("خطا هنگام پذیرش اتصال محلی.");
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
                    if (!_running)
                    {
                        break;
                    }
                    Report("خطای غیرمنتظره در پراکسی محلی.");
                }
            }
        }

        /// <summary>
        /// localNegotiated and replyForwarded decide whether a SOCKS failure reply can still be
        /// sent. That is allowed only after the method exchange has finished and before any reply
        /// has reached the client.
        /// </summary>
        private async Task HandleConnectionAsync(ConnectionContext context, ProxySettings settings, CancellationToken cancellationToken)
        {
            NetworkStream localStream = context.Local.GetStream();
            bool localNegotiated = false;
            bool replyForwarded = false;
            Exception failure = null;
            try
            {
                await Socks5Protocol.NegotiateLocalClientAsync(localStream).ConfigureAwait(false);
                localNegotiated = true;
                SocksRequest request = await Socks5Protocol.ReadRequestAsync(localStream).ConfigureAwait(false);
                // Only CONNECT (0x01) is relayed. Any other command gets reply code 7, which means
                // command not supported.
                if (request.Command != 0x01)
                {
                    await Socks5Protocol.WriteAsync(localStream, Socks5Protocol.CreateFailureReply(7), Socks5Protocol.HandshakeTimeoutMilliseconds).ConfigureAwait(false);
                    replyForwarded = true;
                    return;
                }

                // The bridge's token lets Stop abort a connection attempt that is still in
                // progress, because cancellation closes the upstream socket.
                TcpClient remoteClient = await Socks5Protocol.ConnectAndAuthenticateUpstreamAsync(settings, cancellationToken).ConfigureAwait(false);
                // The upstream socket is registered at once, so Close from Stop or from cleanup
                // also closes it.
                context.SetRemote(remoteClient);
                NetworkStream remoteStream = remoteClient.GetStream();

                // The client's request bytes are forwarded unchanged, so the upstream proxy
                // resolves the destination. Its reply goes back to the client byte for byte.
                await Socks5Protocol.WriteAsync(remoteStream, request.RawBytes, Socks5Protocol.HandshakeTimeoutMilliseconds).ConfigureAwait(false);
                SocksReply reply = await Socks5Protocol.ReadReplyAsync(remoteStream).ConfigureAwait(false);
                await Socks5Protocol.WriteAsync(localStream, reply.RawBytes, Socks5Protocol.HandshakeTimeoutMilliseconds).ConfigureAwait(false);
                replyForwarded = true;

                // A refusal code has already reached the client, so the handler ends here without
                // a second reply.
                if (reply.ReplyCode != 0x00)
                {
                    return;
                }

                Task localToRemote = PumpAsync(localStream, remoteStream, remoteClient.Client, cancellationToken);
                Task remoteToLocal = PumpAsync(remoteStream, localStream, context.Local.Client, cancellationToken);
                // If the first direction to finish faulted or was cancelled, closing both sockets
                // breaks the other pump out of its read. A clean end leaves the other direction
                // running until it finishes too.
                Task ignoredTask = await Task.WhenAny(localToRemote, remoteToLocal).ConfigureAwait(false);
                if (ignoredTask.IsFaulted || ignoredTask.IsCanceled)
                {
                    context.Close();
                }
                await Task.WhenAll(localToRemote, remoteToLocal).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            // Messages are reported only while running, so errors caused by Stop tearing sockets
            // down stay silent. Other failures, such as protocol errors or early end of stream,
            // are not reported but still get a failure reply.
            if (failure is ProxyAuthenticationException)
            {
                if (_running)
                {
                    Report("احراز هویت پراکسی رد شد؛ نام کاربری و رمز را بررسی کنید.");
                }
            }
            else if (failure is TimeoutException)
            {
                if (_running)
                {
                    Report("اتصال پراکسی زمان‌سنجی شد.");
                }
            }
            else if (failure is SocketException)
            {
                if (_running)
                {
                    Report("اتصال به سرور پراکسی برقرار نشد.");
                }
            }
            if (failure != null)
            {
                // Reply code 8 means address type not supported. Every other failure maps to code
                // 1, general failure.
                byte replyCode = failure is UnsupportedAddressTypeException ? (byte)8 : (byte)1;
                await TrySendFailureAsync(localStream, localNegotiated, replyForwarded, replyCode).ConfigureAwait(false);
            }
        }

        private static async Task TrySendFailureAsync(NetworkStream localStream, bool localNegotiated, bool replyForwarded, byte replyCode)
        {
            // Skip if negotiation never finished, because the client is not yet expecting a
            // request reply. Also skip if a reply already went out, since a second one would
            // corrupt the exchange.
            if (!localNegotiated || replyForwarded)
            {
                return;
            }

            try
            {
                // The write is capped at 2000 ms and its errors are ignored, because the
                // connection is being dropped anyway.
                await Socks5Protocol.WriteAsync(localStream, Socks5Protocol.CreateFailureReply(replyCode), 2000).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies data until the source returns 0 bytes, then shuts down sending on the
        /// destination. The peer sees end of stream while the opposite direction can still deliver
        /// data. Read and write exceptions propagate to the caller's WhenAny and WhenAll.
        /// </summary>
        private static async Task PumpAsync(NetworkStream source, NetworkStream destination, Socket destinationSocket, CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[32 * 1024];
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    int count = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                    if (count == 0)
                    {
                        try
                        {
                            destinationSocket.Shutdown(SocketShutdown.Send);
                        }
                        catch
                        {
                        }
                        break;
                    }
                    await destination.WriteAsync(buffer, 0, count, cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                // The buffer is zeroed on every exit, so relayed data does not stay in this array.
                Array.Clear(buffer, 0, buffer.Length);
            }
        }

        private void Report(string message)
        {
            // The handler is copied to a local so an unsubscribe between the check and the call
            // cannot leave it null. Subscriber exceptions are swallowed so they cannot end the
            // accept loop or a handler.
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
        /// Calling Dispose more than once does nothing after the first call, because Stop returns
        /// when the bridge is not running.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
