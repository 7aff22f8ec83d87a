/*
 * Tests the block and time rules of Enforcer, the presence rule, and host and text matching in
 * Matcher. The policies come from PolicyTests.P and are checked at its FridayEvening instant. The
 * shared Rules policy sets a 60-minute weekday limit with 10 bonus minutes and 15 minutes used on
 * other devices, so the device budget is 70 minutes. game.exe gets 10 minutes plus 5 bonus.
 */
using static GallaRen.Core.Tests.PolicyTests;

namespace GallaRen.Core.Tests;

public class EnforcerTests
{
    // Friday 20:00 UTC; the bedtime window starts at 21:00 and the pause ends at 19:00.
    static Policy Rules(string extra = "") => P($$"""
        {"child": {"timezone": "UTC"}, "paused_until": "2026-12-18T19:00:00Z",
         "time": {"weekday_limit": 60, "bonus_minutes_today": 10, "used_other_devices_today": 15,
                  "app_limits": {"game.exe": 10}, "app_bonus_today": {"game.exe": 5} },
         "downtime": [{"name": "Bedtime", "days": "0123456", "start": "21:00", "end": "07:00"}],
         "apps": {"blocked": ["bad.exe"], "always_allowed": ["school.exe"]} {{extra}}}
        """);

    /// <summary>
    /// Builds usage from a device total and a game.exe count; no other app has an entry.
    /// </summary>
    static Usage Used(int total, int game = 0) => new(total, new Dictionary<string, int> { ["game.exe"] = game });

    [Fact]
    public void Check_FollowsItsPrecedence()
    {
        var p = Rules();
        // At 20:00 neither the pause, which ended at 19:00, nor bedtime is in effect. Two hours
        // earlier the computer is paused, and two hours later it is bedtime.
        var now = FridayEvening;
        var paused = now.AddHours(-2);
        var bedtime = now.AddHours(2);
        // Both an exempt check and an always-allowed app, matched ignoring case, return null while
        // paused with 100 minutes used. So both come before every block.
        Assert.Null(Enforcer.Check(p, "bad.exe", Used(100), exempt: true, paused));
        Assert.Null(Enforcer.Check(p, "School.EXE", Used(100), false, paused));
        Assert.Equal(new Verdict(BlockKind.Paused, "Your parent paused this computer"),
            Enforcer.Check(p, "bad.exe", Used(100), false, paused));
        Assert.Equal(new Verdict(BlockKind.Downtime, "Bedtime until 07:00"),
            Enforcer.Check(p, "bad.exe", Used(100), false, bedtime));
        Assert.Equal(new Verdict(BlockKind.App, "This program is blocked", "bad.exe"),
            Enforcer.Check(p, "BAD.exe", Used(100), false, now));
        // 55 used plus 15 from other devices reaches the 70-minute budget while game.exe is also
        // past its 15. The device-wide Time kind wins over the app limit.
        Assert.Equal(BlockKind.Time, Enforcer.Check(p, "game.exe", Used(55, 20), false, now)?.Kind);
        Assert.Equal(new Verdict(BlockKind.AppTime, "Time for this program is up for today", "game.exe"),
            Enforcer.Check(p, "Game.exe", Used(20, 15), false, now));
        Assert.Null(Enforcer.Check(p, "game.exe", Used(20, 14), false, now));
        // 54 + 15 = 69 stays under 70. The 50 minutes are booked to game.exe, which does not
        // affect other.exe.
        Assert.Null(Enforcer.Check(p, "other.exe", Used(54, 50), false, now));
    }

    [Fact]
    public void Verdict_WireNamesEachKind()
    {
        string W(BlockKind k) => new Verdict(k, "").Wire;
        // GetValues lists the six kinds in declaration order. "time" appears twice, so two kinds
        // share that wire name.
        Assert.Equal(["paused", "downtime", "app", "time", "time", "domain"],
            Enum.GetValues<BlockKind>().Select(W));
    }

