/*
 * Holds the persisted model: wallpapers, power plans with their next-occurrence rule, the pending
 * shutdown, and AppState, which PowerEngine reads and changes. StateStore writes AppState as
 * indented JSON through a temporary file and keeps a backup of the previous save.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shijing;

public class Wallpaper
{
    public string Id { get; set; } = ""; public string Title { get; set; } = ""; public string Category { get; set; } = ""; public string Author { get; set; } = ""; public string License { get; set; } = "";
    public string Url { get; set; } = ""; public string LocalPath { get; set; } = "";
    /// <summary>
    /// JsonIgnore keeps this derived text out of the saved file. Empty parts are skipped, so a
    /// wallpaper with only Category and License shows "Category · License".
    /// </summary>
    [JsonIgnore] public string Caption => string.Join(" · ", new[] { Category, Author, License }.Where(s => !string.IsNullOrEmpty(s)));
    public override string ToString() => Title;
}

public class PowerPlan
{
    /// <summary>
    /// A new plan gets a 32-hex-digit Guid Id, which loading from JSON overwrites with the saved
    /// one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N"); public string Name { get; set; } = ""; public string Time { get; set; } = ""; public string Mode { get; set; } = "每天"; public bool Enabled { get; set; } = true;
    public DateTimeOffset? Next(DateTimeOffset now, TimeZoneInfo zone)
    {
        // Time must be exactly two-digit hours and minutes, or ParseExact throws.
        var time = TimeSpan.ParseExact(Time, @"hh\:mm", null); var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        // Days 0 to 8 cover today plus more than a week, so each mode finds a match. For example,
        // a workday plan asked late on Friday lands on Monday. Mode strings other than the two
        // checked count as every day.
        for (int day = 0; day <= 8; day++)
        {
            var local = today.AddDays(day) + time; bool weekend = local.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
            if ((Mode == "工作日" && weekend) || (Mode == "周末" && !weekend)) continue;
            var at = new DateTimeOffset(local, zone.GetUtcOffset(local));
            // A time equal to or earlier than now is skipped, and the loop moves on to the next
            // day.
            if (at > now) return at;
        }
        return null;
    }
}

public class PendingShutdown { public DateTimeOffset Target { get; set; } public List<string> Keys { get; set; } = []; }

public class AppState
{
    public bool RotationEnabled { get; set; } public string Source { get; set; } = "全部"; public string RotationMode { get; set; } = "按间隔"; public int IntervalMinutes { get; set; } = 30;
    public string RotationTimes { get; set; } = "08:00,12:00"; public string Selection { get; set; } = "随机不重复"; public bool PauseFullscreen { get; set; } = true; public bool PauseBattery { get; set; } = true;
    public string Fit { get; set; } = "智能填充"; public string Server { get; set; } = ""; public int CacheGb { get; set; } = 2;
    public bool PowerEnabled { get; set; } public List<PowerPlan> Plans { get; set; } = []; public string? PausedDate { get; set; } public PendingShutdown? Pending { get; set; } public HashSet<string> Handled { get; set; } = [];
    public List<Wallpaper> Wallpapers { get; set; } = []; public HashSet<string> Favorites { get; set; } = []; public HashSet<string> Seen { get; set; } = []; public string? CurrentId { get; set; } public string? CurrentPath { get; set; }
    public List<string> Logs { get; set; } = [];
    /// <summary>
    /// Past 200 entries the oldest are removed, so only the latest 200 remain.
    /// </summary>
    public void Log(string text) { Logs.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}"); if (Logs.Count > 200) Logs.RemoveRange(0, Logs.Count - 200); }
}

public class StateStore(string path)
{
    static readonly JsonSerializerOptions options = new() { WriteIndented = true };
    /// <summary>
    /// A missing file or JSON null gives defaults, while malformed JSON throws.
    /// </summary>
    public AppState Load() => File.Exists(path) ? JsonSerializer.Deserialize<AppState>(File.ReadAllText(path), options) ?? new() : new();
    public void Save(AppState state)
    {
        string temp = path + ".tmp"; File.WriteAllText(temp, JsonSerializer.Serialize(state, options));
        // File.Replace swaps the new file in and keeps the previous one as .bak. On the first save
        // there is nothing to replace, so the temporary file is moved instead.
        if (File.Exists(path)) File.Replace(temp, path, path + ".bak"); else File.Move(temp, path);
    }
}
