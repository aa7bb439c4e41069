// Stand-in for what Unity draws with (UnityEngine.Renderer, Material, Shader, Mesh, Camera,
// Light, TextMesh, Font, Resources): each keeps what is set so the host can show it. No rendering.
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }

    public enum LightShadows { None, Hard, Soft }

    public enum TextAnchor { UpperLeft, MiddleCenter = 4 }

    public enum TextAlignment { Left, Center, Right }

    public class Shader : Object
    {
        /// <summary>Every built-in shader the mod asks for is there.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    /// <summary>Every stand-in shader has one colour property, "_Color".</summary>
    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; name = shader?.name; }
        internal Material(Material source) : this(source.shader) { color = source.color; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public bool HasProperty(string name) => name == "_Color";

        public void SetColor(string name, Color value)
        {
            if (HasProperty(name)) color = value;
        }
    }

    /// <summary>
    /// materials hands out per-renderer copies the first time, as Unity does; sharedMaterials
    /// gives what the renderer holds now.
    /// </summary>
    public class Renderer : Component
    {
        private Material[] _mats = new Material[0];
        private bool _instanced;
        public bool enabled { get; set; } = true;
        public Bounds bounds => Collider.BoxOf(transform, GetComponent<Collider>()?.shape ?? PrimitiveType.Cube);

        public Material sharedMaterial
        {
            get => _mats.FirstOrDefault();
            set => sharedMaterials = new Il2CppReferenceArray<Material>(new[] { value });
        }

        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => new Il2CppReferenceArray<Material>((Material[])_mats.Clone());
            set { _mats = value.ToArray(); _instanced = false; }
        }

        public Il2CppReferenceArray<Material> materials
        {
            get
            {
                if (!_instanced) { _mats = _mats.Select(m => m == null ? null : new Material(m)).ToArray(); _instanced = true; }
                return sharedMaterials;
            }
            set { _mats = value.ToArray(); _instanced = true; }
        }

        public Material material
        {
            get => materials.FirstOrDefault();
            set => materials = new Il2CppReferenceArray<Material>(new[] { value });
        }

        internal override Component CloneFor(GameObject owner)
        {
            var r = (Renderer)base.CloneFor(owner);
            r._mats = (Material[])_mats.Clone();
            r._instanced = false;
            return r;
        }
    }

    public class MeshRenderer : Renderer { }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public int[] triangles { get; set; }
        /// <summary>
        /// Does nothing here; Unity recomputes the mesh bounds from its vertices.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>
    /// Camera.main in this stub checks no tag and no enabled state; Unity returns the first enabled
    /// camera tagged MainCamera.
    /// </summary>
    public class Camera : Component
    {
        /// <summary>The first camera on an active object.</summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault();
    }

    public class Light : Component
    {
        public LightType type { get; set; } = LightType.Point;
        public LightShadows shadows { get; set; }
        public float range { get; set; } = 10f;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float spotAngle { get; set; } = 30f;
    }

    public class Font : Object
    {
        public Material material { get; } = new Material(Shader.Find("GUI/Text Shader"));
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }
}
