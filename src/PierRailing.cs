using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace CustomBuildings;

/// <summary>
/// Cuts openings into a map's railing where a pier meets it, both in the
/// models that are drawn and in the mesh colliders. It can also copy one
/// section of a railing and lay copies of it along other lines.
///
/// An opening is described in its own frame: an origin, a direction
/// along the railing and a direction out from the edge. Only triangles
/// that lie close to the edge, between a little below the old top and
/// the top of the region, and that reach above the old top are cut; they
/// are clipped back to both ends of the opening along the railing.
/// </summary>
internal static class PierRailing
{
    // how far inside the edge pieces are still looked at
    private const float ULo = -1.8f;
    internal static readonly List<Opening> Openings = [];
    /// <summary>
    /// Meshes made here are listed so that a later pass, including Refresh, never cuts an already
    /// cut mesh or a laid copy again.
    /// </summary>
    private static readonly HashSet<IntPtr> OurMeshes = [];      // never cut twice
    /// <summary>
    /// Per opening, meshes that could not be read are skipped on later passes, keyed by their
    /// native pointer, so one shared mesh counts once however many filters use it. A filter or
    /// collider whose mesh had nothing to cut where it stands is keyed by its own pointer, since the
    /// same mesh placed elsewhere may reach the opening.
    /// </summary>
    private static readonly HashSet<(Opening, IntPtr)> Checked = [];
    private static float _lastRefresh;

    /// <summary>
    /// This drops all openings together with the per-mesh records kept for them.
    /// </summary>
    internal static void Clear() { Openings.Clear(); OurMeshes.Clear(); Checked.Clear(); }

    /// <summary>
    /// An opening to cut into the railing: a range along it, measured in
    /// the frame given by the origin and the two directions.
    /// </summary>
    internal sealed class Opening
    {
        public string Name;
        public Vector3 Origin;       // ground point of the collider, world
        public Vector3 Right;        // along the railing
        public Vector3 Out;          // from the edge to the gap
        public float A0, A1;         // along-railing range of the gap
        public float TopY;           // top of the old railing at the gap
        public float YHi;            // how high up its pieces ran
        public float UHi = 0.6f;
        public readonly HashSet<IntPtr> CutRenderers = [];
        public Transform Exclude;    // never touched, never matched
        public Transform Within;     // only this part of the map is looked at
        public int VisualTris, ColliderTris;
        public bool Forced;          // rendering already forced to detail
    }

