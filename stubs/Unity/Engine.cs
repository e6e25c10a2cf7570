// Stand-in for Unity's player loop and runtime services (object registry, messages, coroutines, scenes, Time,
// Application, Screen, Cursor, Debug, JsonUtility, SceneManager); the engine is not available here.
// UnityEngine.Engine is stand-in-only: the host boots it and runs frames through it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine;

/// <summary>
/// The stand-in's player loop. Frame() runs one frame: time, input, Start, Update, coroutines, LateUpdate,
/// camera callbacks, audio, end-of-frame coroutines, the Destroy queue, then a scene load requested during the
/// frame (SceneManager.LoadScene outside a frame loads at once).
/// </summary>
public static class Engine
{
    public static Action<string> Log = Console.WriteLine;

    internal sealed class SceneData
    {
        public string Name;
        public readonly List<Transform> Roots = new();
    }

    internal static SceneData Current = new() { Name = "" };
    static SceneData _ddol = new() { Name = "DontDestroyOnLoad" };
    static readonly Dictionary<string, Action> _sceneBuilders = new();
    static readonly List<Object> _objects = new();
    static readonly List<MonoBehaviour> _behaviours = new();
    static MonoBehaviour[] _sorted = new MonoBehaviour[0];
    static bool _sortDirty;
    static int _nextId, _seq, _deadCount;
    static readonly List<Object> _destroyQueue = new();
    static readonly List<Coroutine> _coroutines = new();
    static string _pendingScene;
    static bool _inFrame;
    static double _audioCarry;

    // ---- public stand-in API ------------------------------------------------

    public static void Boot(string persistentDataPath)
    {
        foreach (var o in _objects) o._dead = true;
        _objects.Clear(); _behaviours.Clear(); _sorted = new MonoBehaviour[0];
        _destroyQueue.Clear(); _coroutines.Clear(); _sceneBuilders.Clear();
        _pendingScene = null; _inFrame = false; _deadCount = 0; _audioCarry = 0;
        Current = new SceneData { Name = "" };
        _ddol = new SceneData { Name = "DontDestroyOnLoad" };
        Application.persistentDataPath = Path.GetFullPath(persistentDataPath ?? "./data");
        Screen.width = 1920; Screen.height = 1080;
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        AudioListener.volume = 1f;
        AudioSource.All.Clear();
        Camera.All.Clear();
        Rendering.RenderPipelineManager.Reset();
        InputSystem.InputState.Reset();
        Time.Reset();
    }

    public static void RegisterScene(string name, Action build) => _sceneBuilders[name] = build;


    /// <summary>
    /// One call runs one frame. Msgs has no FixedUpdate, OnGUI or physics callbacks, so methods
    /// with those names are never called here, unlike Unity, which calls them.
    /// </summary>
    public static void Frame()
    {
        _inFrame = true;
        try
        {
            Time.Advance();
            InputSystem.InputState.Latch();
            var list = Sorted();
            foreach (var b in list)
            {
                if (b._dead || b._started || !b._onEnabled) continue;
                b._started = true;
                if (Send(b, MsgsOf(b.GetType()).Start) is IEnumerator e && !b._dead) StartCoroutine(b, e);
            }
            foreach (var b in list)
                if (!b._dead && b._started && b._onEnabled) Send(b, MsgsOf(b.GetType()).Update);
            RunCoroutines(false);
            foreach (var b in list)
                if (!b._dead && b._started && b._onEnabled) Send(b, MsgsOf(b.GetType()).LateUpdate);
            foreach (var cam in Camera.All.ToArray())
                if (!cam._dead && cam._onEnabled) Rendering.RenderPipelineManager.BeginCamera(cam);
            _audioCarry += Time.unscaledDeltaTime * (double)AudioSettings.outputSampleRate;
            var frames = (int)Math.Min(_audioCarry, AudioSettings.outputSampleRate);
            _audioCarry = Math.Min(_audioCarry - frames, 1.0);
            AudioSource.MixAll(frames);
            RunCoroutines(true);
            while (_destroyQueue.Count > 0)
            {
                var q = _destroyQueue.ToArray();
                _destroyQueue.Clear();
                foreach (var o in q) DestroyNow(o);
            }
        }
        finally { _inFrame = false; }
        if (_pendingScene != null)
        {
            var s = _pendingScene;
            _pendingScene = null;
            DoLoad(s);
        }
        Compact();
    }

