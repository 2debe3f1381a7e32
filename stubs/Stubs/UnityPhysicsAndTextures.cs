// Stand-in for the engine's physics queries and textures, with no renderer: rays and boxes tested
// against enabled box and mesh colliders; textures as RGBA32 pixel arrays (rows from the bottom, as
// the engine keeps them), PNG reading and writing handed on to StbImageSharp / StbImageWriteSharp,
// and Graphics.Blit + ReadPixels a scaled pixel copy. Only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public class Collider : Component
    {
        // Kept apart from the other objects, since every ray walks them.
        internal static readonly HashSet<Collider> Alive = new();
        internal override void Attach(GameObject go) { base.Attach(go); Alive.Add(this); }
        protected override void OnDestroy() => Alive.Remove(this);

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new(transform.position, Vector3.zero);

        /// <summary>The triangles of the shape in world space, three corners each.</summary>
        internal virtual IEnumerable<Vector3> WorldTriangles() => Enumerable.Empty<Vector3>();
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => Physics.WorldBox(new Bounds(center, size), transform.localToWorldMatrix);

        internal override IEnumerable<Vector3> WorldTriangles()
        {
            var m = transform.localToWorldMatrix;
            Vector3 C(int i) => m.MultiplyPoint3x4(center + Vector3.Scale(size * 0.5f,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            // Each face as two triangles, wound so the face points out of the box.
            int[] faces = { 0, 2, 3, 1, 4, 5, 7, 6, 0, 1, 5, 4, 2, 6, 7, 3, 0, 4, 6, 2, 1, 3, 7, 5 };
            for (int f = 0; f < faces.Length; f += 4)
                foreach (int k in new[] { 0, 1, 2, 0, 2, 3 }) yield return C(faces[f + k]);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        public override Bounds bounds => sharedMesh == null ? base.bounds : Physics.WorldBox(sharedMesh.bounds, transform.localToWorldMatrix);

        internal override IEnumerable<Vector3> WorldTriangles()
        {
            if (sharedMesh == null) yield break;
            var m = transform.localToWorldMatrix;
            Vector3[] v = sharedMesh.vertices;
            foreach (int i in (int[])sharedMesh.triangles) yield return m.MultiplyPoint3x4(v[i]);
        }
    }

    public static class Physics
    {
        public const int AllLayers = -1;

        private static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction triggers) =>
            Collider.Alive.ToArray().Where(c => c.InScene && c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0
                            && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        /// <summary>One hit per collider the ray meets going in: the nearest face turned towards it.</summary>
        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Live(layerMask, queryTriggerInteraction))
            {
                if (!RayHitsBox(origin, dir, maxDistance, c.bounds)) continue;
                float best = float.MaxValue;
                Vector3 normal = default;
                var t = c.WorldTriangles().ToArray();
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var n = Vector3.Cross(t[i + 1] - t[i], t[i + 2] - t[i]);
                    if (Vector3.Dot(n, dir) >= 0f) continue;
                    if (RayTriangle(origin, dir, t[i], t[i + 1], t[i + 2], out float d) && d <= maxDistance && d < best)
                    {
                        best = d;
                        normal = n.normalized;
                    }
                }
                if (best < float.MaxValue)
                    hits.Add(new RaycastHit { point = origin + dir * best, normal = normal, distance = best, collider = c });
            }
            return hits.ToArray();
        }

        /// <summary>The colliders whose world box meets the box (taken square to the world axes).</summary>
        public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // This stub ignores the orientation and compares only axis-aligned world boxes, so a
            // collider's bounds can overlap the query box without its shape touching it. Unity
            // tests the rotated box against each collider's actual shape, so this stub can report
            // colliders that Unity would not.
            var box = new Bounds(center, halfExtents * 2f);
            return Live(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(box)).ToArray();
        }

        // Transforms move colliders at once here, so there is nothing to sync.
        public static void SyncTransforms() { }

        internal static Bounds WorldBox(Bounds local, Matrix4x4 m)
        {
            var b = new Bounds(m.MultiplyPoint3x4(local.min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? local.min.x : local.max.x,
                    (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
            return b;
        }

        private static bool RayHitsBox(Vector3 o, Vector3 d, float max, Bounds b)
        {
            float t0 = 0f, t1 = max;
            for (int a = 0; a < 3; a++)
            {
                float oa = a == 0 ? o.x : a == 1 ? o.y : o.z, da = a == 0 ? d.x : a == 1 ? d.y : d.z;
                float lo = (a == 0 ? b.min.x : a == 1 ? b.min.y : b.min.z) - 1e-3f, hi = (a == 0 ? b.max.x : a == 1 ? b.max.y : b.max.z) + 1e-3f;
                if (Math.Abs(da) < 1e-9f) { if (oa < lo || oa > hi) return false; continue; }
                float ta = (lo - oa) / da, tb = (hi - oa) / da;
                if (ta > tb) (ta, tb) = (tb, ta);
                t0 = Math.Max(t0, ta); t1 = Math.Min(t1, tb);
                if (t0 > t1) return false;
            }
            return true;
        }

        private static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float dist)
        {
            dist = 0f;
            var e1 = b - a; var e2 = c - a;
            var p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-9f) return false;
            var s = o - a;
            float u = Vector3.Dot(s, p) / det;
            if (u < 0f || u > 1f) return false;
            var q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) / det;
            if (v < 0f || u + v > 1f) return false;
            dist = Vector3.Dot(e2, q) / det;
            return dist >= 0f;
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    // 0, the default, is repeat.
    public enum TextureWrapMode { Clamp = 1 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { sRGB = 2 }

    public class Texture : Object
    {
        internal Color32[] Pixels = new Color32[0];
        public virtual int width { get; internal set; }
        public virtual int height { get; internal set; }
        public virtual GraphicsFormat graphicsFormat { get; internal set; } = GraphicsFormat.R8G8B8A8_SRGB;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int w, int h)
        {
            width = w; height = h;
            Pixels = new Color32[w * h];
        }
    }

    public class Texture2D : Texture
    {
        private bool _mips;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Resize(width, height);
            format = textureFormat;
            _mips = mipChain;
            graphicsFormat = linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
        }
        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags)
        {
            Resize(width, height);
            this.format = TextureFormat.RGBA32;
            _mips = (flags & TextureCreationFlags.MipChain) != 0;
            graphicsFormat = format;
        }

        public TextureFormat format { get; private set; }
        public int mipmapCount => _mips ? 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(width, height)))) : 1;

        public Il2CppStructArray<Color32> GetPixels32() => Pixels;

        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            Color32[] c = colors;
            if (c.Length != width * height) throw new ArgumentException($"{c.Length} pixels for a {width}x{height} texture");
            Pixels = c;
        }

        // Pixels are kept where the plug-in puts them, so there is nothing to upload.
        public void Apply() { }
        /// <summary>
        /// Both arguments are ignored, so the pixels stay readable. In Unity, passing true for
        /// makeNoLongerReadable frees the CPU copy, and later reads of the pixels then fail.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Copies pixels from the active render texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active ?? throw new InvalidOperationException("no active render texture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < rt.width && sy < rt.height && dx < width && dy < height)
                        Pixels[dy * width + dx] = rt.Pixels[sy * rt.width + sx];
                }
        }

        internal void Load(int w, int h, Color32[] pixels)
        {
            width = w; height = h;
            Pixels = pixels;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // The depth buffer, format and read-write arguments are ignored, and every call makes
            // a new texture. Unity honours these arguments and hands out textures from a reusable
            // pool, which ReleaseTemporary returns them to.
            var rt = new RenderTexture();
            rt.Resize(width, height);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>The source's pixels scaled into the target, each target pixel the average of
        /// the source pixels under it.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Each target pixel is a plain average of the source pixels under it, whatever the
            // source's filterMode is. This stub also leaves RenderTexture.active as it was, while
            // Unity's Blit makes dest the active render target.
            int sw = source.width, sh = source.height, dw = dest.width, dh = dest.height;
            for (int y = 0; y < dh; y++)
                for (int x = 0; x < dw; x++)
                {
                    int x0 = x * sw / dw, x1 = Math.Max(x0 + 1, (x + 1) * sw / dw);
                    int y0 = y * sh / dh, y1 = Math.Max(y0 + 1, (y + 1) * sh / dh);
                    long r = 0, g = 0, b = 0, a = 0, n = 0;
                    for (int yy = y0; yy < y1; yy++)
                        for (int xx = x0; xx < x1; xx++)
                        {
                            var c = source.Pixels[yy * sw + xx];
                            r += c.r; g += c.g; b += c.b; a += c.a; n++;
                        }
                    dest.Pixels[y * dw + x] = new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), (byte)(a / n));
                }
        }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG or JPEG into the texture, which takes the picture's size.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            // The markNonReadable argument is ignored, so the pixels stay readable after loading.
            // Unity frees the CPU copy of the pixels when that argument is true.
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            var px = new Color32[image.Width * image.Height];
            // The file's first row is the top; the texture's is the bottom.
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    px[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            tex.Load(image.Width, image.Height, px);
            return true;
        }

        public static Il2CppStructArray<byte> EncodeToPNG(Texture2D tex)
        {
            var raw = new byte[tex.width * tex.height * 4];
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    var c = tex.Pixels[(tex.height - 1 - y) * tex.width + x];
                    int i = (y * tex.width + x) * 4;
                    raw[i] = c.r; raw[i + 1] = c.g; raw[i + 2] = c.b; raw[i + 3] = c.a;
                }
            using var png = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(raw, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, png);
            return png.ToArray();
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4 }

    [Flags]
    public enum TextureCreationFlags { MipChain = 1 }
}