    // the mesh filters to look at: those under Within if it is given,
    // otherwise every one in the scene
    private static IEnumerable<MeshFilter> Candidates(Opening o)
    {
        // This includes inactive children, so pieces under hidden objects are found too.
        if (o.Within != null) return o.Within.GetComponentsInChildren<MeshFilter>(true);
        return UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<MeshFilter>())
            .Select(x => x?.TryCast<MeshFilter>())
            .Where(x => x != null);
    }

    // A world-aligned box around the opening: along the railing with a
    // margin, out from the edge between ULo and UHi, and from just below
    // the old top up to YHi.
    private static Bounds RegionBounds(Opening o, float aMargin = 0.2f)
    {
        var pts = new List<Vector3>();
        // These are the eight corners of the opening's slanted box: both ends along it, both edges
        // out from it, and both heights. They are encapsulated into an axis-aligned box.
        foreach (var a in new[] { o.A0 - aMargin, o.A1 + aMargin })
            foreach (var u in new[] { ULo, o.UHi })
                foreach (var y in new[] { o.TopY - 0.1f, o.YHi })
                    pts.Add(o.Origin + o.Right * a + o.Out * u + new Vector3(0, y - o.Origin.y, 0));
        var b = new Bounds(pts[0], Vector3.zero);
        foreach (var p in pts) b.Encapsulate(p);
        return b;
    }

    /// <summary>
    /// Applies every known opening again, at most once every 20 seconds.
    /// </summary>
    internal static void Refresh()
    {
        // Scanning every mesh filter in the scene is costly, so repeated calls within 20 seconds
        // of the last run do nothing.
        if (Time.realtimeSinceStartup - _lastRefresh < 20f) return;
        _lastRefresh = Time.realtimeSinceStartup;
        foreach (var o in Openings)
            try { Apply(o, false); }
            catch (Exception e) { Plugin.L.LogWarning($"[pier] {o.Name}: {e.Message}"); }
    }

    // a position for the log, to a tenth
    private static string V(Vector3 v) => $"({v.x:0.#}, {v.y:0.#}, {v.z:0.#})";

    private static string Path(Transform t)
    {
        var p = new List<string>();
        // Only the last four names up to the root are shown, to keep log lines short.
        for (int i = 0; t != null && i < 4; i++, t = t.parent) p.Add(t.name);
        p.Reverse();
        return string.Join("/", p);
    }

    // Where this piece is, measured both ways: along the railing and
    // up or out from the opening. Used when nothing in a piece was cut.
    private static string Near(Mesh mesh, Transform t, MeshRenderer mr, Opening o)
    {
        try
        {
            var md = ModelExporter.ReadMesh(mesh);
            var m = t.localToWorldMatrix;
            var world = md.Pos.Select(m.MultiplyPoint3x4).ToList();
            var wb = new Bounds(world[0], Vector3.zero);
            foreach (var p in world) wb.Encapsulate(p);
            var mb = new Bounds(md.Pos[0], Vector3.zero);
            foreach (var p in md.Pos) mb.Encapsulate(p);
            float omn = 99, omx = -99, ymn = 99, ymx = -99;
            int n = 0;
            foreach (var p in world)
            {
                float u = Vector3.Dot(p - o.Origin, o.Right);
                // Only vertices within 1 m past either end of the opening are measured.
                if (u < o.A0 - 1f || u > o.A1 + 1f) continue;
                n++;
                float d = Vector3.Dot(p - o.Origin, o.Out);
                omn = Math.Min(omn, d); omx = Math.Max(omx, d);
                ymn = Math.Min(ymn, p.y); ymx = Math.Max(ymx, p.y);
            }
            string where = $"; read {(mesh.isReadable ? "directly" : "from the GPU")}" +
                           $", mesh {mesh.name} local {V(mb.min)}–{V(mb.max)}, " +
                           $"as placed {V(wb.min)}–{V(wb.max)}, drawn at {V(mr.bounds.min)}–{V(mr.bounds.max)}, scale {V(t.lossyScale)}; " +
                           $"{n} vertices within 1 m of the opening's width: " +
                           $"out {omn:0.##}..{omx:0.##}, height {ymn:0.##}..{ymx:0.##}";
            int nearTris = 0;
            float tomn = 99, tomx = -99, tymn = 99, tymx = -99, largeTris = 0;
            foreach (var tri in md.Tris)
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    bool inside = false;
                    for (int k = 0; k < 3; k++)
                    {
                        var ww = world[tri[i + k]];
                        float uu = Vector3.Dot(ww - o.Origin, o.Right), oo = Vector3.Dot(ww - o.Origin, o.Out);
                        if (uu >= o.A0 && uu <= o.A1 && oo >= -3 && oo <= o.UHi + 2 && ww.y >= o.TopY - 1 && ww.y <= o.YHi + 1) inside = true;
                    }
                    if (!inside) continue;
                    nearTris++;
                    float mno = 99, mxo = -99, miy = 99, mxy = -99;
                    for (int k = 0; k < 3; k++)
                    {
                        var w = world[tri[i + k]];
                        float o1 = Vector3.Dot(w - o.Origin, o.Out);
                        mno = Math.Min(mno, o1); mxo = Math.Max(mxo, o1);
                        miy = Math.Min(miy, w.y); mxy = Math.Max(mxy, w.y);
                    }
                    tomn = Math.Min(tomn, mno); tomx = Math.Max(tomx, mxo);
                    tymn = Math.Min(tymn, miy); tymx = Math.Max(tymx, mxy);
                    // Counts triangles spanning more than 3 m in height or out distance.
                    if (mxy - miy > 3 || mxo - mno > 3) largeTris++;
                }
            return $"{mesh.vertexCount} vertices, {nearTris} triangles near the opening, out {tomn:0.##}..{tomx:0.##}, height {tymn:0.##}..{tymx:0.##}, {largeTris} of them large{where}";
        }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>
    /// Cuts one opening into the models and the mesh colliders in its
    /// region and returns how many triangles were cut.
    /// </summary>
    internal static int Apply(Opening o, bool log)
    {
        var region = RegionBounds(o);
        int visualTris = 0, colliderTris = 0;

        // renderers first: the model is what the player sees
        var meshNotes = new List<string>();
        var unreadable = new List<Renderer>();
        foreach (var f in Candidates(o))
        {
            var mesh = f?.sharedMesh;
            if (mesh == null || OurMeshes.Contains(mesh.Pointer) || Checked.Contains((o, mesh.Pointer)) || Checked.Contains((o, f.Pointer))) continue;
            if (o.Exclude != null && f.transform.IsChildOf(o.Exclude)) continue;
            if (o.Within != null && !f.transform.IsChildOf(o.Within)) continue;
            var mr = f.GetComponent<MeshRenderer>();
            if (mr == null || !mr.bounds.Intersects(region)) continue;
            // A mesh merged by the static batcher can't be cut this way;
            // say so instead of silently contributing nothing.
            if (mr.isPartOfStaticBatch)
            {
                meshNotes.Add($"{f.gameObject.name}: static batch, can't be cut");
                continue;
            }
            int t;
            Mesh cut;
            try { cut = CutMesh(mesh, f.transform, o, out t); visualTris += t; }
            catch (Exception e)
            {
                // A mesh that cannot be read is not tried again for this opening. Its renderer is
                // kept so the detail level can be forced below.
                Checked.Add((o, mesh.Pointer));
                unreadable.Add(mr);
                meshNotes.Add($"{f.gameObject.name}: {e.Message}");
                continue;
            }
            if (cut == null)
            {
                Checked.Add((o, f.Pointer));
                if (log)
                {
                    meshNotes.Add($"nothing to cut in {Path(f.transform)} ({Near(mesh, f.transform, mr, o)})");
                }
                continue;
            }
            OurMeshes.Add(cut.Pointer);
            f.sharedMesh = cut;
            o.CutRenderers.Add(mr.Pointer);
            meshNotes.Add($"model {Path(f.transform)}");
        }
        // When a model could not be read, render groups that hold cut
        // pieces are held at their most detailed level that has been cut.
        if (unreadable.Count > 0 && o.Within != null) ForceCutDetail(o, meshNotes);

        // colliders only matter where their mesh has not been walked
        foreach (var col in Physics.OverlapBox(region.center, region.extents,
                                               Quaternion.identity, -1, QueryTriggerInteraction.Ignore))
        {
            var mc = col?.TryCast<MeshCollider>();
            var mesh = mc?.sharedMesh;
            // Disabled colliders and meshes made here are left alone.
            if (mesh == null || OurMeshes.Contains(mesh.Pointer) || !mc.enabled ||
                Checked.Contains((o, mesh.Pointer)) || Checked.Contains((o, mc.Pointer))) continue;
            if (o.Exclude != null && mc.transform.IsChildOf(o.Exclude)) continue;
            if (o.Within != null && !mc.transform.IsChildOf(o.Within)) continue;
            int t;
            Mesh cut;
            try { cut = CutMesh(mesh, mc.transform, o, out t); colliderTris += t; }
            catch (Exception e) { meshNotes.Add($"collider {mc.gameObject.name}: {e.Message}"); continue; }
            if (cut == null) { Checked.Add((o, mc.Pointer)); continue; }
            OurMeshes.Add(cut.Pointer);
            mc.sharedMesh = null;
            mc.sharedMesh = cut;
            meshNotes.Add($"collider {Path(mc.transform)}");
        }

        o.VisualTris += visualTris;
        o.ColliderTris += colliderTris;
        if (log || visualTris + colliderTris > 0)
        {
            if (meshNotes.Count > 0)
                Plugin.L.LogInfo($"[pier] {o.Name}: opening in the railing: cut {visualTris} triangles from models, {colliderTris} from colliders ({string.Join("; ", meshNotes)})");
        }
        return visualTris + colliderTris;
    }

    /// <summary>
    /// Forces each render group under the opening's part of the map to
    /// its most detailed level that holds a cut renderer, unless that is
    /// already the first level. Done once per opening.
    /// </summary>
    private static void ForceCutDetail(Opening o, List<string> notes)
    {
        if (o.Forced) return;
        foreach (var lg in o.Within.GetComponentsInChildren<LODGroup>(true))
        {
            var lods = lg.GetLODs();
            for (int i = 0; i < lods.Length; i++)
            {
                var rs = lods[i].renderers;
                if (rs == null) continue;
                bool hasCut = false;
                foreach (var r in rs)
                    if (r != null && o.CutRenderers.Contains(r.Pointer)) hasCut = true;
                if (!hasCut) continue;
                // When the first level already holds a cut renderer, this group is not forced.
                if (i <= 0) break;                         // already the most detailed level
                lg.ForceLOD(i);
                // Once set, later Apply calls skip ForceCutDetail for this opening.
                o.Forced = true;
                notes.Add($"the detailed model can't be read, so this wall piece always shows detail level {i} (cut)");
                break;
            }
        }
    }

    // ------------------------------------------------------------------
    // cutting
    // ------------------------------------------------------------------

    static Mesh CutMesh(Mesh mesh, Transform t, Opening o, out int cut)
    {
        cut = 0;
        var md = ModelExporter.ReadMesh(mesh);
        var m = t.localToWorldMatrix;
        var pos = new List<Vector3>(md.Pos);
        var nrm = md.Nrm == null ? null : new List<Vector3>(md.Nrm);
        var uv = md.Uv == null ? null : new List<Vector2>(md.Uv);
        var world = md.Pos.Select(m.MultiplyPoint3x4).ToList();
        // A triangle whose highest corner is at or below TopY + 0.3 stays whole. Only pieces
        // rising above the old top are opened.
        float topEdge = o.TopY + 0.3f;      // only what reaches above this is cut
        var tris = new List<int[]>();

        float UA(int i) => Vector3.Dot(world[i] - o.Origin, o.Right);
        // close to the edge, between a little below the old top and YHi
        bool InRailing(int i)
        {
            float d = Vector3.Dot(world[i] - o.Origin, o.Out);
            float y = world[i].y;
            return d >= ULo && d <= o.UHi && y >= o.TopY - 1.2f && y <= o.YHi;
        }
        // Adds a vertex partway between i and j to every vertex stream at once, so positions,
        // world points, normals and UVs stay at the same index.
        int AddBetween(int i, int j, float k)
        {
            pos.Add(Vector3.Lerp(pos[i], pos[j], k));
            world.Add(Vector3.Lerp(world[i], world[j], k));
            // Blended normals are shorter than unit length, so they are normalised again.
            nrm?.Add(Vector3.Lerp(nrm[i], nrm[j], k).normalized);
            uv?.Add(Vector2.Lerp(uv[i], uv[j], k));
            return pos.Count - 1;
        }
        List<int> Clip(List<int> poly, float edge, bool keepBelow)
        {
            var res = new List<int>();
            for (int k = 0; k < poly.Count; k++)
            {
                int A = poly[k], B = poly[(k + 1) % poly.Count];
                float da = UA(A) - edge, db = UA(B) - edge;
                bool inA = keepBelow ? da <= 0 : da >= 0;
                bool inB = keepBelow ? db <= 0 : db >= 0;
                if (inA) res.Add(A);
                // The crossing point's fraction along A to B. For example, da = -0.2 and db = 0.6
                // give 0.2 / 0.8 = 0.25.
                if (inA != inB) res.Add(AddBetween(A, B, da / (da - db)));
            }
            return res;
        }

        foreach (var tri in md.Tris)
        {
            var kept = new List<int>(tri.Length);
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                int a = tri[i], b = tri[i + 1], c = tri[i + 2];
                // A triangle is kept whole if it never rises above topEdge, or if any corner lies
                // outside the railing band, so floor and deck pieces next to the railing survive.
                if (Math.Max(world[a].y, Math.Max(world[b].y, world[c].y)) <= topEdge ||
                    !InRailing(a) || !InRailing(b) || !InRailing(c))
                { kept.Add(a); kept.Add(b); kept.Add(c); continue; }

                // A triangle lying entirely at or before A0, or at or after A1, along the railing
                // is kept whole.
                if (Math.Max(UA(a), Math.Max(UA(b), UA(c))) <= o.A0 ||
                    Math.Min(UA(a), Math.Min(UA(b), UA(c))) >= o.A1)
                { kept.Add(a); kept.Add(b); kept.Add(c); continue; }

                cut++;
                var poly = new List<int> { a, b, c };
                // Each cut triangle is clipped twice: once keeping the part up to A0 and once
                // keeping the part from A1 on. Whatever lies between is dropped, and a triangle
                // spanning the whole opening yields pieces on both sides. Each kept polygon is
                // fanned back into triangles from its first corner.
                foreach (var keepA in new[] { Clip(poly, o.A0, true), Clip(poly, o.A1, false) })
                    for (int k = 1; k + 1 < keepA.Count; k++)
                    { kept.Add(keepA[0]); kept.Add(keepA[k]); kept.Add(keepA[k + 1]); }
            }
            tris.Add(kept.ToArray());
        }
        // Null means nothing was cut. The caller then records the filter or collider in Checked
        // rather than swapping its mesh.
        if (cut == 0) return null;
        var n = new Mesh { name = mesh.name + "_pier" };
        // Past this count the vertices no longer fit a 16-bit index, so 32-bit indices are used.
        if (pos.Count > 65000) n.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        n.vertices = ToIl2(pos);
        if (nrm != null) n.normals = ToIl2(nrm);
        // The same UVs fill the extra channels. A failure there is ignored, so the mesh keeps at
        // least its first channel.
        if (uv != null) { var u = ToIl2(uv); n.uv = u; try { n.uv2 = u; n.uv3 = u; n.uv4 = u; } catch { } }
        // Submeshes stay in the source order, so the renderer's material list still lines up with
        // them.
        n.subMeshCount = tris.Count;
        for (int i = 0; i < tris.Count; i++) n.SetTriangles(ToIl2(tris[i]), i);
        n.RecalculateBounds();
        try { n.RecalculateTangents(); } catch { }
        return n;
    }

    // ------------------------------------------------------------------
    // copying a section of railing
    // ------------------------------------------------------------------

    internal sealed class Segment
    {
        public float Length;      // along the railing
        public float Height;      // of remaining boards above the old railing
        public MeshRenderer Source;
        // per source material: triangles in section coordinates
        // (x along, y above the old railing, z out towards the edge),
        // normals in the same frame
        public readonly List<Part> Parts = [];
        public sealed class Part
        {
            public Material Mat;
            public readonly List<Vector3> Pos = [], Nrm = [];
            public readonly List<Vector2> Uv = [];
            public readonly List<int> Tris = [];
        }
    }

    /// <summary>
    /// Copies one section of the railing between <paramref name="a0"/> and
    /// <paramref name="a1"/> along it. Posts are found as narrow triangles
    /// rising from near the old top; their usual spacing is the section
    /// length, and the pieces around the middle post that lie close to
    /// the posts' line are cut to that section and kept in section
    /// coordinates.
    /// </summary>
    internal static Segment Extract(Opening o, float a0, float a1, out string why)
    {
        why = null;
        // the stretch of railing to look in, without margin
        var strip = RegionBounds(new Opening { Name = o.Name, Origin = o.Origin, Right = o.Right,
            Out = o.Out, A0 = a0, A1 = a1, TopY = o.TopY, YHi = o.YHi, UHi = o.UHi, Exclude = o.Exclude }, 0f);
        var parts = new List<(MeshRenderer mr, ModelExporter.MeshData md, List<Vector3> world, Matrix4x4 m)>();
        foreach (var f in Candidates(o))
        {
            var mesh = f?.sharedMesh;
            if (mesh == null) continue;
            if (o.Exclude != null && f.transform.IsChildOf(o.Exclude)) continue;
            var mr = f.GetComponent<MeshRenderer>();
            if (mr == null || !mr.enabled) continue;
            var b = mr.bounds;
            if (!b.Intersects(strip) || mr.isPartOfStaticBatch) continue;
            try
            {
                var md = ModelExporter.ReadMesh(mesh);
                var m = f.transform.localToWorldMatrix;
                parts.Add((mr, md, md.Pos.Select(m.MultiplyPoint3x4).ToList(), m));
            }
            catch { }
        }
        if (parts.Count == 0) { why = "no model there"; return null; }

        // the posts: narrow triangles that rise from near the old top
        float topY = o.TopY;                        // how high the boards reach
        var postX = new List<float>();
        var postU = new List<float>();              // where along, and how far from the edge the posts are
        foreach (var (_, md, world, _) in parts)
        {
            foreach (var tri in md.Tris)
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    var p0 = world[tri[i]]; var p1 = world[tri[i + 1]]; var p2 = world[tri[i + 2]];
                    if (!InStrip(p0) || !InStrip(p1) || !InStrip(p2)) continue;
                    float ymn = Math.Min(p0.y, Math.Min(p1.y, p2.y)), ymx = Math.Max(p0.y, Math.Max(p1.y, p2.y));
                    // topY grows to the highest piece that rises more than 0.3 above the old top.
                    // That becomes the section's Height.
                    if (ymx > o.TopY + 0.3f) topY = Math.Max(topY, ymx);
                    // A post candidate must start below TopY + 0.45 and reach above TopY + 0.7.
                    if (ymn >= o.TopY + 0.45f || ymx <= o.TopY + 0.7f) continue;
                    float x0 = Math.Min(A(p0), Math.Min(A(p1), A(p2)));
                    float x1 = Math.Max(A(p0), Math.Max(A(p1), A(p2)));
                    // It must also be narrower than 0.5 m along the railing.
                    if (x1 - x0 >= 0.5f) continue;
                    postX.Add((A(p0) + A(p1) + A(p2)) / 3f);
                    postU.Add((U(p0) + U(p1) + U(p2)) / 3f);
                }
        }
        postX.Sort();
        var clusters = new List<float>();
        foreach (var x in postX)
            if (clusters.Count == 0 || x - clusters[clusters.Count - 1] > 0.4f) clusters.Add(x);
            else clusters[clusters.Count - 1] = (clusters[clusters.Count - 1] + x) / 2f;
        // At least three posts are needed so that there are at least two gaps and a middle post.
        if (clusters.Count < 3) { why = $"found {clusters.Count} railing posts, need 3"; return null; }
        var gaps = clusters.Zip(clusters.Skip(1), (p, q) => q - p).OrderBy(x => x).ToList();
        // The section length is the median gap. For example, posts at 0, 2, 4.1 and 6 give gaps
        // 1.9, 2 and 2.1, so the pitch is 2.
        float pitch = gaps[gaps.Count / 2];
        // Spacings outside 0.6..8 m are taken as not being a railing.
        if (pitch < 0.6f || pitch > 8f) { why = $"posts {pitch:0.##} m apart"; return null; }
        // the middle pieces
        int iMid = clusters.Count / 2;
        // The section is one pitch wide and centred on the middle post. For example, a post at 10
        // with pitch 2 gives 9..11.
        float rx0 = clusters[iMid] - pitch / 2f, rx1 = clusters[iMid] + pitch / 2f;
        postU.Sort();
        // The median out-distance of the posts marks the railing's line. Pieces within 0.6 m of it
        // are kept.
        float railU = postU[postU.Count / 2];

        var seg = new Segment { Length = pitch, Height = topY - o.TopY };
        foreach (var (mr, md, world, m) in parts)
        {
            var mats = mr.sharedMaterials;
            for (int sm = 0; sm < md.Tris.Count; sm++)
            {
                // When the renderer has fewer materials than submeshes, its first material is
                // used.
                var part = new Segment.Part { Mat = sm < mats.Length ? mats[sm] : mr.sharedMaterial };
                var tris = md.Tris[sm];
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    var p0 = world[a]; var p1 = world[b]; var p2 = world[c];
                    bool top = Math.Max(p0.y, Math.Max(p1.y, p2.y)) > o.TopY + 0.3f;
                    if (!NearRail(p0) || !NearRail(p1) || !NearRail(p2) || !top) continue;
                    // Keep only the part of the piece inside the middle
                    // section along the railing.
                    var poly = new List<(Vector3 P, Vector3 N, Vector2 UV)>
                    {
                        Vt(md, world, m, a), Vt(md, world, m, b), Vt(md, world, m, c)
                    };
                    poly = ClipA(poly, rx0, false, A);
                    poly = ClipA(poly, rx1, true, A);
                    for (int i2 = 1; i2 + 1 < poly.Count; i2++)
                        foreach (var v in new[] { poly[0], poly[i2], poly[i2 + 1] })
                        {
                            part.Tris.Add(part.Pos.Count);
                            // x starts at 0 at the section's start, y is height above the old top,
                            // and z is the offset from the posts' line.
                            part.Pos.Add(new Vector3(A(v.P) - rx0, v.P.y - o.TopY, U(v.P) - railU));
                            part.Nrm.Add(new Vector3(Vector3.Dot(v.N, o.Right), v.N.y, Vector3.Dot(v.N, o.Out)));
                            part.Uv.Add(v.UV);
                        }
                }
                // The first renderer that contributes anything supplies the renderer settings for
                // the copies.
                if (part.Tris.Count > 0) { seg.Parts.Add(part); seg.Source ??= mr; }
            }
        }
        if (seg.Parts.Count == 0) { why = "railing posts found but no railing pieces"; return null; }
        return seg;

        float A(Vector3 w) => Vector3.Dot(w - o.Origin, o.Right);
        float U(Vector3 w) => Vector3.Dot(w - o.Origin, o.Out);
        bool InStrip(Vector3 w)
        {
            float u = U(w), x = A(w);
            return u >= ULo && u <= o.UHi && w.y >= o.TopY - 0.6f && w.y <= o.YHi && x >= a0 && x <= a1;
        }
        bool NearRail(Vector3 w)
        {
            float u = U(w);
            return u >= railU - 0.6f && u <= railU + 0.6f && w.y >= o.TopY - 0.6f && w.y <= o.YHi;
        }
    }

    /// <summary>
    /// Without normals the normal defaults to up, and without UVs the UV defaults to zero.
    /// </summary>
    private static (Vector3 P, Vector3 N, Vector2 UV) Vt(ModelExporter.MeshData d, List<Vector3> world, Matrix4x4 m, int i) =>
        (world[i], d.Nrm == null ? Vector3.up : m.MultiplyVector(d.Nrm[i]).normalized, d.Uv == null ? Vector2.zero : d.Uv[i]);

    private static List<(Vector3 P, Vector3 N, Vector2 UV)> ClipA(List<(Vector3 P, Vector3 N, Vector2 UV)> poly, float edge, bool keepBelow, Func<Vector3, float> along)
    {
        var res = new List<(Vector3, Vector3, Vector2)>();
        for (int i = 0; i < poly.Count; i++)
        {
            var (pa, na, ua) = poly[i]; var (pb, nb, ub) = poly[(i + 1) % poly.Count];
            float da = along(pa) - edge, db = along(pb) - edge;
            bool inA = keepBelow ? da <= 0 : da >= 0;
            bool inB = keepBelow ? db <= 0 : db >= 0;
            if (inA) res.Add((pa, na, ua));
            if (inA != inB)
            {
                float p = da / (da - db);
                res.Add((Vector3.Lerp(pa, pb, p), Vector3.Lerp(na, nb, p).normalized, Vector2.Lerp(ua, ub, p)));
            }
        }
        return res;
    }

    /// <summary>
    /// Lays copies of a section end to end along each line, stretched so
    /// that a whole number of them fills it, and returns how many were
    /// laid.
    /// </summary>
    internal static int Place(Segment seg, Transform parent,
                              IEnumerable<(Vector3 P, Vector3 Q)> lines)
    {
        // All copies sharing a material go into one mesh and one object.
        var bin = new Dictionary<Material, (List<Vector3> P, List<Vector3> N, List<Vector2> U, List<int> T)>();
        int n = 0;
        foreach (var (a, b) in lines)
        {
            var d = b - a;
            var d2 = new Vector3(d.x, 0, d.z);
            float len = d2.magnitude;
            // Lines shorter than 0.3 m horizontally are skipped. This also avoids dividing by a
            // near-zero length.
            if (len < 0.3f) continue;
            var dir = d2 / len;
            // This is the horizontal direction at right angles to the line. The section's z offset
            // is applied along it.
            var side = Vector3.Cross(dir, Vector3.up);
            // The rise per horizontal metre. Copies follow the slope of the line between its ends.
            float climb = d.y / len;
            // The number of sections is the line length over the section length, rounded, and
            // never less than one. For example, len 7.4 with Length 2 gives round(3.7) = 4.
            int k = Math.Max(1, (int)Math.Round(len / seg.Length));
            // The stretch factor that makes k sections fill the line exactly. With the numbers
            // above it is 7.4 / 8 = 0.925.
            float sx = len / (k * seg.Length);
            for (int j = 0; j < k; j++)
            {
                foreach (var part in seg.Parts)
                {
                    if (!bin.TryGetValue(part.Mat, out var acc))
                        bin[part.Mat] = acc = ([], [], [], []);
                    int basePos = acc.P.Count;
                    for (int i = 0; i < part.Pos.Count; i++)
                    {
                        var p = part.Pos[i];
                        // This is the distance along the line, so the height gained from the climb
                        // matches where the point actually sits.
                        float t = (j * seg.Length + p.x) * sx;     // stretched to fill the line
                        acc.P.Add(a + dir * t + side * p.z + Vector3.up * (p.y + climb * t));
                        var nn = part.Nrm[i];
                        // Normals are turned from section axes back into world axes using the
                        // line's frame.
                        acc.N.Add((dir * nn.x + Vector3.up * nn.y + side * nn.z).normalized);
                        acc.U.Add(part.Uv[i]);
                    }
                    // Indices are shifted by the vertex count already in this material's buffer.
                    foreach (var ti in part.Tris) acc.T.Add(basePos + ti);
                }
                n++;
            }
        }
        foreach (var kv in bin)
        {
            var go = new GameObject("GameRailing");
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            var mesh = new Mesh { name = "Pier_GameRailing" };
            if (kv.Value.P.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = ToIl2(kv.Value.P);
            mesh.normals = ToIl2(kv.Value.N);
            var u = ToIl2(kv.Value.U); mesh.uv = u; try { mesh.uv2 = u; mesh.uv3 = u; mesh.uv4 = u; } catch { }
            mesh.triangles = ToIl2(kv.Value.T);
            mesh.RecalculateBounds();
            try { mesh.RecalculateTangents(); } catch { }
            // Listed so that cutting passes never treat the laid copies as railing to open.
            OurMeshes.Add(mesh.Pointer);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = kv.Key;
            if (seg.Source != null) ExteriorLoader.CopyRendererSettings(seg.Source, r);
        }
        return n;
    }

    // ------------------------------------------------------------------

    static Il2CppStructArray<Vector3> ToIl2(List<Vector3> a)
    { var r = new Il2CppStructArray<Vector3>(a.Count); for (int i = 0; i < a.Count; i++) r[i] = a[i]; return r; }
    static Il2CppStructArray<Vector2> ToIl2(List<Vector2> a)
    { var r = new Il2CppStructArray<Vector2>(a.Count); for (int i = 0; i < a.Count; i++) r[i] = a[i]; return r; }
    static Il2CppStructArray<int> ToIl2(int[] a)
    { var r = new Il2CppStructArray<int>(a.Length); for (int i = 0; i < a.Length; i++) r[i] = a[i]; return r; }
    static Il2CppStructArray<int> ToIl2(List<int> a) { var r = new Il2CppStructArray<int>(a.Count); for (int i = 0; i < a.Count; i++) r[i] = a[i]; return r; }
}
