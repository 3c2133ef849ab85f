/*
 * Keeps the local and upstream sockets of one proxied connection so that either thread can close
 * both. A lock orders SetRemote against Close, so an upstream socket that arrives after Close is
 * closed at once instead of being stored and left open.
 */
using System.Net.Sockets;

namespace DiscordProxyLauncher
{
    internal sealed class ConnectionContext
    {
        private readonly object _sync = new object();
        private TcpClient _remote;
        private bool _closed;

        public ConnectionContext(TcpClient local)
        {
            Local = local;
        }

        public TcpClient Local { get; private set; }

        /// <summary>
        /// Close can run first, from the bridge's Stop or from cleanup. In that case the late
        /// upstream socket is closed here and never kept.
        /// </summary>
        public void SetRemote(TcpClient remote)
        {
            lock (_sync)
            {
                if (_closed)
                {
                    try
                    {
                        remote.Close();
                    }
                    catch
                    {
                    }
                    return;
                }

                _remote = remote;
            }
        }

        public void Close()
        {
            lock (_sync)
            {
                // This is set inside the lock, so a SetRemote that waits on the lock sees it
                // afterwards and rejects its socket.
                _closed = true;
                try
                {
                    Local.Close();
                }
                catch
                {
                }

                if (_remote != null)
                {
                    try
                    {
                        _remote.Close();
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
