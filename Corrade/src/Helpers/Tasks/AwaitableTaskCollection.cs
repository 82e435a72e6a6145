/*
 * Tracks tasks in a concurrent dictionary keyed by task Id and removes each one through a
 * continuation when it finishes. Enumerating the collection yields the tasks still held.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Corrade.Helpers.Tasks
{
    public class AwaitableTaskCollection : IEnumerable<Task>
    {
        private readonly ConcurrentDictionary<int, Task> _tasks;

        public AwaitableTaskCollection()
        {
            _tasks = new ConcurrentDictionary<int, Task>();
        }

        IEnumerator<Task> IEnumerable<Task>.GetEnumerator()
        {
            return _tasks.Values.GetEnumerator();
        }

        public IEnumerator GetEnumerator()
        {
            return _tasks.Values.GetEnumerator();
        }

        public void Create(Task task)
        {
            task.ContinueWith(Cleanup);
            // TryAdd leaves the map unchanged if a task with this Id is already held.
            _tasks.TryAdd(task.Id, task);
        }

        private void Cleanup(Task completedTask)
        {
            _tasks.TryRemove(completedTask.Id, out _);
        }
    }
}
