/*
 * Builds GET requests for RestWorkerBase from a URI plus optional flat-buffer headers.
 * CreateWebRequest runs in each constructor and again from Send for every retry. The constructors
 * differ in how the completion handler arrives: either as a command, or as a WorkerHandler
 * delegate wrapped into a command with ParamCommand.Obtain. Two of them also take the monitor-full
 * command. The request is built from uri and headers alone, so data and wwwForm are only kept on
 * the worker.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using LANNOLIX.Commands;

namespace LANNOLIX.NetworkSystem
{
    public enum RestWorkerTypes
    {
        AssetBundle,
        Protocol,
        Post_Bytes,
    }

    /// <summary>
    /// WorkerHandler receives the finished worker and is wrapped in a command by the constructors
    /// that take it; a WorkerProgress is started as a coroutine with a RestProgress by
    /// SendProgressUpdates.
    /// </summary>
    public delegate void WorkerHandler(RestWorkerBase worker);
    public delegate IEnumerator WorkerProgress(RestProgress progress);

    public class RestWorker : RestWorkerBase
    {
        public string uri = "";

        public byte[] data;

        public WWWForm wwwForm;

        /// <summary>
        /// With sendingFlat the flat-buffer headers go into headers, from which CreateWebRequest
        /// builds the first request and every retry.
        /// </summary>
        public RestWorker(string uri, IParamCommand<RestWorkerBase> wwwHandler, byte[] data, bool sendingFlat, WorkerProgress wwwProgress = null)
        {
            this.uri = uri;
            this.data = data;
            SetOnCompleteCommand(wwwHandler);
            this.wwwProgress = wwwProgress;

            // Both headers get the same type, so the request declares its body and asks for its
            // response in that format.
            if (sendingFlat)
            {
                headers["Content-Type"] = "application/x-fb";
                headers["Accept"] = "application/x-fb";
            }
            CreateWebRequest();
        }
        /// <summary>
        /// onMonitorFullCommand receives this worker whenever the request monitor fills up during
        /// Send, until the first attempt that leaves the monitor not full releases it.
        /// </summary>
        public RestWorker(string uri, IParamCommand<RestWorkerBase> wwwHandler, IParamCommand<RestWorkerBase> onMonitorFullCommand, byte[] data, bool sendingFlat, WorkerProgress wwwProgress = null)
        {
            this.uri = uri;
            this.data = data;
            SetOnCompleteCommand(wwwHandler);
            this.onMonitorFullCommand = onMonitorFullCommand;
            this.wwwProgress = wwwProgress;

            if (sendingFlat)
            {
                headers["Content-Type"] = "application/x-fb";
                headers["Accept"] = "application/x-fb";
            }
            CreateWebRequest();
        }

        [Obsolete]
        public RestWorker(string uri, WorkerHandler wwwHandler, byte[] data, bool sendingFlat, WorkerProgress wwwProgress = null)
        {
            this.uri = uri;
            this.data = data;
            
            if (wwwHandler != null)
            {
                // scope is the wrapped delegate and self is the worker passed to Execute, so the
                // delegate is called with the finished worker.
                SetOnCompleteCommand(ParamCommand.Obtain<WorkerHandler, RestWorkerBase>(wwwHandler, delegate (WorkerHandler scope, RestWorkerBase self) 
                { 
                    scope(self);
                }));
            }
            this.wwwProgress = wwwProgress;

            if (sendingFlat)
            {
                headers["Content-Type"] = "application/x-fb";
                headers["Accept"] = "application/x-fb";
            }
            CreateWebRequest();
        }

        [Obsolete]
        public RestWorker(string uri, WorkerHandler wwwHandler, IParamCommand<RestWorkerBase> onMonitorFullCommand, byte[] data, bool sendingFlat, WorkerProgress wwwProgress = null)
        {
            this.uri = uri;
            this.data = data;
            if (wwwHandler != null)
            {
                SetOnCompleteCommand(ParamCommand.Obtain<WorkerHandler, RestWorkerBase>(wwwHandler, delegate (WorkerHandler scope, RestWorkerBase self)
                {
                    scope(self);
                }));
            }
            this.onMonitorFullCommand = onMonitorFullCommand;
            this.wwwProgress = wwwProgress;

            if (sendingFlat)
            {
                headers["Content-Type"] = "application/x-fb";
                headers["Accept"] = "application/x-fb";
            }
            CreateWebRequest();
        }

        /// <summary>
        /// Field initializers run before any constructor body, so the dictionary exists when the
        /// constructors fill it; the postWorker constructors leave it empty.
        /// </summary>
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        
        public override void CreateWebRequest()
        {
            // Each call replaces www without disposing the old request; Send disposes the old one
            // itself before calling this.
            www = UnityWebRequest.Get(uri);
            foreach (var kvp in headers)
            {
                www.SetRequestHeader(kvp.Key, kvp.Value);
            }
        }

        public RestWorker(string uri, bool postWorker, WorkerHandler wwwHandler, WWWForm wwwForm, WorkerProgress wwwProgress = null)
        {
            this.uri = uri;
            data = null;
            this.wwwForm = wwwForm;
            // The request is built before the handler is set; CreateWebRequest reads only uri and
            // headers, so this order has no effect.
            CreateWebRequest();

            if (wwwHandler != null)
            {
                SetOnCompleteCommand(ParamCommand.Obtain<WorkerHandler, RestWorkerBase>(wwwHandler, delegate (WorkerHandler scope, RestWorkerBase self)
                {
                    scope(self);
                }));
            }

            this.wwwProgress = wwwProgress;
        }

        public RestWorker(string uri, bool postWorker, WorkerHandler wwwHandler = null, WorkerProgress wwwProgress = null)
        {
            this.uri = uri;
            CreateWebRequest();

            // Without a handler no command is set, and Handle then does nothing.
            if (wwwHandler != null)
            {
                SetOnCompleteCommand(ParamCommand.Obtain<WorkerHandler, RestWorkerBase>(wwwHandler, delegate (WorkerHandler scope, RestWorkerBase self)
                {
                    scope(self);
                }));
            }
            this.wwwProgress = wwwProgress;
        }
    }
}
