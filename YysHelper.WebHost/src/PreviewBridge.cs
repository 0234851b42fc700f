/*
 * Shares one video session per device among the WebSocket viewers of the stream. Each viewer gets
 * its own unbounded queue, which the session's packet events fill through Broadcast. A per-viewer
 * sender task drains the queue onto the socket. _gate guards the session, its serial and the
 * viewer list. _startGate serialises startup, so concurrent first viewers create only one session.
 * When the session ends, every queue is completed. The last viewer of the current session to leave
 * disposes it.
 */
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Threading.Channels;

namespace YysHelper.WebHost;

/// <summary>
/// /stream 一侧：首个观看者为当前设备启动 ScrcpyVideoSession，其余观看者共享；
/// 每个观看者先收到编码 id，再收到最近的会话包与 config 包，之后是全部媒体包；最后一个观看者离开时释放会话。
/// </summary>
public sealed class PreviewBridge(string adbPath, Func<string?> serialProvider, string jarPath,
    int maxSize, int maxFps, int bitRate, string? gamePackage)
{
    /// <summary>
    /// Guards _session, _sessionSerial and _viewers, and is held while writing to viewer queues.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Async-friendly mutex, because session startup awaits and cannot run under lock.
    /// </summary>
    private readonly SemaphoreSlim _startGate = new(1, 1);
    /// <summary>
    /// One queue per attached socket; Broadcast writes to all of them.
    /// </summary>
    private readonly List<Channel<byte[]>> _viewers = new();
    private ScrcpyVideoSession? _session;
    private string? _sessionSerial;

    public event Action<string>? Log;

    public ScrcpyVideoSession? CurrentSession { get { lock (_gate) return _session; } }

    public async Task AttachAsync(WebSocket ws, CancellationToken ct)
    {
        var serial = serialProvider();
        if (string.IsNullOrWhiteSpace(serial))
        {
            Log?.Invoke("预览：设备未连接，关闭视频连接");
            await CloseAsync(ws, "设备未连接").ConfigureAwait(false);
            return;
        }

        ScrcpyVideoSession session;
        try { session = await EnsureSessionAsync(serial, ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            Log?.Invoke("预览：" + ex.Message);
            await CloseAsync(ws, "视频会话启动失败").ConfigureAwait(false);
            return;
        }

        // Unbounded, so a slow socket never blocks the broadcaster; its only reader is this
        // viewer's sender task.
        var queue = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
        lock (_gate)
        {
            // Written under _gate so no broadcast packet can reach this queue ahead of the codec
            // id, session packet and config.
            if (session.LastCodecId is { } codec) queue.Writer.TryWrite(codec);
            if (session.LastSessionPacket is { } sessionPacket) queue.Writer.TryWrite(sessionPacket);
            if (session.LastConfigPayload is { } config)
            {
                var header = new byte[12];
                // 12-byte header: an 8-byte big-endian word with bit 62 set, then the config
                // length as 4 big-endian bytes, followed by the stored config payload.
                BinaryPrimitives.WriteUInt64BigEndian(header, 1UL << 62);
                BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(8), (uint)config.Length);
                queue.Writer.TryWrite([.. header, .. config]);
            }
            _viewers.Add(queue);
        }
        // Fire-and-forget, so the new viewer soon gets a frame it can start decoding from.
        _ = session.RequestKeyframeAsync(CancellationToken.None);

        // Drains the queue to the socket until the queue is completed, either by EndViewers or by
        // the cleanup below.
        var sender = Task.Run(async () =>
        {
            await foreach (var message in queue.Reader.ReadAllAsync(CancellationToken.None).ConfigureAwait(false))
                await ws.SendAsync(message, WebSocketMessageType.Binary, true, ct).ConfigureAwait(false);
            // 视频流结束：关闭连接，页面随后重连。
            if (ws.State == WebSocketState.Open)
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "视频流已结束", CancellationToken.None).ConfigureAwait(false);
        }, CancellationToken.None);
        try
        {
            var buffer = new byte[256];
            // The receive loop only watches for the peer closing; incoming bytes are discarded. It
            // also stops once the sender has finished.
            while (ws.State == WebSocketState.Open && !sender.IsCompleted)
            {
                var result = await ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) break;
            }
        }
        catch { }
        finally
        {
            bool last;
            lock (_gate)
            {
                _viewers.Remove(queue);
                // Dispose only if no viewers remain and this is still the current session. A
                // session already replaced in EnsureSessionAsync has been disposed there.
                last = _viewers.Count == 0 && ReferenceEquals(_session, session);
                if (last) { _session = null; _sessionSerial = null; }
            }
            // Completing the queue lets the sender loop end so it can be awaited.
            queue.Writer.TryComplete();
            // Send errors, such as a socket already aborted, are ignored here.
            try { await sender.ConfigureAwait(false); } catch { }
            // Disposed after _session was cleared under the lock, so a viewer arriving now starts
            // a fresh session.
            if (last) await session.DisposeAsync().ConfigureAwait(false);
            await CloseAsync(ws, "").ConfigureAwait(false);
        }
    }

    private async Task<ScrcpyVideoSession> EnsureSessionAsync(string serial, CancellationToken ct)
    {
        await _startGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            lock (_gate)
            {
                // Reuse only a running session for the same serial; a stopped one or a device
                // change gets a new session.
                if (_session is { IsRunning: true } running && _sessionSerial == serial) return running;
            }
            var session = new ScrcpyVideoSession(adbPath, serial, jarPath, maxSize, maxFps, bitRate, "info", gamePackage);
            session.Log += message => Log?.Invoke(message);
            // Each handler captures its own session, and Broadcast drops packets from any session
            // that is no longer current.
            session.SessionPacket += header => Broadcast(session, header);
            session.MediaPacket += (header, payload) => Broadcast(session, [.. header, .. payload]);
            // When the stream ends, all attached viewers are closed so the page reconnects.
            session.Ended += _ => EndViewers(session);
            // Started before it is published, so viewers never see a session that has not started.
            await session.StartAsync(CancellationToken.None).ConfigureAwait(false);
            ScrcpyVideoSession? previous;
            lock (_gate)
            {
                previous = _session;
                _session = session;
                _sessionSerial = serial;
            }
            // The replaced session is disposed outside the lock.
            if (previous is not null) await previous.DisposeAsync().ConfigureAwait(false);
            return session;
        }
        finally
        {
            _startGate.Release();
        }
    }

    private void Broadcast(ScrcpyVideoSession session, byte[] message)
    {
        lock (_gate)
        {
            // Packets from a superseded session are ignored.
            if (!ReferenceEquals(_session, session)) return;
            foreach (var viewer in _viewers) viewer.Writer.TryWrite(message);
        }
    }

    // 视频流中断：结束现有观看者，页面重连时重新建立会话。
    private void EndViewers(ScrcpyVideoSession session)
    {
        lock (_gate)
        {
            // An ended session that was already replaced does not close the new session's viewers.
            if (!ReferenceEquals(_session, session)) return;
            foreach (var viewer in _viewers) viewer.Writer.TryComplete();
        }
    }

    private static async Task CloseAsync(WebSocket ws, string reason)
    {
        try
        {
            // Closes only a socket that is open or has received a close; errors during closing are
            // ignored.
            if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None).ConfigureAwait(false);
        }
        catch { }
    }
}
