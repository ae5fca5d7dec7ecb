// Stand-in for vtortola.WebSockets (with its Rfc6455 standard), written from the app's calls, not
// from the library: a small working WebSocket server on System.Net.WebSockets. WebSocketListener
// listens with a TcpListener, reads the HTTP upgrade request, answers "101 Switching Protocols"
// with the Sec-WebSocket-Accept hash and hands out the connection as a WebSocket whose
// WriteString sends one text message. A request that is not a WebSocket upgrade is answered 400
// and closed; the accept loop goes on. Incoming frames are read and dropped so that pings and the
// closing handshake are answered.
// Differences from the real package: WebSocketFactoryRfc6455 is declared in vtortola.WebSockets
// (the app names it there); WriteString is an instance method, not an extension method.
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace vtortola.WebSockets
{
    /// <summary>Only marks which standard the listener speaks; RFC 6455 is the only one here.</summary>
    public class WebSocketFactoryRfc6455
    {
    }

    public class WebSocketFactoryCollection
    {
        public void RegisterStandard(WebSocketFactoryRfc6455 factory)
        {
            if (factory == null) throw new ArgumentNullException(nameof(factory));
        }
    }

    public class WebSocketListener
    {
        readonly IPEndPoint endpoint;
        readonly TcpListener tcpListener;
        Exception startError;

        public WebSocketListener(IPEndPoint endpoint)
        {
            this.endpoint = endpoint;
            tcpListener = new TcpListener(endpoint);
        }

        public WebSocketFactoryCollection Standards { get; } = new WebSocketFactoryCollection();

        // A failure to listen (e.g. port in use) ends up in the returned task, as with an async
        // method, and is logged.
        public Task StartAsync()
        {
            try
            {
                tcpListener.Start();
                Console.WriteLine("[websocket] listening on " + endpoint);
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                startError = e;
                Console.WriteLine("[websocket] cannot listen on " + endpoint + ": " + e.Message);
                return Task.FromException(e);
            }
        }

        public async Task<WebSocket> AcceptWebSocketAsync(CancellationToken token)
        {
            // A listener that could not start never yields a client (instead of failing at once,
            // which would make the callers' accept loops spin).
            if (startError != null)
                await Task.Delay(Timeout.Infinite, token).ConfigureAwait(false);
            while (true)
            {
                var client = await tcpListener.AcceptTcpClientAsync(token).ConfigureAwait(false);
                try
                {
                    var socket = await Rfc6455.Handshake.RunAsync(client.GetStream(), token).ConfigureAwait(false);
                    if (socket != null)
                    {
                        Console.WriteLine("[websocket] client connected from " + client.Client.RemoteEndPoint);
                        return new WebSocket(client, socket);
                    }
                }
                catch (Exception e)
                {
                    client.Dispose();
                    if (token.IsCancellationRequested) throw;
                    Console.WriteLine("[websocket] handshake failed: " + e.Message);
                    continue;
                }
                client.Dispose();
            }
        }
    }

    public class WebSocket
    {
        readonly TcpClient client;
        readonly System.Net.WebSockets.WebSocket socket;
        readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);

        internal WebSocket(TcpClient client, System.Net.WebSockets.WebSocket socket)
        {
            this.client = client;
            this.socket = socket;
            Task.Run(DrainAsync);
        }

        /// <summary>Sends the string as one text message; throws when the connection is gone.</summary>
        public void WriteString(string data)
        {
            var bytes = Encoding.UTF8.GetBytes(data ?? "");
            sending.Wait();
            try
            {
                socket.SendAsync(new ArraySegment<byte>(bytes), System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            }
            finally
            {
                sending.Release();
            }
        }

        // Reads and drops whatever the client sends, answers its close frame and then releases
        // the connection.
        async Task DrainAsync()
        {
            var buffer = new byte[4096];
            try
            {
                while (socket.State == System.Net.WebSockets.WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                    {
                        await sending.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            await socket.CloseOutputAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
                        }
                        finally
                        {
                            sending.Release();
                        }
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            socket.Dispose();
            client.Dispose();
        }
    }
}

namespace vtortola.WebSockets.Rfc6455
{
    /// <summary>The server side of the RFC 6455 opening handshake.</summary>
    static class Handshake
    {
        const string Guid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        // Returns the WebSocket, or null when the request was answered with an error status.
        internal static async Task<System.Net.WebSockets.WebSocket> RunAsync(NetworkStream stream, CancellationToken token)
        {
            var request = await ReadHeadAsync(stream, token).ConfigureAwait(false);
            if (request == null)
                return null;

            var lines = request.Split("\r\n");
            string upgrade = null, connection = null, key = null;
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon <= 0) continue;
                var value = lines[i].Substring(colon + 1).Trim();
                switch (lines[i].Substring(0, colon).Trim().ToLowerInvariant())
                {
                    case "upgrade": upgrade = value; break;
                    case "connection": connection = value; break;
                    case "sec-websocket-key": key = value; break;
                }
            }

            bool isUpgrade = lines[0].StartsWith("GET ", StringComparison.Ordinal)
                && upgrade != null && upgrade.IndexOf("websocket", StringComparison.OrdinalIgnoreCase) >= 0
                && connection != null && connection.IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) >= 0
                && !string.IsNullOrEmpty(key);
            if (!isUpgrade)
            {
                await WriteAsync(stream, "HTTP/1.1 400 Bad Request\r\nConnection: close\r\nContent-Length: 0\r\n\r\n", token).ConfigureAwait(false);
                Console.WriteLine("[websocket] not an upgrade request, answered 400: " + lines[0]);
                return null;
            }

            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + Guid)));
            await WriteAsync(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n", token).ConfigureAwait(false);
            return System.Net.WebSockets.WebSocket.CreateFromStream(stream, isServer: true, subProtocol: null, keepAliveInterval: TimeSpan.FromSeconds(30));
        }

        // Reads up to the blank line that ends the request head, one byte at a time so that
        // nothing after it is consumed. Null if the client closed first.
        static async Task<string> ReadHeadAsync(NetworkStream stream, CancellationToken token)
        {
            var head = new StringBuilder();
            var one = new byte[1];
            while (true)
            {
                if (await stream.ReadAsync(one, token).ConfigureAwait(false) == 0)
                    return null;
                head.Append((char)one[0]);
                if (head.Length >= 4 && head[head.Length - 1] == '\n' && head.ToString(head.Length - 4, 4) == "\r\n\r\n")
                    return head.ToString(0, head.Length - 4);
            }
        }

        static Task WriteAsync(NetworkStream stream, string text, CancellationToken token)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            return stream.WriteAsync(bytes, 0, bytes.Length, token);
        }
    }
}
