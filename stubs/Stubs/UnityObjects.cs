// Stand-in for the engine's object model, with no renderer: a registry of live objects (so
// Instantiate, Destroy and the Find calls work), game objects with components, transforms with
// their matrices, meshes as CPU arrays, materials as property bags whose shader declares the
// property names, and settings the engine keeps for renderers. Only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum HideFlags { DontUnloadUnusedAsset = 32 }

    public class Object : Il2CppSystem.Object
    {
        // Every object alive, in creation order.
        private static readonly List<Object> Live = new();
        private string _name = "";

        public Object() => Live.Add(this);

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        // Destroyed objects compare equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.WasCollected, bn = b is null || b.WasCollected;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && WasCollected;
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>A copy with pointers of its own: a game object with its whole tree, anything
        /// else member for member.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)GameObject.CopyTree(go, null);
            if (original is Component c) return (T)(Object)GameObject.CopyTree(c.gameObject, null).GetComponent(c.GetType());
            var copy = (T)original.Copy();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>A registered member copy.</summary>
        internal Object Copy()
        {
            var copy = (Object)CloneObject();
            Live.Add(copy);
            return copy;
        }

        public static void Destroy(Object obj)
        {
            // Everything happens at once here: OnDestroy runs, the object becomes equal to null
            // and it leaves the registry within this call. Unity defers destruction to the end of
            // the current frame. A Transform is destroyed here like any other object, while Unity
            // refuses to destroy a Transform component.
            if (obj is null || obj.WasCollected) return;
            obj.OnDestroy();
            obj.WasCollected = true;
            Live.Remove(obj);
        }

        protected virtual void OnDestroy() { }

        /// <summary>Scenes never unload here, so there is nothing to keep.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type) =>
            new(Live.Where(o => type.Managed.IsInstanceOfType(o) && o.InScene).ToArray());

        public static Object FindObjectOfType(Il2CppSystem.Type type) => FindObjectsOfType(type).FirstOrDefault();

        internal static Object[] All(System.Type type) => Live.Where(type.IsInstanceOfType).ToArray();

        // Only active game objects and their components count as in the scene; assets always do.
        internal virtual bool InScene => true;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: assets, inactive objects and all.</summary>
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) => new(Object.All(type.Managed));
    }

    public class ScriptableObject : Object { }

    public class TextAsset : Object
    {
        public TextAsset(string text) => this.text = text;
        public string text { get; }
    }

    public class GameObject : Object
    {
        internal List<Component> Components = new();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)Components[0];
        /// <summary>
        /// Any int is kept here, while Unity accepts only layers 0 to 31 and logs an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is taken as a tag in this stub, unlike Unity, which throws when the tag is
        /// not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal override bool InScene => activeInHierarchy;

        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.Attach(this);
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
        internal Component GetComponent(System.Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public Il2CppReferenceArray<T> GetComponents<T>() where T : class => new(Components.OfType<T>().ToArray());

        public Il2CppReferenceArray<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                found.AddRange(go.Components.OfType<T>());
                foreach (var child in go.transform.Children) Walk(child.gameObject);
            }
            Walk(this);
            return new(found.ToArray());
        }

        protected override void OnDestroy()
        {
            foreach (var child in transform.Children.ToList()) Destroy(child.gameObject);
            transform.SetParent(null, false);
            foreach (var c in Components) Destroy(c);
        }

        /// <summary>The deep copy Instantiate makes: every object and component gets a twin.</summary>
        internal static GameObject CopyTree(GameObject source, Transform parent)
        {
            GameObject Copy(GameObject src, Transform under)
            {
                var go = (GameObject)src.Copy();
                go.Components = new List<Component>();
                foreach (var c in src.Components)
                {
                    var twin = (Component)c.Copy();
                    twin.Attach(go);
                    go.Components.Add(twin);
                }
                go.transform.Children = new List<Transform>();
                go.transform.SetParentRaw(under);
                foreach (var child in src.transform.Children) Copy(child.gameObject, go.transform);
                return go;
            }
            var root = Copy(source, parent);
            root.name = source.name + "(Clone)";
            return root;
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject?.name ?? ""; set { if (_gameObject != null) _gameObject.name = value; } }
        internal override bool InScene => _gameObject != null && _gameObject.activeInHierarchy;

        internal virtual void Attach(GameObject go) => _gameObject = go;

        public T GetComponent<T>() where T : class => _gameObject.GetComponent<T>();
        public Il2CppReferenceArray<T> GetComponents<T>() where T : class => _gameObject.GetComponents<T>();
        public Il2CppReferenceArray<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : class =>
            _gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal List<Transform> Children = new();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        internal void SetParentRaw(Transform parent)
        {
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
        }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            SetParentRaw(parent);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var ps = parent == null ? Vector3.one : parent.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Matrix4x4 localToWorldMatrix =>
            _parent == null ? Matrix4x4.TRS(localPosition, localRotation, localScale)
                            : _parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t._parent)
                if (ReferenceEquals(t, other)) return true;
            return false;
        }

        /// <summary>A child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            Transform at = this;
            foreach (string part in n.Split('/'))
            {
                at = at.Children.FirstOrDefault(c => c.name == part);
                if (at == null) return null;
            }
            return at;
        }
    }

    // Only copied from one renderer to another, so no value is named.
    public enum MotionVectorGenerationMode { }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        public Il2CppReferenceArray<Material> sharedMaterials { get => new((Material[])_materials.Clone()); set => _materials = value; }
        public uint renderingLayerMask { get; set; } = 1;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public bool staticShadowCaster { get; set; }
        public int rendererPriority { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public bool isPartOfStaticBatch { get; set; }

        /// <summary>The world box of the mesh it draws.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh == null ? new Bounds(transform.position, Vector3.zero) : Physics.WorldBox(mesh.bounds, transform.localToWorldMatrix);
            }
        }

        // No renderer here keeps per-renderer overrides, so the block stays empty.
        public void GetPropertyBlock(MaterialPropertyBlock properties) { }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> _values = new();
        public bool isEmpty => _values.Count == 0;
        public Texture GetTexture(string name) => _values.TryGetValue(name, out var v) ? v as Texture : null;
        public Color GetColor(string name) => _values.TryGetValue(name, out var v) && v is Color c ? c : default;
    }

    public struct LOD
    {
        public Il2CppReferenceArray<Renderer> renderers;
    }

    /// <summary>Nothing here draws at a distance, so no group has levels of detail to give or force.</summary>
    public class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
        public LOD[] GetLODs() => new LOD[0];
        public void ForceLOD(int index) { }
    }

    public class Camera : Behaviour
    {
        /// <summary>The first active camera tagged MainCamera.</summary>
        public static Camera main =>
            FindObjectsOfType(new Il2CppSystem.Type(typeof(Camera))).OfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
    }

    public enum ShaderPropertyKind { Float, Color, Texture }

    /// <summary>A shader is the list of properties its materials have.</summary>
    public class Shader : Object
    {
        internal readonly Dictionary<string, ShaderPropertyKind> Properties;

        public Shader(string name, string mainTexture, Dictionary<string, ShaderPropertyKind> properties)
        {
            this.name = name;
            MainTexture = mainTexture;
            Properties = new Dictionary<string, ShaderPropertyKind>(properties);
        }

        internal string MainTexture { get; }

        public static Shader Find(string name) => All(typeof(Shader)).OfType<Shader>().FirstOrDefault(s => s.name == name);
    }

    public class Material : Object
    {
        private Dictionary<string, object> _values = new();
        private List<string> _keywords = new();

        public Material(Shader shader) => this.shader = shader;
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new List<string>(source._keywords);
        }

        public Shader shader { get; set; }

        public bool HasProperty(string name) => shader != null && shader.Properties.ContainsKey(name);

        public float GetFloat(string name) => _values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetFloat(string name, float value) => Set(name, value);
        public Color GetColor(string name) => _values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetColor(string name, Color value) => Set(name, value);
        public Texture GetTexture(string name) => _values.TryGetValue(name, out var v) && v is Texture t && t != null ? t : null;
        public void SetTexture(string name, Texture value) => Set(name, value);

        // Values the shader has no property for go nowhere, as in the engine.
        private void Set(string name, object value)
        {
            if (HasProperty(name)) _values[name] = value;
        }

        public Texture mainTexture
        {
            get => shader?.MainTexture == null ? null : GetTexture(shader.MainTexture);
            set { if (shader?.MainTexture != null) SetTexture(shader.MainTexture, value); }
        }

        public string[] GetTexturePropertyNames() =>
            shader == null ? new string[0] : shader.Properties.Where(p => p.Value == ShaderPropertyKind.Texture).Select(p => p.Key).ToArray();

        public Il2CppStringArray shaderKeywords { get => new(_keywords.ToArray()); set => _keywords = new List<string>(value); }
        public void EnableKeyword(string keyword) { if (!_keywords.Contains(keyword)) _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public enum MeshTopology { Triangles = 0, Quads = 2 }

    /// <summary>A mesh kept as CPU arrays; always readable.</summary>
    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private readonly Vector2[][] _uv = { new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0] };
        private List<int[]> _submeshes = new() { new int[0] };

        public IndexFormat indexFormat { get; set; }
        public bool isReadable => true;
        public int vertexCount => _vertices.Length;

        public Il2CppStructArray<Vector3> vertices { get => _vertices; set => _vertices = value; }
        public Il2CppStructArray<Vector3> normals { get => _normals; set => _normals = value; }
        public Il2CppStructArray<Vector2> uv { get => _uv[0]; set => _uv[0] = value; }
        public Il2CppStructArray<Vector2> uv2 { get => _uv[1]; set => _uv[1] = value; }
        public Il2CppStructArray<Vector2> uv3 { get => _uv[2]; set => _uv[2] = value; }
        public Il2CppStructArray<Vector2> uv4 { get => _uv[3]; set => _uv[3] = value; }

        public Il2CppStructArray<int> triangles
        {
            get => _submeshes.SelectMany(s => s).ToArray();
            set => _submeshes = new List<int[]> { value };
        }

        public int subMeshCount
        {
            get => _submeshes.Count;
            set
            {
                while (_submeshes.Count < value) _submeshes.Add(new int[0]);
                if (_submeshes.Count > value) _submeshes.RemoveRange(value, _submeshes.Count - value);
            }
        }

        /// <summary>
        /// Nothing is checked here. A submesh index at or past subMeshCount throws from the list.
        /// Indices past vertexCount, or a count that is not a multiple of three, are stored as
        /// given. Unity logs an error in these cases and leaves the mesh unchanged.
        /// </summary>
        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh) => _submeshes[submesh] = triangles;
        public Il2CppStructArray<int> GetTriangles(int submesh) => _submeshes[submesh];

        public SubMeshDescriptor GetSubMesh(int index) =>
            new() { topology = MeshTopology.Triangles, indexStart = _submeshes.Take(index).Sum(s => s.Length), indexCount = _submeshes[index].Length };

        /// <summary>Always the box round the vertices as they are now.</summary>
        public Bounds bounds
        {
            get
            {
                if (_vertices.Length == 0) return default;
                var b = new Bounds(_vertices[0], Vector3.zero);
                foreach (var v in _vertices) b.Encapsulate(v);
                return b;
            }
        }

        /// <summary>
        /// Empty, because bounds above is recomputed from the vertices on every read, whereas Unity
        /// stores the bounds on the mesh.
        /// </summary>
        public void RecalculateBounds() { }

        // Nothing here draws with tangents.
        public void RecalculateTangents() { }

        /// <summary>Each vertex gets the area-weighted sum of its triangles' normals.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var tris in _submeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    var face = Vector3.Cross(_vertices[tris[i + 1]] - _vertices[tris[i]], _vertices[tris[i + 2]] - _vertices[tris[i]]);
                    n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
                }
            _normals = n.Select(v => v.normalized).ToArray();
        }

        public bool HasVertexAttribute(VertexAttribute attr) => attr switch
        {
            VertexAttribute.Position => _vertices.Length > 0,
            VertexAttribute.Normal => _normals.Length > 0,
            >= VertexAttribute.TexCoord0 and <= VertexAttribute.TexCoord3 => _uv[attr - VertexAttribute.TexCoord0].Length > 0,
            _ => false,
        };

        // The GPU copies of a mesh: there is no GPU here, and every mesh is readable, so these are
        // never reached.
        public GraphicsBuffer GetIndexBuffer() => throw new NotSupportedException("no graphics card in the stand-in");
        public GraphicsBuffer GetVertexBuffer(int index) => throw new NotSupportedException("no graphics card in the stand-in");
        /// <summary>
        /// Fixed answers for every mesh: stream, offset and stride are 0 and the format is always
        /// Float32. Unity reports the mesh's real vertex layout instead.
        /// </summary>
        public int GetVertexAttributeStream(VertexAttribute attr) => 0;
        public int GetVertexAttributeOffset(VertexAttribute attr) => 0;
        public int GetVertexAttributeDimension(VertexAttribute attr) => attr == VertexAttribute.Position || attr == VertexAttribute.Normal ? 3 : 2;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => VertexAttributeFormat.Float32;
        public int GetVertexBufferStride(int stream) => 0;
    }

    public class GraphicsBuffer : IDisposable
    {
        public int count => 0;
        public int stride => 0;
        public void Dispose() { }
        public void InternalGetData(Il2CppSystem.Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count, int elemSize) =>
            throw new NotSupportedException("no graphics card in the stand-in");
    }

    public static class Application
    {
        public static string version { get; set; } = "0.0.0";
    }

    public static class Time
    {
        public static float time { get; set; }
        public static float realtimeSinceStartup { get; set; }
    }

    public enum KeyCode
    {
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
    }

    /// <summary>Keys as the host presses them, one frame at a time.</summary>
    public static class Input
    {
        private static HashSet<KeyCode> _held = new(), _down = new();
        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        /// <summary>Called by the host at the start of each frame.</summary>
        public static void SetFrame(IEnumerable<KeyCode> held)
        {
            var now = new HashSet<KeyCode>(held);
            _down = new HashSet<KeyCode>(now.Where(k => !_held.Contains(k)));
            _held = now;
        }
    }

    /// <summary>
    /// System.Text.Json also fills public properties that have setters, which Unity's JsonUtility
    /// skips. It also ignores private fields marked SerializeField, which JsonUtility reads.
    /// </summary>
    public static class JsonUtility
    {
        /// <summary>The object's public members filled from the JSON by their exact names.</summary>
        public static Il2CppSystem.Object FromJson(string json, Il2CppSystem.Type type) =>
            (Il2CppSystem.Object)System.Text.Json.JsonSerializer.Deserialize(json, type.Managed,
                new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
    }
}

namespace UnityEngine.SceneManagement
{
    // The plug-in imports this namespace but loads no scenes.
    internal static class Namespace { }
}

namespace UnityEngine.Rendering
{
    // 0, the default, is 16-bit indices.
    public enum IndexFormat { UInt32 = 1 }
    public enum ShadowCastingMode { On = 1 }
    public enum LightProbeUsage { BlendProbes = 1 }
    public enum ReflectionProbeUsage { BlendProbes = 1 }
    public enum VertexAttribute { Position, Normal, TexCoord0, TexCoord1, TexCoord2, TexCoord3 }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    public struct SubMeshDescriptor
    {
        public MeshTopology topology { get; set; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
    }
}
