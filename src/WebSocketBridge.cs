/*
 * Relays raw bytes between local TCP clients on the loopback interface and a secure WebSocket
 * server on a remote host. Start opens the listener and runs an accept loop in the background, and
 * each accepted connection gets its own handler. That handler tries a fixed list of WebSocket
 * addresses in order, then pumps data both ways until either side ends. Start creates one
 * CancellationTokenSource that the accept loop and every session share, so Stop can cancel them
 * all at once.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace ZenteLin.Client
{
    public class WebSocketBridge
    {
        private readonly int port;
        private readonly string remoteHost;
        private readonly Action<string> log;
        private TcpListener listener;
        /// <summary>
        /// Created by Start, and its token flows into AcceptLoop and into each session handler.
        /// </summary>
        private CancellationTokenSource cts;
        public bool IsActive { get; private set; }

        public WebSocketBridge(int port, string remoteHost, Action<string> log)
        {
            this.port = port;
            this.remoteHost = remoteHost;
            this.log = log;
        }

        public void Start()
        {
            try
            {
                this.listener = new TcpListener(IPAddress.Loopback, port);
                this.listener.Start();
                this.cts = new CancellationTokenSource();
                this.IsActive = true;
                log(string.Format("WebSocketBridge listening on 127.0.0.1:{0} -> wss://ws.{1}/", port, remoteHost));
                // The accept loop runs on its own task without being awaited, so Start returns as
                // soon as the listener is bound.
                Task.Run(() => AcceptLoop(cts.Token));
            }
            catch (SocketException ex)
            {
                // An occupied port makes listener.Start throw, so IsActive stays false and no
                // accept loop is started.
                log(string.Format("Port {0} already in use ({1}). Direct local server mode assumed.", port, ex.Message));
                this.IsActive = false;
            }
            catch (Exception ex)
            {
                log(string.Format("WebSocketBridge Start exception: {0}", ex.Message));
                this.IsActive = false;
            }
        }

        public void Stop()
        {
            try
            {
                if (cts != null) cts.Cancel();
                // Stopping the listener makes the pending AcceptTcpClientAsync fail, which ends
                // AcceptLoop through either the ObjectDisposedException catch or the
                // cancelled-token branch.
                if (listener != null) listener.Stop();
                IsActive = false;
                log("WebSocketBridge stopped.");
            }
            catch { }
        }

        private async Task AcceptLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    TcpClient tcpClient = await listener.AcceptTcpClientAsync();
                    log("Accepted local Flash TCP connection on port " + port);
                    // Each client is handled on its own task and is not awaited, so the loop can
                    // accept the next connection at once.
                    _ = Task.Run(() => HandleClientAsync(tcpClient, token), token);
                }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex)
                {
                    if (!token.IsCancellationRequested)
                    {
                        log("AcceptLoop error: " + ex.Message);
                        // Waits half a second before accepting again, so a failure that keeps
                        // repeating does not spin the loop.
                        await Task.Delay(500);
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        private async Task HandleClientAsync(TcpClient tcpClient, CancellationToken token)
        {
            tcpClient.NoDelay = true;
            NetworkStream netStream = tcpClient.GetStream();
            ClientWebSocket ws = null;

            // Connection paths to try on the upstream web server
            string[] paths = new string[]
            {
                string.Format("wss://ws.{0}/", remoteHost),
                string.Format("wss://{0}/game-ws", remoteHost),
                string.Format("wss://{0}/", remoteHost)
            };

            // The addresses are tried in order and the first one that opens is kept. Each attempt
            // has its own 5-second timeout, which does not depend on the bridge token.
            foreach (string uriStr in paths)
            {
                try
                {
                    ws = new ClientWebSocket();
                    ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
                    log("Connecting WebSocket to " + uriStr);

                    using (CancellationTokenSource connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                    {
                        await ws.ConnectAsync(new Uri(uriStr), connectCts.Token);
                    }

                    if (ws.State == WebSocketState.Open)
                    {
                        log("WebSocket connected successfully to " + uriStr);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    log(string.Format("Failed connecting to {0}: {1}", uriStr, ex.Message));
                    // The failed socket is disposed and nulled, so if every address fails, the
                    // check below finds no connection and closes the TCP client.
                    if (ws != null) { ws.Dispose(); ws = null; }
                }
            }

            if (ws == null || ws.State != WebSocketState.Open)
            {
                log("ERROR: Could not establish WebSocket bridge connection to server.");
                try { tcpClient.Close(); } catch { }
                return;
            }

            using (ws)
            using (tcpClient)
            {
                // Two-way relay loops
                CancellationTokenSource combinedCts = CancellationTokenSource.CreateLinkedTokenSource(token);

                // Whichever pump ends first cancels combinedCts in its finally block, which breaks
                // the other pump out of its pending read or receive. The token is also linked to
                // the bridge token, so Stop ends both pumps.
                Task tcpToWs = Task.Run(async () => // Flash -> WebSocket
                {
                    try
                    {
                        byte[] buf = new byte[8192];
                        while (!combinedCts.Token.IsCancellationRequested)
                        {
                            int n = await netStream.ReadAsync(buf, 0, buf.Length, combinedCts.Token);
                            // A read of zero bytes means the local client closed its side.
                            if (n <= 0) break;
                            // Each TCP read becomes one complete binary message, so 20,000 bytes
                            // may go out as 8192, 8192 and 3616, depending on how the reads fall.
                            await ws.SendAsync(new ArraySegment<byte>(buf, 0, n), WebSocketMessageType.Binary, true, combinedCts.Token);
                        }
                    }
                    catch { }
                    finally { combinedCts.Cancel(); }
                });

                Task wsToTcp = Task.Run(async () => // WebSocket -> Flash
                {
                    try
                    {
                        byte[] buf = new byte[8192];
                        while (!combinedCts.Token.IsCancellationRequested && ws.State == WebSocketState.Open)
                        {
                            // A message longer than 8192 bytes arrives over several receives, and
                            // each piece is written as it comes, so message boundaries are lost on
                            // the TCP side.
                            WebSocketReceiveResult result = await ws.ReceiveAsync(new ArraySegment<byte>(buf), combinedCts.Token);
                            if (result.MessageType == WebSocketMessageType.Close) break;
                            if (result.Count > 0)
                            {
                                await netStream.WriteAsync(buf, 0, result.Count, combinedCts.Token);
                                await netStream.FlushAsync(combinedCts.Token);
                            }
                        }
                    }
                    catch { }
                    finally { combinedCts.Cancel(); }
                });

                // Returns once either direction finishes, after which the using blocks dispose the
                // WebSocket and the TCP client.
                await Task.WhenAny(tcpToWs, wsToTcp);
                log("Session stream ended. Closing connection.");
            }
        }
    }
}
