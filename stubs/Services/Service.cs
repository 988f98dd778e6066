/*
 * Stand-in for Services.Service (Services library, not served here): a background service that
 * ServiceManager starts and stops through OnStart/OnStop.
 */
using System.Threading.Tasks;

namespace Services;

public abstract class Service
{
    internal Task Start() => OnStart();

    internal Task Stop() => OnStop();

    protected virtual Task OnStart()
    {
        return Task.CompletedTask;
    }

    protected virtual Task OnStop()
    {
        return Task.CompletedTask;
    }
}
