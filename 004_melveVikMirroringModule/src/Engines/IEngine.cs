/*
 * Defines an engine that runs one profile, with async start, stop and restart attempts that report
 * success as a bool, connection callbacks, and events for exceptions, errors and stops.
 */
using melveVik.MirroringModule.Profiles;
using System.Threading.Tasks;

namespace melveVik.MirroringModule.Engines;

public delegate void ExceptionEventHandler(IEngine engine, Exception ex);
public delegate void ErrorEventHandler(IEngine engine, string error);
public delegate void StopEventHandler(IEngine engine, string reason);

public interface IEngine
{
    IProfile Profile { get; }

    bool IsRunning { get; }

    event ExceptionEventHandler OnException;

    event ErrorEventHandler OnError;

    event StopEventHandler OnStop;

    Task<bool> TryStart();

    Task<bool> TryStop();

    Task<bool> TryRestart();

    Task OnConnection();

    Task OnDisconnection();
}
