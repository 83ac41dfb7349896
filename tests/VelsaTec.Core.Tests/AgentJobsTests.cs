/*
 * Tests AgentApi and AgentWorker against in-memory fakes, driving one worker cycle at a time
 * through RunOnceAsync. Each test starts with a FakeServer that serves job 7 with a well-formed
 * attempt id, a secret store holding "tok", and a journal file in its own temp directory.
 * Assertions then read four things: the recorded HTTP calls, the spooler's print count, the
 * journal entry and the log lines. xUnit builds a new instance per test, so these fields never
 * carry over, and Dispose removes the directory.
 */
using System.Net;
using VelsaTec.Core;

namespace VelsaTec.Core.Tests;

public sealed class AgentJobsTests : IDisposable
{
    /// <summary>
    /// 64 lowercase hex characters; the uppercase copy used below is refused as
    /// PRINT_ATTEMPT_INVALID, and Replace('0', '1') yields a different but equally valid attempt.
    /// </summary>
    const string Attempt = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    readonly FakeServer server = new() { Next = Job(Attempt) };
    readonly FakeSecrets secrets = new() { Value = "tok" };
    readonly FakeSpooler spooler = new();
    readonly FakeLog log = new();
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    readonly JobJournal journal;
    readonly AgentApi api;

    public AgentJobsTests()
    {
        journal = new JobJournal(Path.Combine(dir, "journal.json"));
        // The trailing slash makes the worker's relative paths resolve under the base, and
        // FakeServer strips the leading slash so recorded paths read "api/bravotor-print/...".
        api = new AgentApi(new HttpClient(server) { BaseAddress = new Uri("http://bravotor.test/") }, secrets);
    }
    public void Dispose() => Directory.Delete(dir, true);

    static string Job(string attempt) =>
        $$$"""{"job":{"id":7,"printer":"Caja","width":80,"copies":1,"document":{"version":1,"commands":[{"type":"text","text":"hola"}]},"attemptId":"{{{attempt}}}"}}""";
    /// <summary>
    /// Matches the served job's id 7 so a pre-seeded journal entry is the one the worker looks up.
    /// </summary>
    static PrintJob Known(string attempt) => new(7, "Caja", 80, 1, new PrintDocument(1, []), attempt);
    AgentWorker Worker(TimeSpan? renewal = null) => new(api, new FakePrinters(), spooler, journal, log, renewal);
    /// <summary>
    /// Locks the same list FakeServer locks, because renewal heartbeats may still be arriving while
    /// the count is read.
    /// </summary>
    int Heartbeats { get { lock (server.Calls) return server.Paths.Count(p => p.EndsWith("heartbeat")); } }
    /// <summary>
    /// SingleOrDefault gives null when no ack was sent and throws if there were two.
    /// </summary>
    string? Ack => server.Calls.Where(c => c.Path.EndsWith("/ack")).Select(c => c.Body).SingleOrDefault();

    [Fact]
    public async Task Pairing_stores_the_device_token_once_approved()
    {
        secrets.Value = null;
        await api.PollPairingAsync("p1", default);
        Assert.Null(secrets.Value);
        server.Pairing = """{"status":"approved","deviceToken":"abc","empresa":"E","sucursal":"S"}""";
        await api.PollPairingAsync("p1", default);
        Assert.Equal("abc", secrets.Value);
    }

    [Fact]
    public async Task A_job_is_printed_once_journaled_and_acked()
    {
        // With the default renewal and an instant print, exactly one heartbeat precedes the ack.
        await Worker().RunOnceAsync(default);
        Assert.Equal(["api/bravotor-print/agent/inventory", "api/bravotor-print/agent/jobs/next", "api/bravotor-print/agent/heartbeat", "api/bravotor-print/agent/jobs/7/ack"], server.Paths);
        Assert.All(server.Calls, c => Assert.Equal("Device tok", c.Auth));
        Assert.Contains("Caja", server.Calls[0].Body);
        Assert.Equal(1, spooler.Printed);
        Assert.Equal(new JobJournal.Entry(Attempt, true), journal.Get(7));
        Assert.Contains("\"status\":\"printed\"", Ack);
        Assert.Equal(["INFO PRINTED"], log.Lines);

        // A later worker sharing the journal that gets no job prints nothing more.
        server.Next = """{"job":null}""";
        await Worker().RunOnceAsync(default);
        Assert.Equal(1, spooler.Printed);
    }