    public static void Quit()
    {
        // Only OnApplicationQuit is sent here. Unity goes on to disable and destroy the objects
        // with OnDisable and OnDestroy, but nothing follows in this stub.
        foreach (var b in Sorted())
            if (!b._dead) Send(b, MsgsOf(b.GetType()).OnApplicationQuit);
    }

    public static IEnumerable<GameObject> RootObjects()
    {
        var all = Current.Roots.Concat(_ddol.Roots).ToArray();
        foreach (var t in all) if (!t._dead) yield return t._go;
    }

    public static IEnumerable<UI.Graphic> DrawnGraphics() => Canvas.Drawn();

    // ---- registry --------------------------------------------------------------

    internal static int Register(Object o)
    {
        _objects.Add(o);
        if (o is MonoBehaviour mb)
        {
            mb._seq = _seq++;
            _behaviours.Add(mb);
            _sortDirty = true;
        }
        return ++_nextId;
    }

    static void MarkDead(Object o)
    {
        if (o._dead) return;
        o._dead = true;
        _deadCount++;
    }

    static void Compact()
    {
        if (_deadCount < 256 || _deadCount < _objects.Count / 2) return;
        _objects.RemoveAll(o => o._dead);
        _behaviours.RemoveAll(o => o._dead);
        AudioSource.All.RemoveAll(o => o._dead);
        Camera.All.RemoveAll(o => o._dead);
        _deadCount = 0;
        _sortDirty = true;
    }

    static MonoBehaviour[] Sorted()
    {
        if (_sortDirty)
        {
            _sorted = _behaviours.Where(b => !b._dead).OrderBy(b => MsgsOf(b.GetType()).Order).ThenBy(b => b._seq).ToArray();
            _sortDirty = false;
        }
        return _sorted;
    }

    internal static List<Object> AllOfType(Type t)
    {
        var r = new List<Object>();
        foreach (var o in _objects) if (!o._dead && t.IsInstanceOfType(o)) r.Add(o);
        return r;
    }

    internal static T[] ToArray<T>(IList list)
    {
        var a = new T[list.Count];
        for (var i = 0; i < a.Length; i++) a[i] = (T)list[i];
        return a;
    }

    /// <summary>Objects of active GameObjects in the loaded scene and DontDestroyOnLoad (FindObject(s)OfType).</summary>
    internal static List<Object> FindObjects(Type t, bool first)
    {
        var r = new List<Object>();
        if (!typeof(Component).IsAssignableFrom(t) && t != typeof(GameObject))
        {
            foreach (var o in AllOfType(t))
                if (o is not GameObject && o is not Component) { r.Add(o); if (first) break; }
            return r;
        }
        foreach (var root in Current.Roots.Concat(_ddol.Roots).ToArray())
        {
            if (root._dead || !root._go._activeSelf) continue;
            if (t == typeof(GameObject)) WalkActive(root._go, r);
            else foreach (var c in Collect(root._go, t, false, first)) r.Add(c);
            if (first && r.Count > 0) break;
        }
        return r;
    }

    static void WalkActive(GameObject go, List<Object> into)
    {
        into.Add(go);
        foreach (var c in go.transform._children) if (c._go._activeSelf) WalkActive(c._go, into);
    }

    /// <summary>Components of the type on go and its descendants, depth first (GetComponent(s)InChildren).</summary>
    internal static List<Component> Collect(GameObject go, Type t, bool includeInactive, bool first)
    {
        var r = new List<Component>();
        if (includeInactive || go.activeInHierarchy) CollectRec(go, t, includeInactive, first, r);
        return r;
    }

    static bool CollectRec(GameObject go, Type t, bool inactive, bool first, List<Component> r)
    {
        foreach (var c in go._components)
            if (!c._dead && t.IsInstanceOfType(c)) { r.Add(c); if (first) return true; }
        foreach (var ch in go.transform._children)
            if (!ch._dead && (inactive || ch._go._activeSelf) && CollectRec(ch._go, t, inactive, first, r)) return true;
        return false;
    }

    // ---- scenes -----------------------------------------------------------------

    internal static SceneData SceneOf(Transform t) => t.root._go._scene ?? Current;

    internal static void AddRoot(Transform t, SceneData scene)
    {
        t._go._scene = scene;
        scene.Roots.Add(t);
    }

    internal static void LoadScene(string name)
    {
        if (name == null || !_sceneBuilders.ContainsKey(name))
        {
            Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings.");
            return;
        }
        // Unity always finishes the load on a later frame. Here, a request made inside Frame()
        // waits for the end of that frame, and a request from outside a frame builds the new scene
        // before LoadScene returns.
        if (_inFrame) _pendingScene = name;
        else DoLoad(name);
    }

