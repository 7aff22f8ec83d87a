using System.Text.RegularExpressions;

namespace GallaRen.Core;

/// <summary>Which rule blocked something, and the message shown on the block screen.</summary>
public record Verdict(BlockKind Kind, string Reason, string? AppKey = null)
{
    /// <summary>blocked_kind as the server expects it.</summary>
    public string Wire => Kind switch
    {
        BlockKind.Paused => "paused",
        BlockKind.Downtime => "downtime",
        BlockKind.Time or BlockKind.AppTime => "time",
        BlockKind.Site => "domain",
        _ => "app",
    };
}

/// <summary>Device-activity classification: a device that shows no input for five
/// minutes isn't being used — unless something kept the display on, which counts.
/// A locked session is never active.</summary>
public static class PresenceRule
{
    public const int IdleLimitSeconds = 300;

    public static bool IsActive(bool locked, int idleSeconds, bool displayKeptOn) =>
        !locked && (idleSeconds <= IdleLimitSeconds || displayKeptOn);
}

/// <summary>The local usage clock: effective minutes used today, total and per app.</summary>
public record Usage(int TotalMinutes, IReadOnlyDictionary<string, int> PerApp)
{
    public static readonly Usage Empty = new(0, new Dictionary<string, int>());
}

/// <summary>Pure policy evaluation — no I/O, no platform calls.</summary>
public static class Enforcer
{
    /// <summary>Which rule (if any) blocks this foreground app right now.
    /// Precedence: exemption, then always-allowed, then pause,
    /// downtime, blocked app, and time — device clock first, per-app clock second.</summary>
    public static Verdict? Check(Policy p, string exe, Usage usage, bool exempt, DateTimeOffset now)
    {
        exe = exe.ToLowerInvariant();
        if (exempt || p.AlwaysAllowedApps.Contains(exe)) return null; // never blocked
        if (p.IsPaused(now)) return new Verdict(BlockKind.Paused, "Your parent paused this computer");
        var d = p.ActiveDowntime(now);
        if (d is not null) return new Verdict(BlockKind.Downtime, $"{d.Name} until {d.End}");
        if (p.BlockedApps.Contains(exe)) return new Verdict(BlockKind.App, "This program is blocked", exe);
        if (MinutesLeftToday(p, usage, now) is <= 0)
            return new Verdict(BlockKind.Time, "Screen time is up for today");
        if (p.AppLimits.TryGetValue(exe, out int lim))
        {
            usage.PerApp.TryGetValue(exe, out int u);
            p.AppBonus.TryGetValue(exe, out int bonus);
            int left = lim + bonus - u;
            if (left <= 0) return new Verdict(BlockKind.AppTime, "Time for this program is up for today", exe);
        }
        return null;
    }

    /// <summary>Whole-device verdict: pause, downtime, or an exhausted device clock —
    /// the same checks Check applies, one at a time.</summary>
    public static Verdict? DeviceWide(Policy p, Usage usage, DateTimeOffset now)
    {
        if (p.IsPaused(now)) return new Verdict(BlockKind.Paused, "Your parent paused this computer");
        var d = p.ActiveDowntime(now);
        if (d is not null) return new Verdict(BlockKind.Downtime, $"{d.Name} until {d.End}");
        return MinutesLeftToday(p, usage, now) is <= 0
            ? new Verdict(BlockKind.Time, "Screen time is up for today") : null;
    }

    /// <summary>Minutes left on the device clock, code bonus and other devices included.
    /// Null = unlimited today.</summary>
    public static int? MinutesLeftToday(Policy p, Usage usage, DateTimeOffset now)
    {
        if (p.TodayLimit(now) is not int lim) return null;
        return lim + p.BonusToday - usage.TotalMinutes - p.UsedOtherDevices;
    }
}

/// <summary>Host and text matching against the policy's domain and keyword lists.
/// Candidates run most-specific first, so a rule for "x.com" also covers "api.x.com".</summary>
public static class Matcher
{
    private static readonly Regex NonWord = new("%20|\\+|[^\\p{L}\\p{N}]+", RegexOptions.Compiled);

    /// <summary>a.b.c.com → [a.b.c.com, b.c.com, c.com] (a leading "www." is dropped;
    /// stops before single-label TLDs).</summary>
    public static IEnumerable<string> HostCandidates(string host)
    {
        string h = host.ToLowerInvariant().TrimEnd('.');
        if (h.StartsWith("www.")) h = h[4..];
        yield return h;
        int i = h.IndexOf('.');
        while (i >= 0)
        {
            string rest = h[(i + 1)..];
            if (!rest.Contains('.')) yield break;
            yield return rest;
            i = h.IndexOf('.', i + 1);
        }
    }

    /// <summary>Allowed domains win, then blocked domains, then keywords of four or more
    /// characters (without spaces) found anywhere in the host.</summary>
    /// <returns>Reason to show ("Blocked site (x.com)" / 'Blocked word "casino"'), or null if allowed.</returns>
    public static string? BlockedHost(Policy p, string host)
    {
        var candidates = HostCandidates(host).ToList();
        if (candidates.Any(p.AllowedDomains.Contains)) return null;
        if (candidates.FirstOrDefault(p.BlockedDomains.Contains) is { } dom) return $"Blocked site ({dom})";
        string h = host.ToLowerInvariant();
        if (p.Keywords.FirstOrDefault(k => !k.Contains(' ') && k.Length >= 4 && h.Contains(k)) is { } kw)
            return $"Blocked word \"{kw}\"";
        return null;
    }

    /// <summary>Whole-word keyword match: the text is lowercased and every "%20", "+" or run of
    /// characters other than letters and digits becomes a single space, so phrases match across separators.</summary>
    public static string? BlockedText(Policy p, string text)
    {
        string norm = " " + NonWord.Replace(text.ToLowerInvariant(), " ").Trim() + " ";
        var hit = p.Keywords.FirstOrDefault(k => norm.Contains(" " + k + " "));
        return hit is null ? null : $"Blocked word \"{hit}\"";
    }
}

/// <summary>What the tray process reports to the service: the foreground app and its
/// window title, idle time and lock state.</summary>
public record TrayHello(string ForegroundExe, string ForegroundTitle, int IdleSeconds, bool Locked);
