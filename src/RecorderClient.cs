/*
 * Streams a recording over one WebSocket. ConnectAsync queues the start message, and a background
 * loop sends each queued entry as one text or binary message, in queue order. SendFrame and
 * SendChat only enqueue while the client is open. DisposeAsync queues an end message, completes
 * the queue, waits for the loop, then closes the socket.
 */
using System.Net.WebSockets;
using System.Text.Json;

namespace RemoteAgent;

/// <summary>
/// WebSocket que leva a gravação ao backend (mensagens start/frame/chat/end).
/// </summary>
sealed class RecorderClient : IAsyncDisposable
{
    readonly ClientWebSocket _ws = new();
    /// <summary>
    /// Read by callers and cleared by the sender loop on another thread; it gates Enqueue.
    /// </summary>
    volatile bool _open;
    readonly System.Threading.Channels.Channel<(bool Text, byte[] Data)> _queue;
    Task? _sender;

    public RecorderClient()
    {
        // SingleReader fits the one sender loop.
        _queue = System.Threading.Channels.Channel.CreateUnbounded<(bool, byte[])>(
            new System.Threading.Channels.UnboundedChannelOptions { SingleReader = true });
    }

    public async Task ConnectAsync(string url, object startMessage)
    {
        await _ws.ConnectAsync(new Uri(url), CancellationToken.None);
        // The start message is queued before _open lets Enqueue take frames and chats, so it goes
        // out before any of them.
        _queue.Writer.TryWrite((true, JsonSerializer.SerializeToUtf8Bytes(startMessage)));
        _open = true;
        _sender = Task.Run(SenderLoopAsync);
    }

    public bool IsOpen => _open;

    public void SendFrame(byte[] frame)
    {
        Enqueue(false, frame);
    }

    public void SendChat(string from, string text)
    {
        Enqueue(true, JsonSerializer.SerializeToUtf8Bytes(new { type = "chat", from, text }));
    }

    void Enqueue(bool text, byte[] data)
    {
        if (_open) _queue.Writer.TryWrite((text, data));
    }

    async Task SenderLoopAsync()
    {
        try
        {
            await foreach (var (text, data) in _queue.Reader.ReadAllAsync())
            {
                // A send failure leaves the loop and clears _open, so later frames are dropped.
                await _ws.SendAsync(data, text ? WebSocketMessageType.Text : WebSocketMessageType.Binary,
                    true, CancellationToken.None);
            }
        }
        catch { _open = false; }
    }

    public async ValueTask DisposeAsync()
    {
        if (_open)
        {
            try
            {
                // Queued while _open is still true; clearing it next keeps frames from following
                // the end message.
                Enqueue(true, JsonSerializer.SerializeToUtf8Bytes(new { type = "end" }));
                _open = false;
                _queue.Writer.TryComplete();
                // Waiting lets every queued message go out before the close.
                if (_sender is not null) await _sender;
                if (_ws.State == WebSocketState.Open)
                    await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "end", CancellationToken.None);
            }
            catch { }
        }
        _ws.Dispose();
    }
}