    static void DoLoad(string name)
    {
        var old = Current;
        Current = new SceneData { Name = name };
        foreach (var t in old.Roots.ToArray())
        {
            if (t._dead) continue;
            // HideFlags.DontSave objects survive scene loads, as in Unity.
            if ((t._go.hideFlags & HideFlags.DontSave) == HideFlags.DontSave) { old.Roots.Remove(t); AddRoot(t, _ddol); }
            else DestroyNow(t._go);
        }
        try { _sceneBuilders[name](); }
        catch (Exception e) { Debug.LogException(e); }
    }

    internal static void DontDestroyOnLoad(Object target)
    {
        var go = target as GameObject ?? (target as Component)?._go;
        if (go is null || go._dead) return;
        var t = go.transform;
        if (t._parent is not null)
        {
            Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
            return;
        }
        if (go._scene == _ddol) return;
        t.Siblings().Remove(t);
        AddRoot(t, _ddol);
    }

    // ---- messages -----------------------------------------------------------------

    internal sealed class Msgs
    {
        public MethodInfo Awake, OnEnable, OnDisable, Start, Update, LateUpdate, OnDestroy, OnApplicationQuit, OnAudioFilterRead;
        public int Order;
    }

    static readonly Dictionary<Type, Msgs> _msgs = new();

    internal static Msgs MsgsOf(Type t)
    {
        if (_msgs.TryGetValue(t, out var m)) return m;
        m = new Msgs
        {
            Awake = Find(t, "Awake"), OnEnable = Find(t, "OnEnable"), OnDisable = Find(t, "OnDisable"),
            Start = Find(t, "Start"), Update = Find(t, "Update"), LateUpdate = Find(t, "LateUpdate"),
            OnDestroy = Find(t, "OnDestroy"), OnApplicationQuit = Find(t, "OnApplicationQuit"),
            OnAudioFilterRead = Find(t, "OnAudioFilterRead", typeof(float[]), typeof(int)),
            Order = t.GetCustomAttribute<DefaultExecutionOrderAttribute>(true)?.order ?? 0,
        };
        return _msgs[t] = m;
    }

    // Messages are looked up by name at any visibility, up to the engine's own base classes.
    static MethodInfo Find(Type t, string name, params Type[] args)
    {
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (; t != null && t.Assembly != typeof(Engine).Assembly; t = t.BaseType)
        {
            var m = t.GetMethod(name, all, null, args, null);
            if (m != null) return m;
        }
        return null;
    }

    internal static object Send(Object target, MethodInfo m, params object[] args)
    {
        if (m == null) return null;
        try { return m.Invoke(target, args.Length == 0 ? null : args); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        catch (Exception e) { Debug.LogException(e); }
        return null;
    }

    internal static void Activate(Component c)
    {
        if (c._dead) return;
        if (!c._awoken)
        {
            c._awoken = true;
            if (c is MonoBehaviour) Send(c, MsgsOf(c.GetType()).Awake);
        }
        if (c._dead || c._onEnabled || !c.EnabledForEngine || !c._go.activeInHierarchy) return;
        c._onEnabled = true;
        c.EngineEnable();
        if (c is MonoBehaviour) Send(c, MsgsOf(c.GetType()).OnEnable);
    }

    internal static void Deactivate(Component c)
    {
        if (!c._onEnabled) return;
        c._onEnabled = false;
        if (c is MonoBehaviour) Send(c, MsgsOf(c.GetType()).OnDisable);
        c.EngineDisable();
    }

    /// <summary>go just became active in the hierarchy: Awake/OnEnable down the active part of its tree.</summary>
    internal static void ActivateTree(GameObject go)
    {
        foreach (var c in go._components.ToArray())
        {
            if (go._dead || !go.activeInHierarchy) return;
            Activate(c);
        }
        foreach (var ch in go.transform._children.ToArray())
            if (!ch._dead && ch._go._activeSelf && go.activeInHierarchy) ActivateTree(ch._go);
    }

    internal static void DeactivateTree(GameObject go)
    {
        foreach (var c in go._components.ToArray())
        {
            if (c is MonoBehaviour mb) StopCoroutines(mb, null);
            Deactivate(c);
        }
        foreach (var ch in go.transform._children.ToArray()) DeactivateTree(ch._go);
    }

    internal static void AwakeAsset(ScriptableObject so)
    {
        var m = MsgsOf(so.GetType());
        Send(so, m.Awake);
        Send(so, m.OnEnable);
    }

