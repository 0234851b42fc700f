/*
 * Runs a live H.264 mirror of one Android device. StartAsync pushes the server jar over adb, opens
 * a loopback listener, maps a device-side abstract socket onto it with adb reverse, and launches
 * the server through adb shell app_process. The first accepted connection carries video and the
 * second carries control. After the device name and codec header are checked, a background loop
 * reads 12-byte big-endian packet headers plus payloads and raises events. Control writes share
 * one semaphore, and CleanupTransportAsync and DisposeAsync tear down the sockets, the server
 * process and the reverse mapping.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace YysHelper.WebHost;

/// <summary>
/// 设备屏幕的 H.264 直播会话：
/// app_process 启动 → 建 localabstract:scrcpy_{scid} 监听 → server 连入（先视频后控制）
/// → 64 字节设备名 + 4 字节编码id → 12 字节分包头（big-endian）+ 载荷。
/// </summary>
public sealed class ScrcpyVideoSession
{
    private const string ServerVersion = "5.0.1";
    private const string RemoteJar = "/data/local/tmp/scrcpy-server.jar";
    /// <summary>
    /// Serializes writes to the control stream across RequestKeyframeAsync and InjectScrollAsync,
    /// so one message's bytes are never mixed with another's.
    /// </summary>
    private readonly SemaphoreSlim _controlLock = new(1, 1);

    private readonly string _adbPath;
    private readonly string _serial;
    private readonly string _jarPath;
    private readonly int _maxSize;
    private readonly int _maxFps;
    private readonly int _bitRate;
    private readonly string _logLevel;
    /// <summary>
    /// Null when no package is given (blank input becomes null); then no display_id is passed to
    /// the server.
    /// </summary>
    private readonly string? _gamePackage;

    private Process? _serverProc;
    private TcpClient? _client;
    private NetworkStream? _stream;
    private TcpClient? _controlClient;
    private NetworkStream? _controlStream;
    /// <summary>
    /// Rolling buffer of the last 50 server output lines. It is guarded by _serverLogGate because
    /// two drain tasks append to it concurrently, and its tail is quoted in the connect-timeout
    /// error.
    /// </summary>
    private readonly List<string> _serverLog = new();
    private readonly object _serverLogGate = new();
    /// <summary>
    /// Linked to the caller's StartAsync token; its token reaches the read loop and the control
    /// drain, so cancelling it in DisposeAsync stops both.
    /// </summary>
    private CancellationTokenSource? _cts;
    private string? _socketName;
    /// <summary>
    /// Volatile because the read loop clears it on a pool thread while IsRunning is read from other
    /// threads.
    /// </summary>
    private volatile bool _running;

    /// <summary>编码 id（4 字节 "h264"），开始推流前回调一次。</summary>
    public event Action<byte[]>? CodecId;
    /// <summary>读取线程：会话状态包的 12 字节分包头。</summary>
    public event Action<byte[]>? SessionPacket;
    /// <summary>读取线程：原始 12 字节分包头 + 载荷。</summary>
    public event Action<byte[], byte[]>? MediaPacket;
    public event Action<string>? Log;
    public event Action<Exception?>? Ended;

    /// <summary>最近一次 codec 声明（"h264"）。</summary>
    public byte[]? LastCodecId { get; private set; }
    /// <summary>最近一次会话状态包副本。</summary>
    public byte[]? LastSessionPacket { get; private set; }
    /// <summary>最近一次 config 包载荷。</summary>
    public byte[]? LastConfigPayload { get; private set; }
    public bool IsRunning => _running;

    public ScrcpyVideoSession(string adbPath, string serial, string jarPath,
        int maxSize = 1280, int maxFps = 60, int bitRate = 24_000_000,
        string logLevel = "info", string? gamePackage = null)
    {
        _adbPath = adbPath;
        _serial = serial ?? "";
        _jarPath = jarPath;
        _maxSize = maxSize;
        _maxFps = maxFps;
        _bitRate = bitRate;
        _logLevel = logLevel;
        _gamePackage = string.IsNullOrWhiteSpace(gamePackage) ? null : gamePackage.Trim();
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        if (_running) return;
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Exception? lastError = null;
        // Up to three attempts. Each failure tears down the transport first, so the next attempt
        // gets a fresh socket name, port and server process. After the third failure, the last
        // error is wrapped and rethrown.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                await StartOnceAsync(attempt, _cts.Token).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the caller's own token ends retries early; the transport is
                // cleaned up before the exception propagates.
                await CleanupTransportAsync().ConfigureAwait(false);
                throw;
            }
            catch (Exception ex)
            {
                lastError = ex;
                Log?.Invoke($"视频会话启动失败（第 {attempt} 次）: {ex.Message}");
                await CleanupTransportAsync().ConfigureAwait(false);
                // Waits 500 ms between attempts, with no delay after the last one.
                if (attempt < 3) await Task.Delay(500, _cts.Token).ConfigureAwait(false);
            }
        }
        _cts.Dispose();
        _cts = null;
        throw new InvalidOperationException("视频会话启动失败: " + lastError?.Message, lastError);
    }

    /// <summary>
    /// Returns the display where the game package runs, or null so the server keeps its default.
    /// Lookup failures and exceptions are only logged, so streaming still starts.
    /// </summary>
    private int? ResolveGameDisplayId()
    {
        if (_gamePackage is null || string.IsNullOrWhiteSpace(_serial)) return null;
        try
        {
            var target = GameDisplayLocator.Resolve(_adbPath, _serial, _gamePackage, 8000);
            if (target is not null)
            {
                Log?.Invoke($"游戏屏幕定位：display_id={target.DisplayId} uniqueId={target.UniqueId}");
                return target.DisplayId;
            }
            Log?.Invoke("游戏屏幕定位失败，按默认屏幕推流");
        }
        catch (Exception ex)
        {
            Log?.Invoke("游戏屏幕定位异常：" + ex.Message);
        }
        return null;
    }

    private async Task StartOnceAsync(int attempt, CancellationToken ct)
    {
        // A random positive id formatted as eight lowercase hex digits, e.g. 255 becomes 000000ff.
        // The same string names the abstract socket and is passed as scid, which ties the server's
        // connection to this socket.
        var scidHex = Random.Shared.Next(1, int.MaxValue).ToString("x8");
        _socketName = "scrcpy_" + scidHex;

        var (pushCode, _, pushErr) = await Adb.RunAsync(_adbPath, _serial, ["push", _jarPath, RemoteJar], ct).ConfigureAwait(false);
        if (pushCode != 0) throw new InvalidOperationException("推送 scrcpy-server 失败: " + pushErr);

        // Port 0 lets the OS choose a free loopback port; it is read back below and handed to adb
        // reverse.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        TcpClient? accepted = null;
        TcpClient? controlAccepted = null;
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var (revCode, _, revErr) = await Adb.RunAsync(_adbPath, _serial, ["reverse", $"localabstract:{_socketName}", $"tcp:{port}"], ct).ConfigureAwait(false);
            if (revCode != 0) throw new InvalidOperationException("adb reverse 失败: " + revErr);
            Log?.Invoke($"adb reverse localabstract:{_socketName} → tcp:{port}（第 {attempt} 次尝试）");

            var psi = new ProcessStartInfo(_adbPath)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
            };
            var serverArgs = new List<string>
            {
                "-s", _serial, "shell", $"CLASSPATH={RemoteJar}", "app_process", "/",
                "com.genymobile.scrcpy.Server", ServerVersion,
                $"scid={scidHex}", $"log_level={_logLevel}",
                "video=true", "audio=false", "control=true",
            };
            // Non-positive limits are left out of the argument list rather than sent as zero.
            if (_maxSize > 0) serverArgs.Add($"max_size={_maxSize}");
            if (_maxFps > 0) serverArgs.Add($"max_fps={_maxFps}");
            if (_bitRate > 0) serverArgs.Add($"video_bit_rate={_bitRate}");
            serverArgs.Add("video_codec=h264");
            // Display lookup runs again on every attempt, before the server process starts.
            var gameDisplayId = ResolveGameDisplayId();
            if (gameDisplayId is int displayId)
            {
                serverArgs.Add($"display_id={displayId}");
            }
            foreach (var arg in serverArgs) psi.ArgumentList.Add(arg);
            // The adb shell process lives for the whole session; CleanupTransportAsync kills it.
            _serverProc = Process.Start(psi) ?? throw new InvalidOperationException("无法启动 adb shell app_process");
            // drain stdout/stderr so the adb shell process never blocks on a full pipe
            _ = Task.Run(() => Drain(_serverProc!.StandardOutput, "server"), CancellationToken.None);
            _ = Task.Run(() => Drain(_serverProc!.StandardError, "server!"), CancellationToken.None);

            // One 10-second budget covers both accepts. The first client accepted is treated as
            // video and the second as control, so the connection order matters.
            using var acceptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            acceptCts.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                accepted = await listener.AcceptTcpClientAsync(acceptCts.Token).ConfigureAwait(false);
                controlAccepted = await listener.AcceptTcpClientAsync(acceptCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                controlAccepted?.Dispose();
                // The error includes the last 8 server output lines to show why the device never
                // connected.
                throw new InvalidOperationException("设备未在 10 秒内连入反向隧道。server 日志:" + Environment.NewLine + ServerLogTail());
            }

            var stream = accepted.GetStream();
            using var metaCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Allows 3 seconds for the 64-byte device name plus the 4-byte codec id.
            metaCts.CancelAfter(TimeSpan.FromSeconds(3));
            var nameBytes = new byte[64];
            await stream.ReadExactlyAsync(nameBytes, metaCts.Token).ConfigureAwait(false);
            var codec = new byte[4];
            await stream.ReadExactlyAsync(codec, metaCts.Token).ConfigureAwait(false);
            var codecName = Encoding.ASCII.GetString(codec);
            if (codecName != "h264") throw new InvalidOperationException("视频编码不是 h264: " + codecName);

            // Ownership moves into the fields; nulling the locals keeps the finally block from
            // disposing live connections.
            _client = accepted; accepted = null; _stream = stream;
            _controlClient = controlAccepted; controlAccepted = null; _controlStream = _controlClient.GetStream();
            // Incoming control bytes are read and discarded so they do not pile up unread on the
            // socket.
            _ = Task.Run(() => DrainControlAsync(_controlStream, ct), CancellationToken.None);
            LastCodecId = codec;
            // Running is set before CodecId fires and before the read loop starts, so handlers see
            // IsRunning as true.
            _running = true;
            var name = Encoding.UTF8.GetString(nameBytes).TrimEnd('\0');
            Log?.Invoke($"视频流已建立（h264，设备 {name}，{_maxSize}px / {_maxFps}fps / {_bitRate / 1e6:F0}Mbps）");
            CodecId?.Invoke(codec);
            _ = Task.Run(() => ReadLoopAsync(ct), CancellationToken.None);
        }
        finally
        {
            accepted?.Dispose();
            controlAccepted?.Dispose();
            // The listener is stopped on success and failure alike; each attempt needs only its
            // two connections.
            try { listener.Stop(); } catch { }
        }
    }

    /// <summary>
    /// Reads and throws away whatever arrives until end of stream or cancellation; any exception
    /// simply ends the loop.
    /// </summary>
    private async Task DrainControlAsync(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[4096];
        try
        {
            while (!ct.IsCancellationRequested && await stream.ReadAsync(buffer, ct).ConfigureAwait(false) > 0)
            {
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Does nothing before a control stream exists. Write failures are logged rather than thrown,
    /// but cancellation while waiting for the lock does throw.
    /// </summary>
    public async Task RequestKeyframeAsync(CancellationToken ct = default)
    {
        var stream = _controlStream;
        if (stream is null) return;
        await _controlLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await stream.WriteAsync(new byte[] { 17 }, ct).ConfigureAwait(false); // RESET_VIDEO
            await stream.FlushAsync(ct).ConfigureAwait(false);
            Log?.Invoke("已请求关键帧（RESET_VIDEO）");
        }
        catch (Exception ex)
        {
            Log?.Invoke("请求关键帧失败: " + ex.Message);
        }
        finally
        {
            _controlLock.Release();
        }
    }

    /// <summary>
    /// Builds one 53-byte buffer holding two messages: a 32-byte hover touch event and a 21-byte
    /// scroll event at (x, y) for the given screen size. Both are written under one lock, so
    /// nothing can be sent between them.
    /// </summary>
    public async Task InjectScrollAsync(int x, int y, int screenWidth, int screenHeight,
        float hscroll, float vscroll, CancellationToken ct = default)
    {
        var stream = _controlStream;
        if (stream is null) return;
        // Sizes are clamped to 0..65535 before the ushort cast, e.g. 70000 becomes 65535 instead
        // of wrapping to 4464.
        var width = (ushort)Math.Clamp(screenWidth, 0, ushort.MaxValue);
        var height = (ushort)Math.Clamp(screenHeight, 0, ushort.MaxValue);
        var message = new byte[32 + 21];
        message[0] = 2; // INJECT_TOUCH_EVENT
        message[1] = 7; // ACTION_HOVER，再发 SCROLL：模拟浏览器鼠标悬停 + 滚轮
        // Touch message layout: bytes 2–9 hold a 64-bit value, 10–17 the position, 18–21 the
        // screen size, and 22–31 are written as zeros.
        BinaryPrimitives.WriteUInt64BigEndian(message.AsSpan(2), ulong.MaxValue);
        BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(10), x);
        BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(14), y);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(18), width);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(20), height);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(22), 0);
        BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(24), 0);
        BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(28), 0);
        // The scroll message starts at offset 32: position at 33–40, size at 41–44, the two scroll
        // amounts at 45–48, and four zero bytes at 49–52.
        message[32] = 3; // INJECT_SCROLL_EVENT
        BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(33), x);
        BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(37), y);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(41), width);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(43), height);
        BinaryPrimitives.WriteInt16BigEndian(message.AsSpan(45), ToI16FixedPoint(hscroll));
        BinaryPrimitives.WriteInt16BigEndian(message.AsSpan(47), ToI16FixedPoint(vscroll));
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(49), 0);

        await _controlLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await stream.WriteAsync(message, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log?.Invoke("滚轮注入失败: " + ex.Message);
        }
        finally
        {
            _controlLock.Release();
        }
    }

    /// <summary>
    /// Maps a scroll amount onto a signed 16-bit fixed-point value, with ±16 as full scale. For
    /// example, 8 gives 0.5 × 32767 = 16383.5, which rounds to 16384; 32 clamps to 32767, and -16
    /// gives -32767.
    /// </summary>
    private static short ToI16FixedPoint(float value)
    {
        var normalized = Math.Clamp(value / 16f, -1f, 1f);
        return (short)Math.Round(normalized * 32767f);
    }

    /// <summary>
    /// Best-effort teardown. Each step swallows its own errors so later steps still run, and fields
    /// are nulled so a retry starts clean. Reverse removal is called without a cancellation token,
    /// so it is attempted even after a cancelled start.
    /// </summary>
    private async Task CleanupTransportAsync()
    {
        try { _client?.Dispose(); } catch { }
        try { _controlClient?.Dispose(); } catch { }
        _client = null; _stream = null; _controlClient = null; _controlStream = null;
        try
        {
            // Kills the whole process tree of the adb shell process, not just the top process.
            if (_serverProc is { HasExited: false }) _serverProc.Kill(entireProcessTree: true);
        }
        catch { }
        _serverProc?.Dispose();
        _serverProc = null;
        if (_socketName is not null)
        {
            try { await Adb.RunAsync(_adbPath, _serial, ["reverse", "--remove", $"localabstract:{_socketName}"]).ConfigureAwait(false); }
            catch { }
            _socketName = null;
        }
    }

    private string ServerLogTail()
    {
        lock (_serverLogGate) return string.Join(Environment.NewLine, _serverLog.TakeLast(8));
    }

    /// <summary>
    /// Each header is an 8-byte big-endian word with flag bits, followed by a 4-byte payload size.
    /// The same header buffer is reused for every packet.
    /// </summary>
    private async Task ReadLoopAsync(CancellationToken ct)
    {
        Exception? error = null;
        var header = new byte[12];
        Log?.Invoke("视频读取循环启动");
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await _stream!.ReadExactlyAsync(header, ct).ConfigureAwait(false);
                var word = BinaryPrimitives.ReadUInt64BigEndian(header);
                var size = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(8));

                // A set top bit marks a header-only status packet: no payload is read, and the
                // size field is ignored.
                if ((word & (1UL << 63)) != 0) // 会话状态包
                {
                    LastSessionPacket = (byte[])header.Clone();
                    SessionPacket?.Invoke(LastSessionPacket);
                    continue;
                }
                // The size is checked against 8 MiB before allocating, so a corrupt size ends the
                // loop with an error instead of a huge allocation.
                if (size > 8 * 1024 * 1024) throw new InvalidDataException($"包尺寸异常: {size}");
                var payload = new byte[size];
                await _stream!.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
                // Bit 62 marks a config packet, whose payload is kept as LastConfigPayload.
                if ((word & (1UL << 62)) != 0) LastConfigPayload = payload;
                // The header is cloned because its buffer is overwritten by the next read; the
                // payload is already a fresh array for each packet.
                MediaPacket?.Invoke((byte[])header.Clone(), payload);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or IOException)
        {
            // Cancellation, disposal and I/O errors count as a normal end (null error) only when
            // the token was cancelled; otherwise they are reported to Ended.
            error = ct.IsCancellationRequested ? null : ex;
        }
        catch (Exception ex)
        {
            error = ex;
        }
        finally
        {
            // Runs on every exit path, so Ended fires once per read loop and IsRunning turns
            // false.
            _running = false;
            Log?.Invoke("视频读取循环退出" + (error is null ? "" : ": " + error.Message));
            Ended?.Invoke(error);
        }
    }

    /// <summary>
    /// Blocking line reads run on the thread pool until the stream ends; read errors end the loop
    /// silently.
    /// </summary>
    private void Drain(StreamReader reader, string tag)
    {
        try
        {
            while (reader.ReadLine() is { } line)
            {
                lock (_serverLogGate) { _serverLog.Add("[" + tag + "] " + line); if (_serverLog.Count > 50) _serverLog.RemoveAt(0); }
                Log?.Invoke("[" + tag + "] " + line);
            }
        }
        catch { }
    }

    /// <summary>
    /// Cancels first so the read loop and control drain stop, then tears down the transport, and
    /// finally clears the cached codec, session and config data.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _running = false;
        try { _cts?.Cancel(); } catch { }
        await CleanupTransportAsync().ConfigureAwait(false);
        _cts?.Dispose();
        _cts = null;
        LastCodecId = null;
        LastSessionPacket = null;
        LastConfigPayload = null;
    }
}
