/*
 * Stand-in for ScheduledTasks.ScheduledTaskManager (ScheduledTasks library, not served here): keeps
 * the registered tasks and runs those of one kind one after another, in registration order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ScheduledTasks;

public class ScheduledTaskManager
{
    private readonly List<IScheduledTask> _tasks = new();

    public void Register(IScheduledTask task)
    {
        _tasks.Add(task);
    }

    public async Task ExecuteTasks<TTask>() where TTask : IScheduledTask
    {
        foreach (var task in _tasks.OfType<TTask>().ToList())
        {
            await task.Execute();
        }
    }
}
