// Stand-in for UnityEngine's Object/GameObject/Component/Transform/Behaviour/MonoBehaviour/ScriptableObject
// (the engine is not available here): real identity, hierarchy, activation and component lookup.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>Marks engine bookkeeping fields that Instantiate must not copy.</summary>
[AttributeUsage(AttributeTargets.Field)]
internal sealed class NoCopyAttribute : Attribute { }

[Flags]
public enum HideFlags
{
    None = 0, DontSave = 52, HideAndDontSave = 61,
}

public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }

public class Object
{
    [NoCopy] readonly int _id;
    [NoCopy] internal bool _dead;
    [NoCopy] internal string _name = "";
    [field: NoCopy] public HideFlags hideFlags { get; set; }

    public Object() { _id = Engine.Register(this); }

    /// <summary>A component shares its GameObject's name, as in Unity.</summary>
    public string name
    {
        get => this is Component c && c._go is not null ? c._go._name : _name;
        set
        {
            if (this is Component c && c._go is not null) c._go._name = value ?? "";
            else _name = value ?? "";
        }
    }

    public int GetInstanceID() => _id;
    public override int GetHashCode() => _id;
    public override bool Equals(object other) => other is Object o ? Same(this, o) : other is null && _dead;
    public override string ToString() => $"{name} ({GetType().FullName})";

    // Unity's comparison: a destroyed object equals null.
    static bool Same(Object a, Object b)
    {
        if (a is null) return b is null || b._dead;
        if (b is null) return a._dead;
        return ReferenceEquals(a, b);
    }
    public static bool operator ==(Object a, Object b) => Same(a, b);
    public static bool operator !=(Object a, Object b) => !Same(a, b);
    public static implicit operator bool(Object o) => o is not null && !o._dead;

    public static void Destroy(Object obj) => Engine.QueueDestroy(obj);
    public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
    public static void DontDestroyOnLoad(Object target) => Engine.DontDestroyOnLoad(target);

    public static T Instantiate<T>(T original) where T : Object => Engine.Instantiate(original, null, false, false, default, default);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
        Engine.Instantiate(original, parent, worldPositionStays, false, default, default);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Engine.Instantiate(original, null, true, true, position, rotation);

    public static T FindObjectOfType<T>() where T : Object
    {
        var all = Engine.FindObjects(typeof(T), true);
        return all.Count > 0 ? (T)all[0] : null;
    }
    public static T[] FindObjectsOfType<T>() where T : Object => Engine.ToArray<T>(Engine.FindObjects(typeof(T), false));
}

