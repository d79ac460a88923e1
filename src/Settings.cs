/*
 * Stored as JSON in settings.json. Save rewrites the whole object, so callers load it, change
 * properties and save. Fields absent from the file keep their defaults.
 */
namespace Torritia;

/// This PC's own choices. A missing or bad file reads as none made.
internal sealed class Settings
{
    public string? Server { get; set; }
    public string? Client { get; set; }
    public bool TrayHintShown { get; set; }
    public string? SignedBy { get; set; }
    public int? NotServerStatus { get; set; }
    public string? NotServerReason { get; set; }
    public string? NotServerWhy { get; set; }
    public int[]? Window { get; set; }
    /// Unset follows Windows.
    public string? Language { get; set; }

    public static Settings Load(Paths p) => Json.Read<Settings>(p.SettingsFile) ?? new Settings();
    public void Save(Paths p) => Json.Write(p.SettingsFile, this);
}
