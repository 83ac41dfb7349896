/*
 * Persists, per job id, the attempt id last saved and whether it completed, as one JSON dictionary
 * file that is read in full on every query and rewritten in full on every save. AttemptContract
 * gates both the journal and the API on a 64-character lowercase hex attempt id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace VelsaTec.Core;

public sealed class JobJournal
{
    private readonly string path;

    public JobJournal(string path) => this.path = path;

    private Dictionary<long, Entry> Read()
    {
        if (!File.Exists(path)) return new Dictionary<long, Entry>();
        // Unreadable or null content becomes InvalidDataException PRINT_JOURNAL_UNCERTAIN. Because
        // Save reads first, it throws rather than overwrite a damaged journal.
        try { return JsonSerializer.Deserialize<Dictionary<long, Entry>>(File.ReadAllText(path)) ?? throw new InvalidDataException(); }
        catch { throw new InvalidDataException("PRINT_JOURNAL_UNCERTAIN"); }
    }

    public Entry? Get(long id) => Read().GetValueOrDefault(id);
    public bool Completed(long id) => Get(id)?.Completed ?? false;

    public void Save(PrintJob job, bool completed)
    {
        AttemptContract.Require(job);
        var values = Read();
        values[job.Id] = new Entry(job.AttemptId!, completed);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing a side file, flushing it to disk and then moving it over the journal keeps the
        // old journal in place until the new content is complete.
        var temp = path + ".new";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, values);
            stream.Flush(true);
        }
        File.Move(temp, path, true);
    }

    public record Entry(string AttemptId, bool Completed);
}

public static class AttemptContract
{
    /// <summary>
    /// Exactly 64 characters, each 0-9 or a-f. The unsigned cast wraps characters below '0' or 'a'
    /// to huge values, so one comparison checks each range; for example, 'A' gives c-'0' = 17 and
    /// c-'a' negative, and fails both.
    /// </summary>
    public static bool Valid(string? value) => value is { Length: 64 } && value.All(c => (uint)(c - '0') <= 9 || (uint)(c - 'a') <= 5);

    public static void Require(PrintJob job)
    {
        if (job.Id <= 0 || !Valid(job.AttemptId))
            throw new InvalidDataException("PRINT_ATTEMPT_INVALID");
    }
}

public sealed class ObsoleteAttemptException : Exception
{
    public ObsoleteAttemptException() : base("PRINT_ATTEMPT_REJECTED") { }
}