    [Fact]
    public async Task Heartbeats_go_on_during_a_long_print_and_stop_after()
    {
        spooler.Work = () => Task.Delay(400);
        // A 400 ms print with 20 ms renewal should give about 20 heartbeats; 4 is a loose bound,
        // and the 150 ms wait afterwards proves renewal ends when RunOnceAsync returns.
        await Worker(TimeSpan.FromMilliseconds(20)).RunOnceAsync(default);
        var count = Heartbeats;
        Assert.True(count >= 4, $"{count} heartbeats");
        await Task.Delay(150);
        Assert.Equal(count, Heartbeats);
    }

    [Fact]
    public async Task A_failed_renewal_heartbeat_does_not_lose_a_finished_print()
    {
        var beats = 0;
        // The first heartbeat succeeds and only the later renewals fail with 500; Interlocked
        // because renewals run off the test thread.
        server.Status = p => p.EndsWith("heartbeat") && Interlocked.Increment(ref beats) > 1 ? HttpStatusCode.InternalServerError : HttpStatusCode.OK;
        spooler.Work = () => Task.Delay(200);
        await Worker(TimeSpan.FromMilliseconds(20)).RunOnceAsync(default);
        Assert.Contains("\"status\":\"printed\"", Ack);
        Assert.True(journal.Completed(7));
    }

    [Fact]
    public async Task A_spooler_failure_is_acked_as_error_and_logged()
    {
        spooler.Work = () => throw new InvalidOperationException("PRINTER_UNAVAILABLE");
        await Worker().RunOnceAsync(default);
        // The exception's own message is not sent; the ack carries the fixed code SPOOLER_ERROR.
        Assert.Contains("\"status\":\"error\",\"error\":\"SPOOLER_ERROR\"", Ack);
        Assert.Equal(["ERROR SPOOLER_ERROR"], log.Lines);
        Assert.False(journal.Completed(7));
    }

    [Fact]
    public async Task The_journal_decides_a_job_that_was_seen_before()
    {
        journal.Save(Known(Attempt), true);
        await Worker().RunOnceAsync(default);
        Assert.Equal(0, spooler.Printed);
        Assert.Contains("\"status\":\"printed\"", Ack);

        // A completed entry for another attempt, or an unfinished one for this attempt, means a
        // print may or may not have happened, so the worker neither prints nor acks.
        foreach (var (attempt, completed) in new[] { (Attempt.Replace('0', '1'), true), (Attempt, false) })
        {
            server.Calls.Clear(); log.Lines.Clear();
            journal.Save(Known(attempt), completed);
            await Worker().RunOnceAsync(default);
            Assert.Equal(0, spooler.Printed);
            Assert.Null(Ack);
            Assert.Equal(["ERROR PRINT_LOCAL_STATE_UNCERTAIN"], log.Lines);
        }

        // The worker fails on the corrupt file, so the journal reads the file again rather than
        // keeping earlier Saves in memory.
        File.WriteAllText(Path.Combine(dir, "journal.json"), "{not json");
        var e = await Assert.ThrowsAsync<InvalidDataException>(() => Worker().RunOnceAsync(default));
        Assert.Equal("PRINT_JOURNAL_UNCERTAIN", e.Message);
        Assert.Equal(0, spooler.Printed);
    }

    [Fact]
    public async Task A_rejected_attempt_is_logged_and_not_printed()
    {
        server.Status = p => p.EndsWith("heartbeat") ? HttpStatusCode.Conflict : HttpStatusCode.OK;
        await Worker().RunOnceAsync(default);
        Assert.Equal(0, spooler.Printed);
        Assert.Null(Ack);
        Assert.Equal(["ERROR PRINT_ATTEMPT_REJECTED"], log.Lines);
    }

    [Fact]
    public async Task A_revoked_device_loses_its_secret()
    {
        // Every route answers 401, so the very first call fails and the stored token is cleared.
        server.Status = _ => HttpStatusCode.Unauthorized;
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Worker().RunOnceAsync(default));
        Assert.Null(secrets.Value);
    }

    [Fact]
    public async Task An_invalid_attempt_id_is_refused_before_printing()
    {
        server.Next = Job(Attempt.ToUpperInvariant());
        var e = await Assert.ThrowsAsync<InvalidDataException>(() => Worker().RunOnceAsync(default));
        Assert.Equal("PRINT_ATTEMPT_INVALID", e.Message);
        Assert.Equal(0, spooler.Printed);
        Assert.DoesNotContain(server.Paths, p => p.EndsWith("heartbeat"));
    }
}
