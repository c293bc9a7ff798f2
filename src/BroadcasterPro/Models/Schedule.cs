namespace BroadcasterPro.Services;

public enum ScheduleBlockKind { Show, Playlist, CommercialBreak }
public enum ScheduleRecurrence { Once, Daily, Weekly }
