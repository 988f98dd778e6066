/*
 * Stand-in for Services.ServiceManager (Services library, not served here): starts the registered
 * services in registration order and stops them in reverse order, one after another.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Services;

public class ServiceManager
{
    private readonly List<Service> _services = new();

    public void RegisterService(Service service)
    {
        _services.Add(service);
    }

    public async Task StartServices()
    {
        foreach (var service in _services.ToList())
        {
            await service.Start();
        }
    }

    public async Task StopServices()
    {
        foreach (var service in Enumerable.Reverse(_services.ToList()))
        {
            await service.Stop();
        }
    }
}
