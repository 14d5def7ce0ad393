/*
 * Schedules workers so that at most maxActiveWorkers send at once, highest priority first.
 * QueueWorker adds the worker, starts its progress reports, re-sorts the queue and then waits a
 * frame at a time until a slot is free and the worker heads the queue. SendWorker then runs it on
 * a separate coroutine runner while QueueWorker waits for it to finish. StopAllWorkers cancels
 * queued and active workers alike.
 */
using System.Collections;
using System.Collections.Generic;
using LANNOLIX.Coroutines;
using LANNOLIX.Sort;
using Interfaces.Handlers;

namespace LANNOLIX.NetworkSystem
{
    public class RestHandler : IRestHandler
    {
        public int maxActiveWorkers { get; set; }
        public List<IRestWorker> workersQueue { get; set; } = new List<IRestWorker>();
        public List<IRestWorker> workersActive { get; set; } = new List<IRestWorker>();

        public RestHandler(int maxWorkers = 1)
        {
            maxActiveWorkers = maxWorkers;
        }

        public IEnumerator QueueWorker(IRestWorker worker)
        {
            workersQueue.Add(worker);
            worker.SendProgressUpdates();

            // Comparing rhs to lhs sorts in descending order, so a worker with priority 5 moves
            // ahead of one with priority 1.
            workersQueue.Sort(this, (lhs, rhs, scope) => { return rhs.priority.CompareTo(lhs.priority); });

            while (workersActive.Count >= maxActiveWorkers || workersQueue[0] != worker)
            {
                yield return null;
            }
            // Index 0 is this worker, because the wait above only ends once workersQueue[0] is it.
            workersQueue.RemoveAt(0);

            yield return AnywhereCoroutine.Instance.unmanaged.StartCoroutine(SendWorker(worker));
        }

        IEnumerator SendWorker(IRestWorker worker)
        {
            workersActive.Add(worker);
            yield return worker.Send();
            // Handle runs before Clear, which disposes the request, so the completion command can
            // still read the response.
            worker.Handle();
            workersActive.Remove(worker);
            worker.Clear();
        }

        public void StopAllWorkers()
        {
            foreach (RestWorkerBase worker in workersQueue)
            {
                worker.Cancel();
            }
            foreach (RestWorkerBase worker in workersActive)
            {
                worker.Cancel();
            }
        }
    }
}
