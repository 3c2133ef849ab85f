/*
 * Implements the SOCKS5 exchanges of RFC 1928, plus the username/password sub-negotiation of RFC
 * 1929, for both the bridge and the tester. It answers a local client's handshake and request,
 * connects and authenticates upstream, reads replies, and builds requests and failure replies.
 * Reads and writes go through ReadExactlyAsync and WriteAsync, which race each I/O call against a
 * timer and throw TimeoutException when the timer wins. ObserveFault handles any later fault of
 * the abandoned task. Requests and replies keep their raw bytes so they can be forwarded
 * unchanged.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace DiscordProxyLauncher
{
    /// <summary>
    /// RawBytes holds the whole request as read: the 4 header bytes, then the address, then the
    /// port.
    /// </summary>
    internal sealed class SocksRequest
    {
        public SocksRequest(byte command, byte addressType, byte[] rawBytes)
        {
            Command = command;
            AddressType = addressType;
            RawBytes = rawBytes;
        }

        public byte Command { get; private set; }
        public byte AddressType { get; private set; }
        public byte[] RawBytes { get; private set; }
    }

    internal sealed class SocksReply
    {
        public SocksReply(byte replyCode, byte[] rawBytes)
        {
            ReplyCode = replyCode;
            RawBytes = rawBytes;
        }

        public byte ReplyCode { get; private set; }
        public byte[] RawBytes { get; private set; }
    }

    internal static class Socks5Protocol
    {
        /// <summary>
        /// This limit applies to each read or write step separately, not to the handshake as a
        /// whole.
        /// </summary>
        public const int HandshakeTimeoutMilliseconds = 15000;

        /// <summary>
        /// Reads VER and NMETHODS, then the method list. It answers 0x00 if no-authentication is
        /// offered, otherwise 0xFF. After sending 0xFF it throws, so the client learns of the
        /// refusal before the connection drops.
        /// </summary>
        public static async Task NegotiateLocalClientAsync(NetworkStream stream)
        {
            byte[] header = new byte[2];
            await ReadExactlyAsync(stream, header, 0, header.Length, HandshakeTimeoutMilliseconds).ConfigureAwait(false);
            // A method count of zero is rejected, because then no method could be chosen.
            if (header[0] != 0x05 || header[1] == 0x00)
            {
                throw new ProxyProtocolException("درخواست SOCKS محلی معتبر نیست.");
            }

            byte[] methods = new byte[header[1]];
            await ReadExactlyAsync(stream, methods, 0, methods.Length, HandshakeTimeoutMilliseconds).ConfigureAwait(false);
            bool supportsNoAuthentication = false;
            for (int index = 0; index < methods.Length; index++)
            {
                if (methods[index] == 0x00)
                {
                    supportsNoAuthentication = true;
                    break;
                }
            }

            byte selectedMethod = supportsNoAuthentication ? (byte)0x00 : (byte)0xFF;
            await WriteAsync(stream, new byte[] { 0x05, selectedMethod }, HandshakeTimeoutMilliseconds).ConfigureAwait(false);
            if (!supportsNoAuthentication)
            {
                throw new ProxyProtocolException("کلاینت روش SOCKS5 بدون احراز هویت را ارائه نکرد.");
            }
        }

        public static async Task<SocksRequest> ReadRequestAsync(NetworkStream stream)
        {
            // The header is VER, CMD, RSV, ATYP, and RSV must be zero. For example, a CONNECT to
            // an IPv4 address is 4 + 4 + 2 = 10 raw bytes.
            byte[] header = new byte[4];
            await ReadExactlyAsync(stream, header, 0, header.Length, HandshakeTimeoutMilliseconds).ConfigureAwait(false);
            if (header[0] != 0x05 || header[2] != 0x00)
            {
                throw new ProxyProtocolException("هدر درخواست SOCKS5 معتبر نیست.");
            }

            byte[] addressAndPort = await ReadAddressAndPortAsync(stream, header[3]).ConfigureAwait(false);
            var raw = new byte[header.Length + addressAndPort.Length];
            Buffer.BlockCopy(header, 0, raw, 0, header.Length);
            Buffer.BlockCopy(addressAndPort, 0, raw, header.Length, addressAndPort.Length);
            return new SocksRequest(header[1], header[3], raw);
        }

        /// <summary>
        /// This overload has no cancellation and is the one the tester uses.
        /// </summary>
        public static Task<TcpClient> ConnectAndAuthenticateUpstreamAsync(ProxySettings settings)
        {
            return ConnectAndAuthenticateUpstreamAsync(settings, CancellationToken.None);
        }

        public static async Task<TcpClient> ConnectAndAuthenticateUpstreamAsync(ProxySettings settings, CancellationToken cancellationToken)
        {
            var client = new TcpClient();
            client.NoDelay = true;
            // Closing the client on cancellation aborts a pending connect or stream operation,
            // since this ConnectAsync call takes no token.
            CancellationTokenRegistration cancellationRegistration = cancellationToken.Register(
                delegate
                {
                    try
                    {
                        client.Close();
                    }
                    catch
                    {
                    }
                });

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                Task connectTask = client.ConnectAsync(settings.UpstreamHost.Trim(), settings.UpstreamPort);
                // The connect is raced against a 15-second delay. If the delay ended because of
                // cancellation, OperationCanceledException is thrown instead of TimeoutException.
                Task completed = await Task.WhenAny(connectTask, Task.Delay(HandshakeTimeoutMilliseconds, cancellationToken)).ConfigureAwait(false);
                if (!ReferenceEquals(completed, connectTask))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ObserveFault(connectTask);
                    throw new TimeoutException("زمان اتصال به پراکسی تمام شد.");
                }
                await connectTask.ConfigureAwait(false);

                cancellationToken.ThrowIfCancellationRequested();
                NetworkStream stream = client.GetStream();
                // Only method 0x02 (username/password) is offered. Any other selection, including
                // 0xFF, becomes a ProxyAuthenticationException.
                await WriteAsync(stream, new byte[] { 0x05, 0x01, 0x02 }, HandshakeTimeoutMilliseconds, cancellationToken).ConfigureAwait(false);

                byte[] methodReply = new byte[2];
                await ReadExactlyAsync(stream, methodReply, 0, methodReply.Length, HandshakeTimeoutMilliseconds, cancellationToken).ConfigureAwait(false);
                if (methodReply[0] != 0x05)
                {
                    throw new ProxyProtocolException("پاسخ پراکسی SOCKS5 معتبر نیست.");
                }
                if (methodReply[1] != 0x02)
                {
                    throw new ProxyAuthenticationException("پراکسی احراز هویت نام کاربری و رمز را نپذیرفت.");
                }

                byte[] username = Encoding.UTF8.GetBytes(settings.Username ?? string.Empty);
                byte[] password = Encoding.UTF8.GetBytes(settings.Password ?? string.Empty);
                // The layout is VER, ULEN, UNAME, PLEN, PASSWD. For example, "ab" and "xyz" give 3
                // + 2 + 3 = 8 bytes: 01 02 'a' 'b' 03 'x' 'y' 'z'. The byte casts depend on
                // Validate's 255-byte limit.
                var authentication = new byte[3 + username.Length + password.Length];
                authentication[0] = 0x01;
                authentication[1] = (byte)username.Length;
                Buffer.BlockCopy(username, 0, authentication, 2, username.Length);
                authentication[2 + username.Length] = (byte)password.Length;
                Buffer.BlockCopy(password, 0, authentication, 3 + username.Length, password.Length);
                try
                {
                    await WriteAsync(stream, authentication, HandshakeTimeoutMilliseconds, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    // The credential byte copies are zeroed whether or not the write succeeds.
                    Array.Clear(authentication, 0, authentication.Length);
                    Array.Clear(username, 0, username.Length);
                    Array.Clear(password, 0, password.Length);
                }

                byte[] authenticationReply = new byte[2];
                await ReadExactlyAsync(stream, authenticationReply, 0, authenticationReply.Length, HandshakeTimeoutMilliseconds, cancellationToken).ConfigureAwait(false);
                // Sub-negotiation version 0x01 with status 0x00 is the only reply accepted as
                // success.
                if (authenticationReply[0] != 0x01 || authenticationReply[1] != 0x00)
                {
                    throw new ProxyAuthenticationException("نام کاربری یا رمز پراکسی رد شد.");
                }

                return client;
            }
            catch
            {
                // On any failure, including cancellation, the socket is closed, so callers get
                // either a fully authenticated client or an exception. On success the caller owns
                // the client.
                client.Close();
                throw;
            }
            finally
            {
                // Disposing the registration removes the callback, so a later cancellation no
                // longer closes a client that was returned.
                cancellationRegistration.Dispose();
            }
        }

        public static async Task<SocksReply> ReadReplyAsync(NetworkStream stream)
        {
            // The header has the same shape as a request, with the reply code in place of the
            // command.
            byte[] header = new byte[4];
            await ReadExactlyAsync(stream, header, 0, header.Length, HandshakeTimeoutMilliseconds).ConfigureAwait(false);
            if (header[0] != 0x05 || header[2] != 0x00)
            {
                throw new ProxyProtocolException("پاسخ CONNECT پراکسی معتبر نیست.");
            }

            byte[] addressAndPort = await ReadAddressAndPortAsync(stream, header[3]).ConfigureAwait(false);
            var raw = new byte[header.Length + addressAndPort.Length];
            Buffer.BlockCopy(header, 0, raw, 0, header.Length);
            Buffer.BlockCopy(addressAndPort, 0, raw, header.Length, addressAndPort.Length);
            return new SocksReply(header[1], raw);
        }

        public static byte[] CreateFailureReply(byte replyCode)
        {
            // The reply is 10 bytes: version, the code, reserved, an IPv4 address type, then an
            // empty bound address and port.
            return new byte[] { 0x05, replyCode, 0x00, 0x01, 0, 0, 0, 0, 0, 0 };
        }

        public static byte[] CreateDomainConnectRequest(string host, int port)
        {
            // Encoding.ASCII turns non-ASCII characters into '?', so the round-trip comparison
            // rejects any host that holds them. For example, "discord.com" with port 443 gives 7 +
            // 11 = 18 bytes, with length byte 11 and port bytes 0x01 0xBB.
            byte[] hostBytes = Encoding.ASCII.GetBytes(host);
            if (hostBytes.Length < 1 || hostBytes.Length > 255 || Encoding.ASCII.GetString(hostBytes) != host)
            {
                throw new ArgumentOutOfRangeException("host");
            }
            if (port < 1 || port > 65535)
            {
                throw new ArgumentOutOfRangeException("port");
            }

            var request = new byte[7 + hostBytes.Length];
            request[0] = 0x05;
            request[1] = 0x01;
            request[2] = 0x00;
            request[3] = 0x03;
            request[4] = (byte)hostBytes.Length;
            Buffer.BlockCopy(hostBytes, 0, request, 5, hostBytes.Length);
            request[request.Length - 2] = (byte)((port >> 8) & 0xFF);
            request[request.Length - 1] = (byte)(port & 0xFF);
            return request;
        }

        public static byte[] CreateConnectRequest(string host, int port)
        {
            if (port < 1 || port > 65535)
            {
                throw new ArgumentOutOfRangeException("port");
            }

            IPAddress ipAddress;
            // Host text that does not parse as an IP address is sent in domain form.
            if (!IPAddress.TryParse(host, out ipAddress))
            {
                return CreateDomainConnectRequest(host, port);
            }

            byte[] address = ipAddress.GetAddressBytes();
            byte atyp;
            if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
            {
                atyp = 0x01;
            }
            else if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
            {
                atyp = 0x04;
            }
            else
            {
                throw new ArgumentOutOfRangeException("host");
            }

            var request = new byte[6 + address.Length];
            request[0] = 0x05;
            request[1] = 0x01;
            request[2] = 0x00;
            request[3] = atyp;
            Buffer.BlockCopy(address, 0, request, 4, address.Length);
            request[request.Length - 2] = (byte)((port >> 8) & 0xFF);
            request[request.Length - 1] = (byte)(port & 0xFF);
            return request;
        }

        public static async Task WriteAsync(NetworkStream stream, byte[] data, int timeoutMilliseconds)
        {
            await WriteAsync(stream, data, timeoutMilliseconds, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// The token goes to both the write and the delay. If the delay wins while the write is
        /// still pending, cancellation throws first; otherwise a timeout is raised.
        /// </summary>
        public static async Task WriteAsync(NetworkStream stream, byte[] data, int timeoutMilliseconds, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Task writeTask = stream.WriteAsync(data, 0, data.Length, cancellationToken);
            Task completed = await Task.WhenAny(writeTask, Task.Delay(timeoutMilliseconds, cancellationToken)).ConfigureAwait(false);
            // The IsCompleted check covers a write that finished at the same moment as the delay,
            // so a completed write is not reported as a timeout.
            if (!ReferenceEquals(completed, writeTask) && !writeTask.IsCompleted)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ObserveFault(writeTask);
                throw new TimeoutException("زمان ارسال داده به پایان رسید.");
            }
            await writeTask.ConfigureAwait(false);
        }

        public static async Task ReadExactlyAsync(NetworkStream stream, byte[] buffer, int offset, int count, int timeoutMilliseconds)
        {
            await ReadExactlyAsync(stream, buffer, offset, count, timeoutMilliseconds, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// A single deadline covers the whole count and is recomputed on every pass. For example,
        /// with 15000 ms, if the first read returns 2 of 10 bytes after 4000 ms, the next wait is
        /// capped at about 11000 ms.
        /// </summary>
        public static async Task ReadExactlyAsync(NetworkStream stream, byte[] buffer, int offset, int count, int timeoutMilliseconds, CancellationToken cancellationToken)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            int remaining = count;
            while (remaining > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Rounding up gives a sub-millisecond remainder one more attempt instead of timing
                // out at 0.
                int millisecondsRemaining = (int)Math.Ceiling((deadline - DateTime.UtcNow).TotalMilliseconds);
                if (millisecondsRemaining <= 0)
                {
                    throw new TimeoutException("زمان دریافت داده به پایان رسید.");
                }

                var readTask = stream.ReadAsync(buffer, offset, remaining, cancellationToken);
                Task completed = await Task.WhenAny((Task)readTask, Task.Delay(millisecondsRemaining, cancellationToken)).ConfigureAwait(false);
                if (!ReferenceEquals(completed, readTask))
                {
                    // If the delay won but the read had also completed, the read's result is used
                    // rather than thrown away.
                    if (!readTask.IsCompleted)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        ObserveFault(readTask);
                        throw new TimeoutException("زمان دریافت داده به پایان رسید.");
                    }
                }
                int read = await readTask.ConfigureAwait(false);
                // A zero-byte read means the peer closed the connection before sending count
                // bytes.
                if (read == 0)
                {
                    throw new EndOfStreamException("اتصال زودتر از انتظار بسته شد.");
                }
                offset += read;
                remaining -= read;
            }
        }

        /// <summary>
        /// Returns the address bytes followed by the 2-byte port. For the domain form, the length
        /// byte stays at index 0 so the raw bytes match the wire layout; for example, length 11
        /// gives 1 + 11 + 2 = 14 bytes.
        /// </summary>
        private static async Task<byte[]> ReadAddressAndPortAsync(NetworkStream stream, byte addressType)
        {
            int ipLength;
            if (addressType == 0x01)
            {
                ipLength = 4;
            }
            else if (addressType == 0x04)
            {
                ipLength = 16;
            }
            else if (addressType == 0x03)
            {
                byte[] length = new byte[1];
                await ReadExactlyAsync(stream, length, 0, 1, HandshakeTimeoutMilliseconds).ConfigureAwait(false);
                if (length[0] == 0)
                {
                    throw new ProxyProtocolException("نام دامنه SOCKS5 خالی است.");
                }

                byte[] domainAndPort = new byte[1 + length[0] + 2];
                domainAndPort[0] = length[0];
                await ReadExactlyAsync(stream, domainAndPort, 1, domainAndPort.Length - 1, HandshakeTimeoutMilliseconds).ConfigureAwait(false);
                return domainAndPort;
            }
            else
            {
                // Any other address type throws, and the bridge answers such a failure with reply
                // code 8.
                throw new UnsupportedAddressTypeException("نوع آدرس SOCKS5 پشتیبانی نمی‌شود.");
            }

            byte[] addressAndPort = new byte[ipLength + 2];
            await ReadExactlyAsync(stream, addressAndPort, 0, addressAndPort.Length, HandshakeTimeoutMilliseconds).ConfigureAwait(false);
            return addressAndPort;
        }

        /// <summary>
        /// The continuation runs only when the task faults. Reading Exception marks the fault as
        /// observed, so an abandoned task does not raise TaskScheduler.UnobservedTaskException.
        /// </summary>
        private static void ObserveFault(Task task)
        {
            task.ContinueWith(
                delegate(Task completedTask)
                {
                    Exception ignored = completedTask.Exception;
                },
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }
}
