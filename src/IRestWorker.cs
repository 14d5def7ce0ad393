using System.Collections;

namespace LANNOLIX.NetworkSystem
{
    /// <summary>
    /// What RestHandler drives: SendProgressUpdates when queued, then Send, Handle and Clear.
    /// </summary>
    public interface IRestWorker
    {
        int priority { get; set; }
        void SendProgressUpdates();
        IEnumerator Send();
        void Handle();
        void Clear();
    }
}
