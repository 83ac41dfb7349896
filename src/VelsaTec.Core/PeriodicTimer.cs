namespace VelsaTec.Core;

// netstandard2.0 has no System.Threading.PeriodicTimer: the part of it that AgentWorker uses.
public sealed class PeriodicTimer(TimeSpan period) : IDisposable
{
    /// <summary>
    /// Waits a full period from each call, so tick work adds drift.
    /// </summary>
    public async Task<bool> WaitForNextTickAsync(CancellationToken ct = default) { await Task.Delay(period, ct); return true; }
    public void Dispose() { }
}
