// Stand-in for the rest of UnityEngine the plug-in and the game touch (Camera, Light, renderers, Material,
// colliders, Animator, ParticleSystem, attributes) plus UnityEngine.Rendering and UnityEngine.SceneManagement;
// the engine is not available here. They keep their state; nothing is drawn or simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    /// <summary>AddComponent adds the required components first.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        /// <summary>
        /// Only this one-type constructor exists, so m_Type1 and m_Type2 stay null here; Unity also
        /// has constructors that take two and three types.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Camera : Behaviour
    {
        internal static readonly List<Camera> All = new();

        public Camera() { All.Add(this); }

        public float fieldOfView { get; set; } = 60f;
        public float aspect => Screen.width / (float)Screen.height;

        /// <summary>Perspective projection (vertical field of view, screen aspect): x, y in 0..1, z = depth along forward.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var t = transform;
            var p = Quaternion.Inverse(t.rotation) * (position - t.position);
            var tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(0.5f + 0.5f * p.x / (p.z * tan * aspect), 0.5f + 0.5f * p.y / (p.z * tan), p.z);
        }
    }

    /// <summary>
    /// Unity's LightType has more kinds, Directional among them, and numbers Point as 2, so integer
    /// casts of these values differ from Unity's.
    /// </summary>
    public enum LightType { Spot, Point }
    public enum LightShadows { None }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public class Material : Object
    {
        public Material(string name) { this.name = name; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool forceRenderingOff { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
    }

    public class ParticleSystemRenderer : Renderer { }
    public class MeshFilter : Component { }
    public class LODGroup : Component { }
    public class Joint : Component { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider { }
    public class SphereCollider : Collider { }
    public class CapsuleCollider : Collider { }
    public class MeshCollider : Collider { }
    public class CharacterController : Collider { }

    /// <summary>Holds its parameters; no state machine runs.</summary>
    public class Animator : Behaviour
    {
        [NoCopy] readonly Dictionary<string, float> _params = new();

        /// <summary>
        /// Any name is stored here. Unity sets only the parameters its controller defines and warns
        /// about other names.
        /// </summary>
        public void SetBool(string name, bool value) => _params[name] = value ? 1f : 0f;
        public bool GetBool(string name) => _params.TryGetValue(name, out var v) && v != 0f;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        [NoCopy] bool _playing;
        bool _playOnAwake = true;
        float _simulationSpeed = 1f;

        /// <summary>A handle whose setters write through to the system.</summary>
        public struct MainModule
        {
            readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public bool playOnAwake { get => _ps._playOnAwake; set => _ps._playOnAwake = value; }
            public float simulationSpeed { get => _ps._simulationSpeed; set => _ps._simulationSpeed = value; }
        }

        public MainModule main => new(this);
        public bool isPlaying => _playing;

        public void Play(bool withChildren = true)
        {
            foreach (var ps in Family(withChildren)) ps._playing = true;
        }

        /// <summary>
        /// stopBehavior is ignored. In Unity, StopEmittingAndClear also removes live particles at
        /// once, but no particles exist here.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Family(withChildren)) ps._playing = false;
        }

        ParticleSystem[] Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        internal override void EngineEnable() { if (_playOnAwake) _playing = true; }
        internal override void EngineDisable() => _playing = false;
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public enum ShadowCastingMode { Off, On, ShadowsOnly }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;

        internal static void BeginCamera(Camera cam)
        {
            try { beginCameraRendering?.Invoke(default, cam); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Reset() => beginCameraRendering = null;
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Destroys the loaded scene's objects (not DontDestroyOnLoad ones) and builds the named scene;
        /// called inside a frame, the load happens at the end of that frame.</summary>
        public static void LoadScene(string sceneName) => Engine.LoadScene(sceneName);
    }
}
