/*
 * Reports printer inventory, takes at most one job, prints it and acknowledges the outcome. A
 * journal entry is written before printing and marked completed before the success ack, so a job
 * seen again is re-acked or set aside rather than printed twice. Heartbeats run in the background
 * while the spooler works.
 */
namespace VelsaTec.Core;

public interface ISpooler{Task PrintAsync(PrintJob job, CancellationToken ct);}

public sealed class AgentWorker{
    private AgentApi api;private IPrinterCatalog printers;private ISpooler spooler;private JobJournal journal;private ISafeLog log;private TimeSpan? renewalInterval;
    public AgentWorker(AgentApi api,IPrinterCatalog printers,ISpooler spooler,JobJournal journal,ISafeLog log,TimeSpan? renewalInterval=null){this.api=api;this.printers=printers;this.spooler=spooler;this.journal=journal;this.log=log;this.renewalInterval=renewalInterval;}
    private async Task RenewAsync(PrintJob job,CancellationToken ct){
        using var timer=new PeriodicTimer(renewalInterval??TimeSpan.FromSeconds(30));
        while(await timer.WaitForNextTickAsync(ct))await api.HeartbeatAsync("0.1.4",job,ct);
    }
    public async Task RunOnceAsync(CancellationToken ct){
        await api.InventoryAsync("0.1.4",printers.List(),ct);
        var job=await api.NextAsync(ct);
        if(job==null)return;
        try{
            var known=journal.Get(job.Id);
            // Only a completed record of this same attempt is acked as success; any other record
            // leaves the outcome unknown, so the job is neither printed nor acked.
            if(known!=null){if(known.AttemptId==job.AttemptId&&known.Completed)await api.AckAsync(job,true,null,ct);else log.Error("PRINT_LOCAL_STATE_UNCERTAIN",job.Id.ToString());return;}
            await api.HeartbeatAsync("0.1.4",job,ct);journal.Save(job,false);
            using var renewStop=CancellationTokenSource.CreateLinkedTokenSource(ct);
            var renewal=RenewAsync(job,renewStop.Token);
            Exception? spoolError=null;
            // Cancelling in finally stops the heartbeat loop whether printing succeeds or throws.
            try{await Task.Run(()=>spooler.PrintAsync(job,ct),ct);}catch(Exception e){spoolError=e;}finally{renewStop.Cancel();}
            try{await renewal;}catch(OperationCanceledException) when(renewStop.IsCancellationRequested){}catch(HttpRequestException){}
            if(spoolError!=null){await api.AckAsync(job,false,"SPOOLER_ERROR",ct);log.Error("SPOOLER_ERROR",job.Id.ToString());return;}
            // Marking the job completed before acking means a failed ack leads the next run to the
            // re-ack path above.
            journal.Save(job,true);await api.AckAsync(job,true,null,ct);log.Info("PRINTED",job.Id.ToString());
        }catch(ObsoleteAttemptException){log.Error("PRINT_ATTEMPT_REJECTED",job.Id.ToString());}
    }
}
