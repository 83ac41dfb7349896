// A stand-in for the BravoTor server, which can't be had here: the routes that AgentApi and MainForm call, in memory,
// and under stub/ what BravoTor's own web pages do for their users (approve a code, queue jobs, revoke devices).
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var gate = new object();
var pairings = new Dictionary<string, Pairing>();
var tokens = new HashSet<string>();
var jobs = new List<Job>();
static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
bool Authorized(HttpRequest r) { var h = r.Headers.Authorization.ToString(); lock (gate) return h.StartsWith("Device ") && tokens.Contains(h[7..]); }

app.MapPost("api/bravotor-print/pairings", (DeviceRequest r) =>
{
    var p = new Pairing(Hex(16), RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8), DateTimeOffset.UtcNow.AddMinutes(10));
    lock (gate) pairings[p.Id] = p;
    Console.WriteLine($"pairing {p.UserCode} for {r.DeviceName}");
    return new { pairingId = p.Id, userCode = p.UserCode };
});
app.MapGet("api/bravotor-print/pairings/{id}", (string id) =>
{
    lock (gate)
    {
        if (!pairings.TryGetValue(id, out var p)) return Results.Ok(new { status = "invalid" });
        if (p.Status == "pending" && p.Expires < DateTimeOffset.UtcNow) p.Status = "expired";
        if (p.Status != "approved") return Results.Ok(new { status = p.Status });
        p.Status = "consumed";
        return Results.Ok(new { status = "approved", deviceToken = p.Token, empresa = p.Empresa, sucursal = p.Sucursal });
    }
});
app.MapPost("api/bravotor-print/agent/inventory", (HttpRequest http, Inventory r) =>
{
    if (!Authorized(http)) return Results.Unauthorized();
    Console.WriteLine($"inventory: version {r.Version}, printers: {string.Join(", ", r.Printers.Select(p => p.Name))}");
    return Results.Ok();
});
app.MapGet("api/bravotor-print/agent/jobs/next", async (HttpRequest http, CancellationToken ct) =>
{
    if (!Authorized(http)) return Results.Unauthorized();
    for (var until = DateTime.UtcNow.AddSeconds(25); DateTime.UtcNow < until; await Task.Delay(250, ct))
        lock (gate)
            if (jobs.FirstOrDefault(j => j.Status == "queued") is { } j)
            {
                j.Status = "sent"; j.AttemptId = Hex(32);
                return Results.Ok(new { job = new { id = j.Id, printer = j.Printer, width = j.Width, copies = j.Copies, document = j.Document, attemptId = j.AttemptId } });
            }
    return Results.Ok(new { job = (object?)null });
});
app.MapPost("api/bravotor-print/agent/heartbeat", (HttpRequest http, Attempt r) =>
{
    if (!Authorized(http)) return Results.Unauthorized();
    lock (gate) return jobs.Any(j => j.Id == r.JobId && j.AttemptId == r.AttemptId) ? Results.Ok() : Results.Conflict();
});
app.MapPost("api/bravotor-print/agent/jobs/{id:long}/ack", (HttpRequest http, long id, Ack r) =>
{
    if (!Authorized(http)) return Results.Unauthorized();
    lock (gate)
    {
        if (jobs.FirstOrDefault(j => j.Id == id && j.AttemptId == r.AttemptId) is not { } j) return Results.Conflict();
        j.Status = r.Status; j.Error = r.Error;
        Console.WriteLine($"job {id}: {r.Status} {r.Error}");
        return Results.Ok();
    }
});

app.MapPost("stub/pairings/{userCode}/approve", (string userCode, string empresa, string sucursal) =>
{
    lock (gate)
    {
        var p = pairings.Values.FirstOrDefault(p => p.UserCode == userCode && p.Status == "pending" && p.Expires >= DateTimeOffset.UtcNow);
        if (p is null) return Results.NotFound();
        p.Status = "approved"; p.Token = Hex(32); p.Empresa = empresa; p.Sucursal = sucursal;
        tokens.Add(p.Token);
        return Results.Ok();
    }
});
app.MapPost("stub/jobs", (NewJob r) => { lock (gate) { var j = new Job(jobs.Count + 1, r.Printer, r.Width, r.Copies, r.Document); jobs.Add(j); return new { id = j.Id }; } });
app.MapGet("stub/jobs", () => { lock (gate) return jobs.Select(j => new { j.Id, j.Printer, j.Status, j.Error }).ToList(); });
app.MapPost("stub/devices/revoke", () => { lock (gate) tokens.Clear(); });
app.Run();

record DeviceRequest(string DeviceName);
record PrinterInfo(string StableId, string Name, bool? Available);
record Inventory(string Version, List<PrinterInfo> Printers);
record Attempt(long JobId, string AttemptId);
record Ack(string AttemptId, string Status, string? Error);
record NewJob(string Printer, int Width, int Copies, JsonElement Document);
class Pairing(string id, string userCode, DateTimeOffset expires)
{
    public string Id = id, UserCode = userCode, Status = "pending"; public DateTimeOffset Expires = expires;
    public string? Token, Empresa, Sucursal;
}
class Job(long id, string printer, int width, int copies, JsonElement document)
{
    public long Id = id; public string Printer = printer; public int Width = width, Copies = copies; public JsonElement Document = document;
    public string Status = "queued"; public string? Error, AttemptId;
}