public sealed class GameObject : Object
{
    [NoCopy] internal readonly List<Component> _components = new();
    [NoCopy] internal bool _activeSelf = true;
    [NoCopy] internal Engine.SceneData _scene;

    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, typeof(Transform), true) { }
    public GameObject(string name, params Type[] components) : this(name, typeof(Transform), true)
    {
        foreach (var t in components) AddComponent(t);
    }
    internal GameObject(string name, Type transformType, bool inScene)
    {
        _name = name ?? "";
        AddRaw(transformType);
        if (inScene) Engine.AddRoot(transform, Engine.Current);
    }

    public Transform transform => (Transform)_components[0];
    public bool activeSelf => _activeSelf;
    public bool activeInHierarchy
    {
        get
        {
            for (var t = transform; t is not null; t = t._parent)
                if (!t._go._activeSelf) return false;
            return true;
        }
    }

    public void SetActive(bool value)
    {
        // Calling this on a destroyed object does nothing here, whereas Unity throws
        // MissingReferenceException when SetActive is called on a destroyed GameObject.
        if (_activeSelf == value || _dead) return;
        var before = activeInHierarchy;
        _activeSelf = value;
        if (before == activeInHierarchy) return;
        if (value) Engine.ActivateTree(this);
        else Engine.DeactivateTree(this);
    }

    internal Component AddRaw(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        c._go = this;
        _components.Add(c);
        return c;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        if (_dead) throw new MissingReferenceException("The GameObject has been destroyed.");
        if (typeof(Transform).IsAssignableFrom(type))
        {
            // A GameObject has exactly one Transform; asking for a RectTransform converts it.
            if (type == typeof(RectTransform) && transform is not RectTransform) Engine.MakeRect(this);
            return transform;
        }
        foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (var t in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                if (t != null && GetComponent(t) is null) AddComponent(t);
        var c = AddRaw(type);
        if (activeInHierarchy) Engine.Activate(c);
        return c;
    }

    public T GetComponent<T>()
    {
        foreach (var c in _components) if (!c._dead && c is T t) return t;
        return default;
    }
    public Component GetComponent(Type type)
    {
        foreach (var c in _components) if (!c._dead && type.IsInstanceOfType(c)) return c;
        return null;
    }
    public T[] GetComponents<T>()
    {
        var list = new List<T>();
        foreach (var c in _components) if (!c._dead && c is T t) list.Add(t);
        return list.ToArray();
    }
    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component != null;
    }
    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        var l = Engine.Collect(this, typeof(T), includeInactive, true);
        return l.Count > 0 ? (T)(object)l[0] : default;
    }
    public Component GetComponentInChildren(Type type, bool includeInactive = false)
    {
        var l = Engine.Collect(this, type, includeInactive, true);
        return l.Count > 0 ? l[0] : null;
    }
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Engine.ToArray<T>(Engine.Collect(this, typeof(T), includeInactive, false));
    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (var t = transform; t is not null; t = t._parent)
            if (includeInactive || t._go.activeInHierarchy)
                foreach (var c in t._go._components) if (!c._dead && c is T r) return r;
        return default;
    }

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        // Unity gives a primitive a built-in mesh and the default material. The MeshFilter and
        // MeshRenderer here hold neither, so sharedMaterial stays null.
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>();
        switch (type)
        {
            case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
            case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
            case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
            default: go.AddComponent<MeshCollider>(); break;
        }
        return go;
    }
}

public class MissingReferenceException : Exception
{
    public MissingReferenceException(string message) : base(message) { }
}

public class Component : Object
{
    [NoCopy] internal GameObject _go;
    // Awake sent / OnEnable sent without a matching OnDisable.
    [NoCopy] internal bool _awoken, _onEnabled;

    public GameObject gameObject => _go;
    public Transform transform => _go?.transform;
    public string tag { get => _go.tag; set => _go.tag = value; }

    internal virtual bool EnabledForEngine => true;
    internal virtual void EngineEnable() { }
    internal virtual void EngineDisable() { }

    public T GetComponent<T>() => _go.GetComponent<T>();
    public Component GetComponent(Type type) => _go.GetComponent(type);
    public T[] GetComponents<T>() => _go.GetComponents<T>();
    public bool TryGetComponent<T>(out T component) => _go.TryGetComponent(out component);
    public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
    public Component GetComponentInChildren(Type type, bool includeInactive = false) => _go.GetComponentInChildren(type, includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    bool _enabled = true;

    public bool enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            if (_dead || _go is null) return;
            if (value) { if (_awoken && _go.activeInHierarchy) Engine.Activate(this); }
            else Engine.Deactivate(this);
        }
    }
    public bool isActiveAndEnabled => _enabled && _go is not null && !_dead && _go.activeInHierarchy;
    internal override bool EnabledForEngine => _enabled;
}

public class MonoBehaviour : Behaviour
{
    [NoCopy] internal bool _started;
    [NoCopy] internal int _seq;

    public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    public void StopAllCoroutines() => Engine.StopCoroutines(this, null);
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type)
    {
        var so = (ScriptableObject)Activator.CreateInstance(type, true);
        Engine.AwakeAsset(so);
        return so;
    }
}

public class Transform : Component, IEnumerable
{
    [NoCopy] internal Transform _parent;
    [NoCopy] internal List<Transform> _children = new();
    Vector3 _lp;
    Quaternion _lr = Quaternion.identity;
    Vector3 _ls = Vector3.one;