    [Fact]
    public void DeviceWide_BlocksOnPauseDowntimeAndTheDeviceClockOnly()
    {
        var p = Rules();
        Assert.Equal(BlockKind.Paused, Enforcer.DeviceWide(p, Used(0), FridayEvening.AddHours(-2))?.Kind);
        Assert.Equal(BlockKind.Downtime, Enforcer.DeviceWide(p, Used(0), FridayEvening.AddHours(2))?.Kind);
        Assert.Equal(new Verdict(BlockKind.Time, "Screen time is up for today"),
            Enforcer.DeviceWide(p, Used(55), FridayEvening));
        // 99 minutes on game.exe makes no difference here, because DeviceWide ignores per-app
        // limits; 54 + 15 = 69 stays under the 70-minute budget.
        Assert.Null(Enforcer.DeviceWide(p, Used(54, 99), FridayEvening));
    }

    [Fact]
    public void MinutesLeftToday_CountsBonusAndOtherDevices_NullWhenUnlimited()
    {
        // 35 = 60 weekday + 10 bonus − 20 used here − 15 on other devices.
        Assert.Equal(60 + 10 - 20 - 15, Enforcer.MinutesLeftToday(Rules(), Used(20), FridayEvening));
        Assert.Null(Enforcer.MinutesLeftToday(Rules(), Used(20), FridayEvening.AddDays(1))); // no weekend_limit
    }

    [Fact]
    public void Presence_IdlePastFiveMinutesOrLockedIsInactive()
    {
        // Exactly 300 idle seconds still counts as active. A display kept on outweighs idling, and
        // a lock outweighs both.
        Assert.True(PresenceRule.IsActive(locked: false, idleSeconds: 300, displayKeptOn: false));
        Assert.False(PresenceRule.IsActive(false, 301, false));
        Assert.True(PresenceRule.IsActive(false, 3600, displayKeptOn: true));
        Assert.False(PresenceRule.IsActive(locked: true, 0, true));
    }
}

public class MatcherTests
{
    static readonly Policy Web = P("""
        {"web": {"blocked_domains": ["example.com"], "allowed_domains": ["kids.example.com"],
                 "blocked_keywords": ["casino", "bet", "poker chips"]}}
        """);

    [Fact]
    public void HostCandidates_RunMostSpecificFirst()
    {
        // The host is lowercased, the trailing dot and a leading www are dropped, and suffixes are
        // listed down to two labels. A single-label host comes back as it is.
        Assert.Equal(["a.b.example.com", "b.example.com", "example.com"], Matcher.HostCandidates("WWW.A.b.Example.com."));
        Assert.Equal(["localhost"], Matcher.HostCandidates("localhost"));
    }

    [Fact]
    public void BlockedHost_AllowedWinsThenDomainsThenKeywords()
    {
        // A host under an allowed domain passes even though a blocked domain also covers it.
        Assert.Null(Matcher.BlockedHost(Web, "a.kids.example.com"));
        Assert.Equal("Blocked site (example.com)", Matcher.BlockedHost(Web, "www.example.com"));
        Assert.Equal("Blocked site (example.com)", Matcher.BlockedHost(Web, "api.example.com"));
        // For hosts, a keyword matches anywhere inside the name. Keywords shorter than four
        // letters or containing a space are not used for hosts.
        Assert.Equal("Blocked word \"casino\"", Matcher.BlockedHost(Web, "BigCasino.net"));
        Assert.Null(Matcher.BlockedHost(Web, "bet.net"));           // keyword shorter than four
        Assert.Null(Matcher.BlockedHost(Web, "pokerchips.net"));    // keyword with a space
        Assert.Null(Matcher.BlockedHost(Web, "example.org"));
    }

    [Fact]
    public void BlockedText_MatchesWholeWordsAcrossSeparators()
    {
        Assert.Equal("Blocked word \"poker chips\"", Matcher.BlockedText(Web, "q=Poker+Chips"));
        Assert.Equal("Blocked word \"poker chips\"", Matcher.BlockedText(Web, "buy poker%20chips"));
        Assert.Equal("Blocked word \"poker chips\"", Matcher.BlockedText(Web, "Poker... chips!"));
        // Text matching needs whole words, so bet inside alphabet and betting, and casino inside
        // casinos, do not match.
        Assert.Null(Matcher.BlockedText(Web, "the alphabet betting casinos"));
    }
}
