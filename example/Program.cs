// Plays the engine's part for the network layer, and no more: fills NetworkHandler's field as a
// scene would, runs the frames, and queues a request for each URL as a game script would.
// Usage: dotnet run --project example -- URL...
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using LANNOLIX.Commands;
using LANNOLIX.Coroutines;
using LANNOLIX.NetworkSystem;
using UnityEngine;

RestMonitor.Instance.isEnabled = true;
RestHandler handler = new RestHandler(2);
int handled = 0;
for (int i = 0; i < args.Length; i++)
{
    string url = args[i];
    IParamCommand<RestWorkerBase> onComplete = ParamCommand.Obtain<string, RestWorkerBase>(url, (scope, worker) =>
    {
        Console.Write("{0}\n{1}body: {2} bytes, progress: {3}\n\n", scope, worker.GetResponseStatus(), worker.GetDataSize(), worker.GetProgress());
        handled++;
    });
    // The first URL goes first.
    RestWorker restWorker = new RestWorker(url, onComplete, null, false, progress => PrintProgress(url, progress));
    restWorker.priority = args.Length - i;
    AnywhereCoroutine.Instance.unmanaged.StartCoroutine(handler.QueueWorker(restWorker));
}

// The engine fills this [SerializeField] from the scene; here it is the URLs given, so no probe
// leaves this machine.
NetworkHandler network = NetworkHandler.instance;
typeof(NetworkHandler).GetField("internetTestAddresses", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(network, args);
bool? connected = null;
network.StartCoroutine(network.CheckInternetConnection(ParamCommand.Obtain<NetworkHandler, bool>(network, (scope, result) => connected = result)));

while (handled < args.Length || connected == null)
{
    EngineLoop.RunFrame();
}

Console.WriteLine("connected to the internet: " + connected);
List<RestRequestData> requests = new List<RestRequestData>();
RestMonitor.Instance.GetRequests(requests);
foreach (RestRequestData request in requests)
{
    Console.WriteLine(request);
}

static IEnumerator PrintProgress(string url, RestProgress progress)
{
    float shown = -1.0f;
    while (shown < 1.0f)
    {
        if (progress.CurrentProgress != shown)
        {
            shown = progress.CurrentProgress;
            Console.WriteLine("progress of {0}: {1}", url, shown);
        }
        yield return null;
    }
}
