using BroadcasterPro.Models;

namespace BroadcasterPro.Services;

public enum ScheduleBlockKind { Show, Playlist, CommercialBreak }
public enum ScheduleRecurrence { Once, Daily, Weekly }

public sealed class ScheduleEvent
{
    public string Title { get; set; } = "";
    public string TrackPath { get; set; } = "";
    public List<string> TrackPaths { get; set; } = new();
    public List<string> CommercialTrackPaths { get; set; } = new();
    public int CommercialIntervalMinutes { get; set; }
    public DateTime At { get; set; }
    public ScheduleRecurrence Recurrence { get; set; }
    public List<DayOfWeek> DaysOfWeek { get; set; } = new();
    public ScheduleBlockKind Kind { get; set; }
    public bool Enabled { get; set; }
    /// <summary>Local time of the last <see cref="Run"/>: occurrences up to it have played.</summary>
    public DateTime? LastRun { get; set; }

    /// <summary>True when an occurrence (Once: At; Daily: At's time of day; Weekly: that time on DaysOfWeek; none before At)
    /// was reached within the minute before local time <paramref name="now"/> and has not run.</summary>
    public bool IsDue(DateTime now)
    {
        if (!Enabled) return false;
        // Once uses At itself; the others use today's date at At's time of day.
        var occurrence = Recurrence == ScheduleRecurrence.Once ? At : now.Date + At.TimeOfDay;
        // A time still ahead today means the latest occurrence was yesterday: At 23:59:30 at now
        // 00:00:10 gives yesterday 23:59:30, still within the minute. For Once the earlier day
        // fails the occurrence >= At check, so a future one-off is never due.
        if (occurrence > now) occurrence = occurrence.AddDays(-1);
        if (Recurrence == ScheduleRecurrence.Weekly && !DaysOfWeek.Contains(occurrence.DayOfWeek)) return false;
        // The caller must check at least once a minute or an occurrence is missed; LastRun stops a
        // second run within that minute.
        return occurrence >= At && now - occurrence < TimeSpan.FromMinutes(1) && (LastRun is null || LastRun < occurrence);
    }

    /// <summary>Marks a run at local time <paramref name="now"/> and returns the occurrence's block: the readable tracks in order
    /// (for a Show, a commercial spot in rotation each time the show audio since the start or the last spot reaches
    /// CommercialIntervalMinutes), all with one new ScheduledBlockId.</summary>
    public List<Track> Run(DateTime now)
    {
        LastRun = now;
        string blockId = Guid.NewGuid().ToString("N");
        var spots = Kind == ScheduleBlockKind.Show && CommercialIntervalMinutes > 0 ? Read(CommercialTrackPaths) : new();
        var block = new List<Track>();
        double sinceSpot = 0; int nextSpot = 0;
        foreach (var track in Read(TrackPaths))
        {
            block.Add(track);
            sinceSpot += track.DurationSeconds;
            // Only show audio counts toward the interval, not the spots. With a 30-minute interval
            // and 20-minute tracks, a spot follows the second, fourth, sixth track.
            if (spots.Count == 0 || sinceSpot < CommercialIntervalMinutes * 60) continue;
            // Cloned for each insertion, since the rotation can place the same spot several times
            // in one block.
            block.Add(spots[nextSpot++ % spots.Count].Clone());
            sinceSpot = 0;
        }
        foreach (var track in block) track.ScheduledBlockId = blockId;
        return block;
    }

    /// <summary>
    /// Non-audio or unreadable paths are dropped, so the block can be shorter than the path list.
    /// </summary>
    static List<Track> Read(IEnumerable<string> paths) => paths.Select(LibraryService.ReadTrack).OfType<Track>().ToList();
}
