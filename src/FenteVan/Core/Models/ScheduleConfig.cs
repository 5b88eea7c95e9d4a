namespace FenteVan.Core.Models;

/// <summary>
/// When a task runs. Only the members of its Type are read: an interval for the Every* types,
/// Hour and Minute for DailyAt, and those with Days for Weekly. All times are local.
/// </summary>
public class ScheduleConfig
{
    public ScheduleType     Type            { get; set; } = ScheduleType.DailyAt;
    public int?             IntervalSeconds { get; set; }
    public int?             IntervalMinutes { get; set; }
    public int?             IntervalHours   { get; set; }
    public int?             Hour            { get; set; }
    public int?             Minute          { get; set; }
    public List<DayOfWeek>? Days            { get; set; }

    /// <summary>Daily at 06:00, as TaskEditForm starts.</summary>
    public static ScheduleConfig Default() => new() { Type = ScheduleType.DailyAt, Hour = 6, Minute = 0 };

    /// <summary>
    /// The first run after lastRun, or after now when the task has never run. An interval counts
    /// from lastRun, so a run missed while nothing was running is due at once. Null when the
    /// schedule can't give a time (a weekly schedule with no day).
    /// </summary>
    public DateTime? ComputeNextRun(DateTime? lastRun = null)
    {
        var from = lastRun ?? DateTime.Now;
        switch (Type)
        {
            case ScheduleType.EverySeconds: return from.AddSeconds(IntervalSeconds ?? 60);
            case ScheduleType.EveryMinutes: return from.AddMinutes(IntervalMinutes ?? 30);
            case ScheduleType.EveryHours:   return from.AddHours(IntervalHours ?? 1);
        }

        // DailyAt and Weekly: the first matching day whose time of day lies after from. Eight days
        // cover a weekly day that falls on from's own weekday but earlier in the day.
        for (var day = 0; day <= 7; day++)
        {
            var candidate = from.Date.AddDays(day).AddHours(Hour ?? 6).AddMinutes(Minute ?? 0);
            if (candidate <= from) continue;
            if (Type == ScheduleType.Weekly && !(Days?.Contains(candidate.DayOfWeek) ?? false)) continue;
            return candidate;
        }
        return null;
    }

    /// <summary>The schedule in words, for the task grid.</summary>
    public string ToHumanString()
    {
        var time = $"{Hour ?? 6:00}:{Minute ?? 0:00}";
        return Type switch
        {
            ScheduleType.EverySeconds => $"Every {IntervalSeconds ?? 60} seconds",
            ScheduleType.EveryMinutes => $"Every {IntervalMinutes ?? 30} minutes",
            ScheduleType.EveryHours   => $"Every {IntervalHours ?? 1} hours",
            ScheduleType.Weekly       => $"Weekly on {string.Join(", ", (Days ?? new()).OrderBy(d => d).Select(d => d.ToString().Substring(0, 3)))} at {time}",
            _                         => $"Daily at {time}",
        };
    }
}
