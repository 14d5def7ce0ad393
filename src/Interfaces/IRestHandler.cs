/*
 * Contract for a scheduler that keeps waiting workers in one list and running ones in another, the
 * latter capped by maxActiveWorkers.
 */
using System.Collections;
using System.Collections.Generic;
using LANNOLIX.NetworkSystem;

namespace Interfaces.Handlers
{
    public interface IRestHandler
    {
        int maxActiveWorkers { get; set; }
        List<IRestWorker> workersQueue { get; set; }
        List<IRestWorker> workersActive { get; set; }
        IEnumerator QueueWorker(IRestWorker worker);
        void StopAllWorkers();
    }
}
