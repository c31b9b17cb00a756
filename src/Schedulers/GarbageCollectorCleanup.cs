using System;
using System.Threading.Tasks;
using Coravel.Invocable;

namespace TalroTix.Schedulers;

/// <summary>
/// Coravel invocable that asks for a full, non-blocking garbage collection; in optimized mode the
/// runtime skips it when a collection would not pay off.
/// </summary>
public class GarbageCollectorCleanup : IInvocable
{
    public Task Invoke()
    {
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized, blocking: false);
        return Task.CompletedTask;
    }
}
