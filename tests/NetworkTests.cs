/*
 * Exercises the network layer end to end against a local TestServer and the RestMonitor log. Most
 * tests queue workers through AnywhereCoroutine, then pump EngineLoop.RunFrame until their
 * completions have run. Completion commands built with ParamCommand.Obtain append each finished
 * worker to a list, so the list's length serves as the frame loop's stop condition. Every test
 * that reads the log first calls EmptyMonitor, because entries from earlier tests stay in the
 * shared instance. NetworkHandler tests set its serialized fields by reflection before starting
 * its check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using LANNOLIX.Commands;
using LANNOLIX.Coroutines;
using LANNOLIX.NetworkSystem;
using UnityEngine;
using Xunit;

// The tests share the static frame loop and RestMonitor.Instance.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class NetworkTests
{
    /// <summary>
    /// The done check runs before each frame, so a condition that is already true runs no frame at
    /// all. The 30 s wall-clock cap turns a stuck worker into a failed assertion instead of a hung
    /// run. Because done is evaluated every frame, tests can also place per-frame assertions inside
    /// it.
    /// </summary>
    static void RunFramesUntil(Func<bool> done)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed.TotalSeconds < 30, "frames ran out before the work was done");
            EngineLoop.RunFrame();
        }
    }

    /// <summary>
    /// QueueWorker only returns an IEnumerator, so nothing is queued until it is started on a
    /// MonoBehaviour; the stub's StartCoroutine runs it at once up to its first yield.
    /// </summary>
    static void Queue(RestHandler handler, RestWorkerBase worker)
    {
        AnywhereCoroutine.Instance.unmanaged.StartCoroutine(handler.QueueWorker(worker));
    }

    /// <summary>
    /// A completion command that adds the worker it gets to handled, after check has read it.
    /// </summary>
    static IParamCommand<RestWorkerBase> Completion(List<RestWorkerBase> handled, Action<RestWorkerBase> check = null)
    {
        return ParamCommand.Obtain<List<RestWorkerBase>, RestWorkerBase>(handled, (list, worker) =>
        {
            check?.Invoke(worker);
            list.Add(worker);
        });
    }

    /// <summary>
    /// RestMonitor.Instance is shared by every test, so this drops earlier entries and resets both
    /// limits. No test here logs anywhere near 2048 entries or 524288 bytes unless it lowers the
    /// limits itself.
    /// </summary>
    static IRestMonitor EmptyMonitor(bool enabled)
    {
        IRestMonitor monitor = RestMonitor.Instance;
        monitor.Clear();
        monitor.isEnabled = enabled;
        monitor.maxCount = 2048;
        monitor.maxBytes = 524288;
        return monitor;
    }

    static List<RestRequestData> Requests()
    {
        List<RestRequestData> requests = new List<RestRequestData>();
        RestMonitor.Instance.GetRequests(requests);
        return requests;
    }

    [Fact]
    public void Queue_SendsHighestPriorityFirst_OneAtATime()
    {
        using TestServer server = new TestServer();
        RestHandler handler = new RestHandler(1);
        List<RestWorkerBase> handled = new List<RestWorkerBase>();
        // All four workers start at priority 0, so only the three assignments below set the order.
        RestWorker[] workers = Enumerable.Range(0, 4).Select(i => new RestWorker(server.url + i, Completion(handled), null, null, false)).ToArray();
        workers[1].priority = 1;
        workers[2].priority = 5;
        workers[3].priority = 5;

        foreach (RestWorker worker in workers)
        {
            Queue(handler, worker);
        }
        // Worker 0 is handled first despite its priority of 0, because it takes the free slot
        // while the others are still being queued. The rest then go highest first, and worker 2
        // coming before worker 3 shows that equal priorities keep their queue order.
        RunFramesUntil(() =>
        {
            // Checked on every frame, so the cap of one active worker must hold throughout the
            // run, not only at the end.
            Assert.True(handler.workersActive.Count <= 1);
            return handled.Count == 4;
        });

        Assert.Equal(new RestWorkerBase[] { workers[0], workers[2], workers[3], workers[1] }, handled);
        // Clear ran after each completion: the request is gone.
        Assert.All(workers, worker => Assert.Null(worker.GetData()));
    }

    [Fact]
    public void Get_CompletionReadsTheResponse()
    {
        using TestServer server = new TestServer();
        string readable = null;
        List<RestWorkerBase> handled = new List<RestWorkerBase>();
        // This constructor takes the completion as a plain delegate and passes the worker itself
        // to it. The assertions therefore run inside the completion, before the handler's Clear
        // drops the response.
        RestWorker worker = new RestWorker(server.url + "hello", false, self =>
        {
            Assert.True(self.WasSuccessful());
            Assert.Equal(200, self.responseCode);
            Assert.Equal(ResponseCodeType.success, self.responseCodeType);
            Assert.Equal("body of /hello", System.Text.Encoding.UTF8.GetString((byte[])self.GetData()));
            // 14 is the byte length of "body of /hello" in UTF-8: 9 bytes for "body of /" plus 5
            // for "hello".
            Assert.Equal(14, self.GetDataSize());
            Assert.Equal("Response Body = body of /hello", self.GetResponseBody());
            Assert.Equal("Response code = 200\nSuccess\n\n", self.GetResponseStatus());
            readable = self.ToStringReadable();
            handled.Add(self);
        });

        Queue(new RestHandler(), worker);
        RunFramesUntil(() => handled.Count == 1);

        Assert.StartsWith("[RequestHeader]", readable);
        Assert.Contains("[URI] = " + server.url + "hello", readable);
        Assert.Contains("[ResponseCode] = 200", readable);
        Assert.Contains("[Status] = Success", readable);
        Assert.Contains("[ResponseText] = body of /hello", readable);
    }

    [Fact]
    public void Retry_FailsAfterThreeAttempts_OnHttpAndNetworkErrors()
    {
        using TestServer server = new TestServer();
        EmptyMonitor(true);
        // The test counts on nothing answering at this port: its attempts end with no response, so
        // responseCodeType stays unknown.
        string refusedUrl = "http://127.0.0.1:" + TestServer.FreePort() + "/";
        Dictionary<string, string> errors = new Dictionary<string, string>();
        List<RestWorkerBase> handled = new List<RestWorkerBase>();
        // The error is read while the completion runs and is keyed by URL, which tells apart the
        // two workers that share one completion list.
        Action<RestWorkerBase> readError = self => errors[self.GetWebURL()] = self.GetError();
        RestWorker missing = new RestWorker(server.url + "missing", Completion(handled, readError), null, null, false);
        RestWorker refused = new RestWorker(refusedUrl, Completion(handled, readError), null, null, false);

        RestHandler handler = new RestHandler(2);
        Queue(handler, missing);
        Queue(handler, refused);
        RunFramesUntil(() => handled.Count == 2);

        // Three hits on /missing show that a 404 is retried just as a network error is. The
        // refused URL never reaches the server, so its three attempts are counted from the monitor
        // log instead.
        Assert.Equal(3, server.hits["/missing"]);
        Assert.False(missing.WasSuccessful());
        Assert.Equal(ResponseCodeType.clientError, missing.responseCodeType);
        Assert.Contains("404", errors[server.url + "missing"]);
        Assert.Equal(3, Requests().Count(request => request.requestUrl == refusedUrl));
        Assert.False(refused.WasSuccessful());
        Assert.Equal(ResponseCodeType.unknown, refused.responseCodeType);
        Assert.False(string.IsNullOrEmpty(errors[refusedUrl]));
    }

    [Fact]
    public void Monitor_LogsEachAttemptOnlyWhileEnabled()
    {
        using TestServer server = new TestServer();
        IRestMonitor monitor = EmptyMonitor(true);
        List<RestWorkerBase> handled = new List<RestWorkerBase>();
        RestHandler handler = new RestHandler();

        Queue(handler, new RestWorker(server.url + "logged", Completion(handled), null, null, false));
        RunFramesUntil(() => handled.Count == 1);

        RestRequestData logged = Assert.Single(Requests());
        Assert.Equal("GET", logged.requestMethod);
        Assert.Equal(server.url + "logged", logged.requestUrl);
        // The domain is the host alone, without the port or path that requestUrl keeps.
        Assert.Equal("127.0.0.1", logged.requestDomain);
        Assert.Equal("200", logged.responseCode);
        Assert.Null(logged.responseError);
        // 15 matches a body of "body of /logged", following the same pattern as /hello above: 9 +
        // 6 bytes.
        Assert.Equal(15, logged.responseSize);
        Assert.Equal(1, monitor.count);
        Assert.Equal(logged.sizeOf, monitor.byteSize);
        // The test only requires that a null list does not throw.
        monitor.GetRequests(null);

        // With logging off, the second request still completes but adds no entry, so count stays
        // at 1.
        monitor.isEnabled = false;
        Queue(handler, new RestWorker(server.url + "unlogged", Completion(handled), null, null, false));
        RunFramesUntil(() => handled.Count == 2);
        Assert.Equal(1, monitor.count);
    }

    [Fact]
    public void Monitor_IsFullByCountOrBytes()
    {
        IRestMonitor monitor = EmptyMonitor(true);
        RestRequestData data = new RestRequestData() { requestMethod = "GET", requestUrl = "http://127.0.0.1/", responseCode = "200" };
        // isFull turns true when count reaches maxCount, not only once it exceeds it: the second
        // of two entries under maxCount 2 makes it full.
        monitor.maxCount = 2;
        monitor.LogRequestData(data);
        Assert.False(monitor.isFull);
        monitor.LogRequestData(data);
        Assert.True(monitor.isFull);
        Assert.Equal(2 * data.sizeOf, monitor.byteSize);

        monitor.Clear();
        Assert.False(monitor.isFull);
        // A byte limit equal to one entry's sizeOf is full after that single entry. For this data,
        // sizeOf is (3 + 17 + 0 + 3 + 0) chars × 2 + 4 + 8 + 8 = 66.
        monitor.maxBytes = data.sizeOf;
        monitor.LogRequestData(data);
        Assert.True(monitor.isFull);
    }

    [Fact]
    public void Monitor_FullCommandGetsTheWorker_ThenTheMonitorIsEmptied()
    {
        using TestServer server = new TestServer();
        IRestMonitor monitor = EmptyMonitor(true);
        monitor.maxCount = 1;
        List<RestWorkerBase> full = new List<RestWorkerBase>();
        List<RestWorkerBase> handled = new List<RestWorkerBase>();
        // The second command runs when the monitor is full. Its check sees exactly one entry, so
        // it runs after the attempt was logged and before the monitor is emptied.
        RestWorker worker = new RestWorker(server.url, Completion(handled), Completion(full, self => Assert.Single(Requests())), null, false);

        Queue(new RestHandler(), worker);
        RunFramesUntil(() => handled.Count == 1);

        Assert.Same(worker, Assert.Single(full));
        // Both totals are back to zero, so the monitor was cleared after the full command ran.
        Assert.Equal(0, monitor.count);
        Assert.Equal(0, monitor.byteSize);

        // Released on an attempt that left the monitor not full, the command is not run or
        // released again when a retry fills it, and the entries stay.
        monitor.maxCount = 2;
        RecordingCommand released = new RecordingCommand();
        Queue(new RestHandler(), new RestWorker(server.url + "flaky", Completion(handled), released, null, false));
        RunFramesUntil(() => handled.Count == 2);
        Assert.Equal(new[] { "Recycle" }, released.calls);
        // The two entries are /flaky's failed first attempt and its successful retry, the same two
        // requests the FlatWorker test sees reach the server.
        Assert.Equal(2, monitor.count);
    }

    /// <summary>
    /// Records calls in order instead of acting, so a test can check which of Execute and Recycle
    /// happened and how often.
    /// </summary>
    sealed class RecordingCommand : IParamCommand<RestWorkerBase>
    {
        public readonly List<string> calls = new List<string>();

        public void Execute(RestWorkerBase worker)
        {
            calls.Add("Execute");
        }

        public void Recycle()
        {
            calls.Add("Recycle");
        }
    }

    [Fact]
    public void Cancel_QueuedWorkersFailAtOnce_ActiveOnesStopRetrying()
    {
        using TestServer server = new TestServer();
        // Zero active slots keep both workers waiting in the queue, so StopAllWorkers finds them
        // queued. Raising the limit afterwards lets the handler move on, and both complete as
        // canceled.
        RestHandler handler = new RestHandler(0);
        List<RestWorkerBase> handled = new List<RestWorkerBase>();
        RestWorker first = new RestWorker(server.url + "first", Completion(handled), null, null, false);
        RestWorker second = new RestWorker(server.url + "second", Completion(handled), null, null, false);
        Queue(handler, first);
        Queue(handler, second);

        handler.StopAllWorkers();
        handler.maxActiveWorkers = 1;
        RunFramesUntil(() => handled.Count == 2);

        Assert.All(handled, worker => Assert.True(worker.WasCanceled() && !worker.WasSuccessful()));
        // No hits at all: canceled workers that were still queued never send a request.
        Assert.Empty(server.hits);

        EmptyMonitor(true);
        // A slot is free, so this worker is active as soon as it is queued, and the StopAllWorkers
        // below reaches it mid-request. The log then shows one aborted attempt and no retry.
        RestWorker active = new RestWorker(server.url + "slow", Completion(handled), null, null, false);
        Queue(handler, active);
        handler.StopAllWorkers();
        RunFramesUntil(() => handled.Count == 3);
        Assert.True(active.WasCanceled() && !active.WasSuccessful());
        Assert.Equal("Request aborted", Assert.Single(Requests()).responseError);
    }

    [Fact]
    public void Progress_RoutineStartsWhenQueued_AndReachesOne()
    {
        using TestServer server = new TestServer();
        List<float> seen = new List<float>();
        RestWorker worker = new RestWorker(server.url, false, null, ProgressRoutine(seen));

        Queue(new RestHandler(), worker);
        // A single value is already present right after Queue, so the progress routine was started
        // during QueueWorker and has run up to its first yield.
        Assert.Single(seen);
        RunFramesUntil(() => seen.Last() == 1.0f);

        Assert.Equal(1.0f, new RestProgress(null).CurrentProgress);
    }

    static WorkerProgress ProgressRoutine(List<float> seen)
    {
        return progress => ReadProgress(progress, seen);
    }

    /// <summary>
    /// Records one value per frame and stops once 1.0 is seen, so the last entry is 1 exactly when
    /// the routine has ended.
    /// </summary>
    static System.Collections.IEnumerator ReadProgress(RestProgress progress, List<float> seen)
    {
        seen.Add(progress.CurrentProgress);
        while (seen.Last() < 1.0f)
        {
            yield return null;
            seen.Add(progress.CurrentProgress);
        }
    }

    [Fact]
    public void Timeout_FailsTheAttemptWithRequestTimeout()
    {
        using TestServer server = new TestServer();
        EmptyMonitor(true);
        List<RestWorkerBase> handled = new List<RestWorkerBase>();
        // The retry keeps the timeout.
        RestWorker worker = new RestWorker(server.url + "slow", Completion(handled, self => Assert.Equal(1, self.Timeout)), null, null, false);
        worker.Timeout = 1;

        Queue(new RestHandler(), worker);
        RunFramesUntil(() => handled.Count == 1);

        // Entry 0 is the attempt cut off by the timeout, with code 0 because no response arrived.
        // Entry 1 is the retry, which got a 200 under the same 1 s limit.
        List<RestRequestData> requests = Requests();
        Assert.Equal("Request timeout", requests[0].responseError);
        Assert.Equal("0", requests[0].responseCode);
        Assert.Equal("200", requests[1].responseCode);
    }

    [Fact]
    public void FlatWorker_SendsItsHeadersOnEveryAttempt()
    {
        using TestServer server = new TestServer();
        List<RestWorkerBase> handled = new List<RestWorkerBase>();
        // With true as the last argument, the worker sets Content-Type and Accept to
        // application/x-fb. /flaky fails the first attempt, so two requests reach the server, and
        // the test checks that both carry the headers.
        RestWorker worker = new RestWorker(server.url + "flaky", Completion(handled), null, true);

        Queue(new RestHandler(), worker);
        RunFramesUntil(() => handled.Count == 1);

        Assert.True(worker.WasSuccessful());
        Assert.Equal(2, server.requests.Count);
        Assert.All(server.requests, request => Assert.Equal("application/x-fb", request.Headers["Content-Type"]));
        Assert.All(server.requests, request => Assert.Equal("application/x-fb", request.Headers["Accept"]));
    }

    [Fact]
    public void Progress_RoutineGivenWithACommandRuns()
    {
        using TestServer server = new TestServer();
        List<float> seen = new List<float>();
        // Same progress routine as above, passed through the constructor that also takes a
        // completion command, to check that this overload starts it too.
        RestWorker worker = new RestWorker(server.url, Completion(new List<RestWorkerBase>()), null, false, ProgressRoutine(seen));

        Queue(new RestHandler(), worker);
        // seen.Count > 0 guards Last(), which throws on an empty list if the routine has not added
        // a value by the first check.
        RunFramesUntil(() => seen.Count > 0 && seen.Last() == 1.0f);
    }

    /// <summary>
    /// Writes a private instance field by name, as the engine fills a [SerializeField] from the
    /// scene. A wrong name makes GetField return null, and the SetValue call then throws
    /// NullReferenceException.
    /// </summary>
    static void SetSerializedField(NetworkHandler handler, string name, object value)
    {
        typeof(NetworkHandler).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(handler, value);
    }

    /// <summary>
    /// connected is nullable so that a check that has not reported yet is told apart from a false
    /// result; frames run until the command has set it.
    /// </summary>
    static bool CheckConnection(NetworkHandler handler, params string[] addresses)
    {
        SetSerializedField(handler, "internetTestAddresses", addresses);
        bool? connected = null;
        handler.StartCoroutine(handler.CheckInternetConnection(ParamCommand.Obtain<NetworkHandler, bool>(handler, (scope, result) => connected = result)));
        RunFramesUntil(() => connected.HasValue);
        return connected.Value;
    }

    [Fact]
    public void InternetCheck_ProbesTheAddresses()
    {
        using TestServer server = new TestServer();
        NetworkHandler first = NetworkHandler.instance;
        // A second NetworkHandler added to a scene leaves the first one as instance.
        new GameObject("NetworkHandler").AddComponent<NetworkHandler>();
        Assert.Same(first, NetworkHandler.instance);

        // An address without a scheme, here only host, port and a slash, is accepted as a probe
        // target.
        Assert.True(CheckConnection(first, "127.0.0.1:" + new Uri(server.url).Port + "/"));
        Assert.True(first.IsConnectedToInternet());
        // An address with nothing listening reports no connection, and IsConnectedToInternet
        // follows the latest result.
        Assert.False(CheckConnection(first, "127.0.0.1:" + TestServer.FreePort() + "/"));
        Assert.False(first.IsConnectedToInternet());

        Assert.True(CheckConnection(first, server.url));
        // _simulateNoConnection overrides a good result at once, without a new check. It is reset
        // afterwards because the instance is shared with later tests.
        SetSerializedField(first, "_simulateNoConnection", true);
        Assert.False(first.IsConnectedToInternet());
        SetSerializedField(first, "_simulateNoConnection", false);
    }

    [Fact]
    public void PrintByteArray_WritesAnInitializer()
    {
        // Each byte is followed by ", ", the last one included, so the output ends in ", }".
        Assert.Equal("new byte[] { 1, 2, }", new RestWorker("127.0.0.1/", false).PrintByteArray(new byte[] { 1, 2 }));
    }
}
