/*
 * Checks StreamEncoder against live Icecast 2 and SHOUTcast servers, whose host, port and
 * passwords come from environment variables. Each test builds settings with Settings, starts an
 * encoder and polls its State and StatusText with Until. The streaming test also runs Feed as a
 * background task that pushes PCM the way the audio thread would. It then opens a raw TCP listener
 * with Listen and ReadBody, and checks the received bytes with HasMp3Frames. The feeder must be
 * cancelled and awaited before Stop, so the final byte count reflects only the flushed tail.
 */
using System.Net.Sockets;
using System.Text;
using BroadcasterPro.Streaming;
using NAudio.Wave;

namespace BroadcasterPro.Tests;

// Against the servers tests/run.sh starts: Icecast 2 (PB_ICECAST_*) and the SHOUTcast stand-in (PB_SHOUTCAST_*).
public class StreamEncoderTests
{
    /// <summary>
    /// A status request slower than 5 s throws out of Until and fails the test instead of being
    /// retried.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    [Theory]
    [InlineData(ServerType.Icecast2)]
    [InlineData(ServerType.ShoutcastV1)]
    [InlineData(ServerType.ShoutcastV2)]
    public async Task Streams_mp3_with_title_and_counts_listeners(ServerType type)
    {
        var s = Settings(type);
        var enc = new StreamEncoder(s);
        enc.SetSong("Beyoncé - Café Noir #7");   // before Start: sent once the connection carries audio
        enc.Start();
        Assert.True(enc.IsRunning);
        using var feeding = new CancellationTokenSource();
        var feeder = Feed(enc, feeding.Token);
        try
        {
            await Until(() => Task.FromResult(enc.State == EncoderState.Connected), "Connected");
            Assert.NotNull(enc.ConnectedSince);

            // Icecast serves the stream at its mount, SHOUTcast v1 at "/;" and v2 under the stream
            // id.
            string listenPath = type switch
            {
                ServerType.Icecast2 => s.Mount,
                ServerType.ShoutcastV1 => "/;",
                _ => $"/stream/{s.Sid}/",
            };
            using var listener = await Listen(s, listenPath);
            Assert.True(HasMp3Frames(await ReadBody(listener, 16384)), "the listener gets 128 kbps MP3 frames");

            // The SHOUTcast v2 status page needs the admin password in its query, and the other
            // two are public.
            string statusPath = type switch
            {
                ServerType.Icecast2 => "/status-json.xsl",
                ServerType.ShoutcastV1 => "/7.html",
                _ => $"/admin.cgi?sid={s.Sid}&mode=viewxml&pass={s.AdminPassword}",
            };
            await Until(async () => (await Http.GetStringAsync($"http://{s.Host}:{s.Port}{statusPath}")).Contains("Beyoncé - Café Noir #7"), "title");
            s.Password = "edited for the next connection";   // the encoder window applies its edits while live
            s.Mount = "/next-show";
            enc.SetSong("Second song");
            // Seeing the second title shows that editing the password and mount does not disturb
            // the connection already carrying audio.
            await Until(async () => (await Http.GetStringAsync($"http://{s.Host}:{s.Port}{statusPath}")).Contains("Second song"), "the next title");
            // Sample refreshes Listeners and CurrentKbps, so it runs on every poll; exactly one
            // listener, the one opened above, is expected.
            await Until(() => { enc.Sample(); return Task.FromResult(enc.Listeners == 1 && enc.CurrentKbps > 0); }, "listener counted");
        }
        finally
        {
            // Feeding stops before Stop, so any growth in BytesSent after it can only come from
            // the flushed tail.
            feeding.Cancel();
            await feeder;
        }
        long sent = enc.BytesSent;
        enc.Stop(flushTail: true);
        Assert.True(enc.BytesSent > sent, "LAME's tail is sent");
        Assert.Equal(EncoderState.Stopped, enc.State);
        Assert.False(enc.IsRunning);
        enc.Sample();
        // -1 is what Sample leaves with no live connection, as the wrong-password test also
        // expects.
        Assert.Equal(-1, enc.Listeners);
    }

    [Theory]
    [InlineData(ServerType.Icecast2, false)]
    [InlineData(ServerType.ShoutcastV2, true)]
    public async Task Wrong_password_fails_or_retries(ServerType type, bool autoReconnect)
    {
        var s = Settings(type);
        s.Password = "wrong";
        s.AutoReconnect = autoReconnect;
        var enc = new StreamEncoder(s);
        enc.Start();
        // With auto reconnect on, a rejected password leads to Reconnecting instead of Failed, and
        // IsRunning stays true either way until Stop.
        var expected = autoReconnect ? EncoderState.Reconnecting : EncoderState.Failed;
        await Until(() => Task.FromResult(enc.State == expected && enc.StatusText.Contains("wrong password")), expected + " for the wrong password");
        Assert.True(enc.IsRunning);
        enc.Sample();
        Assert.Equal(-1, enc.Listeners);
        enc.Stop();
        Assert.Equal(EncoderState.Stopped, enc.State);
    }