    public Vector3 localPosition { get => _lp; set => _lp = value; }
    public Quaternion localRotation { get => _lr; set => _lr = value.normalized; }
    public Vector3 localScale { get => _ls; set => _ls = value; }

    public Vector3 position
    {
        get => _parent is null ? _lp : _parent.TransformPoint(_lp);
        set => _lp = _parent is null ? value : _parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => _parent is null ? _lr : _parent.rotation * _lr;
        set => _lr = (_parent is null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
    }
    /// <summary>
    /// This multiplies the local scales of the chain component by component and ignores rotation.
    /// Unity derives lossyScale from the world matrix, so results differ when a rotated child sits
    /// under a non-uniform scale.
    /// </summary>
    public Vector3 lossyScale => _parent is null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public Vector3 TransformPoint(Vector3 p)
    {
        var w = _lp + _lr * Vector3.Scale(_ls, p);
        return _parent is null ? w : _parent.TransformPoint(w);
    }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        if (_parent is not null) p = _parent.InverseTransformPoint(p);
        return Div(Quaternion.Inverse(_lr) * (p - _lp), _ls);
    }
    static Vector3 Div(Vector3 a, Vector3 s) =>
        new(s.x != 0f ? a.x / s.x : 0f, s.y != 0f ? a.y / s.y : 0f, s.z != 0f ? a.z / s.z : 0f);

    public Transform parent { get => _parent; set => SetParent(value, true); }
    public Transform root { get { var t = this; while (t._parent is not null) t = t._parent; return t; } }
    public int childCount => _children.Count;
    public Transform GetChild(int index) => _children[index];
    public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

    public bool IsChildOf(Transform parent)
    {
        for (var t = this; t is not null; t = t._parent) if (ReferenceEquals(t, parent)) return true;
        return false;
    }

    /// <summary>Finds a descendant by a '/'-separated path of child names (inactive ones too).</summary>
    public Transform Find(string path)
    {
        var cur = this;
        foreach (var part in path.Split('/'))
        {
            if (part.Length == 0) continue;
            Transform next = null;
            foreach (var c in cur._children) if (c.name == part) { next = c; break; }
            if (next is null) return null;
            cur = next;
        }
        return cur;
    }

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (parent is not null && parent._dead) parent = null;
        if (ReferenceEquals(parent, _parent)) return;
        if (parent is not null && parent.IsChildOf(this))
        {
            Debug.LogError($"Cannot set the parent of '{name}' to one of its own children.");
            return;
        }
        var wp = position; var wr = rotation; var ws = lossyScale;
        var wasActive = _go.activeInHierarchy;
        var scene = Engine.SceneOf(this);
        Siblings().Remove(this);
        _parent = parent;
        if (parent is null) Engine.AddRoot(this, scene);
        else parent._children.Add(this);
        if (worldPositionStays)
        {
            position = wp;
            rotation = wr;
            _ls = parent is null ? ws : Div(ws, parent.lossyScale);
        }
        var nowActive = _go.activeInHierarchy;
        if (wasActive && !nowActive) Engine.DeactivateTree(_go);
        else if (!wasActive && nowActive) Engine.ActivateTree(_go);
    }

    internal List<Transform> Siblings() => _parent is not null ? _parent._children : Engine.SceneOf(this).Roots;

    public int GetSiblingIndex() => Siblings().IndexOf(this);
    public void SetSiblingIndex(int index)
    {
        var list = Siblings();
        list.Remove(this);
        list.Insert(Mathf.Clamp(index, 0, list.Count), this);
    }

    internal void CopyLocalFrom(Transform t)
    {
        _lp = t._lp; _lr = t._lr; _ls = t._ls;
    }
}

public static class Resources
{
    /// <summary>Every live object of the type: assets, inactive objects and prefabs too.</summary>
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.ToArray<T>(Engine.AllOfType(typeof(T)));
}
