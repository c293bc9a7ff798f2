/*
 * Tests for LibraryService. They cover scanning a folder tree for new audio with tags and silence
 * markers, ReadTrack's fallbacks for untagged, non-audio and unreadable files, and UpdateMarkers
 * carrying marker edits from a cloned track into the library and its saved state.
 */
using BroadcasterPro.Services;

namespace BroadcasterPro.Tests;

[Collection("Storage")]
public class LibraryServiceTests
{
    /// <summary>
    /// Writes an ID3v2 tag into the file, creating it if absent, and returns the path so it can
    /// wrap WriteWav.
    /// </summary>
    static string Tag(string path, string artist, string title, string album, string genre)
    {
        using var file = TagLib.File.Create(path);
        var tag = file.GetTag(TagLib.TagTypes.Id3v2, true);
        tag.Performers = [artist]; tag.Title = title; tag.Album = album; tag.Genres = [genre];
        file.Save();
        return path;
    }

    [Fact]
    public async Task ScanAsync_AddsNewAudioUnderFolder_WithTagsAndSilenceMarkers()
    {
        string dir = TestSupport.NewFolder("scan");
        string tagged = Tag(TestSupport.WriteWav(Path.Combine(dir, "tagged.wav"), 2, channels: 1), "Artist A", "Song A", "Album A", "Jazz");
        // The upper-case extension and the two nested folders must still be found; notes.txt is
        // skipped and known is already in the library.
        string padded = TestSupport.WriteWav(Path.Combine(dir, "sub", "deeper", "padded.WAV"), 12, channels: 1, leadSilence: 1, tailSilence: 2);
        string known = TestSupport.WriteWav(Path.Combine(dir, "sub", "known.wav"), 1, channels: 1);
        File.WriteAllText(Path.Combine(dir, "sub", "notes.txt"), "not audio");
        var library = new LibraryService();
        library.Tracks.Add(new() { Path = known, Title = "Known" });

        var found = await library.ScanAsync(dir, progress: null, detectSilence: true);

        // Results come sorted by path ignoring case, so "sub/deeper/padded.WAV" comes before
        // "tagged.wav".
        Assert.Equal(new[] { padded, tagged }.Order(StringComparer.OrdinalIgnoreCase), found.Select(t => t.Path));
        // Three tracks: the known one plus the two found.
        Assert.Equal(3, library.Tracks.Count);
        var a = found.Single(t => t.Path == tagged);
        Assert.Equal(("Artist A", "Song A", "Album A", "Jazz"), (a.Artist, a.Title, a.Album, a.Genre));
        Assert.Equal(2, a.DurationSeconds, 1);
        Assert.Equal((0, null), (a.CueIn, a.OutroStart));
        var p = found.Single(t => t.Path == padded);
        // 12 s of audio plus 1 s lead and 2 s tail gives 15 s.
        Assert.Equal(15, p.DurationSeconds, 1);
        Assert.InRange(p.CueIn, 0.9, 1.0);
        Assert.InRange(p.OutroStart!.Value, 12.9, 13.1);

        // A file imported while the scan reads it (dropped on a deck meanwhile) is not added twice.
        string late = TestSupport.WriteWav(Path.Combine(dir, "late.wav"), 1, channels: 1);
        // Progress reports each path, and this handler adds it to the library as it is reported;
        // the scan must then return nothing and leave a single entry for late.wav.
        Assert.Empty(await library.ScanAsync(dir, new Importing(path => library.Tracks.Add(new() { Path = path })), detectSilence: false));
        Assert.Single(library.Tracks, t => t.Path == late);
    }

    /// <summary>
    /// Adapts a lambda to IProgress&lt;string&gt; so progress reports can add tracks during the
    /// scan.
    /// </summary>
    sealed class Importing(Action<string> import) : IProgress<string> { public void Report(string path) => import(path); }

    [Fact]
    public void ReadTrack_TitleFallsBackToFileName_NullWhenNotAudioOrUnreadable()
    {
        string dir = TestSupport.NewFolder("read");
        var plain = LibraryService.ReadTrack(TestSupport.WriteWav(Path.Combine(dir, "Morning Jingle.wav"), 1));
        // With no tags, the title is the file name without its extension and the artist is empty,
        // not null.
        Assert.Equal(("Morning Jingle", ""), (plain!.Title, plain.Artist));
        string text = Path.Combine(dir, "list.txt"), broken = Path.Combine(dir, "broken.mp3");
        File.WriteAllText(text, "x");
        File.WriteAllText(broken, "not an mp3 at all");
        // A non-audio extension and an .mp3 with text content both give null.
        Assert.Null(LibraryService.ReadTrack(text));
        Assert.Null(LibraryService.ReadTrack(broken));
    }

    [Fact]
    public void UpdateMarkers_FromDeckClone_ReachesLibraryAndSurvivesReload()
    {
        string path = TestSupport.WriteWav(Path.Combine(TestSupport.NewFolder("markers"), "cue.wav"), 1);
        var library = new LibraryService();
        // Load first so the save below keeps tracks already stored by other tests.
        library.Load();
        library.Tracks.Add(LibraryService.ReadTrack(path)!);
        library.Save();
        var clone = library.Tracks.Single(t => t.Path == path).Clone();
        clone.CueIn = 0.25; clone.IntroEnd = 0.5; clone.OutroStart = 0.75;

        // Only the clone carries the new markers, so the library entry with the same path must
        // take them over and the change must be saved, as a second service's Load shows.
        library.UpdateMarkers(clone);

        Assert.Equal(0.25, library.Tracks.Single(t => t.Path == path).CueIn);
        var reloaded = new LibraryService();
        reloaded.Load();
        var stored = reloaded.Tracks.Single(t => t.Path == path);
        Assert.Equal((0.25, 0.5, 0.75), (stored.CueIn, stored.IntroEnd, stored.OutroStart));
    }
}
