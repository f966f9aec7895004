// Stand-in for the Unity engine's player loop: the scene registry, Unity messages by name, coroutines, and the
// host API that drives frames, input and the IMGUI controls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>A control drawn in the last Repaint pass.</summary>
    public class RecordedControl
    {
        public int Index;
        public string Kind;
        public string Text;
        public string Tooltip;
        public string Name;
        public string Value;
        /// <summary>False when drawn while GUI.enabled was off (a click does nothing then).</summary>
        public bool Enabled;
        public override string ToString() => "#" + Index + " " + Kind + " \"" + Text + "\"";
    }

    /// <summary>Drives the stand-in engine: the host calls RunFrame and scripts input between frames.</summary>
    public static class EngineHost
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly Dictionary<(System.Type, string), MethodInfo> Methods = new Dictionary<(System.Type, string), MethodInfo>();
        private static double _lastFrame;

        // ---- scene registry and messages ----

        internal static void Register(MonoBehaviour mb)
        {
            behaviours.Add(mb);
            if (!mb.gameObject.activeInHierarchy) return;
            mb.awoken = true;
            Send(mb, "Awake");
            if (mb.enabled && !mb.destroyed) Send(mb, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb.gameObject.activeInHierarchy != nowActive) continue;
                if (nowActive && !mb.awoken) { mb.awoken = true; Send(mb, "Awake"); }
                if (mb.enabled) Send(mb, nowActive ? "OnEnable" : "OnDisable");
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToList()) DestroyComponent(c);
                go.transform._parent?.children.Remove(go.transform);
                objects.Remove(go);
                go.destroyed = true;
            }
            else if (obj is Transform) { }
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.isActiveAndEnabled) Send(mb, "OnDisable");
                if (mb.awoken) Send(mb, "OnDestroy");
                mb.StopAllCoroutines();
                behaviours.Remove(mb);
            }
            c.destroyed = true;
        }

        /// <summary>Calls a parameterless message by name (public or not, declared on the type or a base). Exceptions are logged.</summary>
        internal static object Send(MonoBehaviour mb, string message)
        {
            MethodInfo m = FindMessage(mb.GetType(), message);
            if (m == null) return null;
            try { return m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        private static MethodInfo FindMessage(System.Type type, string message)
        {
            if (Methods.TryGetValue((type, message), out MethodInfo m)) return m;
            for (System.Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                null, System.Type.EmptyTypes, null);
            return Methods[(type, message)] = m;
        }

        private static List<MonoBehaviour> Live() => behaviours.Where(b => !b.destroyed && b.isActiveAndEnabled).ToList();

        // ---- coroutines ----

        /// <summary>Advances a coroutine until it yields something that waits. Nested IEnumerators run inline.</summary>
        internal static void Step(Coroutine c)
        {
            while (!c.done)
            {
                if (!Ready(c)) return;
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.stack.Clear(); more = false; }
                if (!more)
                {
                    if (c.stack.Count > 0) c.stack.Pop();
                    if (c.stack.Count == 0) { c.done = true; c.owner.coroutines.Remove(c); }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.waitFor = y;
                c.frame = Time.frameCount;
                if (y is WaitForSecondsRealtime wr) c.waitUntil = Time.Now + wr.waitTime;
                return;
            }
        }

        private static bool Ready(Coroutine c)
        {
            object w = c.waitFor;
            if (w == null) return c.frame == 0 || Time.frameCount > c.frame;
            switch (w)
            {
                case WaitForSecondsRealtime _: if (Time.Now < c.waitUntil) return false; break;
                case AsyncOperation op: if (!op.isDone) return false; break;
                case Coroutine other: if (!other.done) return false; break;
                default: if (Time.frameCount <= c.frame) return false; break;
            }
            c.waitFor = null;
            c.frame = 0;
            return true;
        }

        private static void StepCoroutines()
        {
            foreach (MonoBehaviour mb in behaviours.Where(b => !b.destroyed && b.gameObject.activeInHierarchy).ToList())
                foreach (Coroutine c in mb.coroutines.ToList()) Step(c);
        }

        // ---- the frame ----

        /// <summary>One frame: pending destroys, Start for new behaviours, Update, coroutines, LateUpdate, the OnGUI passes, then pending destroys.</summary>
        public static void RunFrame()
        {
            // Objects the host destroyed between frames go before this frame starts.
            FlushDestroys();
            double now = Time.Now;
            Time.frameCount++;
            Time.deltaTime = Time.frameCount == 1 ? 0.02f : (float)(now - _lastFrame);
            _lastFrame = now;
            Time.time = (float)now;
            Input.BeginFrame();

            foreach (MonoBehaviour mb in Live())
            {
                if (mb.started || !mb.isActiveAndEnabled) continue;
                mb.started = true;
                if (Send(mb, "Start") is IEnumerator routine) mb.StartCoroutine(routine);
            }
            foreach (MonoBehaviour mb in Live()) if (mb.started && mb.isActiveAndEnabled) Send(mb, "Update");
            StepCoroutines();
            foreach (MonoBehaviour mb in Live()) if (mb.started && mb.isActiveAndEnabled) Send(mb, "LateUpdate");
            GUIHost.RunPasses(Live().Where(b => b.started && FindMessage(b.GetType(), "OnGUI") != null).ToList());

            FlushDestroys();
            Input.EndFrame();
        }

        private static void FlushDestroys()
        {
            while (pendingDestroy.Count > 0)
            {
                Object o = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                DestroyNow(o);
            }
        }

        /// <summary>Ends the application: OnApplicationQuit, then OnDestroy, on every behaviour.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour mb in behaviours.Where(b => !b.destroyed).ToList()) Send(mb, "OnApplicationQuit");
            foreach (GameObject go in objects.Where(g => g.transform.parent == null).ToList()) DestroyNow(go);
        }

        internal static void SendOnGUI(MonoBehaviour mb) => Send(mb, "OnGUI");

        // ---- scripted input ----

        /// <summary>Presses a key for the next frame only; the modifiers are held during that frame.</summary>
        public static void PressKey(KeyCode key, bool control = false, bool shift = false, bool alt = false) =>
            Input.Queue(key, control, shift, alt);

        /// <summary>Mouse down at (x1, y1), drag to and release at (x2, y2), in the next frame.</summary>
        public static void Drag(float x1, float y1, float x2, float y2) => Input.QueueDrag(new Vector2(x1, y1), new Vector2(x2, y2));

        public static IReadOnlyList<RecordedControl> Controls => GUIHost.Recorded;

        /// <summary>"#12" or "12" by index, else by exact text, else the first whose text contains it.</summary>
        public static RecordedControl Find(string numberOrText)
        {
            var list = GUIHost.Recorded;
            string n = numberOrText.StartsWith("#") ? numberOrText.Substring(1) : numberOrText;
            if (int.TryParse(n, out int i) && i >= 0 && i < list.Count) return list[i];
            return list.FirstOrDefault(c => c.Text == numberOrText)
                ?? list.FirstOrDefault(c => c.Text != null && c.Text.Contains(numberOrText));
        }

        public static void Click(RecordedControl c) => GUIHost.Queue(c, "click", null);
        public static void Type(RecordedControl c, string text) => GUIHost.Queue(c, "type", text);
        public static void Pick(RecordedControl c, string option) => GUIHost.Queue(c, "pick", option);
        public static void Slide(RecordedControl c, float value) => GUIHost.Queue(c, "slide", value);
    }
}
