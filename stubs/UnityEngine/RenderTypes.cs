// Stand-in for UnityEngine's rendering types (Camera, Renderer and its kinds, Material, Shader, Mesh,
// MeshFilter, Light): nothing is drawn; each keeps the state it is given.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (Camera c in allCameras)
                {
                    if (c.gameObject.tag == "MainCamera") return c;
                }
                return null;
            }
        }

        public static Camera[] allCameras => Array.FindAll(Object.FindObjectsOfType<Camera>(), c => c.enabled);

        public float fieldOfView { get; set; } = 60f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>
        /// Always the screen size here; Unity uses the camera's pixel rect, which follows its
        /// viewport rect and targetTexture.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>
        /// Projects from fieldOfView and the screen size alone, so it matches Unity only for a
        /// full-screen camera without a target texture.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = local.z;
            float d = Mathf.Abs(z) < 1E-06f ? 1E-06f : z;
            float nx = local.x / (d * tan * aspect);
            float ny = local.y / (d * tan);
            return new Vector3((nx + 1f) * 0.5f * pixelWidth, (ny + 1f) * 0.5f * pixelHeight, z);
        }

        /// <summary>
        /// Does nothing here; Unity renders the camera's view into its target.
        /// </summary>
        public void Render()
        {
        }
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static float fogDensity { get; set; } = 0.01f;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public sealed class ParticleSystem : Component
    {
        private bool m_PlayOnAwake = true;

        public MainModule main => new MainModule(this);

        /// <summary>
        /// Does nothing in this stub; Unity stops emitting and, with StopEmittingAndClear, also
        /// clears the existing particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_System;

            internal MainModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool playOnAwake
            {
                get => m_System.m_PlayOnAwake;
                set => m_System.m_PlayOnAwake = value;
            }
        }
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = new Material[1];
        [NonSerialized] private Material[] m_Instances = new Material[1];

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public Material material
        {
            get => m_Materials.Length > 0 ? Instance(0) : null;
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                Material[] result = new Material[m_Materials.Length];
                for (int i = 0; i < result.Length; i++) result[i] = Instance(i);
                return result;
            }
            set => sharedMaterials = value;
        }

        private Material Instance(int index)
        {
            Material shared = m_Materials[index];
            if (shared == null) return null;
            if (m_Instances.Length != m_Materials.Length) Array.Resize(ref m_Instances, m_Materials.Length);
            if (!ReferenceEquals(m_Instances[index], shared))
            {
                m_Instances[index] = new Material(shared) { name = shared.name + " (Instance)" };
                m_Materials[index] = m_Instances[index];
            }
            return m_Instances[index];
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[0];

        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
        public int numCapVertices { get; set; }
        public bool emitting { get; set; } = true;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        /// <summary>
        /// Empty here; Unity removes the trail's existing points.
        /// </summary>
        public void Clear()
        {
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
    }

    public class Material : Object
    {
        [NonSerialized] private Dictionary<string, object> m_Properties = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            m_Properties = new Dictionary<string, object>(source.m_Properties);
            name = source.name;
        }

        public Shader shader { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public void SetColor(string name, Color value) => m_Properties[name] = value;
        public Color GetColor(string name) => m_Properties.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => m_Properties[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => m_Properties.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
        /// <summary>
        /// True here only once a value has been set under that name; Unity checks whether the
        /// shader declares the property.
        /// </summary>
        public bool HasProperty(int nameID) => m_Properties.ContainsKey(Shader.NameOf(nameID));
        public void SetTexture(string name, Texture value) => m_Properties[name] = value;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        private static readonly List<string> s_PropertyNames = new List<string>();
        private static readonly Dictionary<string, float> s_GlobalFloats = new Dictionary<string, float>();
        private static readonly Dictionary<string, Vector4> s_GlobalVectors = new Dictionary<string, Vector4>();

        /// <summary>
        /// Any name gives a shader here, created on first request and reused after that; Unity
        /// returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!s_Shaders.TryGetValue(name, out Shader shader))
            {
                shader = new Shader { name = name };
                s_Shaders[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            int id = s_PropertyNames.IndexOf(name);
            if (id >= 0) return id;
            s_PropertyNames.Add(name);
            return s_PropertyNames.Count - 1;
        }

        internal static string NameOf(int nameID) => nameID >= 0 && nameID < s_PropertyNames.Count ? s_PropertyNames[nameID] : nameID.ToString();

        /// <summary>
        /// Always 0 here, since nothing in this stub stores a global float; Unity returns the value
        /// last set with SetGlobalFloat.
        /// </summary>
        public static float GetGlobalFloat(string name) => s_GlobalFloats.TryGetValue(name, out float v) ? v : 0f;
        public static void SetGlobalVector(string name, Vector4 value) => s_GlobalVectors[name] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => SetGlobalVector(NameOf(nameID), value);
        public static Vector4 GetGlobalVector(string name) => s_GlobalVectors.TryGetValue(name, out Vector4 v) ? v : Vector4.zero;
    }
}