    // ---- destruction ----------------------------------------------------------

    internal static void QueueDestroy(Object o)
    {
        if (o is null || o._dead) return;
        if (o is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
        if (!_destroyQueue.Contains(o)) _destroyQueue.Add(o);
    }

    internal static void DestroyNow(Object o)
    {
        if (o is null || o._dead) return;
        switch (o)
        {
            case GameObject go:
                if (go.activeInHierarchy) DeactivateTree(go);
                SendDestroy(go);
                go.transform.Siblings().Remove(go.transform);
                MarkTree(go);
                break;
            case Transform:
                Debug.LogError("Destroying the transform component is not allowed.");
                break;
            case Component c:
                if (c is MonoBehaviour mb) StopCoroutines(mb, null);
                Deactivate(c);
                if (c._awoken && c is MonoBehaviour) Send(c, MsgsOf(c.GetType()).OnDestroy);
                c._go._components.Remove(c);
                MarkDead(c);
                break;
            case ScriptableObject so:
                Send(so, MsgsOf(so.GetType()).OnDisable);
                Send(so, MsgsOf(so.GetType()).OnDestroy);
                MarkDead(o);
                break;
            default:
                MarkDead(o);
                break;
        }
    }

    static void SendDestroy(GameObject go)
    {
        foreach (var c in go._components.ToArray())
            if (!c._dead && c._awoken && c is MonoBehaviour) Send(c, MsgsOf(c.GetType()).OnDestroy);
        foreach (var ch in go.transform._children.ToArray()) SendDestroy(ch._go);
    }

    static void MarkTree(GameObject go)
    {
        foreach (var ch in go.transform._children) MarkTree(ch._go);
        foreach (var c in go._components)
        {
            if (c is MonoBehaviour mb) StopCoroutines(mb, null);
            MarkDead(c);
        }
        MarkDead(go);
    }

    // ---- transform replacement ------------------------------------------------------

    /// <summary>Replaces the Transform of go by a RectTransform in place (same parent, children, local values).</summary>
    internal static void MakeRect(GameObject go)
    {
        var old = go.transform;
        var rt = new RectTransform { _go = go, _parent = old._parent, _children = old._children };
        rt.CopyLocalFrom(old);
        foreach (var c in rt._children) c._parent = rt;
        var sib = old.Siblings();
        sib[sib.IndexOf(old)] = rt;
        go._components[0] = rt;
        MarkDead(old);
    }

    // ---- Instantiate ------------------------------------------------------------------

    sealed class RefEq : IEqualityComparer<object>
    {
        public static readonly RefEq Instance = new();
        public new bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
    }

    internal static T Instantiate<T>(T original, Transform parent, bool stays, bool setPose, Vector3 pos, Quaternion rot) where T : Object
    {
        if (original is null || original._dead) throw new ArgumentException("The Object you want to instantiate is null.");
        if (parent is not null && parent._dead) parent = null;
        var srcGo = original as GameObject ?? (original as Component)?._go;
        if (srcGo is null)
        {
            // An asset (ScriptableObject, material, clip...): a field-by-field copy.
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, null);
            copy._name = original._name + "(Clone)";
            copy.hideFlags = original.hideFlags;
            if (copy is ScriptableObject so) AwakeAsset(so);
            return (T)copy;
        }

        var map = new Dictionary<object, object>(RefEq.Instance);
        var clone = CloneTree(srcGo, null, map);
        foreach (var kv in map)
            if (kv.Key is Component sc) CopyFields(sc, kv.Value, map);
        clone._name = srcGo._name + "(Clone)";

        var st = srcGo.transform;
        var ct = clone.transform;
        if (parent is null) AddRoot(ct, Current);
        else { ct._parent = parent; parent._children.Add(ct); }
        if (setPose) ct.SetPositionAndRotation(pos, rot);
        else if (parent is null || stays)
        {
            ct.SetPositionAndRotation(st.position, st.rotation);
            if (parent is not null)
            {
                var ls = st.lossyScale; var ps = parent.lossyScale;
                ct.localScale = new Vector3(ps.x != 0 ? ls.x / ps.x : 0, ps.y != 0 ? ls.y / ps.y : 0, ps.z != 0 ? ls.z / ps.z : 0);
            }
        }
        if (clone.activeInHierarchy) ActivateTree(clone);
        return original is GameObject ? (T)(Object)clone : (T)map[original];
    }

