/*
 * Turns enabled power plans into at most one pending shutdown held in AppState. Tick creates the
 * pending shutdown when plans fall due within five minutes, and prunes it when plans vanish or the
 * clock jumps. Finish, Defer and Recover end it or move it. Finish copies its keys into Handled,
 * so the same occurrences never come back.
 */
namespace Shijing;

public class PowerEngine(AppState state)
{
    static readonly TimeSpan lead = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Returns true when the pending shutdown was created, changed or ended.
    /// </summary>
    public bool Tick(DateTimeOffset now, TimeZoneInfo zone, bool interactive, bool jumped)
    {
        if (state.Pending is { } pending)
        {
            if (jumped) { Finish("clock_changed"); return true; }
            // A key "planId|time" survives only while a plan with that Id stays enabled. Returning
            // false here means nothing was removed.
            if (pending.Keys.RemoveAll(k => !state.Plans.Any(p => p.Enabled && k.StartsWith(p.Id + "|"))) == 0) return false;
            if (pending.Keys.Count == 0) Finish("plans_removed");
            return true;
        }
        if (!state.PowerEnabled || !interactive) return false;
        // Example: at 22:57 a 23:00 plan is 3 minutes out and due, while a 23:07 plan is 10
        // minutes out and waits. Occurrences on PausedDate and keys already in Handled are
        // dropped.
        var due = state.Plans.Where(p => p.Enabled).Select(p => (plan: p, at: p.Next(now, zone))).Where(x => x.at.HasValue && x.at.Value - now <= lead && x.at.Value.ToString("yyyy-MM-dd") != state.PausedDate)
            .Select(x => (key: x.plan.Id + "|" + x.at!.Value.ToString("O"), at: x.at!.Value)).Where(x => !state.Handled.Contains(x.key)).ToList();
        if (due.Count == 0) return false;
        // Plans due together share one pending shutdown aimed at the earliest time.
        state.Pending = new() { Target = due.Min(x => x.at), Keys = due.Select(x => x.key).ToList() };
        return true;
    }

    public void Finish(string reason)
    {
        if (state.Pending is not { } pending) return;
        state.Handled.UnionWith(pending.Keys); state.Pending = null; state.Log("关机计划已结束：" + reason);
    }

    /// <summary>
    /// The keys stay the same, so a later Finish still marks the original occurrences handled.
    /// </summary>
    public void Defer(DateTimeOffset now, int minutes) { if (state.Pending != null) state.Pending.Target = now.AddMinutes(minutes); }

    public void Recover(DateTimeOffset now) { if (state.Pending != null && state.Pending.Target <= now) Finish("missed_on_start"); }
}
