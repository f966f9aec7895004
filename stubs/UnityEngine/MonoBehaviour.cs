// Stand-in for the Unity engine's scripting components: Behaviour, MonoBehaviour, coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A component that is enabled; it runs while its object is active.</summary>
    public class Behaviour : Component
    {
        public bool enabled { get; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    /// <summary>Base of scripts. The engine calls their messages (Awake, Start, Update, OnGUI, ...) by name.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal List<Coroutine> coroutines = new List<Coroutine>();

        internal void ResetRuntime()
        {
            awoken = started = false;
            coroutines = new List<Coroutine>();
        }

        /// <summary>Runs the routine up to its first yield at once, then on later frames.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            EngineHost.Step(c);
            return c;
        }

        public void StopAllCoroutines() { foreach (Coroutine c in coroutines) c.done = true; coroutines.Clear(); }
    }

    /// <summary>Something a coroutine can wait for.</summary>
    public class YieldInstruction { }

    /// <summary>A running coroutine; a coroutine that yields it waits until it has finished.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitFor;
        internal double waitUntil;
        internal int frame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    /// <summary>Waits the given seconds of real time.</summary>
    public class WaitForSecondsRealtime : YieldInstruction
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    /// <summary>An operation that completes later; a coroutine yielding it waits until isDone.</summary>
    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone => true;
    }
}
