// Stand-in for the Unity engine API: shaders, materials, meshes, renderers, text meshes,
// textures and particle systems. Nothing is drawn; values are stored where the client sets them.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Every name finds a supported shader of that name.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> PropertyIds = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();

        public bool isSupported => true;

        /// <summary>
        /// Unlike Unity, which gives null when no shader has the name, this stub makes and caches a
        /// new shader for any name. Repeated calls with one name return the same instance.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!Shaders.TryGetValue(name, out Shader shader))
            {
                shader = new Shader { name = name };
                Shaders.Add(name, shader);
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!PropertyIds.TryGetValue(name, out int id))
            {
                id = PropertyIds.Count + 1;
                PropertyIds.Add(name, id);
            }
            return id;
        }
    }

    /// <summary>Shader properties are not modelled: HasProperty is false and setting one does nothing.</summary>
    public sealed class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }
        public Color color { get; set; } = Color.white;
        public int renderQueue { get; set; }

        public bool HasProperty(int nameID) => false;

        public void SetColor(int nameID, Color value)
        {
        }

        public void SetFloat(int nameID, float value)
        {
        }

        public void EnableKeyword(string keyword)
        {
        }

        public void DisableKeyword(string keyword)
        {
        }

        public void SetOverrideTag(string tag, string value)
        {
        }

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
        }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public int[] triangles { get; set; }
        public Bounds bounds { get; set; }

        public void RecalculateNormals()
        {
        }

        /// <summary>
        /// Does nothing here, so bounds keeps whatever was last assigned; Unity recomputes the
        /// bounds from the vertices.
        /// </summary>
        public void RecalculateBounds()
        {
        }

        public void MarkDynamic()
        {
        }

        /// <summary>
        /// The array is not stored in this stub, so the vertices property keeps its old value; in
        /// Unity, the given array becomes the mesh's vertices.
        /// </summary>
        public void SetVertices(Vector3[] inVertices)
        {
        }

        /// <summary>
        /// Ignored in this stub, so the triangles property is unchanged; Unity sets the submesh's
        /// indices from the given range.
        /// </summary>
        public void SetTriangles(int[] triangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds)
        {
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Behaviour
    {
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class LineRenderer : Renderer
    {
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int positionCount { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public int numCornerVertices { get; set; }

        /// <summary>
        /// The position is dropped in this stub; Unity stores it at that index of the line.
        /// </summary>
        public void SetPosition(int index, Vector3 position)
        {
        }
    }

    /// <summary>Adding a text mesh also adds its MeshRenderer.</summary>
    public sealed class TextMesh : Component
    {
        public string text { get; set; }
        public Color color { get; set; } = Color.white;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;

        internal override void Added()
        {
            if (gameObject.GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>();
        }
    }

    public enum TextAnchor
    {
        MiddleCenter
    }

    public enum TextAlignment
    {
        Center
    }

    public enum FontStyle
    {
        Bold = 1
    }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
        }

        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false);

        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public void SetPixelData(byte[] data, int mipLevel)
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public enum FilterMode
    {
        Point
    }

    public enum TextureWrapMode
    {
        Clamp
    }

    public sealed class AudioListener : Behaviour
    {
    }

    /// <summary>
    /// Module values are stored. Particles are counted, not simulated: while playing with emission
    /// enabled the engine loop adds rateOverTime per second, up to maxParticles.
    /// </summary>
    public sealed class ParticleSystem : Component
    {
        private float _emitted;

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public bool isPlaying { get; private set; }
        public int particleCount => (int)_emitted;

        /// <summary>
        /// The withChildren argument is ignored here; Unity also plays the child particle systems
        /// when it is true.
        /// </summary>
        public void Play(bool withChildren)
        {
            isPlaying = true;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) _emitted = 0f;
        }

        internal override void Added()
        {
            if (gameObject.GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            EngineLoop.ParticleSystems.Add(this);
        }

        internal void Advance(float deltaTime)
        {
            if (isPlaying && emission.enabled && gameObject.activeInHierarchy)
                _emitted = Mathf.Min(main.maxParticles, _emitted + emission.rateOverTime.constantMax * deltaTime);
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
            }

            internal float constantMin { get; }
            internal float constantMax { get; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }

        public struct MinMaxGradient
        {
            /// <summary>
            /// Both colours are dropped in this stub; Unity keeps them as the gradient's two
            /// constant colours.
            /// </summary>
            public MinMaxGradient(Color min, Color max)
            {
            }
        }

        public sealed class MainModule
        {
            public bool loop { get; set; }
            public float duration { get; set; }
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSpeed { get; set; }
            public MinMaxCurve startSize { get; set; }
            public MinMaxGradient startColor { get; set; }
            public MinMaxCurve gravityModifier { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public int maxParticles { get; set; } = 1000;
        }

        public sealed class EmissionModule
        {
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
        }

        public sealed class ShapeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemShapeType shapeType { get; set; }
            public float radius { get; set; }
            public float radiusThickness { get; set; }
            public Vector3 rotation { get; set; }
        }

        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    public enum ParticleSystemRenderMode
    {
        Billboard
    }

    public enum ParticleSystemSimulationSpace
    {
        World
    }

    public enum ParticleSystemShapeType
    {
        Circle
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off
    }

    public enum BlendMode
    {
        One,
        SrcAlpha,
        OneMinusSrcAlpha
    }

    public enum RenderQueue
    {
        /// <summary>The transparent queue starts at 3000.</summary>
        Transparent = 3000
    }
}
