namespace GallaRen.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using System.Text.Json.Nodes;


    /// <summary>
    /// A recurring downtime window: on the chosen weekdays, between Start and End (local
    /// time). A window with Start after End wraps midnight (21:00-07:00).
    /// </summary>
    public record Downtime(string Name, string Days, string Start, string End)
    {
        /// <summary>Whether `local` falls inside this window. Pure, so it's testable.</summary>
        public bool Covers(DateTimeOffset local)
        {
            bool On(int weekday) => Days.Contains((char)('0' + weekday)); // 0=Mon..6=Sun
            string now = local.ToString("HH:mm");
            int day = ((int)local.DayOfWeek + 6) % 7;         // 0=Mon..6=Sun
            int prev = (day + 6) % 7;
            if (string.CompareOrdinal(Start, End) > 0)        // wraps past midnight
                return (On(day) && string.CompareOrdinal(now, Start) >= 0)
                    || (On(prev) && string.CompareOrdinal(now, End) < 0);
            return On(day) && string.CompareOrdinal(now, Start) >= 0
                           && string.CompareOrdinal(now, End) < 0;
        }
    }

    /// <summary>Wraps a policy.json; every derived set and the upstream list is computed once in the constructor (policies are immutable).</summary>
    public sealed class Policy
    {
        /// <summary>The document this policy was read from.</summary>
        public JsonObject Raw { get; }

        /// <summary>Policy version. Missing counts as 0.</summary>
        public int Version { get; }

        // Child

        /// <summary>Child name, for notifications; empty if absent.</summary>
        public string ChildName { get; }

        /// <summary>The child's timezone, or the device's own when absent / unknown.</summary>
        public TimeZoneInfo Zone { get; }

        /// <summary>Minutes on weekdays, or null for unlimited.</summary>
        public int? WeekdayLimit { get; }

        /// <summary>Minutes on weekend days (Saturday, Sunday), or null for unlimited.</summary>
        public int? WeekendLimit { get; }

        /// <summary>Extra minutes granted for today.</summary>
        public int BonusToday { get; }

        /// <summary>Minutes from other devices this day (summed across every device of the child).</summary>
        public int UsedOtherDevices { get; }

        /// <summary>
        /// Per-app daily limits, minutes (0 = locked), keyed by stable app ID.
        /// </summary>
        public IReadOnlyDictionary<string, int> AppLimits { get; }

        /// <summary>
        /// Today's per-app top-up, minutes; spent only when that app's own allowance runs out.
        /// </summary>
        public IReadOnlyDictionary<string, int> AppBonus { get; }

        // Schedules

        /// <summary>List of downtime windows; empty if absent.</summary>
        public IReadOnlyList<Downtime> Downtime { get; }

        /// <summary>Until this instant the downtime windows are ignored; null when absent or unparseable.</summary>
        public DateTimeOffset? DowntimeOverrideUntil { get; }

        /// <summary>Blocks everything until this instant; null when absent or unparseable.</summary>
        public DateTimeOffset? PausedUntil { get; }

        /// <summary>IDs of apps the policy blocks, lowercased.</summary>
        public IReadOnlySet<string> BlockedApps { get; }

        /// <summary>IDs of apps exempt from downtime, lowercased.</summary>
        public IReadOnlySet<string> AlwaysAllowedApps { get; }

        /// <summary>Domains blocked for this child.</summary>
        public IReadOnlySet<string> BlockedDomains { get; }

        /// <summary>Allow list: when non-empty, the browser blocks everything not listed here.</summary>
        public IReadOnlySet<string> AllowedDomains { get; }

        // Web

        /// <summary>Blocked keywords.</summary>
        public IReadOnlyList<string> Keywords { get; }

        /// <summary>Per-engine safe-search rewrites, as published by the parent.</summary>
        public IReadOnlyDictionary<string, string> SafeSearchRewrites { get; }

        /// <summary>Whether the safe-search rewrites (google.com &gt; forcesafesearch.google.com) are applied.</summary>
        public bool SafeSearch { get; }

        /// <summary>Upstream DNS servers; Cloudflare's family resolvers when none are listed.</summary>
        public IReadOnlyList<string> UpstreamDns { get; }

        /// <summary>How often the agent re-reads this file, seconds (15 to 900).</summary>
        public int SyncSeconds { get; }

        /// <summary>True when the parent asked for an inventory refresh.</summary>
        public bool RescanApps { get; }

        /// <summary>
        /// Reads a policy.json document; missing or mistyped fields fall back to defaults.
        /// </summary>
        public Policy(JsonObject j)
        {
            Raw = j;
            Version = Int(j["version"]) ?? 0;
            var child = j["child"] as JsonObject;
            ChildName = Str(child?["name"]) ?? "";
            Zone = FindZone(Str(child?["timezone"]));

            var time = j["time"] as JsonObject ?? new JsonObject();
            WeekdayLimit = Int(time["weekday_limit"]);
            WeekendLimit = Int(time["weekend_limit"]);
            BonusToday = Int(time["bonus_minutes_today"]) ?? 0;
            UsedOtherDevices = Int(time["used_other_devices_today"]) ?? 0;
            AppLimits = IntMap(time["app_limits"], lower: true);
            AppBonus = IntMap(time["app_bonus_today"], lower: true);

            var downtime = j["downtime"] as JsonArray ?? new JsonArray();
            Downtime = downtime.OfType<JsonObject>().Select(d => new Downtime(
                Str(d["name"]) ?? "Downtime", Str(d["days"]) ?? "", Str(d["start"]) ?? "00:00",
                Str(d["end"]) ?? "00:00")).ToList();
            DowntimeOverrideUntil = Time(j["downtime_override_until"]);
            PausedUntil = Time(j["paused_until"]);

            var apps = j["apps"] as JsonObject ?? new JsonObject();
            BlockedApps = Strings(apps["blocked"]).Select(s => s.ToLowerInvariant()).ToHashSet();
            AlwaysAllowedApps = Strings(apps["always_allowed"]).Select(s => s.ToLowerInvariant()).ToHashSet();
            var web = j["web"] as JsonObject ?? new JsonObject();
            BlockedDomains = Strings(web["blocked_domains"]).ToHashSet();
            AllowedDomains = Strings(web["allowed_domains"]).ToHashSet();
            Keywords = Strings(web["blocked_keywords"]).ToList();
            SafeSearch = web["safe_search"] is JsonValue sv && sv.TryGetValue(out bool sb) && sb;
            var rewrites = web["safe_search_rewrites"] as JsonObject ?? new JsonObject();
            SafeSearchRewrites = rewrites.ToDictionary(kv => kv.Key, kv => Str(kv.Value) ?? "");
            var upstream = Strings(web["upstream_dns"]).ToList();
            UpstreamDns = upstream.Count > 0 ? upstream : [ "1.1.1.2", "1.0.0.2" ]; // Cloudflare Family
            SyncSeconds = Math.Clamp(Int(j["sync_seconds"]) ?? 60, 15, 900);
            RescanApps = j["rescan_apps"] is JsonValue rv && rv.TryGetValue(out bool rb) && rb;
        }

        /// <summary>Parses the policy JSON the parent wrote, or returns null when the file is unusable.</summary>
        public static Policy? Parse(string json)
        {
            // A truncated or half-written file means "no policy", not "no restrictions": the
            // caller skips the pass rather than acting on junk.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var node = JsonNode.Parse(json);
                return node is JsonObject obj && obj.Count > 0 ? new Policy(obj) : null;
            }
            catch (JsonException) { return null; }
        }

        /// <summary>The given instant in the child's zone.</summary>
        /// <param name="now">Now.</param>
        public DateTimeOffset Local(DateTimeOffset now) => TimeZoneInfo.ConvertTime(now, Zone);

        /// <summary>The current date, yyyy-MM-dd in the child's zone; daily counters reset when this rolls over.</summary>
        /// <param name="now">Now.</param>
        public string Day(DateTimeOffset now) => Local(now).ToString("yyyy-MM-dd");

        /// <summary>Day's limit for now: Saturday and Sunday use the weekend field (weekday otherwise); null means the day is unlimited.</summary>
        /// <param name="now">Now.</param>
        public int? TodayLimit(DateTimeOffset now) =>
            Local(now).DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday
                ? WeekendLimit : WeekdayLimit;

        /// <summary>Return the downtime window covering `now`, or null. The first match wins; a downtime override suspends the windows until the instant passes.</summary>
        public Downtime? ActiveDowntime(DateTimeOffset now)
        {
            if (DowntimeOverrideUntil is { } until && now < until) return null;
            var local = Local(now);
            return Downtime.FirstOrDefault(d => d.Covers(local));
        }

        /// <summary>True when a pause is set and still in the future, the whole device is blocked.</summary>
        public bool IsPaused(DateTimeOffset now) => PausedUntil is { } until && now < until;

        // A missing or unknown zone falls back to the device's own.
        static TimeZoneInfo FindZone(string? id)
        {
            if (id is null) return TimeZoneInfo.Local;
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch { return TimeZoneInfo.Local; }
        }

        static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;
        static int? Int(JsonNode? n) => n is JsonValue v && v.TryGetValue(out int i) ? i : null;
        static DateTimeOffset? Time(JsonNode? n) =>
            Str(n) is { } s && DateTimeOffset.TryParse(s, out var t) ? t : null;
        static IEnumerable<string> Strings(JsonNode? n) =>
            (n as JsonArray ?? []).Select(Str).Where(s => s != null)!;

        /// <summary>Reads an object of minutes; values that are not ints count as 0.</summary>
        static IReadOnlyDictionary<string, int> IntMap(JsonNode? n, bool lower)
        {
            var d = n as JsonObject ?? new JsonObject();
            return d.ToDictionary(kv => lower ? kv.Key.ToLowerInvariant() : kv.Key,
                kv => Int(kv.Value) ?? 0);
        }
    }

    /// <summary>Which rule is switching the device off.</summary>
    public enum BlockKind
    {
        /// <summary>A pause the parent set.</summary>
        Paused,

        /// <summary>A downtime window (bedtime, homework) is on.</summary>
        Downtime,

        /// <summary>This app is on the policy's block list.</summary>
        App,

        /// <summary>The device time limit is used up: weekday or weekend allowance plus bonuses.</summary>
        Time,

        /// <summary>This specific app is off for today: its own daily allowance plus today's top-up are used up.</summary>
        AppTime,

        /// <summary>A site outside the allow list (or on the block list) in the browser.</summary>
        Site
    }

    /// <summary>Pipe names shared by the agent, the policy app and the native messaging host.</summary>
    public static class Ipc
    {
        /// <summary>
        /// Named pipe the agent listens on.
        /// </summary>
        public const string PipeName = "GallaRenAgent";

        /// <summary>Local port the browser extensions connect to.</summary>
        public const int ExtensionPort = 47811;
    }
}
