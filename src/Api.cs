using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace GallaRen.Core;

/// <summary>Errors from the server surface as ApiException, carrying the server's
/// own message when it sent one.</summary>
public class ApiException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public sealed class ApiClient
{
    // One client per process, reused.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private string? _token;
    private readonly string _base;

    public ApiClient(string server, string? token) { _token = token; _base = server.TrimEnd('/') + "/api/v1"; }

    // ---------- calls ----------

    /// <summary>Redeem a pairing code for a device identity. The only unauthenticated call.</summary>
    public Task<JsonObject> Pair(string code, string deviceName, string version) =>
        Send(HttpMethod.Post, "/pair", new JsonObject
        {
            ["code"] = code, ["platform"] = "windows", ["device_name"] = deviceName, ["agent_version"] = version,
        }, auth: false);

    public Task<JsonObject> Sync(JsonObject body) => Send(HttpMethod.Post, "/sync", body);

    public Task<JsonObject> ReportApps(JsonArray apps) =>
        Send(HttpMethod.Post, "/apps", new JsonObject { ["apps"] = apps });

    public async Task<JsonObject> CreateRequest(string type, int? minutes, string? appKey, string label, string? reason)
    {
        var r = await Send(HttpMethod.Post, "/requests", new JsonObject
            { ["type"] = type, ["minutes"] = minutes, ["app_key"] = appKey, ["label"] = label, ["reason"] = reason });
        return (JsonObject)r["request"]!;
    }

    public Task<JsonObject> ReportLocation(double lat, double lon, double? accuracyM) =>
        Send(HttpMethod.Post, "/location", new JsonObject { ["lat"] = lat, ["lon"] = lon, ["accuracy_m"] = accuracyM });

    public Task<JsonObject> CommandDone(int id, string result) =>
        Send(HttpMethod.Post, $"/commands/{id}/done", new JsonObject { ["result"] = result.Length > 200 ? result[..200] : result });

    public async Task<JsonObject> GetRequest(int id) =>
        (JsonObject)(await Send(HttpMethod.Get, $"/requests/{id}", null))["request"]!;

    // ---------- plumbing ----------

    private async Task<JsonObject> Send(HttpMethod method, string path, JsonObject? body, bool auth = true)
    {
        using var req = new HttpRequestMessage(method, _base + path);
        if (auth)
        {
            if (_token is null) throw new ApiException(401, "not paired");
            req.Headers.Authorization = new("Bearer", _token);
        }
        if (body is not null) req.Content = JsonContent.Create(body);

        using var res = await Http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        JsonObject? parsed = null;
        try { parsed = JsonNode.Parse(text) as JsonObject; } catch { }
        if (!res.IsSuccessStatusCode)
            throw new ApiException((int)res.StatusCode, parsed?["error"]?.GetValue<string>() ?? $"Server error ({(int)res.StatusCode})");
        return parsed ?? new JsonObject();
    }
}
