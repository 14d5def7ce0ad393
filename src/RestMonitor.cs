/*
 * Records RestRequestData entries in a lazily created shared monitor while isEnabled is true,
 * which it is not by default. It keeps their count and the sum of their sizeOf values. isFull
 * becomes true at maxCount entries or maxBytes bytes, but logging keeps appending.
 * RestWorkerBase.Send checks isFull after each attempt and clears the monitor once the
 * monitor-full command has run. GetRequests copies the entries into a caller's list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LANNOLIX.NetworkSystem
{
    public class RestMonitor: IRestMonitor
    {
        static IRestMonitor _instance;
        public static IRestMonitor Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new RestMonitor();
                }
                return _instance;
            }
        }

        public bool isEnabled { get; set; }
        public bool verboseLogging { get; set; }

        List<RestRequestData> _requestData;
        int _byteSize;
        public int byteSize {
            get
            {
                return _byteSize;
            }
            private set
            {
                _byteSize = value;
            }
        }
        public int count { get{ return _requestData.Count; } }

        public int maxBytes { get; set; }
        public int maxCount { get; set; }
        public bool isFull
        {
            get
            {
                // Either limit is enough: ten entries of 60,000 bytes sum to 600,000, past the
                // default 524,288, while the count is far below 2048.
                return ((count >= maxCount) || (byteSize >= maxBytes));
            }
        }
        public RestMonitor()
        {
            maxCount = 2048;
            maxBytes = 524288;

            isEnabled = false;
            _requestData = new List<RestRequestData>(maxCount);
        }

        public void GetRequests(List<RestRequestData> refRequests)
        {
            if (refRequests == null)
            {
                return;
            }
            // A null list is ignored; otherwise its earlier contents are replaced by the current
            // entries.
            refRequests.Clear();
            foreach(RestRequestData restRequestData in _requestData)
            {
                refRequests.Add(restRequestData);
            }
        }

        public void LogRequestData(RestRequestData restRequestData)
        {
            if (isEnabled)
            {
                _requestData.Add(restRequestData);
                byteSize += restRequestData.sizeOf;
                if (verboseLogging)
                {
                    Debug.Log(restRequestData.ToString());
                    // The full warning is printed only with verboseLogging; the entry is kept
                    // either way.
                    if (isFull)
                    {
                        Debug.LogWarning("Rest Monitor Is Full.  Consider Dispatching Queue.");
                    }
                }
                
            }
        }

        public void Clear()
        {
            _requestData.Clear();
            byteSize = 0;
        }

    }

}
