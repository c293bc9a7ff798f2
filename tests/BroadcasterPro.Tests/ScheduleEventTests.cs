/*
 * Tests for ScheduleEvent. IsDue fires only from an occurrence's time to one minute after it, only
 * when enabled, and only on the listed weekdays for weekly events. Run marks an occurrence as
 * played and builds its block. Show blocks mix spots into the rotation, playlists skip missing
 * files, and every field survives a storage round trip.
 */
using BroadcasterPro.Services;

namespace BroadcasterPro.Tests;

[Collection("Storage")]
public class ScheduleEventTests
{
    static readonly DateTime At = new(2030, 3, 4, 7, 30, 0); // a Monday

    /// <summary>
    /// Monday and Wednesday count only for weekly events.
    /// </summary>
    static ScheduleEvent Event(ScheduleRecurrence recurrence, bool enabled = true) => new()
    {
        Title = "Morning show", At = At, Recurrence = recurrence, Kind = ScheduleBlockKind.Playlist, Enabled = enabled,
        DaysOfWeek = [DayOfWeek.Monday, DayOfWeek.Wednesday]
    };

    /// <summary>
    /// Once: due from At through one minute after. Daily: the next day at +0.99 min is due, the day
    /// before is not. Weekly: Wednesday (+2 days) is due, Tuesday is not.
    /// </summary>
    [Theory]
    [InlineData(ScheduleRecurrence.Once, true, 0, true)]
    [InlineData(ScheduleRecurrence.Once, true, -0.01, false)]
    [InlineData(ScheduleRecurrence.Once, true, 1.01, false)]
    [InlineData(ScheduleRecurrence.Once, false, 0.5, false)]
    [InlineData(ScheduleRecurrence.Daily, true, 1440 + 0.99, true)]
    [InlineData(ScheduleRecurrence.Daily, true, -1440, false)]
    [InlineData(ScheduleRecurrence.Weekly, true, 2 * 1440 + 0.5, true)]
    [InlineData(ScheduleRecurrence.Weekly, true, 1440 + 0.5, false)]
    public void IsDue_AtItsTimeWithinAMinute(ScheduleRecurrence recurrence, bool enabled, double minutesAfterAt, bool due) =>
        Assert.Equal(due, Event(recurrence, enabled).IsDue(At.AddMinutes(minutesAfterAt)));

    [Theory]
    [InlineData(ScheduleRecurrence.Once, 0)]
    [InlineData(ScheduleRecurrence.Daily, 1)]
    [InlineData(ScheduleRecurrence.Weekly, 2)]
    public void Run_PlaysEachOccurrenceOnce(ScheduleRecurrence recurrence, int daysToNext)
    {
        var evt = Event(recurrence);
        Assert.True(evt.IsDue(At.AddSeconds(5)));
        // Run records this occurrence, so 30 s later in the same minute it is no longer due; the
        // next occurrence still is, except for Once.
        evt.Run(At.AddSeconds(5));
        Assert.False(evt.IsDue(At.AddSeconds(30)));
        Assert.Equal(daysToNext > 0, evt.IsDue(At.AddDays(daysToNext).AddSeconds(30)));
    }

    [Fact]
    public void Show_PutsSpotsInRotationAtTheInterval_AllUnderOneNewBlockId()
    {
        string dir = TestSupport.NewFolder("show");
        var show = Event(ScheduleRecurrence.Daily);
        show.Kind = ScheduleBlockKind.Show;
        // Five 40 s tracks and two 1 s spots with a 1-minute interval: the expected order puts a
        // spot after every 80 s of music, the first point past a minute.
        show.TrackPaths = Enumerable.Range(1, 5).Select(i => TestSupport.WriteWav(Path.Combine(dir, $"T{i}.wav"), 40, channels: 1)).ToList();
        show.CommercialTrackPaths = new[] { "S1", "S2" }.Select(s => TestSupport.WriteWav(Path.Combine(dir, s + ".wav"), 1, channels: 1)).ToList();
        show.CommercialIntervalMinutes = 1;

        var block = show.Run(At);
        // Each run gets its own block id shared by all seven tracks.
        var next = show.Run(At.AddDays(1));

        Assert.Equal("T1 T2 S1 T3 T4 S2 T5", string.Join(" ", block.Select(t => t.Title)));
        Assert.Single(block.Select(t => t.ScheduledBlockId).Distinct());
        Assert.False(string.IsNullOrEmpty(block[0].ScheduledBlockId));
        Assert.Equal(7, next.Count(t => t.ScheduledBlockId == next[0].ScheduledBlockId));
        Assert.NotEqual(block[0].ScheduledBlockId, next[0].ScheduledBlockId);
    }

    [Fact]
    public void Playlist_LeavesOutMissingFiles()
    {
        string dir = TestSupport.NewFolder("playlist");
        var playlist = Event(ScheduleRecurrence.Once);
        // gone.wav is never written, so it is left out and B and A keep their order; titles come
        // from the file names.
        playlist.TrackPaths = [TestSupport.WriteWav(Path.Combine(dir, "B.wav"), 1), Path.Combine(dir, "gone.wav"), TestSupport.WriteWav(Path.Combine(dir, "A.wav"), 1)];
        Assert.Equal(["B", "A"], playlist.Run(At).Select(t => t.Title));
    }

    [Fact]
    public void Event_SurvivesStorage()
    {
        var evt = Event(ScheduleRecurrence.Weekly);
        evt.TrackPath = "/music/a.mp3"; evt.TrackPaths = ["/music/a.mp3", "/music/b.mp3"];
        evt.CommercialTrackPaths = ["/spots/s.mp3"]; evt.CommercialIntervalMinutes = 15; evt.Kind = ScheduleBlockKind.Show;
        // Run sets LastRun, so the round trip checks that too.
        evt.Run(At);
        Storage.Save("schedule", new List<ScheduleEvent> { evt });

        var loaded = Assert.Single(Storage.Load<List<ScheduleEvent>>("schedule"));

        Assert.Equal((evt.Title, evt.TrackPath, evt.At, evt.Recurrence, evt.Kind, evt.Enabled, evt.CommercialIntervalMinutes, evt.LastRun),
            (loaded.Title, loaded.TrackPath, loaded.At, loaded.Recurrence, loaded.Kind, loaded.Enabled, loaded.CommercialIntervalMinutes, loaded.LastRun));
        Assert.Equal(evt.TrackPaths, loaded.TrackPaths);
        Assert.Equal(evt.CommercialTrackPaths, loaded.CommercialTrackPaths);
        Assert.Equal(evt.DaysOfWeek, loaded.DaysOfWeek);
    }
}
