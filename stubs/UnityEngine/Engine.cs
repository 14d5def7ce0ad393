// Stand-in for the game engine (UnityEngine), not the engine itself: only the members the engine
// scripts in src/ call. EngineLoop.RunFrame plays the engine's frame loop; the example and the
// tests call it in a loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        /// <summary>
        /// There are no scenes to load here, so every object already outlives a load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// A destroyed component's coroutines stop, as in the engine.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            obj.destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class GameObject : Object
    {
        public string name;

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Calls the component's Awake at once, as the engine does.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            MethodInfo awake = typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (awake != null)
            {
                awake.Invoke(component, null);
            }
            return component;
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Runs the routine at once up to its first yield; the frame loop runs the rest.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            EngineLoop.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        static readonly List<AsyncOperation> pending = new List<AsyncOperation>();
        readonly Task work;

        /// <summary>
        /// Set by the frame loop at the start of the first frame after the work has ended, so every
        /// routine of a frame sees the same state.
        /// </summary>
        public bool isDone { get; private set; }

        internal AsyncOperation(Task work)
        {
            this.work = work;
            pending.Add(this);
        }

        internal static void CompleteEnded()
        {
            foreach (AsyncOperation operation in pending.ToArray())
            {
                if (operation.work.IsCompleted)
                {
                    operation.isDone = true;
                    pending.Remove(operation);
                }
            }
        }
    }

    /// <summary>
    /// A started routine: null waits one frame, WaitForSeconds that many seconds, an
    /// AsyncOperation until isDone, a Coroutine until it has finished, and a yielded IEnumerator
    /// runs nested while this one waits for it.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        float resumeTime;
        AsyncOperation operation;
        Coroutine inner;
        internal bool finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            routines.Push(routine);
        }

        internal void Step()
        {
            finished = finished || owner.destroyed;
            if (finished || Time.realtimeSinceStartup < resumeTime || (operation != null && !operation.isDone) || (inner != null && !inner.finished))
            {
                return;
            }
            while (routines.Count > 0)
            {
                IEnumerator routine = routines.Peek();
                if (!routine.MoveNext())
                {
                    routines.Pop();
                    continue;
                }
                if (routine.Current is IEnumerator nested)
                {
                    routines.Push(nested);
                    continue;
                }
                WaitForSeconds wait = routine.Current as WaitForSeconds;
                resumeTime = wait == null ? 0 : Time.realtimeSinceStartup + wait.seconds;
                operation = routine.Current as AsyncOperation;
                inner = routine.Current as Coroutine;
                return;
            }
            finished = true;
        }
    }

    /// <summary>
    /// The engine's frame loop, played by whoever hosts the scripts.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>
        /// Runs one frame of every started coroutine; a frame lasts at least 10 ms.
        /// </summary>
        public static void RunFrame()
        {
            AsyncOperation.CompleteEnded();
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                coroutine.Step();
            }
            coroutines.RemoveAll(coroutine => coroutine.finished);
            Thread.Sleep(10);
        }
    }

    public static class Application
    {
        /// <summary>
        /// Scripts run here as in play mode.
        /// </summary>
        public static bool isPlaying
        {
            get
            {
                return true;
            }
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup
        {
            get
            {
                return (float)clock.Elapsed.TotalSeconds;
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("Error: " + message);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditMode : Attribute
    {
    }

    /// <summary>
    /// Only passed around by the scripts.
    /// </summary>
    public class WWWForm
    {
    }
}
