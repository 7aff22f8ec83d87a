// The library's one short example: pair with the parent's server, sync, and tell what the policy says of an app now.
//   dotnet run --project example -- <server> <pairing code> <exe>
using System.Text.Json.Nodes;
using GallaRen.Core;

if (args.Length != 3) { Console.Error.WriteLine("usage: example <server> <pairing code> <exe>"); return 2; }
var (server, code, exe) = (args[0], args[1], args[2]);
try
{
    var paired = await new ApiClient(server, null).Pair(code, Environment.MachineName, "0.1.0");
    var api = new ApiClient(server, (string?)paired["token"]);
    var sync = await api.Sync(new JsonObject());
    var policy = Policy.Parse(sync["policy"]?.ToJsonString() ?? "");
    if (policy is null) { Console.WriteLine("The server sent no usable policy."); return 1; }

    var now = DateTimeOffset.Now;
    var left = Enforcer.MinutesLeftToday(policy, Usage.Empty, now);
    Console.WriteLine($"{policy.ChildName}: {left?.ToString() ?? "unlimited"} minutes left today");
    var verdict = Enforcer.Check(policy, exe, Usage.Empty, exempt: false, now);
    Console.WriteLine($"{exe}: {verdict?.Reason ?? "allowed"}");
    if (verdict is null) return 0;

    var asked = await api.CreateRequest(verdict.Wire, 15, verdict.AppKey, $"15 more minutes for {exe}", null);
    var request = await api.GetRequest((int)asked["id"]!);
    Console.WriteLine($"Asked the parent, request {request["id"]}: {request["status"]}");
    return 0;
}
catch (ApiException e)
{
    Console.WriteLine($"The server answered {e.Status}: {e.Message}");
    return 1;
}
