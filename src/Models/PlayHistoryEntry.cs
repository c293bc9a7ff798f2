/*
 * Holds one play record: its time, artist, title, genre and file path, with strings defaulting to
 * empty.
 */
namespace BroadcasterPro.Models;

public sealed class PlayHistoryEntry
{
    public DateTime PlayedAt { get; set; }
    public string Artist { get; set; } = "";
    public string Title { get; set; } = "";
    public string Genre { get; set; } = "";
    public string Path { get; set; } = "";
}
