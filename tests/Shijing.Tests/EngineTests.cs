/*
 * Unit tests for PowerEngine's pending-shutdown life cycle. They use a fixed UTC+8 zone, a clock
 * of 22:57 on a Monday, and plans that run every day.
 */
using Shijing;
using Xunit;

public class EngineTests
{
    /// <summary>
    /// A custom zone with no adjustment rules has no daylight saving, so the offset stays at +8.
    /// </summary>
    static readonly TimeZoneInfo zone = TimeZoneInfo.CreateCustomTimeZone("UTC+8", TimeSpan.FromHours(8), "UTC+8", "UTC+8");
    static readonly DateTimeOffset now = new(2026, 12, 14, 22, 57, 0, TimeSpan.FromHours(8));

    static (AppState, PowerEngine) Plans(params string[] times)
    {
        var state = new AppState { PowerEnabled = true };
        foreach (var time in times) state.Plans.Add(new PowerPlan { Name = time, Time = time });
        return (state, new PowerEngine(state));
    }

    [Fact]
    public void DuePlansShareOnePendingThatDoesNotReturnAfterFinish()
    {
        var (state, engine) = Plans("23:00", "23:00", "23:07");
        Assert.True(engine.Tick(now, zone, true, false));
        // Both 23:00 plans are 3 minutes out and share one target. The 23:07 plan is 10 minutes
        // out, beyond the 5-minute lead, so its key is absent.
        Assert.Equal(now.AddMinutes(3), state.Pending!.Target);
        Assert.Equal(state.Plans.Take(2).Select(p => p.Id + "|" + now.AddMinutes(3).ToString("O")), state.Pending.Keys);
        engine.Finish("cancelled");
        // At 22:58 the 23:00 keys are already in Handled, and the 23:07 plan is still 9 minutes
        // away, so nothing becomes pending.
        Assert.False(engine.Tick(now.AddMinutes(1), zone, true, false));
        Assert.Null(state.Pending); Assert.EndsWith("cancelled", state.Logs[^1]);
    }

    [Fact]
    public void NoPendingWhileOffPausedTodayOrNotInteractive()
    {
        var (state, engine) = Plans("23:00");
        state.PowerEnabled = false; Assert.False(engine.Tick(now, zone, true, false));
        // This PausedDate is the 23:00 occurrence's own date, which blocks that occurrence.
        state.PowerEnabled = true; state.PausedDate = "2026-12-14"; Assert.False(engine.Tick(now, zone, true, false));
        state.PausedDate = null; Assert.False(engine.Tick(now, zone, false, false));
        Assert.Null(state.Pending);
    }

    [Fact]
    public void JumpOrSwitchedOffPlanClearsPending()
    {
        var (state, engine) = Plans("23:00");
        engine.Tick(now, zone, true, false);
        // A clock jump ends the pending shutdown even though its plan still exists.
        Assert.True(engine.Tick(now, zone, true, true)); Assert.Null(state.Pending);
        (state, engine) = Plans("23:00");
        // Disabling the only plan strips its key, which empties the pending shutdown and ends it.
        engine.Tick(now, zone, true, false); state.Plans[0].Enabled = false;
        Assert.True(engine.Tick(now, zone, true, false)); Assert.Null(state.Pending);
    }

    [Fact]
    public void DeferMovesTargetAndRecoverFinishesOnlyStalePending()
    {
        var (state, engine) = Plans("23:00");
        engine.Tick(now, zone, true, false); engine.Defer(now, 30);
        Assert.Equal(now.AddMinutes(30), state.Pending!.Target);
        // At now, the deferred target is still 30 minutes ahead, so Recover keeps the pending
        // shutdown. At 31 minutes past, the target has passed and Recover finishes it.
        engine.Recover(now); Assert.NotNull(state.Pending);
        engine.Recover(now.AddMinutes(31)); Assert.Null(state.Pending);
    }
}
