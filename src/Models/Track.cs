/*
 * Holds one audio file's tags, length and cue points. JSON serialization skips the computed
 * display values and Status, and only Artist, Title and Status raise PropertyChanged, so other
 * fields changed after binding are not pushed to the view.
 */
using System.ComponentModel; using System.Text.Json.Serialization;
namespace BroadcasterPro.Models;

public sealed class Track : INotifyPropertyChanged
{
    public string Path { get; set; } = "";
    /// <summary>
    /// Artist and Title also notify Display, since Display is built from both.
    /// </summary>
    string _artist = ""; public string Artist { get => _artist; set => SetField(ref _artist, value, nameof(Artist), nameof(Display)); }
    string _title = ""; public string Title { get => _title; set => SetField(ref _title, value, nameof(Title), nameof(Display)); }
    public string Album { get; set; } = "";
    public string Genre { get; set; } = "";
    public double DurationSeconds { get; set; }
    public double CueIn { get; set; }
    public double? IntroEnd { get; set; }
    public double? OutroStart { get; set; }
    public string? ScheduledBlockId { get; set; }

    [JsonIgnore] public TimeSpan Duration => TimeSpan.FromSeconds(DurationSeconds);
    [JsonIgnore] public string DurationText => Fmt(Duration);
    /// <summary>
    /// With an empty Artist and Title "Intro" this shows "Intro"; with Artist "A" it shows "A -
    /// Intro".
    /// </summary>
    [JsonIgnore] public string Display => string.IsNullOrWhiteSpace(Artist) ? Title : Artist + " - " + Title;

    string _status = "";
    [JsonIgnore] public string Status { get => _status; set { if (_status != value) { _status = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status))); } } }
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Returns false and raises nothing when the value is unchanged, so repeated sets of the same
    /// text fire no events.
    /// </summary>
    bool SetField(ref string field, string value, params string[] properties) { if (field == value) return false; field = value; foreach (string property in properties) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property)); return true; }
    /// <summary>
    /// Copies the persisted fields only, so Status starts empty on the copy.
    /// </summary>
    public Track Clone() => new() { Path=Path, Artist=Artist, Title=Title, Album=Album, Genre=Genre, DurationSeconds=DurationSeconds, CueIn=CueIn, IntroEnd=IntroEnd, OutroStart=OutroStart, ScheduledBlockId=ScheduledBlockId };
    /// <summary>
    /// The hour part appears only from one hour up: 185 s gives "3:05", while 3725 s gives
    /// "1:02:05".
    /// </summary>
    public static string Fmt(TimeSpan t) => t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
}
