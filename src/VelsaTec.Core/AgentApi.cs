/*
 * Client for the print agent's HTTP endpoints. Pairing stores a device token through the secret
 * store, and the inventory, job, heartbeat and acknowledgement calls then send that token as an
 * Authorization header. Each of those authenticated calls clears the stored token and throws
 * UnauthorizedAccessException on a 401, so later calls go out without a token until pairing saves
 * a new one. Jobs are checked against AttemptContract before they are returned or reported on.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaTec.Core;

public sealed class AgentApi(HttpClient http, ISecretStore secrets)
{
    /// <summary>
    /// Rebuilds the Authorization header on the shared client's default headers before each
    /// authenticated request. Removing it first stops a cleared token from being sent, and when no
    /// secret is stored no header is added at all.
    /// </summary>
    private void Auth()
    {
        http.DefaultRequestHeaders.Remove("Authorization");
        if (secrets.Load() is { } s) http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Device " + s);
    }

    public async Task<JsonElement> BeginPairingAsync(string name, CancellationToken ct)
    {
        var r = await http.PostAsJsonAsync("api/bravotor-print/pairings", new { deviceName = name }, ct);
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<JsonElement>(ct);
    }

    public async Task<JsonElement> PollPairingAsync(string id, CancellationToken ct)
    {
        var r = await http.GetAsync("api/bravotor-print/pairings/" + id, ct);
        r.EnsureSuccessStatusCode();
        var j = await r.Content.ReadFromJsonAsync<JsonElement>(ct);
        // Once the response carries deviceToken, it is persisted, and Auth later sends it as
        // "Device <token>".
        if (j.TryGetProperty("deviceToken", out var t)) secrets.Save(t.GetString()!);
        return j;
    }

    public async Task InventoryAsync(string version, IReadOnlyList<PrinterInfo> printers, CancellationToken ct)
    {
        Auth();
        var r = await http.PostAsJsonAsync("api/bravotor-print/agent/inventory", new { version, printers }, ct);
        if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized) { secrets.Clear(); throw new UnauthorizedAccessException(); }
        r.EnsureSuccessStatusCode();
    }

    public async Task<PrintJob?> NextAsync(CancellationToken ct)
    {
        Auth();
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/bravotor-print/agent/jobs/next");
        // Set on this request only, so the protocol header does not leak onto the shared default
        // headers.
        request.Headers.Add("X-BravoTor-Print-Protocol", "attempt-v1");
        var r = await http.SendAsync(request, ct);
        if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized) { secrets.Clear(); throw new UnauthorizedAccessException(); }
        r.EnsureSuccessStatusCode();
        var j = await r.Content.ReadFromJsonAsync<JsonElement>(ct);
        // A JSON null job means there is nothing to print and yields null. A response with no job
        // property makes GetProperty throw.
        var job = j.GetProperty("job").ValueKind == JsonValueKind.Null ? null
            : JsonSerializer.Deserialize<PrintJob>(j.GetProperty("job"), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (job is not null) AttemptContract.Require(job);
        return job;
    }

    private async Task SendAttemptAsync(string url, object body, CancellationToken ct)
    {
        Auth();
        using var r = await http.PostAsJsonAsync(url, body, ct);
        // 409 is checked before 401. Rejection of this attempt surfaces as
        // ObsoleteAttemptException, and any other failure status surfaces as HttpRequestException.
        if (r.StatusCode == System.Net.HttpStatusCode.Conflict) throw new ObsoleteAttemptException();
        if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized) { secrets.Clear(); throw new UnauthorizedAccessException(); }
        r.EnsureSuccessStatusCode();
    }

    public Task HeartbeatAsync(string version, PrintJob job, CancellationToken ct)
    {
        // An invalid id or attempt id throws InvalidDataException before any request is sent.
        AttemptContract.Require(job);
        return SendAttemptAsync("api/bravotor-print/agent/heartbeat", new { jobId = job.Id, attemptId = job.AttemptId }, ct);
    }
    public Task AckAsync(PrintJob job, bool ok, string? error, CancellationToken ct)
    {
        AttemptContract.Require(job);
        return SendAttemptAsync($"api/bravotor-print/agent/jobs/{job.Id}/ack", new { attemptId = job.AttemptId, status = ok?"printed":"error", error }, ct);
    }
}
