/*
 * Applies a color theme by resolving a theme name to a palette of hex colors and writing each as a
 * SolidColorBrush into the application's resources under fixed keys. Normalize maps earlier theme
 * names and any casing onto the current list, falling back to the first theme, so Apply never
 * looks up an unknown palette.
 */
using System.Windows;
using System.Windows.Media;
namespace BroadcasterPro.Services;
public static class ThemeManager {
    /// <summary>
    /// Names[0] is the fallback for null or unrecognized names.
    /// </summary>
    public static readonly string[] Names = { "Primal Signal", "Aurora Wave", "Neon Circuit", "Live Ember", "Pearl Studio", "Primal Retro" };

    /// <summary>
    /// Earlier names are checked before the current list, so a saved older setting still resolves.
    /// </summary>
    static readonly Dictionary<string, string> PreviousNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Studio Dark"] = "Aurora Wave",
        ["Midnight Pulse"] = "Neon Circuit",
        ["On Air"] = "Live Ember",
        ["Light"] = "Pearl Studio",
        ["Primal Classic"] = "Primal Retro"
    };

    static readonly Dictionary<string, string[]> Palettes = new(StringComparer.OrdinalIgnoreCase) {
        ["Primal Signal"] = new[] { "#081820", "#10242E", "#19343E", "#31515A", "#39E0C6", "#B6F36D", "#FF6484", "#FFC45E", "#F0FBFA", "#9BB7BC", "#24434B", "#1C3941", "#285A5C" },
        ["Aurora Wave"] = new[] { "#100E20", "#19172D", "#24213E", "#403A65", "#B89AFF", "#60E0B8", "#FF6F91", "#FFD47A", "#F5F1FF", "#B2ABC9", "#302B4D", "#282442", "#46366B" },
        ["Neon Circuit"] = new[] { "#080F19", "#101B29", "#1B2B3D", "#304B60", "#42B7FF", "#A2F76A", "#FF5488", "#FFD34F", "#F0F8FF", "#9BB0C2", "#24394E", "#1A2D41", "#24506A" },
        ["Live Ember"] = new[] { "#1A1014", "#26171D", "#38232C", "#60404B", "#FF8064", "#65D6A0", "#FF4D69", "#FFC05C", "#FFF3EA", "#C2A9AA", "#452B32", "#352128", "#63343B" },
        ["Pearl Studio"] = new[] { "#F1F0EA", "#FFFEFA", "#E7E5DC", "#C9C5B8", "#176A7B", "#347450", "#B6444D", "#865C14", "#192830", "#58676D", "#E0DED4", "#F2F0E7", "#C8E0DF" },
        ["Primal Retro"] = new[] { "#151D28", "#202C39", "#2D3D4C", "#52606A", "#E5B466", "#AED18D", "#E47770", "#F3CD81", "#F4EFE4", "#B9B7AD", "#394752", "#2A3944", "#545044" }
    };

    /// <summary>
    /// Position i in every palette fills resource Keys[i], so palette entries must stay in this
    /// order and each palette needs at least this many colors.
    /// </summary>
    static readonly string[] Keys = { "Bg", "Panel", "Panel2", "Line", "Accent", "Green", "Red", "Amber", "TextBrush", "Muted", "ButtonHover", "ListHover", "ListSelected" };

    /// <summary>
    /// "light" resolves through the old-name map to "Pearl Studio"; null or "unknown" resolves to
    /// "Primal Signal".
    /// </summary>
    public static string Normalize(string? name) =>
        name is not null && PreviousNames.TryGetValue(name, out string? renamed) ? renamed :
        Names.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) ?? Names[0];

    /// <summary>
    /// Does nothing when no Application exists. Each call replaces the brush objects rather than
    /// changing existing ones.
    /// </summary>
    public static void Apply(string name) {
        var app = Application.Current;
        if (app is null) return;
        var colors = Palettes[Normalize(name)];
        for (int i = 0; i < Keys.Length; i++)
            app.Resources[Keys[i]] = new SolidColorBrush(Color.FromRgb(
                Convert.ToByte(colors[i][1..3],16),
                Convert.ToByte(colors[i][3..5],16),
                Convert.ToByte(colors[i][5..7],16)));
    }
}
