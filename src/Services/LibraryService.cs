using System.IO;
using BroadcasterPro.Models;

namespace BroadcasterPro.Services;

public sealed class LibraryService
{
    /// <summary>
    /// Compared without case, so ".MP3" and ".Flac" count as audio; a path with no extension never
    /// matches.
    /// </summary>
    static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".wav", ".flac", ".m4a", ".aac", ".wma", ".aiff", ".aif" };

    public List<Track> Tracks { get; private set; } = new();

    public void Load() => Tracks = Storage.Load<List<Track>>("library");
    public void Save() => Storage.Save("library", Tracks);

    public static bool IsAudio(string path) => AudioExtensions.Contains(Path.GetExtension(path));

    /// <summary>The file's tags as a track; null when the file is not audio or cannot be read.</summary>
    public static Track? ReadTrack(string path)
    {
        if (!IsAudio(path)) return null;
        try
        {
            using var file = TagLib.File.Create(path);
            var tag = file.Tag;
            return new Track
            {
                Path = path,
                Artist = tag.JoinedPerformers ?? "",
                Title = string.IsNullOrWhiteSpace(tag.Title) ? Path.GetFileNameWithoutExtension(path) : tag.Title,
                Album = tag.Album ?? "",
                Genre = tag.JoinedGenres ?? "",
                DurationSeconds = file.Properties.Duration.TotalSeconds
            };
        }
        catch { return null; }
    }

    /// <summary>Reads every audio file under <paramref name="folder"/> not yet in the library (reporting each path to
    /// <paramref name="progress"/>), adds the new tracks to <see cref="Tracks"/> and returns them.</summary>
    public async Task<List<Track>> ScanAsync(string folder, IProgress<string>? progress, bool detectSilence)
    {
        // Built on the calling thread before the worker starts; the worker reads only this set,
        // never Tracks.
        var known = new HashSet<string>(Tracks.Select(t => t.Path), StringComparer.OrdinalIgnoreCase);
        var found = await Task.Run(() =>
        {
            var tracks = new List<Track>();
            // Sorted so new tracks are added in a stable, case-insensitive path order.
            foreach (string path in Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true }).Order(StringComparer.OrdinalIgnoreCase))
            {
                if (!IsAudio(path) || known.Contains(path)) continue;
                progress?.Report(path);
                var track = ReadTrack(path);
                if (track is null) continue;
                if (detectSilence)
                {
                    // A failed silence analysis keeps the track, with no cue-in offset and no
                    // outro marker, rather than dropping it.
                    try { TrackSilenceAnalyzer.Apply(track); }
                    catch { track.CueIn = 0; track.OutroStart = null; }
                }
                tracks.Add(track);
            }
            return tracks;
        });
        known.UnionWith(Tracks.Select(t => t.Path));   // added while the scan ran (another drop, a single import)
        // Drops paths another import added meanwhile, so no path is in the library twice.
        found.RemoveAll(t => known.Contains(t.Path));
        Tracks.AddRange(found);
        return found;
    }

    /// <summary>Copies the cue-in, intro and outro markers of <paramref name="track"/> (often a deck's clone) onto the library's track with its path and saves.</summary>
    public void UpdateMarkers(Track track)
    {
        // Matched by path without case, the same rule the scan uses. An unknown path changes
        // nothing and skips the save.
        var stored = Tracks.FirstOrDefault(t => string.Equals(t.Path, track.Path, StringComparison.OrdinalIgnoreCase));
        if (stored is null) return;
        stored.CueIn = track.CueIn;
        stored.IntroEnd = track.IntroEnd;
        stored.OutroStart = track.OutroStart;
        Save();
    }
}
