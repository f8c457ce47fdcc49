// Stand-in for the game server and backend web API: one loopback listener that takes the game's
// WebSocket connection and answers its web API posts. It plays no game; the host or a test speaks
// for the server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs
{
    public class GameServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private readonly List<string> received = new List<string>();
        private readonly List<(string Path, string Body, string Authorization, string AppVersion)> posts = new List<(string, string, string, string)>();
        private WebSocket socket;

        public event Action<string> MessageReceived;

        private int connections;
        /// <summary>How many times the game has connected.</summary>
        public int Connections => connections;

        /// <summary>Texts the game sent over the WebSocket, newest last (a copy).</summary>
        public IReadOnlyList<string> Received
        {
            get { lock (received) return received.ToArray(); }
        }

        /// <summary>Each POST to the web API: path, body, Authorization and X-App-Version headers (a copy).</summary>
        public IReadOnlyList<(string Path, string Body, string Authorization, string AppVersion)> Posts
        {
            get { lock (posts) return posts.ToArray(); }
        }

        public bool Connected
        {
            get { WebSocket ws = socket; return ws != null && ws.State == WebSocketState.Open; }
        }

        /// <summary>Listens on loopback at the port of hostUrl (such as "ws://127.0.0.1:8765/").</summary>
        public static GameServer Start(string hostUrl)
        {
            GameServer server = new GameServer();
            server.listener.Prefixes.Add("http://127.0.0.1:" + new Uri(hostUrl).Port + "/");
            server.listener.Start();
            _ = Task.Run(server.AcceptLoop);
            return server;
        }

        public void Send(string json)
        {
            WebSocket ws = socket;
            if (ws == null)
            {
                throw new InvalidOperationException("The game is not connected");
            }
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            sendLock.Wait();
            try
            {
                ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            }
            finally
            {
                sendLock.Release();
            }
        }

        /// <summary>Cuts the connection; the game's socket ends up Aborted (or Closed).</summary>
        public void Drop()
        {
            WebSocket ws = Interlocked.Exchange(ref socket, null);
            if (ws != null)
            {
                ws.Abort();
                ws.Dispose();
            }
        }

        public void Stop()
        {
            Drop();
            try
            {
                listener.Stop();
                listener.Close();
            }
            catch (Exception)
            {
            }
        }

        private async Task AcceptLoop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private async Task Handle(HttpListenerContext context)
        {
            try
            {
                if (context.Request.IsWebSocketRequest)
                {
                    HttpListenerWebSocketContext wsContext = await context.AcceptWebSocketAsync(null).ConfigureAwait(false);
                    socket = wsContext.WebSocket;
                    Interlocked.Increment(ref connections);
                    await ReceiveLoop(wsContext.WebSocket).ConfigureAwait(false);
                }
                else
                {
                    await Answer(context).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // A dropped or broken connection just ends here.
            }
        }

        private async Task ReceiveLoop(WebSocket ws)
        {
            byte[] buffer = new byte[8192];
            MemoryStream message = new MemoryStream();
            while (ws.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // The game closed: answer its close frame so its socket ends Closed.
                    await sendLock.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
                    }
                    finally
                    {
                        sendLock.Release();
                    }
                    Interlocked.CompareExchange(ref socket, null, ws);
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    message.SetLength(0);
                    lock (received)
                    {
                        received.Add(text);
                    }
                    try
                    {
                        MessageReceived?.Invoke(text);
                    }
                    catch (Exception e)
                    {
                        // A listener's fault must not end the connection.
                        Console.Error.WriteLine("MessageReceived handler failed: " + e.Message);
                    }
                }
            }
        }

        private async Task Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = await reader.ReadToEndAsync().ConfigureAwait(false);
            }
            string authorization = request.Headers["Authorization"];
            if (request.HttpMethod == "POST")
            {
                lock (posts)
                {
                    posts.Add((request.Url.AbsolutePath, body, authorization, request.Headers["X-App-Version"]));
                }
            }

            bool noToken = authorization != null && authorization.Trim() == "Bearer";
            byte[] answer = Encoding.UTF8.GetBytes(noToken ? "{\"Error\":[\"Unauthorized: no token\"]}" : "{}");
            context.Response.StatusCode = noToken ? 401 : 200;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = answer.Length;
            await context.Response.OutputStream.WriteAsync(answer, 0, answer.Length).ConfigureAwait(false);
            context.Response.Close();
        }
    }
}
