/*
 * Base worker that owns one UnityWebRequest at a time, built by the subclass in CreateWebRequest,
 * and sends it with up to three attempts. Under RestHandler a worker goes through
 * SendProgressUpdates, Send, Handle and Clear in that order. Handle passes the worker to its
 * completion command, and Clear disposes the request and recycles that command. Each attempt is
 * recorded in RestMonitor and may trigger the monitor-full command. Most accessors read the live
 * request, so they need www to be set, which holds from construction until Clear.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Text;
using LANNOLIX.Commands;
using LANNOLIX.Coroutines;
using UnityEngine;
using UnityEngine.Networking;

namespace LANNOLIX.NetworkSystem
{
    public abstract class RestWorkerBase : IRestWorker
    {
        /// <summary>
        /// A 32-bit hash of a fresh GUID, so different workers almost always, though not surely,
        /// get different ids.
        /// </summary>
        public int workerId { get; set; } = System.Guid.NewGuid().GetHashCode();

        private const string ERROR_REQUEST_TIMEOUT = "Request timeout";
        protected UnityWebRequest www;
        protected WorkerProgress wwwProgress;
        protected IParamCommand<RestWorkerBase> _onCompleteCommand;
        protected IParamCommand<RestWorkerBase> onMonitorFullCommand;
        
        /// <summary>
        /// hasError is set only by Send, cancelRest only by Cancel and never reset, and isSending
        /// is true while Send's attempt loop runs.
        /// </summary>
        bool hasError;
        bool cancelRest;
        bool isSending;

        public abstract void CreateWebRequest();

        protected void SetOnCompleteCommand(IParamCommand<RestWorkerBase> onComplete)
        {
            _onCompleteCommand = onComplete;
        }
        public int priority { get; set; }

        public long responseCode { get; protected set; }
        /// <summary>
        /// The finalizer repeats Clear; after an earlier Clear both www and the command are already
        /// null, so only wwwProgress is reset again.
        /// </summary>
        ~RestWorkerBase()
        {
            Clear();
        }
        /// <summary>
        /// Uses responseCode as stored by Send, which is 0 before and during each attempt. 0 and
        /// other codes under 200 give unknown, 204 gives success, 302 redirection, 404 clientError,
        /// and 500 or more serverError.
        /// </summary>
        public ResponseCodeType responseCodeType
        {
            get
            {
                if (responseCode >= 200 && responseCode < 300)
                {
                    return ResponseCodeType.success;
                }
                if (responseCode < 200)
                {
                    return ResponseCodeType.unknown;
                }
                if (responseCode < 400)
                {
                    return ResponseCodeType.redirection;
                }
                if (responseCode < 500)
                {
                    return ResponseCodeType.clientError;
                }
                return ResponseCodeType.serverError;
            }
        }


        /// <summary>
        /// Returns true until a Send has failed or been refused, because hasError starts false and
        /// only Send sets it.
        /// </summary>
        public virtual bool WasSuccessful()
        {
            return !hasError;
        }
        public virtual bool WasCanceled()
        {
            return cancelRest;
        }

        /// <summary>
        /// Unlike responseCode, this and GetProgress, GetError and Timeout read the current
        /// request, so they throw a NullReferenceException after Clear.
        /// </summary>
        public virtual long GetResponseCode()
        {
            return www.responseCode;
        }
        public float GetProgress()
        {
            return www.downloadProgress;
        }
        public string GetError()
        {
            return www.error;
        }
        /// <summary>
        /// Send copies this value onto each rebuilt request, so a timeout set before sending
        /// applies to every attempt.
        /// </summary>
        public int Timeout
        {
            get
            {
                return www.timeout;
            }
            set
            {
                www.timeout = value;
            }
        }
        public void SendProgressUpdates()
        {
            if (wwwProgress != null)
            {
                // RestHandler calls this when queuing, so the progress coroutine starts while the
                // worker still waits for a slot; it runs on a separate runner and gets a
                // RestProgress over this worker.
                AnywhereCoroutine.Instance.unmanaged.StartCoroutine(wwwProgress(new RestProgress(this)));
            }
        }

        /// <summary>
        /// Returns the downloaded bytes as a byte array boxed in object, or null when there is no
        /// request or download handler.
        /// </summary>
        public virtual object GetData()
        {
            if (www != null && www.downloadHandler != null)
            {
                return www.downloadHandler.data;
            }
            return null;
        }

        public virtual long GetDataSize()
        {
            if (www != null && www.downloadHandler != null && www.downloadHandler.data != null)
            {
                return www.downloadHandler.data.Length;
            }
            return 0;
        }
        /// <summary>
        /// Do not alter or call manually except at your own risk!
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public virtual IEnumerator Send()
        {
            // A worker canceled before sending fails at once without making any request.
            if (cancelRest)
            {
                hasError = true;
                yield break;
            }

            isSending = true;
            // Up to three attempts, and none after a Cancel. After the first and second failures it
            // waits 0.5 s and then 1.5 s (1.0 * i + 0.5) and builds a new request with the same
            // timeout, because a UnityWebRequest can only be sent once.
            const int maxAttempts = 3;
            bool successful = false;
            // cancelRest is checked before each attempt, so a Cancel during the wait between
            // attempts also stops the loop.
            for (int i = 0; i < maxAttempts && !cancelRest; i++)
            {
                // Zero during the request makes responseCodeType report unknown until the real
                // code arrives.
                responseCode = 0;
                // realtimeSinceStartup is unaffected by Time.timeScale, so elapsedTime is the real
                // duration of the request.
                float startTime = Time.realtimeSinceStartup;

                yield return www.SendWebRequest();
                float elapsedTime = Time.realtimeSinceStartup - startTime;
                responseCode = www.responseCode;

                if (!string.IsNullOrEmpty(www.error))
                {
                    if (www.error == ERROR_REQUEST_TIMEOUT)
                    {
                        Debug.LogError(string.Format("{0}.Send() Request timed out in {1} seconds on URL {2}", GetType().Name, www.timeout, www.url));
                    }
                    else
                    {
                        Debug.LogError(GetType().Name + ".Send() failed with the error : \"" + www.error + "\" on " + www.url);
                    }
                }

                // Every attempt is recorded, failed retries included, though the monitor keeps the
                // entry only while it is enabled.
                RestMonitor.Instance.LogRequestData(new RestRequestData()
                {
                    requestMethod = www.method,
                    requestUrl = www.url,
                    requestDomain = www.uri.Host,
                    responseCode = www.responseCode.ToString(),
                    responseTime = elapsedTime,
                    responseError = www.error,
                    responseSize = GetDataSize(),
                    dateTime = System.DateTime.Now
                });


                // When the monitor is full the command gets this worker, and the monitor is
                // emptied right after, so its entries must be read inside Execute. The first
                // attempt that leaves it not full releases the command for good.
                if (onMonitorFullCommand != null)
                {
                    if (RestMonitor.Instance.isFull)
                    {
                        onMonitorFullCommand.Execute(this);
                        RestMonitor.Instance.Clear();
                    }
                    else
                    {
                        onMonitorFullCommand.Recycle();
                        onMonitorFullCommand = null;
                    }
                }

                // HTTP error statuses such as 404 or 503 are retried like network errors; any
                // other result ends the loop as a success.
                if (www.isNetworkError || www.isHttpError)
                {
                    // After the last attempt, or one that Cancel aborted, www is kept, so its url and
                    // error are still available for the warning below and for GetError.
                    if (i < maxAttempts - 1 && !cancelRest)
                    {
                        yield return new WaitForSeconds(1.0f * i + 0.5f);
                        // The timeout is read before Dispose because the new request from
                        // CreateWebRequest starts with its default timeout.
                        int timeout = www.timeout;
                        www.Dispose();
                        www = null;
                        CreateWebRequest();
                        www.timeout = timeout;
                    }
                }
                else
                {
                    successful = true;
                    break;
                }
            }

            if (!successful)
            {
                // hasError stays set, so WasSuccessful returns false for the completion command
                // that Handle runs next.
                hasError = true;
                Debug.LogWarning("<color=cyan>Error with UnityWebRequest to: " + www.url + " </color> \n Error:" + www.error);
            }
            isSending = false;
        }
        /// <summary>
        /// Aborts only during a send, which then makes no further attempt; otherwise the flag makes a
        /// later Send fail at once.
        /// </summary>
        public virtual void Cancel()
        {
            cancelRest = true;
            if (isSending)
            {
                // Abort ends the pending SendWebRequest with an error; the loop then stops because
                // cancelRest is already true.
                www.Abort();
            }
        }
        
        /// <summary>
        /// RestHandler calls this right after Handle; onMonitorFullCommand is not touched here and
        /// is released only inside Send.
        /// </summary>
        public void Clear()
        {
            if (www != null)
            {
                www.Dispose();
                www = null;
            }
            if (_onCompleteCommand != null)
            {
                _onCompleteCommand.Recycle();
                _onCompleteCommand = null;
            }
            wwwProgress = null;
        }
        /// <summary>
        /// Does nothing without a command, which includes any call after Clear.
        /// </summary>
        public void Handle()
        {
            if (_onCompleteCommand != null)
            {
                _onCompleteCommand.Execute(this);
            }
        }
        /// <summary>
        /// Formats bytes as C# array source with a trailing comma: {1, 2} gives "new byte[] { 1, 2,
        /// }".
        /// </summary>
        public string PrintByteArray(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder("new byte[] { ");
            foreach (var b in bytes)
            {
                sb.Append(b + ", ");
            }
            sb.Append("}");
            return sb.ToString();
        }
        /// <summary>
        /// Lists a fixed set of request headers, the URL and any upload body, and stops there if
        /// the request has no response code yet. Otherwise it adds every response header, the code,
        /// Fail or Success from hasError, any error, and the body both as decoded bytes and as
        /// text.
        /// </summary>
        public string ToStringReadable()
        {
            StringBuilder stbld = new StringBuilder();
            
            stbld.AppendFormat("[RequestHeader]");
            if (www.GetRequestHeader("Accept") != "")
            {
                stbld.AppendFormat("{0}[Accept] = {1}", System.Environment.NewLine, www.GetRequestHeader("Accept"));
            }
            if (www.GetRequestHeader("Content-Type") != "")
            {
                stbld.AppendFormat("{0}[Content-Type] = {1}", System.Environment.NewLine, www.GetRequestHeader("Content-Type"));
            }
            if (www.GetRequestHeader("X-FBS-MessageId") != "")
            {
                stbld.AppendFormat("{0}[X-FBS-MessageId] = {1}", System.Environment.NewLine, www.GetRequestHeader("X-FBS-MessageId"));
            }
            if (www.GetRequestHeader("Host") != "")
            {
                stbld.AppendFormat("{0}[Host] = {1}", System.Environment.NewLine, www.GetRequestHeader("Host"));
            }
            if (www.GetRequestHeader("Content-Length") != "")
            {
                stbld.AppendFormat("{0}[Content-Length] = {1}", System.Environment.NewLine, www.GetRequestHeader("Content-Length"));
            }
            if (www.GetRequestHeader("X-Unity-Version") != "")
            {
                stbld.AppendFormat("{0}[X-Unity-Version] = {1}", System.Environment.NewLine, www.GetRequestHeader("X-Unity-Version"));
            }
            if (www.GetRequestHeader("Accept-Encoding") != "")
            {
                stbld.AppendFormat("{0}[Accept-Encoding] = {1}", System.Environment.NewLine, www.GetRequestHeader("Accept-Encoding"));
            }
            if (www.GetRequestHeader("User-Agent") != "")
            {
                stbld.AppendFormat("{0}[User-Agent] = {1}", System.Environment.NewLine, www.GetRequestHeader("User-Agent"));
            }

            stbld.AppendFormat("{0}[URI] = {1}", System.Environment.NewLine, www.url);

            if (www.uploadHandler != null && www.uploadHandler.data != null)
            {
                // Bodies are decoded as UTF-8, so binary bodies will not read as text.
                stbld.AppendFormat("{0}[RequestData] = {1}", System.Environment.NewLine, System.Text.Encoding.UTF8.GetString(www.uploadHandler.data));
            }

            // Zero means no response has arrived, for example before Send or after a connection
            // failure.
            if (www.responseCode == 0)
            {
                return stbld.ToString();
            }


            stbld.AppendFormat("{0}[ResponseHeader]", System.Environment.NewLine);
            foreach (string key in www.GetResponseHeaders().Keys)
            {
                stbld.AppendFormat("{0}[{1}] = {2}", System.Environment.NewLine, key, www.GetResponseHeader(key));
            }

            stbld.AppendFormat("{0}[ResponseCode] = {1}", System.Environment.NewLine, www.responseCode);
            stbld.AppendFormat("{0}[Status] = {1}", System.Environment.NewLine, hasError ? "Fail" : "Success");

            if (www.error != null)
            {
                stbld.AppendFormat("{0}[Error] = {1}", System.Environment.NewLine, www.error.ToString());
            }

            if (www.downloadHandler != null && www.downloadHandler.data != null)
            {
                stbld.AppendFormat("{0}[ResponseData] = {1}", System.Environment.NewLine, System.Text.Encoding.UTF8.GetString(www.downloadHandler.data));
            }
            if (www.downloadHandler != null && www.downloadHandler.text != null)
            {
                stbld.AppendFormat("{0}[ResponseText] = {1}", System.Environment.NewLine, www.downloadHandler.text);
            }

            return stbld.ToString();
        }

        public string GetResponseStatus()
        {
            string data = "";
            data += "Response code = " + www.responseCode + "\n";
            // Same 200 to 299 range that responseCodeType counts as success, but read from the
            // live request instead of the stored responseCode.
            if ((www.responseCode >= 200) && (www.responseCode <= 299))
            {
                data += "Success\n\n";
            }
            else
            {
                data += "Fail\n\n";
            }
            return data;
        }
            
        public string GetResponseBody()
        {
            string data = "";
            if (www.downloadHandler != null && www.downloadHandler.data != null)
            {
                data += "Response Body = " + System.Text.Encoding.UTF8.GetString(www.downloadHandler.data);
            }
            return data;
        }

        public string GetWebURL()
        {
            return www.url;
        }
    }
}
