/*
 * Checks ScheduleConfig.ComputeNextRun for each schedule type, and CopyTask.GetFileFilters parsing
 * of the filter text. Every fact compares exact times worked out from the fixed last run below.
 */
using FenteVan.Core.Models;
using Xunit;

namespace FenteVan.Tests;

public class ScheduleTests
{
    // A Wednesday.
    private static readonly DateTime Last = new(2026, 12, 16, 10, 30, 0);

    [Fact]
    public void IntervalTypes_CountFromTheLastRun()
    {
        Assert.Equal(Last.AddSeconds(45), new ScheduleConfig { Type = ScheduleType.EverySeconds, IntervalSeconds = 45 }.ComputeNextRun(Last));
        Assert.Equal(Last.AddMinutes(20), new ScheduleConfig { Type = ScheduleType.EveryMinutes, IntervalMinutes = 20 }.ComputeNextRun(Last));
        Assert.Equal(Last.AddHours(3),    new ScheduleConfig { Type = ScheduleType.EveryHours,   IntervalHours   = 3  }.ComputeNextRun(Last));
    }

    [Fact]
    public void Interval_WithoutALastRunCountsFromNow()
    {
        var before = DateTime.Now;
        // The call without a last run counts from the current time. Reading the clock before and
        // after the call allows for the clock moving while it runs.
        var next = new ScheduleConfig { Type = ScheduleType.EveryMinutes, IntervalMinutes = 10 }.ComputeNextRun()!.Value;
        Assert.InRange(next, before.AddMinutes(10), DateTime.Now.AddMinutes(10));
    }

    [Fact]
    public void DailyAt_TodayWhenStillAheadElseTomorrow()
    {
        Assert.Equal(new DateTime(2026, 12, 16, 18, 5, 0), new ScheduleConfig { Type = ScheduleType.DailyAt, Hour = 18, Minute = 5 }.ComputeNextRun(Last));
        // A slot equal to the last run does not count as still ahead: 10:30 against a last run at
        // 10:30 gives the 17th, not the 16th.
        Assert.Equal(new DateTime(2026, 12, 17, 10, 30, 0), new ScheduleConfig { Type = ScheduleType.DailyAt, Hour = 10, Minute = 30 }.ComputeNextRun(Last));
        // The default config is a daily run, and its readable form names the 06:00 slot.
        Assert.Equal("Daily at 06:00", ScheduleConfig.Default().ToHumanString());
    }

    [Fact]
    public void Weekly_NextChosenDayAtItsTime()
    {
        var weekly = new ScheduleConfig { Type = ScheduleType.Weekly, Hour = 9, Minute = 0, Days = new() { DayOfWeek.Monday, DayOfWeek.Wednesday } };
        // Wednesday 09:00 has passed, so the next is Monday.
        Assert.Equal(new DateTime(2026, 12, 21, 9, 0, 0), weekly.ComputeNextRun(Last));
        weekly.Days = new() { DayOfWeek.Wednesday };
        weekly.Hour = 8;
        // With only Wednesday at 08:00, that day's 08:00 is already before 10:30, so the next
        // match is a full week later, the 23rd.
        Assert.Equal(new DateTime(2026, 12, 23, 8, 0, 0), weekly.ComputeNextRun(Last));
        weekly.Days = new();
        // An empty day set yields no next run (null) rather than throwing.
        Assert.Null(weekly.ComputeNextRun(Last));
    }

    [Theory]
    [InlineData(null,              new[] { "*" })]
    [InlineData("  ",              new[] { "*" })]
    [InlineData("*.csv, *.txt",    new[] { "*.csv", "*.txt" })]
    [InlineData("Report_*.xlsx,,", new[] { "Report_*.xlsx" })]
    public void GetFileFilters_SplitsCommasAndBlankMeansAll(string? filter, string[] expected)
    {
        // A null or blank filter gives the single "*". Whitespace around entries is trimmed, and
        // the empty entries left by trailing commas are dropped.
        Assert.Equal(expected, new CopyTask { FileFilter = filter }.GetFileFilters());
    }
}
