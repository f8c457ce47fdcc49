/*
 * Every outgoing frame, including the close frames from Disconnect and from the receive loop, goes
 * through the single sendChain task. That task is guarded by sendLock because sends come both from
 * the caller's thread and from the thread-pool receive loop. Errors never escape to callers: a
 * failed connect, a failed send and the end of receiving each only write a Debug log.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// The game's WebSocket client. Connect opens the socket and starts a background loop that puts
/// each whole text message into receiveQueue; ServerCommunication drains that queue on the main
/// thread. Sends are chained so that frames go out one message at a time, in call order.
/// </summary>
public class WsClient
{
    /// <summary>
    /// The queue is concurrent because the receive loop fills it from a thread-pool thread while
    /// another thread drains it.
    /// </summary>
    public ConcurrentQueue<string> receiveQueue = new ConcurrentQueue<string>();

    private readonly Uri serverUri;
    private readonly ClientWebSocket socket = new ClientWebSocket();
    private readonly CancellationTokenSource cancel = new CancellationTokenSource();
    private readonly object sendLock = new object();
    private Task sendChain = Task.CompletedTask;

    public WsClient(string url)
    {
        serverUri = new Uri(url);
    }

    public async Task Connect()
    {
        try
        {
            // Passing cancel.Token lets Disconnect's Cancel end a connect that is still in
            // progress.
            Task connecting = socket.ConnectAsync(serverUri, cancel.Token);
            // The continuation completes even if the connect fails or is cancelled, so sends
            // queued behind it still run and end in a logged warning rather than an unobserved
            // fault.
            lock (sendLock)
            {
                // Messages sent while still connecting go out once the socket is open.
                sendChain = connecting.ContinueWith(_ => { }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            }
            await connecting;
            Debug.Log("Connected to " + serverUri);
            // The receive loop starts only after a successful connect; its task is discarded, so
            // its end shows only through its log lines.
            _ = Task.Run(ReceiveLoop);
        }
        catch (Exception e)
        {
            Debug.LogError("Could not connect to " + serverUri + ": " + e.Message);
        }
    }

    public void Send(string message)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(message);
        // Returns at once; the frame goes out after every earlier send has finished, and a failure
        // only logs a warning.
        Enqueue(() => socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancel.Token));
    }

    public void Disconnect()
    {
        try
        {
            if (socket.State == WebSocketState.Open)
            {
                // Queued behind any pending sends; the receive loop then takes the server's reply.
                Enqueue(() => socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Client disconnected", CancellationToken.None));
            }
            else if (socket.State != WebSocketState.Closed)
            {
                // In the other unfinished states, cancelling ends a pending connect or receive,
                // and Abort drops the socket with no close handshake.
                cancel.Cancel();
                socket.Abort();
            }
        }
        catch (Exception)
        {
        }
    }

    public WebSocketState GetConnectionState()
    {
        return socket.State;
    }

    /// <summary>
    /// Chains the send after the current tail. Unwrap makes the returned task finish when the send
    /// itself finishes, not when the async lambda first yields. Because the lambda catches every
    /// exception, the chain never faults and later sends always run.
    /// </summary>
    private Task Enqueue(Func<Task> send)
    {
        lock (sendLock)
        {
            sendChain = sendChain.ContinueWith(async _ =>
            {
                try
                {
                    await send().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("Not sent (" + socket.State + "): " + e.Message);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
            return sendChain;
        }
    }

    private async Task ReceiveLoop()
    {
        byte[] buffer = new byte[8192];
        MemoryStream message = new MemoryStream();
        try
        {
            // CloseSent keeps the loop reading after Disconnect's close frame, so the server's
            // answering close is still received.
            while (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseSent)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // CloseReceived means the server started the close. The answer goes through
                    // the send chain and is awaited, so the socket reaches Closed before the loop
                    // ends.
                    if (socket.State == WebSocketState.CloseReceived)
                    {
                        await Enqueue(() => socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None)).ConfigureAwait(false);
                    }
                    break;
                }
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        // GetBuffer avoids a copy; only the first Length bytes are valid, since
                        // the stream's capacity can be larger.
                        receiveQueue.Enqueue(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    }
                    // The stream is reset for the next message; a binary message is assembled the
                    // same way but never queued.
                    message.SetLength(0);
                }
            }
        }
        catch (Exception e)
        {
            Debug.Log("Connection ended: " + e.Message);
        }
        Debug.Log("Connection " + socket.State);
    }
}
