/*
 * Runs one background thread that loops over connection sessions. Each session snapshots Settings,
 * logs in over raw TCP with the Icecast PUT request or the SHOUTcast password line, then
 * LAME-encodes queued PCM and writes it until cancelled or an I/O error ends it. After a failure,
 * Run either waits and reconnects or stops with Failed. The audio thread touches only Feed, which
 * queues data only while _connected is set. The UI side reads the state properties and calls
 * Sample and SetSong, which reach the server's HTTP pages through one shared HttpClient. _titled,
 * guarded by _songLock, decides whether a title goes out at once or waits for the session's first
 * audio bytes.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace BroadcasterPro.Streaming;

/// <summary>
/// Streams the on-air mix as MP3 (LAME) to an Icecast 2 or SHOUTcast v1/v2 server.
/// Feed() queues PCM from the audio thread; a background worker connects, encodes,
/// sends and reconnects. SetSong() and Sample() talk to the server's admin pages.
/// </summary>
public sealed class StreamEncoder
{
    public EncoderSettings Settings { get; }
    public EncoderState State { get; private set; }
    public string StatusText { get; private set; } = "Stopped";
    public bool IsRunning => _worker != null;
    /// <summary>
    /// -1 means the listener count is unknown, either because there is no connection or because the
    /// last poll failed.
    /// </summary>
    public int Listeners { get; private set; } = -1;
    public double CurrentKbps { get; private set; }
    public DateTime? ConnectedSince { get; private set; }
    /// <summary>
    /// Read with Interlocked because the worker thread adds to it with Interlocked.Add while other
    /// threads read it.
    /// </summary>
    public long BytesSent => Interlocked.Read(ref _bytesSent);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly ConcurrentQueue<byte[]> _queue = new();
    /// <summary>
    /// Wakes the worker when Feed queues data or Stop cancels; otherwise the worker checks again
    /// every 100 ms.
    /// </summary>
    private readonly AutoResetEvent _signal = new(false);
    private volatile Thread? _worker;
    private CancellationTokenSource _stop = new();
    /// <summary>
    /// Volatile because the worker writes these flags while the audio, UI and polling threads read
    /// them.
    /// </summary>
    private volatile bool _connected, _flushTail, _polling;
    private readonly object _songLock = new();
    private string? _song;
    private bool _titled;   // this connection has carried audio: titles go out at once
    /// <summary>
    /// _sampledBytes and _sampledAt hold Sample's previous reading, from which the next rate is
    /// computed.
    /// </summary>
    private long _bytesSent, _sampledBytes;
    private DateTime _sampledAt;
    private EncoderSettings _session = new();   // the connection's own copy: edits to Settings apply from the next one

    public StreamEncoder(EncoderSettings settings) => Settings = settings;

    /// <summary>
    /// Does nothing while a worker exists. A fresh CancellationTokenSource is needed because a
    /// cancelled one cannot be reset.
    /// </summary>
    public void Start()
    {
        if (_worker != null) return;
        _stop = new CancellationTokenSource();
        _flushTail = false;
        var ct = _stop.Token;
        _worker = new Thread(() => Run(ct)) { IsBackground = true, Name = "StreamEncoder" };
        _worker.Start();
    }

    /// <summary>
    /// flushTail asks the session to encode what is still queued and write LAME's final frames
    /// before it returns. The join waits at most 10 s, and the state is reset whether or not the
    /// thread has ended.
    /// </summary>
    public void Stop(bool flushTail = false)
    {
        var worker = _worker;
        if (worker == null) return;
        _flushTail = flushTail;
        _stop.Cancel();
        _signal.Set();
        worker.Join(TimeSpan.FromSeconds(10));
        _worker = null;
        _queue.Clear();
        ConnectedSince = null;
        Listeners = -1;
        // Stopped is set here because Set ignores every update once the token is cancelled.
        State = EncoderState.Stopped;
        StatusText = "Stopped";
    }

    /// <summary>16-bit LE stereo 44.1 kHz from the audio thread: queued, never blocks; dropped while not connected.</summary>
    public void Feed(byte[] pcm)
    {
        // Drops audio while there is no connection, so the queue cannot grow during connection
        // attempts or reconnect delays.
        if (!_connected) return;
        _queue.Enqueue(pcm);
        _signal.Set();
    }

    public void SetSong(string song)
    {
        // The latest title is always stored. Before the session has sent audio, it is left for
        // Session to send, and SendSong runs outside the lock.
        lock (_songLock) { _song = song; if (!_titled) return; }
        SendSong(song);
    }

    /// <summary>Called about once a second: kbps sent since the last call, listeners refreshed in the background.</summary>
    public void Sample()
    {
        var now = DateTime.UtcNow;
        long sent = BytesSent;
        double seconds = (now - _sampledAt).TotalSeconds;
        // The first call gives 0 because there is no previous reading. For example, 20000 bytes
        // sent over 1 s gives 20000 × 8 / 1000 / 1 = 160 kbps.
        CurrentKbps = _sampledAt != default && seconds > 0 ? (sent - _sampledBytes) * 8 / 1000.0 / seconds : 0;
        _sampledAt = now;
        _sampledBytes = sent;
        if (!_connected) { Listeners = -1; return; }
        // Only one listener poll runs at a time. The flag is cleared in the task's finally block.
        if (_polling) return;
        _polling = true;
        var s = _session;
        string path = s.ServerType switch
        {
            ServerType.Icecast2 => "/status-json.xsl",
            ServerType.ShoutcastV1 => "/7.html",
            _ => $"/admin.cgi?sid={s.Sid}&mode=viewxml&pass={Uri.EscapeDataString(s.AdminPassword)}",
        };
        _ = Task.Run(async () =>
        {
            // Listeners is set only if the connection still holds after the await and a page came
            // back. Unparsable pages give -1 through ParseListeners.
            try { var page = await Get(path, s.ServerType == ServerType.Icecast2); Listeners = _connected && page != null ? ParseListeners(page) : -1; }
            finally { _polling = false; }
        });
    }

    private void Run(CancellationToken ct)
    {
        // again is false only on the first pass, which selects Connecting rather than
        // Reconnecting.
        for (bool again = false; !ct.IsCancellationRequested; again = true)
        {
            string? failure;
            try { failure = Session(again, ct); }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
            {
                // Uses the inner exception when there is one, so a socket error wrapped in an
                // IOException is reported with its own message.
                failure = "Connection lost: " + (ex.InnerException ?? ex).Message;
            }
            catch (DllNotFoundException) { failure = "MP3 encoder (libmp3lame) not found"; }
            catch (BadImageFormatException ex) { failure = "MP3 encoder (libmp3lame) cannot be loaded: " + ex.Message; }
            finally { _connected = false; lock (_songLock) _titled = false; }
            // Stop has already set the final state, and returning here keeps it.
            if (ct.IsCancellationRequested) return;
            ConnectedSince = null;
            Listeners = -1;
            // failure is not null here. Session returns null only when stopping, and that case
            // returned above.
            if (!Settings.AutoReconnect) { Set(EncoderState.Failed, failure!, ct); return; }
            // Waits at least 1 s, even when the setting is 0 or negative.
            int delay = Math.Max(1, Settings.ReconnectDelaySeconds);
            Set(EncoderState.Reconnecting, $"{failure}; retrying in {delay} s", ct);
            // Waits on the token's handle, so Stop interrupts the delay at once.
            ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(delay));
        }
    }

    // One connection: log in, then encode and send until the stop or a lost connection. Returns the refusal.
    private string? Session(bool again, CancellationToken ct)
    {
        // The JSON round-trip makes a deep copy, so edits to Settings during a session do not
        // change its host, mount or credentials.
        var s = _session = JsonSerializer.Deserialize<EncoderSettings>(JsonSerializer.Serialize(Settings))!;
        bool ice = s.ServerType == ServerType.Icecast2;
        // SHOUTcast takes sources on the listener port plus one (8000 becomes 8001), while Icecast
        // uses the same port. Get still uses the unshifted port for the HTTP pages.
        int port = ice ? s.Port : s.Port + 1;
        Set(again ? EncoderState.Reconnecting : EncoderState.Connecting, $"Connecting to {s.Host}:{port}…", ct);
        using var tcp = new TcpClient { NoDelay = true, SendTimeout = 10000, ReceiveTimeout = 10000 };
        try { tcp.ConnectAsync(s.Host, port, ct).AsTask().GetAwaiter().GetResult(); }
        catch (Exception ex) when (ex is SocketException or ArgumentException) { return $"Cannot reach {s.Host}:{port}: {ex.Message}"; }
        var net = tcp.GetStream();
        string? refusal = ice ? IcecastLogin(net) : ShoutcastLogin(net);
        // A refusal goes back to Run as the failure text, which starts the reconnect or Failed
        // path.
        if (refusal != null) return refusal;

        // A bitrate LAME rejects throws IOException, which Run handles like a lost connection.
        using var lame = new Lame(s.Bitrate);
        // Starts from an empty queue, so only PCM fed during this session is encoded.
        _queue.Clear();
        _connected = true;
        // Local time, unlike the UTC clock that Sample uses.
        ConnectedSince = DateTime.Now;
        Set(EncoderState.Connected, ice ? $"Connected to {s.Host}:{port}{Mount}" : $"Connected to {s.Host}:{port}", ct);
        // Records the bytes sent before this session, so the title check below reacts only to this
        // session's first bytes.
        long start = BytesSent;
        while (true)
        {
            bool stopping = ct.IsCancellationRequested;
            // Without a flush request, stopping returns at once and any queued PCM is discarded.
            if (stopping && !_flushTail) return null;
            while (_queue.TryDequeue(out var pcm)) Send(net, lame.Encode(pcm));
            // The title goes out again once audio flows (Icecast takes it only for a running source).
            if (!_titled && BytesSent > start)
            {
                string? song;
                // Setting _titled under the lock means a concurrent SetSong either stores its
                // title before this read, so it is sent here, or sees _titled true and sends the
                // title itself.
                lock (_songLock) { _titled = true; song = _song; }
                if (song != null) SendSong(song);
            }
            // When flushing, the queue was drained just above, and this writes the frames LAME
            // still buffers.
            if (stopping) { Send(net, lame.Flush()); return null; }
            _signal.WaitOne(100);
        }
    }

    private string? IcecastLogin(NetworkStream net)
    {
        var s = _session;
        // Icecast source logins use Basic auth with the user name "source".
        string auth = Convert.ToBase64String(Encoding.UTF8.GetBytes("source:" + s.Password));
        WriteText(net, $"PUT {Mount} HTTP/1.1\r\nHost: {s.Host}:{s.Port}\r\nAuthorization: Basic {auth}\r\n" +
            "User-Agent: PrimalBroadcaster\r\nContent-Type: audio/mpeg\r\n" +
            $"ice-name: {s.StreamName}\r\nice-genre: {s.Genre}\r\nice-description: {s.Description}\r\n" +
            $"ice-url: {s.Url}\r\nice-public: {(s.IsPublic ? 1 : 0)}\r\nice-audio-info: bitrate={s.Bitrate}\r\n\r\n");
        string status = ReadLine(net);
        // Reads and discards the response headers up to the blank line.
        while (ReadLine(net).Length > 0) { }
        var parts = status.Split(' ', 3);
        if (parts.Length < 2) return "Server closed the connection";
        if (parts[1] == "200") return null;
        // Icecast words the refusal in the body, for example "Mountpoint in use".
        string body = ReadBody(net);
        // For example, "HTTP/1.1 401 Unauthorized" becomes "wrong password", and "HTTP/1.1 403
        // Forbidden" reports "403 Forbidden".
        return $"Server refused the source ({(parts[1] == "401" ? "wrong password" : status[(status.IndexOf(' ') + 1)..])})" +
            (body.Length > 0 ? ": " + body : "");
    }

    private string? ShoutcastLogin(NetworkStream net)
    {
        var s = _session;
        // SHOUTcast v2 appends ":#" and the stream id to the password. v1 sends the password
        // alone.
        WriteText(net, (s.ServerType == ServerType.ShoutcastV2 ? $"{s.Password}:#{s.Sid}" : s.Password) + "\r\n");
        string answer = ReadLine(net);
        // An empty answer means the server closed before replying. Any answer not starting with
        // "OK" is a refusal.
        if (!answer.StartsWith("OK")) return answer.Length == 0 ? "Server closed the connection" :
            answer.Contains("password", StringComparison.OrdinalIgnoreCase) ? $"Server refused the source (wrong password): {answer}" : $"Server refused the source: {answer}";
        // After the OK, the icy headers end with a blank line and the MP3 data follows on the same
        // connection.
        WriteText(net, $"icy-name:{s.StreamName}\r\nicy-genre:{s.Genre}\r\nicy-url:{s.Url}\r\nicy-pub:{(s.IsPublic ? 1 : 0)}\r\n" +
            $"icy-br:{s.Bitrate}\r\ncontent-type:audio/mpeg\r\n\r\n");
        return null;
    }

    private void Send(NetworkStream net, ReadOnlySpan<byte> mp3)
    {
        if (mp3.Length == 0) return;
        net.Write(mp3);
        // Counts only bytes that Write accepted, which feeds both the kbps figure and the title
        // check.
        Interlocked.Add(ref _bytesSent, mp3.Length);
    }

    private void SendSong(string song)
    {
        var s = _session;
        string q = "mode=updinfo&song=" + Uri.EscapeDataString(song);
        // Sent without waiting. Failed requests come back as null from Get and are ignored.
        _ = s.ServerType switch
        {
            ServerType.Icecast2 => Get($"/admin/metadata?mount={Uri.EscapeDataString(Mount)}&charset=UTF-8&{q}", true),
            ServerType.ShoutcastV1 => Get($"/admin.cgi?pass={Uri.EscapeDataString(s.Password)}&{q}", false),
            _ => Get($"/admin.cgi?sid={s.Sid}&pass={Uri.EscapeDataString(s.Password)}&{q}", false),
        };
    }

    private async Task<string?> Get(string pathAndQuery, bool sourceAuth)
    {
        try
        {
            // Reads the session snapshot at request time and uses the listener port, not the
            // SHOUTcast source port.
            using var req = new HttpRequestMessage(HttpMethod.Get, $"http://{_session.Host}:{_session.Port}{pathAndQuery}");
            // SHOUTcast answers its pages only to browsers.
            req.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (PrimalBroadcaster)");
            if (sourceAuth) req.Headers.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("source:" + _session.Password)));
            using var res = await Http.SendAsync(req);
            // Any non-success status gives null, the same as a network error or timeout.
            return res.IsSuccessStatusCode ? await res.Content.ReadAsStringAsync() : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
    }

    private int ParseListeners(string page)
    {
        try
        {
            switch (_session.ServerType)
            {
                case ServerType.Icecast2:
                    // Icecast's status JSON has "source" as an object for one mount and as an
                    // array for several, so both shapes are handled.
                    if (!JsonDocument.Parse(page).RootElement.GetProperty("icestats").TryGetProperty("source", out var src)) return -1;
                    foreach (var m in src.ValueKind == JsonValueKind.Array ? src.EnumerateArray().ToArray() : new[] { src })
                        if (m.TryGetProperty("listenurl", out var url) && url.GetString()!.EndsWith(Mount)) return m.GetProperty("listeners").GetInt32();
                    return -1;
                case ServerType.ShoutcastV1:   // <body>CURRENTLISTENERS,STREAMSTATUS,PEAK,MAX,UNIQUE,BITRATE,SONGTITLE</body>
                    int body = page.IndexOf("<body>", StringComparison.OrdinalIgnoreCase);
                    // Reads the first comma-separated value after "<body>", which is the current
                    // listener count.
                    return int.Parse(page[(body + 6)..].Split(',')[0]);
                default:
                    // SHOUTcast v2 returns XML whose root has a CURRENTLISTENERS element.
                    return int.Parse(XDocument.Parse(page).Root!.Element("CURRENTLISTENERS")!.Value);
            }
        }
        catch (Exception ex) when (ex is JsonException or FormatException or System.Xml.XmlException or KeyNotFoundException
            or InvalidOperationException or NullReferenceException or ArgumentOutOfRangeException) { return -1; }
    }

    /// <summary>
    /// Ensures a leading slash, so "live" becomes "/live".
    /// </summary>
    private string Mount => _session.Mount.StartsWith('/') ? _session.Mount : "/" + _session.Mount;

    private void Set(EncoderState state, string text, CancellationToken ct)
    {
        // Once cancelled, the worker's status updates are dropped, so they cannot overwrite what
        // Stop sets.
        if (ct.IsCancellationRequested) return;
        StatusText = text;
        State = state;
    }

    private static void WriteText(NetworkStream net, string text) => net.Write(Encoding.UTF8.GetBytes(text));

    private static string ReadLine(NetworkStream net)
    {
        var line = new StringBuilder();
        // Reads one byte at a time so nothing past the line is consumed, leaving the body for
        // ReadBody. Carriage returns are dropped. End of stream returns the partial line, which is
        // empty if the peer closed.
        for (int b; (b = net.ReadByte()) >= 0 && b != '\n';) if (b != '\r') line.Append((char)b);
        return line.ToString();
    }

    // The refusal page's text without tags (the server closes after it).
    private static string ReadBody(NetworkStream net)
    {
        var buf = new byte[4096];
        int got = 0;
        // Reads until 4096 bytes, end of stream, or an IOException such as the 10 s receive
        // timeout.
        try { for (int r; got < buf.Length && (r = net.Read(buf, got, buf.Length - got)) > 0;) got += r; }
        catch (IOException) { }
        // Tags become spaces, and runs of whitespace collapse to single spaces.
        var text = System.Text.RegularExpressions.Regex.Replace(Encoding.UTF8.GetString(buf, 0, got), "<[^>]*>", " ");
        return System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
    }

    /// <summary>LAME through its C API: 16-bit LE stereo 44.1 kHz in, MP3 frames out.</summary>
    private sealed class Lame : IDisposable
    {
        private readonly IntPtr _gfp;
        /// <summary>
        /// Reused between calls and grown in Encode when a larger buffer is needed.
        /// </summary>
        private byte[] _mp3 = new byte[16384];

        public Lame(int kbps)
        {
            _gfp = lame_init();
            lame_set_in_samplerate(_gfp, 44100);
            lame_set_num_channels(_gfp, 2);
            lame_set_brate(_gfp, kbps);
            // The context is closed here because a constructor that throws never reaches Dispose.
            if (lame_init_params(_gfp) < 0) { lame_close(_gfp); throw new IOException($"LAME refused {kbps} kbps"); }
        }

        public ReadOnlySpan<byte> Encode(byte[] pcm)
        {
            // Each stereo 16-bit frame is 4 bytes, so this counts samples per channel.
            int samples = pcm.Length / 4;
            // Allows 1.25 bytes per sample plus 7200. For example, 17640 bytes of PCM gives 4410
            // samples and 4410 × 5 / 4 + 7200 = 12712, which fits the initial 16384.
            int need = samples * 5 / 4 + 7200;
            if (_mp3.Length < need) _mp3 = new byte[need];
            int n = lame_encode_buffer_interleaved(_gfp, pcm, samples, _mp3, _mp3.Length);
            // A negative result is a LAME error, and the IOException ends the session so it
            // reconnects.
            if (n < 0) throw new IOException($"LAME error {n}");
            return _mp3.AsSpan(0, n);
        }

        public ReadOnlySpan<byte> Flush()
        {
            int n = lame_encode_flush(_gfp, _mp3, _mp3.Length);
            // A negative flush result is clamped to 0, so nothing is sent.
            return _mp3.AsSpan(0, Math.Max(0, n));
        }

        /// <summary>
        /// Session's using statement frees one LAME context per connection.
        /// </summary>
        public void Dispose() => lame_close(_gfp);

        [DllImport("libmp3lame")] private static extern IntPtr lame_init();
        [DllImport("libmp3lame")] private static extern int lame_set_in_samplerate(IntPtr gfp, int rate);
        [DllImport("libmp3lame")] private static extern int lame_set_num_channels(IntPtr gfp, int channels);
        [DllImport("libmp3lame")] private static extern int lame_set_brate(IntPtr gfp, int kbps);
        [DllImport("libmp3lame")] private static extern int lame_init_params(IntPtr gfp);
        // pcm is short[] interleaved in C; the little-endian bytes are the same memory.
        [DllImport("libmp3lame")] private static extern int lame_encode_buffer_interleaved(IntPtr gfp, byte[] pcm, int samplesPerChannel, byte[] mp3, int mp3Size);
        [DllImport("libmp3lame")] private static extern int lame_encode_flush(IntPtr gfp, byte[] mp3, int mp3Size);
        [DllImport("libmp3lame")] private static extern int lame_close(IntPtr gfp);
    }
}
