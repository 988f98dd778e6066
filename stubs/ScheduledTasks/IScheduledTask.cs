/*
 * Stand-in for the ScheduledTasks library (not served here): the task contracts. On-start tasks run
 * at application start, on-exit tasks before the application closes.
 */
using System.Threading.Tasks;

namespace ScheduledTasks;

public interface IScheduledTask
{
    Task Execute();
}

public interface IOnStartScheduledTask : IScheduledTask
{
}

public interface IOnExitScheduledTask : IScheduledTask
{
}
