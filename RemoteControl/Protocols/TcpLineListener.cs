/*
 * Runs a TCP server on the loopback address. Each client sends text lines and gets one reply line
 * per command. Start launches a background accept loop that starts one task per client. Each
 * client task registers a ClientConnection in a shared list, sends a two-line greeting, then reads
 * lines until the client disconnects or the token is cancelled. SUBSCRIBE and UNSUBSCRIBE are
 * handled here and only flag the connection; every other line goes to the onLine callback, and its
 * return value is written back. BroadcastEventAsync pushes EVENT lines to flagged connections.
 * Stop ends the loop and closes every client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BroadcastPlayout.RemoteControl.Protocols
{
    /// <summary>
    /// Minimal TCP line listener (one command per line).
    /// </summary>
    public sealed class TcpLineListener
    {
        private readonly int _port;
        private readonly Func<string, string, Task<string>> _onLine; // (line, remote) -> response

        /// <summary>
        /// Non-null only between Start and Stop; the accept loop also stops once it is null.
        /// </summary>
        private TcpListener? _listener;
        private CancellationTokenSource? _cts;

        /// <summary>
        /// Holds per-client state, used both by that client's read task and by broadcasts running
        /// on other threads.
        /// </summary>
        private sealed class ClientConnection
        {
            public TcpClient Client { get; init; } = null!;
            public StreamWriter Writer { get; init; } = null!;
            /// <summary>
            /// Set by SUBSCRIBE and cleared by UNSUBSCRIBE; only connections with this set receive
            /// broadcasts.
            /// </summary>
            public bool Subscribed { get; set; } = false;

            // Command answers and broadcast events share this writer, so they are written one at
            // a time.
            private readonly SemaphoreSlim _writeLock = new(1, 1);

            public async Task WriteLineAsync(string line)
            {
                await _writeLock.WaitAsync();
                try { await Writer.WriteLineAsync(line); }
                finally { _writeLock.Release(); }
            }
        }

        /// <summary>
        /// Guarded by lock(_clients), because client tasks add and remove entries while Stop and
        /// BroadcastEventAsync read the list, each on its own thread.
        /// </summary>
        private readonly List<ClientConnection> _clients = new();

        public TcpLineListener(int port, Func<string, string, Task<string>> onLine)
        {
            _port = port;
            _onLine = onLine;
        }

        public void Start()
        {
            // Calling Start again while running does nothing, so the existing socket and port stay
            // in use.
            if (_listener != null) return;

            _cts = new CancellationTokenSource();
            // Commands are taken without authentication, so only clients on this machine may
            // connect.
            _listener = new TcpListener(IPAddress.Loopback, _port);
            _listener.Start();

            // Not awaited: the loop runs until the token is cancelled or _listener becomes null.
            _ = Task.Run(() => AcceptLoop(_cts.Token));
        }

        /// <summary>
        /// Sends the farewell line while sockets are still open, then cancels and stops listening,
        /// which makes the pending accept throw. It then closes every client, which ends each
        /// client's read loop.
        /// </summary>
        public void Stop()
        {
            // Notify all clients and close their connections
            lock (_clients)
            {
                foreach (var c in _clients.ToList())
                {
                    try
                    {
                        c.Writer.WriteLine("Remote control disabled - disconnecting");
                    }
                    catch { }
                }
            }

            try { _cts?.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }
            _listener = null;
            _cts = null;

            lock (_clients)
            {
                foreach (var c in _clients.ToList())
                {
                    try { c.Client.Close(); } catch { }
                }
                _clients.Clear();
            }
        }

        private async Task AcceptLoop(CancellationToken cancel)
        {
            while (!cancel.IsCancellationRequested && _listener != null)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                    // Each client gets its own task, so a slow client never blocks new
                    // connections.
                    _ = Task.Run(async () => await HandleClient(client, cancel));
                }
                catch when (cancel.IsCancellationRequested)
                {
                    // A failure after cancellation is expected from Stop and ends the loop; any
                    // other failure is skipped and accepting resumes.
                    break;
                }
                catch
                {
                    // transient error - continue accepting
                }
            }
        }

        private async Task HandleClient(TcpClient client, CancellationToken cancel)
        {
            ClientConnection? connection = null;

            try
            {
                var stream = client.GetStream();
                // ASCII is used in both directions, so non-ASCII bytes are read as '?'.
                var reader = new StreamReader(stream, Encoding.ASCII);
                // AutoFlush sends each line to the client as soon as it is written.
                var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true };

                connection = new ClientConnection { Client = client, Writer = writer, Subscribed = false };

                // The connection is listed before the greeting so that Stop can reach a client
                // that has not sent anything yet.
                lock (_clients)
                {
                    _clients.Add(connection);
                }

                var remote = client.Client.RemoteEndPoint?.ToString() ?? "unknown";

                // Written straight to the writer, outside the connection lock; the connection is
                // not subscribed yet, so no broadcast can write at the same time.
                await writer.WriteLineAsync("BelteLin Remote API v1");
                await writer.WriteLineAsync("Commands: PLAY <CLIPID> | STOP | STOPALL | PAUSE | RESUME | NEXT | PREVIOUS | PLAYLIST GO | PLAYLIST NEXT | PLAYLIST PREVIOUS | STATUS | SUBSCRIBE | UNSUBSCRIBE | PING");

                while (!cancel.IsCancellationRequested && client.Connected)
                {
                    var line = await reader.ReadLineAsync();
                    // A null line means the client closed its side.
                    if (line == null) break;

                    var trimmed = line.Trim();
                    // The line is trimmed and compared without case, so " subscribe " also works;
                    // these two commands never reach _onLine.
                    if (trimmed.Equals("SUBSCRIBE", StringComparison.OrdinalIgnoreCase))
                    {
                        connection.Subscribed = true;
                        await connection.WriteLineAsync("OK SUBSCRIBED");

                        // Send immediate present-state snapshot.
                        try
                        {
                            // Reuses the command callback to get the current state, so a reply "OK
                            // x" is sent as "EVENT STATE x". Any failure here is swallowed and the
                            // subscription stays active.
                            var snapshot = await _onLine("STATUS", remote);
                            if (!string.IsNullOrWhiteSpace(snapshot))
                            {
                                // Strip leading OK for clean EVENT.
                                var payload = snapshot.Trim();
                                if (payload.StartsWith("OK ", StringComparison.OrdinalIgnoreCase))
                                    payload = payload.Substring(3);
                                await connection.WriteLineAsync("EVENT STATE " + payload);
                            }
                        }
                        catch { }

                        continue;
                    }

                    if (trimmed.Equals("UNSUBSCRIBE", StringComparison.OrdinalIgnoreCase))
                    {
                        connection.Subscribed = false;
                        await connection.WriteLineAsync("OK UNSUBSCRIBED");
                        continue;
                    }

                    // Passes the untrimmed line on; the reply, OK or ERR, goes back through the
                    // write lock.
                    var resp = await _onLine(line, remote);
                    await connection.WriteLineAsync(resp);
                }
            }
            catch
            {
                // ignore
            }
            finally
            {
                // Still runs after Stop has cleared the list; Remove then simply finds nothing.
                if (connection != null)
                {
                    lock (_clients)
                    {
                        _clients.Remove(connection);
                    }
                }
                try { client.Close(); } catch { }
            }
        }

        /// <summary>
        /// Copies the subscribers under the lock, since await is not allowed inside a lock block.
        /// It then writes to each one in turn through its own write lock. If one client fails, the
        /// rest still receive the event.
        /// </summary>
        public async Task BroadcastEventAsync(string message)
        {
            List<ClientConnection> subscribers;
            lock (_clients)
            {
                subscribers = _clients.Where(c => c.Subscribed).ToList();
            }

            foreach (var c in subscribers)
            {
                try
                {
                    await c.WriteLineAsync($"EVENT {message}");
                }
                catch
                {
                    // ignore per-client send errors
                }
            }
        }
    }
}
