/*
 * Contract for a log of RestRequestData entries, with count and byteSize as running totals and
 * fullness judged against both an entry limit and a byte limit.
 */
using System.Collections.Generic;

namespace LANNOLIX.NetworkSystem
{
    public interface IRestMonitor
    {
        bool isEnabled { get; set; }
        bool verboseLogging { get; set; }
        int byteSize { get; }
        int count { get; }
        int maxBytes { get; set; }
        int maxCount { get; set; }
        bool isFull { get; }
        void GetRequests(List<RestRequestData> refRequests);
        void LogRequestData(RestRequestData restRequestData);
        void Clear();
    }
}
