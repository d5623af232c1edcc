// Plain stand-in for Unity's player loop (not the real Unity engine): the world's objects, messages in Unity's order, destroys.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<(Object obj, float time)> pendingDestroys = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly List<Exception> exceptions = new List<Exception>();

        internal static void Register(GameObject go) => objects.Add(go);
        internal static IEnumerable<GameObject> LiveObjects() => objects.Where(g => !g.destroyed).ToList();

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            foreach (var go in LiveObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.components.ToList()) if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        // ---- messages ----
        static MethodInfo Find(Type type, string name, int argc)
        {
            if (methodCache.TryGetValue((type, name + argc), out var m)) return m;
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == argc);
                if (m != null) break;
            }
            methodCache[(type, name + argc)] = m;
            return m;
        }
        internal static bool Has(object target, string name, int argc = 0) => Find(target.GetType(), name, argc) != null;
        internal static object Invoke(object target, string name, params object[] args)
        {
            var m = Find(target.GetType(), name, args.Length);
            if (m == null) return null;
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); return null; }
        }
        internal static void Report(Exception e)
        {
            exceptions.Add(e);
            Debug.LogError(e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);
        }

        internal static int Order(Component c)
        {
            var a = (DefaultExecutionOrder)Attribute.GetCustomAttribute(c.GetType(), typeof(DefaultExecutionOrder), true);
            return a?.order ?? 0;
        }
        static List<Component> ActiveComponents() => LiveObjects().Where(g => g.activeInHierarchy)
            .SelectMany(g => g.components.ToList()).Where(c => !c.destroyed)
            .OrderBy(Order).ThenBy(c => c.CreationOrder).ToList();

        // While a scene is built or a copy is made, Awake / OnEnable wait until the whole set is in place, as on a scene load.
        static int deferring;
        static readonly List<Component> deferred = new List<Component>();
        internal static void Deferred(Action build)
        {
            deferring++;
            try { build(); }
            finally { deferring--; }
            if (deferring > 0) return;
            var list = deferred.OrderBy(Order).ToList(); // stable: creation order within an execution order
            deferred.Clear();
            foreach (var c in list)
            {
                if (c.destroyed || !c.gameObject.activeInHierarchy) continue;
                EnsureAwake(c);
                if (!c.destroyed && c.IsEnabledForMessages && c.gameObject.activeInHierarchy) Invoke(c, "OnEnable");
            }
        }
        internal static bool Waiting(Component c) => deferring > 0 && deferred.Contains(c);

        internal static void EnsureAwake(Component c)
        {
            if (c.awoken || Waiting(c)) return;
            c.awoken = true;
            Invoke(c, "Awake");
        }
        internal static void OnComponentAdded(Component c)
        {
            if (deferring > 0) { deferred.Add(c); return; }
            if (!c.gameObject.activeInHierarchy) return;
            EnsureAwake(c);
            if (!c.destroyed && c.IsEnabledForMessages && c.gameObject.activeInHierarchy) Invoke(c, "OnEnable");
        }
        internal static void Activate(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var t in go.transform.SelfAndDescendants().ToList())
            {
                var g = t.gameObject;
                if (!g.activeInHierarchy) continue;
                foreach (var c in g.components.ToList())
                {
                    if (c.destroyed || !g.activeInHierarchy || Waiting(c)) continue;
                    EnsureAwake(c);
                    if (!c.destroyed && c.IsEnabledForMessages && g.activeInHierarchy) Invoke(c, "OnEnable");
                }
            }
        }
        internal static void Deactivate(List<GameObject> wereActive)
        {
            foreach (var g in wereActive)
            {
                if (g.activeInHierarchy) continue;
                foreach (var c in g.components.ToList())
                {
                    if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                    if (c.awoken && !c.destroyed && c.IsEnabledForMessages) Invoke(c, "OnDisable");
                }
            }
        }

        // ---- destroy ----
        internal static void ScheduleDestroy(Object obj, float delay) => pendingDestroys.Add((obj, Time.time + Math.Max(0f, delay)));
        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                var all = go.transform.SelfAndDescendants().Reverse().ToList();
                foreach (var t in all)
                {
                    var g = t.gameObject;
                    bool active = g.activeInHierarchy;
                    foreach (var c in g.components.ToList())
                    {
                        if (c.destroyed) continue;
                        if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                        if (active && c.awoken && c.IsEnabledForMessages) Invoke(c, "OnDisable");
                        if (c.awoken) Invoke(c, "OnDestroy");
                    }
                }
                if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
                foreach (var t in all) { foreach (var c in t.gameObject.components) c.destroyed = true; t.gameObject.OnDestroyNow(); }
            }
            else if (obj is Component c)
            {
                if (c is Transform) { Debug.LogError("Can't destroy Transform component of '" + c.name + "'."); return; }
                bool active = c.gameObject.activeInHierarchy;
                if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                if (active && c.awoken && c.IsEnabledForMessages) Invoke(c, "OnDisable");
                if (c.awoken) Invoke(c, "OnDestroy");
                c.OnDestroyNow();
                c.gameObject.components.Remove(c);
            }
            else obj.OnDestroyNow();
        }
        static void ProcessDestroys(bool all)
        {
            var due = pendingDestroys.Where(p => all || p.time <= Time.time + 1e-5f).ToList();
            foreach (var p in due) pendingDestroys.Remove(p);
            foreach (var p in due) if (!p.obj.destroyed) DestroyNow(p.obj);
        }

        // ---- the frame ----
        internal static void Step(float dt)
        {
            Time.Advance(dt);
            InputSystem.InputState.BeginFrame();
            SceneManagement.SceneManager.UpdateOperations();

            // FixedUpdate runs exactly once per Step, whatever dt and Time.fixedDeltaTime are.
            // Unity runs it zero or more times per frame to keep a fixed step. A component added
            // since the last Step gets FixedUpdate here before its Start, whereas Unity calls
            // Start before the first FixedUpdate.
            foreach (var c in ActiveComponents()) if (Live(c)) Invoke(c, "FixedUpdate");
            Physics.UpdateTriggers();

            foreach (var c in ActiveComponents())
            {
                if (!Live(c) || c.started || !Has(c, "Start")) { c.started = c.started || Live(c); continue; }
                c.started = true;
                Invoke(c, "Start");
            }
            foreach (var c in ActiveComponents()) if (Live(c)) Invoke(c, "Update");
            Coroutines.Resume(Coroutines.Phase.AfterUpdate);
            var late = ActiveComponents();
            foreach (var c in late) if (c is Animator animator && Live(c)) animator.ApplyPose();
            foreach (var c in late) if (Live(c)) Invoke(c, "LateUpdate");
            Coroutines.Resume(Coroutines.Phase.EndOfFrame);
            // Pending destroys run only after the end-of-frame coroutines. Unity finishes them
            // before rendering, so end-of-frame coroutines here still see objects destroyed during
            // this frame.
            ProcessDestroys(false);
            InputSystem.InputState.EndFrame();
        }
        static bool Live(Component c) => !c.destroyed && c.IsEnabledForMessages && c.gameObject.activeInHierarchy && c.awoken;

        internal static void Reset()
        {
            foreach (var go in objects.ToList()) if (!go.destroyed && go.transform.parent == null) DestroyNow(go);
            objects.Clear();
            pendingDestroys.Clear();
            exceptions.Clear();
            deferred.Clear(); deferring = 0;
            Coroutines.Clear();
        }
    }
}
