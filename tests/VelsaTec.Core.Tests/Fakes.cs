using System.Net;
using System.Text;
using VelsaTec.Core;

namespace VelsaTec.Core.Tests;

// Plays the BravoTor server: records each call and answers from the fields a test sets.
sealed class FakeServer : HttpMessageHandler
{
    public readonly List<(string Path, string? Auth, string Body)> Calls = new();
    public string Next = """{"job":null}""", Pairing = """{"status":"pending"}""";
    public Func<string, HttpStatusCode> Status = _ => HttpStatusCode.OK;
    public IEnumerable<string> Paths => Calls.Select(c => c.Path);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
    {
        // AbsolutePath starts with "/", trimmed so paths compare to the relative route strings.
        var path = r.RequestUri!.AbsolutePath.TrimStart('/');
        var body = r.Content is null ? "" : await r.Content.ReadAsStringAsync(ct);
        // Locked because renewal heartbeats can be sent concurrently with other calls.
        lock (Calls) Calls.Add((path, r.Headers.TryGetValues("Authorization", out var a) ? a.Single() : null, body));
        // "jobs/next" gets Next, any path containing "pairings" gets Pairing, all others "{}", and
        // the body is sent even with an error status.
        var answer = path.EndsWith("jobs/next") ? Next : path.Contains("pairings") ? Pairing : "{}";
        return new HttpResponseMessage(Status(path)) { Content = new StringContent(answer, Encoding.UTF8, "application/json") };
    }
}

sealed class FakeSecrets : ISecretStore
{
    public string? Value;
    public void Save(string value) => Value = value;
    public string Load() => Value!;
    public void Clear() => Value = null;
}

sealed class FakePrinters : IPrinterCatalog
{
    public IReadOnlyList<PrinterInfo> List() => [new PrinterInfo("caja", "Caja")];
}

sealed class FakeSpooler : ISpooler
{
    public int Printed;
    public Func<Task> Work = () => Task.CompletedTask;
    /// <summary>
    /// Printed rises only after Work completes, so a throwing Work leaves the count unchanged.
    /// </summary>
    public async Task PrintAsync(PrintJob job, CancellationToken ct) { await Work(); Printed++; }
}

sealed class FakeLog : ISafeLog
{
    public readonly List<string> Lines = new();
    /// <summary>
    /// Only the level and code are kept; job id and printer are dropped.
    /// </summary>
    public void Info(string code, string? jobId = null, string? printer = null) => Lines.Add("INFO " + code);
    public void Error(string code, string? jobId = null, string? printer = null) => Lines.Add("ERROR " + code);
}
