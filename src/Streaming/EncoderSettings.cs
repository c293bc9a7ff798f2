/*
 * Holds the settings for connecting to a streaming server and describing the stream. Each value
 * starts at a default: host localhost, port 8000, bitrate 128, mount /stream, and auto-reconnect
 * on after 5 seconds. The type only stores values and checks none of them.
 */
namespace BroadcasterPro.Streaming;

public sealed class EncoderSettings
{
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 8000;
    public ServerType ServerType { get; set; }
    public string Password { get; set; } = "";
    public string AdminPassword { get; set; } = "";
    public string Mount { get; set; } = "/stream";
    public int Sid { get; set; } = 1;
    public int Bitrate { get; set; } = 128;
    public string StreamName { get; set; } = "My Radio Station";
    public string Genre { get; set; } = "Various";
    public bool IsPublic { get; set; }
    public string Description { get; set; } = "";
    public string MetadataTemplate { get; set; } = "{artist} - {title}";
    public string Url { get; set; } = "";
    public bool AutoReconnect { get; set; } = true;
    public int ReconnectDelaySeconds { get; set; } = 5;
    public bool AutoStart { get; set; }
}
