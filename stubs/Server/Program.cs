// A stand-in for the parent's server, not the real one: an in-memory ASP.NET Core minimal API that
// answers only the calls GallaRen.Core's ApiClient makes, so the library and its example run here.
//   dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 --code <pairing code> --policy <policy.json>
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
string code = app.Configuration["code"] ?? throw new ArgumentException("--code <pairing code> is required");
string policyPath = app.Configuration["policy"] ?? throw new ArgumentException("--policy <policy.json> is required");
var tokens = new ConcurrentDictionary<string, int>(); // device token -> device id
var requests = new ConcurrentDictionary<int, JsonObject>();
int lastDevice = 0, lastRequest = 0;

static IResult Error(int status, string message) => Results.Json(new JsonObject { ["error"] = message }, statusCode: status);

// One line per call; every call but /pair needs a token this server issued.
app.Use(async (ctx, next) =>
{
    ctx.Request.EnableBuffering();
    string body = await new StreamReader(ctx.Request.Body, leaveOpen: true).ReadToEndAsync();
    ctx.Request.Body.Position = 0;
    Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path} {body}");
    string auth = ctx.Request.Headers.Authorization.ToString();
    if (ctx.Request.Path != "/api/v1/pair" && !(auth.StartsWith("Bearer ") && tokens.ContainsKey(auth[7..])))
        await Error(401, "missing or unknown device token").ExecuteAsync(ctx);
    else
        await next();
});

var api = app.MapGroup("/api/v1");
api.MapPost("/pair", (JsonObject body) =>
{
    if (!(body["code"] is JsonValue c && c.TryGetValue(out string? given) && given == code))
        return Error(403, "wrong pairing code");
    int id = Interlocked.Increment(ref lastDevice);
    string token = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
    tokens[token] = id;
    return Results.Json(new JsonObject { ["token"] = token, ["device_id"] = id });
});
api.MapPost("/sync", () => new JsonObject
{
    ["policy"] = JsonNode.Parse(File.ReadAllText(policyPath)), ["commands"] = new JsonArray(),
});
foreach (var path in new[] { "/apps", "/location", "/commands/{id:int}/done" })
    api.MapPost(path, () => new JsonObject { ["ok"] = true });
api.MapPost("/requests", (JsonObject body) =>
{
    int id = Interlocked.Increment(ref lastRequest);
    body["id"] = id;
    body["status"] = "pending";
    requests[id] = body;
    return new JsonObject { ["request"] = body.DeepClone() };
});
api.MapGet("/requests/{id:int}", (int id) => requests.TryGetValue(id, out var r)
    ? Results.Json(new JsonObject { ["request"] = r.DeepClone() })
    : Error(404, "no such request"));

app.Run();
