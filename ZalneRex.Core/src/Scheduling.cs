using ZalneRex.Core.Models;

namespace ZalneRex.Core.Scheduling;

/// <summary>
/// The window rules the tray uses: the enabled DailyWindows when any exist, else one window per
/// listed day from the shared Start and End. Start at or after End runs past midnight; equal
/// times give 24 hours.
/// </summary>
public sealed class ScheduleEvaluator
{
    public bool IsActive(SchedulePolicy schedule, DateTimeOffset now) =>
        Windows(schedule).Any(window =>
        {
            int daysBack = ((int)now.DayOfWeek - (int)window.Day + 7) % 7;
            var start = new DateTimeOffset(now.Date.AddDays(-daysBack).Add(window.Start), now.Offset);
            var end = new DateTimeOffset(now.Date.AddDays(-daysBack).Add(window.End), now.Offset);
            if (window.Start >= window.End)
            {
                end = end.AddDays(1);
            }

            return now >= start && now < end;
        });

    internal static IEnumerable<DailyScheduleWindow> Windows(SchedulePolicy schedule) =>
        schedule.DailyWindows.Count > 0
            ? schedule.DailyWindows.Where(window => window.Enabled)
            : schedule.Days.Select(day => new DailyScheduleWindow { Day = day, Enabled = true, Start = schedule.Start, End = schedule.End });
}

public static class FocusReminder
{
    private static readonly TimeSpan Lead = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The nearest window start later than now and at most Lead away, or null.
    /// </summary>
    public static DateTimeOffset? UpcomingStart(SchedulePolicy schedule, DateTimeOffset now)
    {
        DateTimeOffset? nearest = null;
        foreach (DailyScheduleWindow window in ScheduleEvaluator.Windows(schedule))
        {
            int daysAhead = ((int)window.Day - (int)now.DayOfWeek + 7) % 7;
            var start = new DateTimeOffset(now.Date.AddDays(daysAhead).Add(window.Start), now.Offset);
            if (start <= now)
            {
                start = start.AddDays(7);
            }

            if (start - now <= Lead && (nearest is null || start < nearest))
            {
                nearest = start;
            }
        }

        return nearest;
    }
}
