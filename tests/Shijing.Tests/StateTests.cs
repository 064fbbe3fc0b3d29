/*
 * Tests that StateStore round-trips an AppState, keeps a backup of the previous save and fails on
 * corrupt JSON. Also tests that PowerPlan.Next lands only on days its mode allows.
 */
using Shijing;
using Xunit;

public class StateTests
{
    [Fact]
    public void SaveLoadKeepsStateAndBackupAndCorruptFileThrows()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");
        var state = new AppState { Pending = new() { Target = DateTimeOffset.UnixEpoch, Keys = ["plan|1"] } };
        state.Plans.Add(new PowerPlan { Name = "晚间", Time = "23:00", Mode = "工作日" }); state.Favorites.Add("山河-远山"); state.Log("已应用：远山");
        // The second save goes through File.Replace, so .bak must equal this first file.
        new StateStore(path).Save(state); string first = File.ReadAllText(path);
        state.CacheGb = 5; new StateStore(path).Save(state);
        var loaded = new StateStore(path).Load();
        Assert.Equal(("晚间", "23:00", "工作日", state.Plans[0].Id), (loaded.Plans[0].Name, loaded.Plans[0].Time, loaded.Plans[0].Mode, loaded.Plans[0].Id));
        Assert.Contains("山河-远山", loaded.Favorites); Assert.Equal(["plan|1"], loaded.Pending!.Keys); Assert.Equal(state.Logs, loaded.Logs); Assert.Equal(5, loaded.CacheGb);
        Assert.Equal(first, File.ReadAllText(path + ".bak"));
        File.WriteAllText(path, "{ broken");
        // Load throws rather than falling back to defaults.
        Assert.ThrowsAny<Exception>(() => new StateStore(path).Load());
    }

    /// <summary>
    /// Three cases are checked. A workday plan asked late on Friday lands on Monday. An every-day
    /// plan lands later the same day. A weekend plan asked on Monday lands on Saturday.
    /// </summary>
    [Theory]
    [InlineData("工作日", "2026-12-11T23:30:00+08:00", "2026-12-14T23:00:00+08:00")]
    [InlineData("每天", "2026-12-14T22:00:00+08:00", "2026-12-14T23:00:00+08:00")]
    [InlineData("周末", "2026-12-14T10:00:00+08:00", "2026-12-19T23:00:00+08:00")]
    public void NextFallsOnTheDaysOfItsMode(string mode, string now, string next)
    {
        var zone = TimeZoneInfo.CreateCustomTimeZone("UTC+8", TimeSpan.FromHours(8), "UTC+8", "UTC+8");
        Assert.Equal(DateTimeOffset.Parse(next), new PowerPlan { Time = "23:00", Mode = mode }.Next(DateTimeOffset.Parse(now), zone));
    }
}
