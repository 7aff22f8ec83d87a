/*
 * Checks Policy.Parse and the day and time rules of a parsed Policy. Parse must read each known
 * field and put a default in place of a mistyped or missing one without failing. It returns null
 * only for input it cannot use at all. The later tests build small policies through P and check
 * weekend limits in the child's zone, downtime windows, the downtime override and the pause end at
 * fixed December 2026 instants.
 */
namespace GallaRen.Core.Tests;

public class PolicyTests
{
    /// <summary>
    /// This uses the null-forgiving operator, so call it only with JSON that Parse accepts.
    /// EnforcerTests shares it.
    /// </summary>
    internal static Policy P(string json) => Policy.Parse(json)!;

    // Friday 2026-12-18 in UTC; Saturday 05:00 in Tokyo.
    internal static readonly DateTimeOffset FridayEvening = new(2026, 12, 18, 20, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Parse_ReadsTheFields()
    {
        var p = P("""
            {"version": 3, "child": {"name": "Mia", "timezone": "Asia/Tokyo"},
             "time": {"weekday_limit": 60, "weekend_limit": 120, "bonus_minutes_today": 10,
                      "used_other_devices_today": 5, "app_limits": {"Game.exe": 30}, "app_bonus_today": {"GAME.EXE": 15}},
             "downtime": [{"name": "Bedtime", "days": "0123456", "start": "21:00", "end": "07:00"}, {}],
             "downtime_override_until": "2026-12-18T22:00:00Z", "paused_until": "2026-12-18T21:00:00Z",
             "apps": {"blocked": ["Bad.EXE", 4], "always_allowed": ["School.exe"]},
             "web": {"blocked_domains": ["x.com"], "allowed_domains": ["kids.x.com"], "blocked_keywords": ["casino"],
                     "safe_search": true, "safe_search_rewrites": {"google.com": "forcesafesearch.google.com"},
                     "upstream_dns": ["9.9.9.9"]},
             "sync_seconds": 120, "rescan_apps": true}
            """);
        Assert.Equal((3, "Mia", "Asia/Tokyo"), (p.Version, p.ChildName, p.Zone.Id));
        Assert.Equal((60, 120, 10, 5), (p.WeekdayLimit, p.WeekendLimit, p.BonusToday, p.UsedOtherDevices));
        // App names are lowercased on read, so "Game.exe" and "GAME.EXE" both land under game.exe.
        Assert.Equal(30, p.AppLimits["game.exe"]);
        Assert.Equal(15, p.AppBonus["game.exe"]);
        // An empty downtime entry still becomes a window, named "Downtime" with no days, running
        // 00:00 to 00:00.
        Assert.Equal([new Downtime("Bedtime", "0123456", "21:00", "07:00"), new Downtime("Downtime", "", "00:00", "00:00")], p.Downtime);
        Assert.Equal(FridayEvening.AddHours(2), p.DowntimeOverrideUntil);
        Assert.Equal(FridayEvening.AddHours(1), p.PausedUntil);
        // The number 4 in the blocked list is skipped, and the name is lowercased.
        Assert.Equal(["bad.exe"], p.BlockedApps);
        Assert.Equal(["school.exe"], p.AlwaysAllowedApps);
        Assert.Equal(["x.com"], p.BlockedDomains);
        Assert.Equal(["kids.x.com"], p.AllowedDomains);
        Assert.Equal(["casino"], p.Keywords);
        Assert.True(p.SafeSearch);
        Assert.Equal("forcesafesearch.google.com", p.SafeSearchRewrites["google.com"]);
        Assert.Equal(["9.9.9.9"], p.UpstreamDns);
        Assert.Equal(120, p.SyncSeconds);
        Assert.True(p.RescanApps);
    }

    [Fact]
    public void Parse_MistypedOrMissingFieldsFallBackToDefaults()
    {
        var p = P("""
            {"version": "3", "child": {"name": 7, "timezone": "Nowhere/Atlantis"},
             "time": {"weekday_limit": "60", "app_limits": {"a.exe": "x"}}, "downtime": {"name": "x"},
             "paused_until": "soon", "apps": ["bad.exe"], "web": {"safe_search": "yes", "upstream_dns": "9.9.9.9"},
             "sync_seconds": 1, "rescan_apps": "yes"}
            """);
        // A version given as a string reads as 0 and a non-string name as empty. An unknown time
        // zone falls back to the local zone.
        Assert.Equal((0, "", TimeZoneInfo.Local), (p.Version, p.ChildName, p.Zone));
        Assert.Null(p.WeekdayLimit);
        // A non-numeric app limit keeps its key with 0 minutes.
        Assert.Equal(0, p.AppLimits["a.exe"]);
        // Downtime given as an object and apps given as an array are the wrong shapes, so both
        // read as empty.
        Assert.Empty(p.Downtime);
        Assert.Null(p.PausedUntil);
        Assert.Empty(p.BlockedApps);
        Assert.False(p.SafeSearch);
        // A single string for upstream_dns is not taken, and the default pair of resolvers is
        // used.
        Assert.Equal(["1.1.1.2", "1.0.0.2"], p.UpstreamDns);
        // sync_seconds is kept within 15 to 900: 1 becomes 15 and 5000 becomes 900.
        Assert.Equal(15, p.SyncSeconds);
        Assert.False(p.RescanApps);
        Assert.Equal(900, P("""{"sync_seconds": 5000}""").SyncSeconds);
    }

    [Theory]
    [InlineData("")]
    [InlineData("{\"version\": 1")]
    [InlineData("{}")]
    [InlineData("[1]")]
    public void Parse_UnusableFileGivesNull(string json) => Assert.Null(Policy.Parse(json));

    [Fact]
    public void TodayLimit_UsesTheWeekendInTheChildsZone()
    {
        const string limits = """ "time": {"weekday_limit": 60, "weekend_limit": 120}""";
        var tokyo = P($$"""{"child": {"timezone": "Asia/Tokyo"}, {{limits}} }""");
        var utc = P($$"""{"child": {"timezone": "UTC"}, {{limits}} }""");
        // 20:00 Friday UTC is 05:00 Saturday in Tokyo, nine hours ahead, so the weekend limit and
        // the Tokyo date apply.
        Assert.Equal(120, tokyo.TodayLimit(FridayEvening));
        Assert.Equal("2026-12-19", tokyo.Day(FridayEvening));
        Assert.Equal(60, utc.TodayLimit(FridayEvening));
        Assert.Equal("2026-12-18", utc.Day(FridayEvening));
        Assert.Equal(120, utc.TodayLimit(FridayEvening.AddDays(2))); // Sunday
    }

    /// <summary>
    /// Builds a UTC instant on the given December 2026 day from an "HH:mm" string.
    /// </summary>
    static DateTimeOffset At(int day, string hhmm) => // day of December 2026: 18 is a Friday
        new(2026, 12, day, int.Parse(hhmm[..2]), int.Parse(hhmm[3..]), 0, TimeSpan.Zero);

    [Fact]
    public void Downtime_CoversSameDayAndWrappingWindows()
    {
        // Day digit 4 covers Friday the 18th, so the digits count from 0 for Monday. A window
        // includes its start and excludes its end.
        var homework = new Downtime("Homework", "4", "16:00", "18:00"); // Fridays
        Assert.True(homework.Covers(At(18, "16:00")));
        Assert.False(homework.Covers(At(18, "18:00")));
        Assert.False(homework.Covers(At(18, "15:59")));
        Assert.False(homework.Covers(At(19, "17:00")));

        // A window whose end comes before its start runs past midnight, and its morning part
        // belongs to the day the window began. So Saturday 06:59 is covered by Friday's window,
        // but Friday 06:00 would need Thursday in the days.
        var bedtime = new Downtime("Bedtime", "4", "21:00", "07:00"); // Friday night
        Assert.True(bedtime.Covers(At(18, "22:00")));  // evening part, on Friday
        Assert.True(bedtime.Covers(At(19, "06:59")));  // morning part, on Saturday
        Assert.False(bedtime.Covers(At(19, "07:00")));
        Assert.False(bedtime.Covers(At(18, "06:00"))); // Thursday night isn't on
        Assert.False(bedtime.Covers(At(19, "22:00")));
    }

    [Fact]
    public void ActiveDowntime_IsSuspendedByTheOverride_AndPauseEndsOnTime()
    {
        var p = P("""
            {"child": {"timezone": "UTC"}, "paused_until": "2026-12-18T21:00:00Z",
             "downtime_override_until": "2026-12-18T22:00:00Z",
             "downtime": [{"name": "Bedtime", "days": "4", "start": "20:00", "end": "23:00"}]}
            """);
        // The override until 22:00 hides bedtime at 21:30. From 22:00 bedtime is back until its
        // 23:00 end, which is excluded.
        Assert.Null(p.ActiveDowntime(At(18, "21:30")));
        Assert.Equal("Bedtime", p.ActiveDowntime(At(18, "22:00"))?.Name);
        Assert.Null(p.ActiveDowntime(At(18, "23:00")));
        Assert.True(p.IsPaused(At(18, "20:59")));
        // The pause ends exactly at paused_until.
        Assert.False(p.IsPaused(At(18, "21:00")));
    }
}
