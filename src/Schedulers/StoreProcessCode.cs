/*
 * A scheduled job that, on each run, creates a new random Guid and passes it to
 * StationRuntime.StoreLastProcessCode, completing synchronously.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Station;
using Coravel.Invocable;

namespace TalroTix.Schedulers;

public class StoreProcessCode : IInvocable
{
    private CancellationTokenSource source;

    public StoreProcessCode()
    {
        
    }

    public Task Invoke()
    {
        
        var cod = Guid.NewGuid();
        StationRuntime.StoreLastProcessCode(cod);
        return Task.FromResult(true);
    }
}