    [Fact]
    public async Task Empty_host_fails_without_ending_the_program()
    {
        var s = Settings(ServerType.Icecast2);
        s.Host = "";
        var enc = new StreamEncoder(s);
        enc.Start();
        // An unreachable host has to surface as Failed with a "Cannot reach" status instead of an
        // exception.
        await Until(() => Task.FromResult(enc.State == EncoderState.Failed && enc.StatusText.StartsWith("Cannot reach")), "Failed for the empty host");
        enc.Stop();
        Assert.Equal(EncoderState.Stopped, enc.State);
    }

    private static EncoderSettings Settings(ServerType type)
    {
        string p = type == ServerType.Icecast2 ? "PB_ICECAST_" : "PB_SHOUTCAST_";
        // A random 8-hex-digit mount keeps each run on a fresh mount of the shared server.
        return new EncoderSettings
        {
            ServerType = type,
            Host = Env(p + "HOST"),
            Port = int.Parse(Env(p + "PORT")),
            Password = Env(p + "PASSWORD"),
            AdminPassword = Env(p + "ADMIN_PASSWORD"),
            Mount = "/enc-" + Guid.NewGuid().ToString("N")[..8],
            Sid = type == ServerType.ShoutcastV2 ? 2 : 1,
            Bitrate = 128,
            AutoReconnect = false,
            ReconnectDelaySeconds = 1,
        };
    }

    private static string Env(string name) =>
        Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set: run tests/run.sh");

    // The audio thread's part: 100 ms of PCM from a WAV every 100 ms, round and round.
    private static async Task Feed(StreamEncoder enc, CancellationToken ct)
    {
        using var wav = new WaveFileReader(TestSupport.WriteWav(Path.Combine(TestSupport.NewFolder("enc"), "tone.wav"), 1));
        var pcm = new byte[wav.Length];
        wav.ReadExactly(pcm);
        // 4410 frames of 16-bit stereo is 4 bytes each, 17640 bytes, which is 100 ms at 44.1 kHz.
        const int chunk = 4410 * 4;
        // The modulus keeps every slice inside the buffer: the 1 s WAV holds 176400 bytes, so the
        // modulus is 158761 and the last full slice starts at 158760.
        for (int i = 0; !ct.IsCancellationRequested; i = (i + chunk) % (pcm.Length - chunk + 1))
        {
            enc.Feed(pcm[i..(i + chunk)]);
            // The delay ignores the token, so cancellation ends the loop at its check and awaiting
            // the feeder does not throw.
            await Task.Delay(100, CancellationToken.None);
        }
    }

    private static async Task Until(Func<Task<bool>> done, string what)
    {
        // Asserting inside the loop turns a 20 s timeout into a failure that names what was
        // awaited.
        var end = DateTime.UtcNow.AddSeconds(20);
        while (!await done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
            await Task.Delay(100);
        }
    }

    // A listener: GET the stream, the answer must be 200 (HTTP or ICY); the body follows.
    private static async Task<TcpClient> Listen(EncoderSettings s, string path)
    {
        var tcp = new TcpClient { ReceiveTimeout = 10000 };
        await tcp.ConnectAsync(s.Host, s.Port);
        var net = tcp.GetStream();
        await net.WriteAsync(Encoding.ASCII.GetBytes($"GET {path} HTTP/1.0\r\nHost: {s.Host}\r\nUser-Agent: test\r\n\r\n"));
        var head = new StringBuilder();
        // The header is read one byte at a time so that none of the body is consumed before
        // ReadBody.
        while (!head.ToString().EndsWith("\r\n\r\n"))
        {
            int b = net.ReadByte();
            Assert.True(b >= 0, "listener answer ended: " + head);
            head.Append((char)b);
        }
        // " 200 " matches both "HTTP/1.0 200 OK" and "ICY 200 OK".
        Assert.Contains(" 200 ", head.ToString().Split('\n')[0]);
        return tcp;
    }

    private static async Task<byte[]> ReadBody(TcpClient tcp, int count)
    {
        var buf = new byte[count];
        // WaitAsync bounds the asynchronous read at 20 s.
        await tcp.GetStream().ReadExactlyAsync(buf).AsTask().WaitAsync(TimeSpan.FromSeconds(20));
        return buf;
    }

    // An MPEG-1 Layer III frame header at 128 kbps, 44.1 kHz, and the next one where its length says.
    private static bool HasMp3Frames(byte[] b)
    {
        for (int i = 0; i + 3 < b.Length; i++)
        {
            // These masks match a 0xFF sync byte, 0xFA or 0xFB for MPEG-1 Layer III with the
            // protection bit ignored, bitrate bits for 128 kbps and sample-rate bits for 44.1 kHz.
            if (b[i] != 0xFF || (b[i + 1] & 0xFE) != 0xFA || (b[i + 2] & 0xFC) != 0x90) continue;
            // 144 * 128000 / 44100 is 417 in integer division, and the padding bit adds one, so
            // the next header is 417 or 418 bytes on.
            int next = i + 144 * 128000 / 44100 + ((b[i + 2] >> 1) & 1);
            // Requiring a second header at that offset keeps a stray 0xFF in the audio data from
            // passing.
            if (next + 2 < b.Length && b[next] == 0xFF && (b[next + 1] & 0xFE) == 0xFA) return true;
        }
        return false;
    }
}
