/*
 * Coravel job that starts EventController.DispatchTimeEvents on the thread pool without awaiting
 * it, so each run reports completion immediately.
 */
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Actions;
using Coravel.Invocable;

namespace TalroTix.Schedulers;

public class EverySecondChange : IInvocable
{
    private CancellationTokenSource source;

    public EverySecondChange()
    {
        
    }

    public Task Invoke()
    {
        _ = Task.Run(() => EventController.DispatchTimeEvents());
        return Task.CompletedTask;
    }
}
