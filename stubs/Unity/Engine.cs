// Stand-in for the Unity engine's player loop and its statics: Time, Random, Debug, Resources,
// Application, coroutines (WaitForSeconds, AsyncOperation) and the object registry behind
// Destroy/Instantiate. Engine.Frame(dt) advances one simulated frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Random
    {
        /// <summary>
        /// Seeded with 1, so each run draws the same numbers; Unity seeds its generator differently
        /// at each start.
        /// </summary>
        static System.Random rng = new(1);
        public static void InitState(int seed) => rng = new System.Random(seed);
        /// <summary>
        /// NextDouble excludes 1, so value never reaches 1 and float Range never returns max;
        /// Unity's value and float Range include both ends.
        /// </summary>
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
    }

    public static class Debug
    {
        public static void LogError(object m) => Console.WriteLine(m);
        public static void LogException(Exception e) => Console.WriteLine(e);
    }

    public static class Application
    {
        public static string temporaryCachePath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "stand-in-cache");
    }

    public static class Resources
    {
        // the host fills this with its prefabs by path
        public static readonly Dictionary<string, Object> Assets = new();
        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out Object o) && o is T t && t ? t : null;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            typeof(T) == typeof(Shader) ? Shader.BuiltIn().Cast<T>().ToArray() : Engine.Scene(true).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float s) { seconds = s; } }
    public class AsyncOperation : YieldInstruction { public bool isDone { get; internal set; } }

    public static class Engine
    {
        static readonly List<GameObject> objects = new();
        static readonly List<MonoBehaviour> behaviours = new();
        static readonly List<Coroutine> coroutines = new();
        static readonly List<(Object o, float at)> doomed = new();
        static float fixedAccumulator;
        /// <summary>Called each fixed step before FixedUpdate (physics integration).</summary>
        public static event Action FixedStep;
        /// <summary>Called at the end of a frame (audio clock, input).</summary>
        public static event Action EndOfFrame;
        /// <summary>Called each frame before Update (navmesh agents).</summary>
        public static event Action PreUpdate;

        internal static void Register(GameObject g) => objects.Add(g);
        internal static void Track(MonoBehaviour mb) => behaviours.Add(mb);

        internal static IEnumerable<GameObject> Scene(bool includeInactive = false) =>
            objects.Where(g => !g.destroyed && (includeInactive || g.activeInHierarchy)).ToList();

        internal static List<GameObject> Hierarchy(GameObject root)
        {
            var list = new List<GameObject>();
            void Walk(GameObject g) { list.Add(g); foreach (var c in g.transform.children.ToArray()) Walk(c.gameObject); }
            Walk(root);
            return list;
        }

        internal static void Wake(MonoBehaviour mb)
        {
            if (mb.awoken || mb.destroyed) return;
            mb.awoken = true;
            mb.Send("Awake");
            if (!mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy) mb.Send("OnEnable");
        }

        internal static void ActiveChanged(GameObject g, bool wasActive)
        {
            if (g.activeInHierarchy == wasActive) return;
            foreach (var h in Hierarchy(g))
                foreach (var mb in h.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (!h.activeInHierarchy && wasActive) { if (mb.awoken && mb.enabled) mb.Send("OnDisable"); }
                    else if (h.activeInHierarchy) { if (!mb.awoken) Wake(mb); else if (mb.enabled) mb.Send("OnEnable"); }
                }
        }

        internal static void DestroyLater(Object o, float t) => doomed.Add((o, Time.time + Math.Max(0f, t)));

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                var all = Hierarchy(g);
                foreach (var h in all)
                    foreach (var mb in h.components.OfType<MonoBehaviour>().ToArray())
                        if (mb.awoken && mb.enabled && h.activeInHierarchy) mb.Send("OnDisable");
                foreach (var h in all)
                    foreach (var mb in h.components.OfType<MonoBehaviour>().ToArray())
                        if (mb.awoken) mb.Send("OnDestroy");
                foreach (var h in all) { h.destroyed = true; foreach (var c in h.components) c.destroyed = true; }
                g.transform.parentTransform?.children.Remove(g.transform);
            }
            else if (o is Transform t) DestroyNow(t.gameObject);
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb && mb.awoken)
                {
                    if (mb.enabled && mb.gameObject.activeInHierarchy) mb.Send("OnDisable");
                    mb.Send("OnDestroy");
                }
                c.destroyed = true;
                c.gameObject?.components.Remove(c);
            }
            else o.destroyed = true;
        }

        // ---- Instantiate: the whole hierarchy, fields copied, references into it remapped
        internal static Object Clone(Object original, Transform parent)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<object, object>());
                copy.name = original.name;
                return copy;
            }
            var map = new Dictionary<object, object>();
            var pairs = new List<(Component from, Component to)>();
            GameObject Make(GameObject g, Transform under)
            {
                var n = new GameObject(g.name) { layer = g.layer, tag = g.tag, hideFlags = g.hideFlags };
                n.activeSelfFlag = g.activeSelfFlag;
                map[g] = n; map[g.transform] = n.transform;
                n.transform.localPosition = g.transform.localPosition;
                n.transform.localRotation = g.transform.localRotation;
                n.transform.localScale = g.transform.localScale;
                if (under is not null) { n.transform.parentTransform = under; under.children.Add(n.transform); }
                foreach (var c in g.components)
                {
                    if (c is Transform || c.destroyed) continue;
                    var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                    n.Attach(nc);
                    map[c] = nc;
                    pairs.Add((c, nc));
                }
                foreach (var child in g.transform.children.ToArray()) if (!child.destroyed) Make(child.gameObject, n.transform);
                return n;
            }
            GameObject root = Make(source, null);
            // Unity adds (Clone) also when a component is instantiated; here only a GameObject
            // original gets it.
            if (original is GameObject) root.name = source.name + "(Clone)";
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            if (parent is not null) { root.transform.parentTransform = parent; parent.children.Add(root.transform); }
            if (root.activeInHierarchy)
                foreach (var (_, to) in pairs) if (to is MonoBehaviour mb) Wake(mb);
            return original is GameObject ? root : (Object)map[original];
        }

        /// <summary>
        /// Unity copies only fields whose types it can serialize; here any public or
        /// [SerializeField] field is copied, and a value Remap can't clone, such as a Dictionary,
        /// ends up shared by reference between original and copy.
        /// </summary>
        static bool Serialized(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) &&
            (f.IsPublic || f.IsDefined(typeof(SerializeField)));

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(f)) f.SetValue(to, Remap(f.GetValue(from), map));
        }

        static object Remap(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out object n) ? n : o;
                case string: return value;
                case Array a:
                    {
                        var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                        for (int i = 0; i < a.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
                        return copy;
                    }
                case IList list when value.GetType().IsGenericType:
                    {
                        var copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (var item in list) copy.Add(Remap(item, map));
                        return copy;
                    }
            }
            Type type = value.GetType();
            if (!type.IsValueType && type.IsDefined(typeof(SerializableAttribute), false))
            {
                var copy = Activator.CreateInstance(type, true);
                CopyFields(value, copy, map);
                return copy;
            }
            return value;
        }

        // ---- coroutines
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, routine = routine };
            co.stack.Push(routine);
            Step(co);
            if (!co.done) coroutines.Add(co);
            return co;
        }

        static bool Waiting(Coroutine co) => co.wait switch
        {
            float until => Time.time < until,
            AsyncOperation op => !op.isDone,
            _ => false
        };

        static void Step(Coroutine co)
        {
            while (co.stack.Count > 0)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                if (!more) { co.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: co.stack.Push(nested); continue;
                    case WaitForSeconds w: co.wait = Time.time + w.seconds; return;
                    case AsyncOperation op: co.wait = op; return;
                    default: co.wait = null; return;
                }
            }
            co.done = true;
        }

        // ---- the player loop
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.realtimeSinceStartup += dt;
            Time.frameCount++;
            fixedAccumulator += dt;
            // No cap here: a 1 s frame runs 50 fixed steps at 0.02 s; Unity limits how much time
            // one frame catches up through Time.maximumDeltaTime.
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                float keep = Time.deltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                FixedStep?.Invoke();
                Broadcast("FixedUpdate");
                Time.deltaTime = keep;
            }
            PreUpdate?.Invoke();
            Broadcast("Update");
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                if (!Waiting(co)) Step(co);
            }
            coroutines.RemoveAll(c => c.done);
            Broadcast("LateUpdate");
            EndOfFrame?.Invoke();
            foreach (var d in doomed.Where(d => d.at <= Time.time + 1e-6f).ToList()) { doomed.Remove(d); if (d.o) DestroyNow(d.o); }
            behaviours.RemoveAll(b => b.destroyed);
            objects.RemoveAll(g => g.destroyed);
        }

        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0f; t < seconds - 1e-6f; t += dt) Frame(dt);
        }

        static void Broadcast(string message)
        {
            foreach (var mb in behaviours.ToArray())
                if (!mb.destroyed && mb.awoken && mb.isActiveAndEnabled) mb.Send(message);
        }
    }
}