    static GameObject CloneTree(GameObject src, Transform parent, Dictionary<object, object> map)
    {
        var go = new GameObject(src._name, src.transform.GetType(), false)
        {
            _activeSelf = src._activeSelf, layer = src.layer, tag = src.tag,
        };
        map[src] = go;
        map[src.transform] = go.transform;
        for (var i = 1; i < src._components.Count; i++)
        {
            var sc = src._components[i];
            if (!sc._dead) map[sc] = go.AddRaw(sc.GetType());
        }
        if (parent is not null) { go.transform._parent = parent; parent._children.Add(go.transform); }
        foreach (var ch in src.transform._children)
            if (!ch._dead) CloneTree(ch._go, go.transform, map);
        return go;
    }

    static readonly Dictionary<Type, FieldInfo[]> _fields = new();

    static FieldInfo[] FieldsOf(Type type)
    {
        if (_fields.TryGetValue(type, out var f)) return f;
        var list = new List<FieldInfo>();
        for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!fi.IsDefined(typeof(NoCopyAttribute), false)) list.Add(fi);
        return _fields[type] = list.ToArray();
    }

    /// <summary>All instance fields; references into the copied tree (also inside arrays/lists) point to the copies.</summary>
    static void CopyFields(object src, object dst, Dictionary<object, object> map)
    {
        // Unity clones only serialized fields, leaves private non-serialized fields at their
        // defaults, and deep-copies serialized lists and classes. This stub copies every instance
        // field without [NoCopy]. Values that are not engine objects, or arrays and lists of them,
        // are shared with the original rather than cloned.
        foreach (var f in FieldsOf(src.GetType())) f.SetValue(dst, Remap(f.GetValue(src), map));
    }

    static object Remap(object v, Dictionary<object, object> map)
    {
        if (v is null || map is null) return v;
        if (v is Object) return map.TryGetValue(v, out var m) ? m : v;
        var type = v.GetType();
        if (v is Array a && typeof(Object).IsAssignableFrom(type.GetElementType()))
        {
            var c = (Array)a.Clone();
            for (var i = 0; i < c.Length; i++) c.SetValue(Remap(c.GetValue(i), map), i);
            return c;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)
            && typeof(Object).IsAssignableFrom(type.GetGenericArguments()[0]))
        {
            var c = (IList)Activator.CreateInstance(type);
            foreach (var x in (IList)v) c.Add(Remap(x, map));
            return c;
        }
        return v;
    }

    // ---- coroutines -------------------------------------------------------------------

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (owner._dead || !owner._go.activeInHierarchy)
        {
            Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
            return null;
        }
        var co = new Coroutine { Owner = owner, Root = routine };
        co.Stack.Push(routine);
        _coroutines.Add(co);
        Step(co);
        return co;
    }

    internal static void StopCoroutines(MonoBehaviour owner, IEnumerator root)
    {
        foreach (var co in _coroutines)
            if (co.Owner == owner && (root == null || co.Root == root)) co.Done = true;
    }

    static void Step(Coroutine co)
    {
        co.StepFrame = Time.frameCount;
        co.WaitFor = null; co.ResumeAt = 0f; co.EndOfFrame = false;
        while (co.Stack.Count > 0)
        {
            var top = co.Stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); co.Done = true; return; }
            if (co.Done) return;
            if (!more) { co.Stack.Pop(); continue; }
            switch (top.Current)
            {
                case Coroutine other:
                    if (other.Done) continue;
                    co.WaitFor = other;
                    return;
                case IEnumerator nested:      // includes WaitUntil (a CustomYieldInstruction)
                    co.Stack.Push(nested);
                    continue;
                case WaitForSeconds w:
                    co.ResumeAt = Time.time + w.Seconds;
                    return;
                case WaitForEndOfFrame:
                    co.EndOfFrame = true;
                    return;
                default:
                    return;                    // null or anything else: next frame
            }
        }
        co.Done = true;
    }

    static void RunCoroutines(bool endOfFrame)
    {
        foreach (var co in _coroutines.ToArray())
        {
            if (co.Done) continue;
            if (co.Owner._dead || !co.Owner._go.activeInHierarchy) { co.Done = true; continue; }
            if (co.EndOfFrame != endOfFrame || (!endOfFrame && co.StepFrame == Time.frameCount)) continue;
            if (co.WaitFor != null && !co.WaitFor.Done) continue;
            if (Time.time < co.ResumeAt) continue;
            Step(co);
        }
        _coroutines.RemoveAll(c => c.Done);
    }
}

public class YieldInstruction { }

