/*
 * Exercises ApiClient over real HTTP against an HttpListener on a loopback port. Each test sets
 * _status and _answer before calling. The Serve loop records the method and path, the
 * Authorization header and the JSON body of every request into _seen, then replies with those
 * settings. The test asserts both on what the client returned and on what it sent.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace GallaRen.Core.Tests;

/// <summary>ApiClient against a small HttpListener on 127.0.0.1 that records each call and gives one set answer.</summary>
public sealed class ApiClientTests : IDisposable
{
    readonly HttpListener _listener = new();
    readonly List<(string Call, string? Auth, JsonObject? Body)> _seen = [];
    readonly string _url;
    int _status = 200;
    string _answer = "{}";

    public ApiClientTests()
    {
        // Binding a TcpListener to port 0 lets the OS pick a free port. It is stopped at once so
        // HttpListener can register that same port as its prefix.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        _url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        _listener.Prefixes.Add(_url);
        _listener.Start();
        // Serve runs in the background for the life of the instance, and its task is discarded.
        // The loop stops taking requests once Dispose closes the listener.
        _ = Serve();
    }

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            var ctx = await _listener.GetContextAsync();
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            // A request with an empty body, such as the GET, is recorded with a null Body, and the
            // request-reading test relies on that.
            _seen.Add(($"{ctx.Request.HttpMethod} {ctx.Request.Url!.AbsolutePath}", ctx.Request.Headers["Authorization"],
                body.Length > 0 ? JsonNode.Parse(body)!.AsObject() : null));
            ctx.Response.StatusCode = _status;
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(_answer));
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    /// <summary>
    /// The default token "tok" means the header is expected as "Bearer tok". Passing null gives an
    /// unpaired client.
    /// </summary>
    ApiClient Client(string? token = "tok") => new(_url, token);

    [Fact]
    public async Task Pair_SendsNoTokenAndTheDevice()
    {
        _answer = """{"token": "t1", "device_id": 4}""";
        var reply = await Client().Pair("123456", "Mia-PC", "1.2.0");
        Assert.Equal("t1", (string?)reply["token"]);
        var (call, auth, body) = Assert.Single(_seen);
        Assert.Equal(("POST /api/v1/pair", null), (call, auth));
        // The body carries platform "windows", which Pair is not given as an argument. Since the
        // whole JSON string is compared, key order is checked too.
        Assert.Equal("""{"code":"123456","platform":"windows","device_name":"Mia-PC","agent_version":"1.2.0"}""", body!.ToJsonString());
    }

    [Fact]
    public async Task Calls_SendTheBearerTokenAndTheirBody()
    {
        await Client().Sync(new JsonObject { ["usage"] = 5 });
        await Client().CommandDone(9, new string('x', 300));
        Assert.Equal(("POST /api/v1/sync", "Bearer tok", """{"usage":5}"""), (_seen[0].Call, _seen[0].Auth, _seen[0].Body!.ToJsonString()));
        Assert.Equal("POST /api/v1/commands/9/done", _seen[1].Call);
        // The 300-character result reaches the server cut down to 200 characters.
        Assert.Equal(new string('x', 200), (string?)_seen[1].Body!["result"]);
    }

    [Fact]
    public async Task Requests_ReturnTheRequestObject()
    {
        _answer = """{"request": {"id": 7, "status": "pending"}}""";
        var created = await Client().CreateRequest("time", 15, "game.exe", "More time", null);
        var read = await Client().GetRequest(7);
        // The client unwraps the "request" object from the reply, so both calls return only
        // {"id":7,"status":"pending"}.
        Assert.Equal("""{"id":7,"status":"pending"}""", created.ToJsonString());
        Assert.Equal(created.ToJsonString(), read.ToJsonString());
        // A null reason is sent as an explicit JSON null rather than left out.
        Assert.Equal("""{"type":"time","minutes":15,"app_key":"game.exe","label":"More time","reason":null}""", _seen[0].Body!.ToJsonString());
        Assert.Equal(("GET /api/v1/requests/7", null), (_seen[1].Call, _seen[1].Body));
    }

    [Fact]
    public async Task Errors_SurfaceAsApiException()
    {
        (_status, _answer) = (403, """{"error": "wrong pairing code"}""");
        var e = await Assert.ThrowsAsync<ApiException>(() => Client(null).Pair("1", "pc", "1"));
        Assert.Equal((403, "wrong pairing code"), (e.Status, e.Message));
        (_status, _answer) = (502, "<html>bad gateway</html>");
        e = await Assert.ThrowsAsync<ApiException>(() => Client().ReportApps([]));
        // A body that isn't JSON with an error field gives the generic "Server error (502)"
        // message, while the status is still kept.
        Assert.Equal((502, "Server error (502)"), (e.Status, e.Message));
    }

    [Fact]
    public async Task Unpaired_ThrowsWithoutSending()
    {
        var e = await Assert.ThrowsAsync<ApiException>(() => Client(null).Sync(new JsonObject()));
        // Without a token the client throws 401 "not paired" by itself, and the empty _seen shows
        // nothing reached the listener.
        Assert.Equal((401, "not paired"), (e.Status, e.Message));
        Assert.Empty(_seen);
    }
}
