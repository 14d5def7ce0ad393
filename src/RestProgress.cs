/*
 * Lets a progress coroutine poll a worker's download progress; with no worker it reports 1.0,
 * meaning complete.
 */
namespace LANNOLIX.NetworkSystem
{
    public class RestProgress
    {
        RestWorkerBase worker;

        public RestProgress(RestWorkerBase worker)
        {
            this.worker = worker;
        }

        public float CurrentProgress
        {
            get
            {
                if (worker == null)
                {
                    return 1.0f;
                }
                return worker.GetProgress();
            }
        }
    }
}
