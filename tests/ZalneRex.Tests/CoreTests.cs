/*
 * Checks the schedule evaluator, the five-minute focus reminder and the device licence store
 * against fixed times and a local HTTP listener. Every time is built through At, which fixes year,
 * month and offset so only day, hour and minute vary. The licence test first calls with nothing
 * listening, then starts LicenseServer on that same free port, so one port sees both the
 * connection failure and the server's refusal.
 */
using System.Net;
using System.Net.Http;
using ZalneRex.Core.Licensing;
using ZalneRex.Core.Models;
using ZalneRex.Core.Scheduling;
using ZalneRex.Stubs;

public class ScheduleTests
{
    // 2026-12-14 is a Monday.
    private static DateTimeOffset At(int day, int hour, int minute = 0) => new(2026, 12, day, hour, minute, 0, TimeSpan.FromHours(1));

    [Fact]
    public void EvaluatorAppliesFlatDaysPastMidnightWindowsAndDisabledWindows()
    {
        var flat = new SchedulePolicy { Days = [DayOfWeek.Monday], Start = new TimeSpan(8, 0, 0), End = new TimeSpan(12, 0, 0) };
        // Start is inclusive and End exclusive: 08:00 on Monday counts, 12:00 does not, and 09:00
        // on Tuesday the 15th falls outside because only Monday is listed.
        Assert.True(new ScheduleEvaluator().IsActive(flat, At(14, 8)));
        Assert.False(new ScheduleEvaluator().IsActive(flat, At(14, 12)));
        Assert.False(new ScheduleEvaluator().IsActive(flat, At(15, 9)));

        var night = new SchedulePolicy { DailyWindows = [new DailyScheduleWindow { Day = DayOfWeek.Monday, Enabled = true, Start = new TimeSpan(22, 0, 0), End = new TimeSpan(6, 0, 0) }] };
        // A window whose End is before its Start runs past midnight into the next day: Monday
        // 22:00–06:00 still covers Tuesday 05:59, while Monday 05:00 comes before that window
        // opened.
        Assert.True(new ScheduleEvaluator().IsActive(night, At(15, 5, 59)));
        Assert.False(new ScheduleEvaluator().IsActive(night, At(14, 5)));

        // Per-day windows replace the flat days, and a disabled window never applies.
        var disabled = new SchedulePolicy { Days = [DayOfWeek.Monday], DailyWindows = [new DailyScheduleWindow { Day = DayOfWeek.Monday, Enabled = false }] };
        // The disabled Monday row wins over the flat Monday entry, so Monday 10:00 is inactive.
        Assert.False(new ScheduleEvaluator().IsActive(disabled, At(14, 10)));
    }

    [Fact]
    public void ReminderGivesTheNearestStartWithinFiveMinutes()
    {
        var schedule = new SchedulePolicy
        {
            DailyWindows =
            [
                new DailyScheduleWindow { Day = DayOfWeek.Monday, Enabled = true, Start = new TimeSpan(9, 4, 0) },
                new DailyScheduleWindow { Day = DayOfWeek.Monday, Enabled = true, Start = new TimeSpan(9, 2, 0) },
                new DailyScheduleWindow { Day = DayOfWeek.Tuesday, Enabled = true, Start = new TimeSpan(0, 3, 0) }
            ]
        };
        // At 09:00 both Monday starts lie ahead; 09:02 is nearer than 09:04 and is the one
        // returned.
        Assert.Equal(At(14, 9, 2), FocusReminder.UpcomingStart(schedule, At(14, 9)));
        // At 08:56 the nearest start, 09:02, is six minutes away, past the five-minute limit.
        Assert.Null(FocusReminder.UpcomingStart(schedule, At(14, 8, 56)));
        // At 09:05 both Monday starts have passed and Tuesday's is hours away.
        Assert.Null(FocusReminder.UpcomingStart(schedule, At(14, 9, 5)));
        // At 23:59 the search crosses midnight: Tuesday 00:03 is four minutes ahead and is
        // returned on the next day.
        Assert.Equal(At(15, 0, 3), FocusReminder.UpcomingStart(schedule, At(14, 23, 59)));
    }
}

public class DeviceLicenseStoreTests
{
    [Fact]
    public async Task StandInRefusalGivesFalseAndItsMessageAndAnUnreachableServerThrows()
    {
        int port = TestEnvironment.FreePort();
        var license = new DeviceLicense { ServerUrl = $"http://127.0.0.1:{port}", LicenseToken = "token" };
        // With nothing listening, the HttpRequestException escapes ValidateAsync instead of
        // becoming a false result.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => DeviceLicenseStore.ValidateAsync(license));

        using HttpListener server = LicenseServer.Start(port);
        // A reachable server that refuses yields a false flag, the server's refusal text as the
        // message, and no licence.
        Assert.Equal((false, LicenseServer.Refusal, (DeviceLicense?)null), await DeviceLicenseStore.ValidateAsync(license));
        Assert.Equal((false, LicenseServer.Refusal, (DeviceLicense?)null), await DeviceLicenseStore.RedeemAsync($"http://127.0.0.1:{port}/", "ABCD1234", "PC"));
        // Neither refused call leaves a licence behind for Load to find.
        Assert.Null(DeviceLicenseStore.Load());
    }

    [Fact]
    public void OfflineLeaseHoldsUntilItsEnd()
    {
        var license = new DeviceLicense { OfflineLeaseUntil = new DateTimeOffset(2026, 12, 20, 0, 0, 0, TimeSpan.Zero) };
        // The lease end is exclusive: one second before it still counts, the exact end does not,
        // and a licence without OfflineLeaseUntil never has a lease.
        Assert.True(DeviceLicenseStore.HasOfflineLease(license, license.OfflineLeaseUntil.Value.AddSeconds(-1)));
        Assert.False(DeviceLicenseStore.HasOfflineLease(license, license.OfflineLeaseUntil.Value));
        Assert.False(DeviceLicenseStore.HasOfflineLease(new DeviceLicense(), license.OfflineLeaseUntil.Value));
    }
}