public sealed class Coroutine : YieldInstruction
{
    internal MonoBehaviour Owner;
    internal IEnumerator Root;
    internal readonly Stack<IEnumerator> Stack = new();
    internal Coroutine WaitFor;
    internal float ResumeAt;
    internal bool EndOfFrame, Done;
    internal int StepFrame;
}

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float Seconds;
    public WaitForSeconds(float seconds) { Seconds = seconds; }
}

public sealed class WaitForEndOfFrame : YieldInstruction { }

public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() { }
}

public sealed class WaitUntil : CustomYieldInstruction
{
    readonly Func<bool> _predicate;
    public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
    public override bool keepWaiting => !_predicate();
}

/// <summary>Real seconds from a Stopwatch; deltaTime is capped at a third of a second as Unity's maximumDeltaTime.</summary>
public static class Time
{
    static readonly Stopwatch _clock = Stopwatch.StartNew();
    static double _last;

    public static float time { get; private set; }
    public static float deltaTime { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static int frameCount { get; private set; }
    public static float timeScale { get; set; } = 1f;
    public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;

    internal static void Reset()
    {
        _clock.Restart();
        _last = 0;
        time = deltaTime = unscaledTime = unscaledDeltaTime = 0f;
        frameCount = 0;
        timeScale = 1f;
    }

    internal static void Advance()
    {
        var now = _clock.Elapsed.TotalSeconds;
        unscaledDeltaTime = (float)(now - _last);
        _last = now;
        unscaledTime = (float)now;
        deltaTime = Mathf.Min(unscaledDeltaTime, 1f / 3f) * timeScale;
        time += deltaTime;
        frameCount++;
    }
}

public static class Application
{
    /// <summary>
    /// This is a folder under the working directory, or the path given to Boot. Unity gives a
    /// per-user application data folder instead.
    /// </summary>
    public static string persistentDataPath { get; internal set; } = Path.GetFullPath("./data");
    /// <summary>
    /// This stub only logs the address, while Unity opens it with the system's default handler.
    /// </summary>
    public static void OpenURL(string url) => Engine.Log("[unity] OpenURL " + url);
}

public static class Screen
{
    /// <summary>
    /// The size is fixed at 1920 by 1080 and restored by Boot. It does not follow a real window's
    /// size as in Unity.
    /// </summary>
    public static int width { get; internal set; } = 1920;
    public static int height { get; internal set; } = 1080;
}

public enum CursorLockMode { None, Locked }

public static class Cursor
{
    /// <summary>
    /// Both values are only stored: setting them does not lock or hide any cursor, unlike Unity.
    /// </summary>
    public static CursorLockMode lockState { get; set; }
    public static bool visible { get; set; } = true;
}

/// <summary>Unity's log, printed through Engine.Log in BepInEx's console format.</summary>
public static class Debug
{
    public static void LogWarning(object message) => Engine.Log("[Warning: Unity Log] " + message);
    public static void LogError(object message) => Engine.Log("[Error  : Unity Log] " + message);
    public static void LogException(Exception exception) => Engine.Log("[Error  : Unity Log] " + exception);
}

/// <summary>JSON over public fields and [SerializeField] fields (not properties), as Unity's JsonUtility.</summary>
public static class JsonUtility
{
    static readonly JsonSerializerOptions _compact = Options(false), _pretty = Options(true);

    static JsonSerializerOptions Options(bool indented) => new()
    {
        IncludeFields = true,
        WriteIndented = indented,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } },
    };

    static void FieldsOnly(JsonTypeInfo info)
    {
        // Only plain object contracts are rebuilt from fields. Dictionary-typed values therefore
        // go through System.Text.Json's defaults and are written as JSON objects, while Unity's
        // JsonUtility leaves dictionary fields out.
        if (info.Kind != JsonTypeInfoKind.Object) return;
        info.Properties.Clear();
        var chain = new List<Type>();
        for (var t = info.Type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
        foreach (var t in chain)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true))) continue;
                var p = info.CreateJsonPropertyInfo(f.FieldType, f.Name);
                p.Get = f.GetValue;
                p.Set = f.SetValue;
                info.Properties.Add(p);
            }
    }

    public static string ToJson(object obj, bool prettyPrint) =>
        obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? _pretty : _compact);

    public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
    /// <summary>
    /// Null or empty text gives null here. Unity's JsonUtility throws a parse error for an empty
    /// document.
    /// </summary>
    public static object FromJson(string json, Type type) =>
        string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize(json, type, _compact);
}
