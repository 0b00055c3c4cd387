/*
 * Dresses a post object with a bell rig built at runtime, and supplies the bell's synthesized
 * sound and its output mixer group. Decorate measures the post in its own local space and picks
 * materials from the post and from item prefabs found through Jotunn's PrefabManager. It then
 * stacks child objects: a gear object at the post's top center holds the beam, brace, cap and a
 * box collider, and a swing child holds the hanging parts, whose transform is returned to the
 * caller. Box, Cylinder and BellMesh build the geometry; BellMesh feeds Revolve, while Box and
 * Cylinder share Finish. The clip and the mixer are worked out once and kept in static fields, so
 * every bell shares them.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;

namespace HerdBellMod
{
    /// <summary>
    /// The bell's look and sound. Nothing here ships an asset. The frame reuses the post's own mesh,
    /// or boxes in the post's wood when no such mesh is found. Metal and rope borrow the materials
    /// of vanilla items. The bell is a generated mesh and the note is synthesized at load.
    /// </summary>
    internal static class BellVisuals
    {
        /// <summary>
        /// Null until the first BellClip access; after that every caller gets this same clip.
        /// </summary>
        private static AudioClip s_clip;
        private static AudioMixerGroup s_mixer;
        /// <summary>
        /// The mixer search can end with s_mixer still null, and this flag keeps that null result
        /// from starting a fresh scan on each access.
        /// </summary>
        private static bool s_mixerSearched;

        /// <summary>
        /// Builds the beam, brace and cap on top of the post and hangs the bell, clapper and pull rope
        /// from the beam. Adds a collider around the bell and returns the transform that swings.
        /// </summary>
        internal static Transform Decorate(GameObject post)
        {
            // Bounds are in the post's local space, so top is the height of the highest mesh
            // corner. With no meshes, the fallback box centered at y 1 with height 2 gives top =
            // 2.
            Bounds bounds = LocalBounds(post);
            float top = bounds.max.y;

            // Null when no renderer under the post has a material, and then metal and rope fall
            // back to null as well.
            Material wood = FirstMaterial(post);
            Material metal = ItemMaterial("Bronze", "Copper", "Tin") ?? wood;
            Material rope = ItemMaterial("LeatherScraps", "DeerHide") ?? wood;

            var gear = new GameObject("sylero_bell_gear");
            gear.layer = post.layer;
            gear.transform.SetParent(post.transform, false);
            // With worldPositionStays false this position is relative to the post, so the gear
            // sits on the top face above the horizontal center of the measured bounds.
            gear.transform.localPosition = new Vector3(bounds.center.x, top, bounds.center.z);

            Mesh worn; Material[] wornMaterials;
            if (PostMesh(post, out worn, out wornMaterials))
            {
                // AddMeshPart maps the mesh's longest axis onto X at length 1.0, so the beam
                // centered at x 0.42 spans -0.08 to 0.92. Its underside is at -0.12, where the
                // swing pivot hangs.
                AddMeshPart(gear, "beam", worn, wornMaterials, new Vector3(1.0f, 0.12f, 0.12f),
                    new Vector3(0.42f, -0.06f, 0f), Quaternion.identity);
                AddMeshPart(gear, "brace", worn, wornMaterials, new Vector3(0.55f, 0.08f, 0.08f),
                    new Vector3(0.20f, -0.32f, 0f), Quaternion.Euler(0f, 0f, 45f));
            }
            else
            {
                // The boxes use the same sizes, positions and rotations as the mesh parts, so the
                // layout is identical on both branches.
                AddPart(gear, "beam", Box(new Vector3(1.0f, 0.12f, 0.12f)), wood, new Vector3(0.42f, -0.06f, 0f), Quaternion.identity);
                AddPart(gear, "brace", Box(new Vector3(0.55f, 0.08f, 0.08f)), wood, new Vector3(0.20f, -0.32f, 0f), Quaternion.Euler(0f, 0f, 45f));
            }
            // 0.04 thick and centered at y 0.02, so the cap spans 0 to 0.04 and rests on the post
            // top.
            AddPart(gear, "cap", Box(new Vector3(0.20f, 0.04f, 0.20f)), metal, new Vector3(0f, 0.02f, 0f), Quaternion.identity);

            var swing = new GameObject("sylero_bell_swing"); swing.layer = post.layer;
            swing.transform.SetParent(gear.transform, false);
            // Pivot at x 0.82 under the beam's underside (y -0.12). Rotating this transform swings
            // every child around that point.
            swing.transform.localPosition = new Vector3(0.82f, -0.12f, 0f);
            // Offsets chain downward from the pivot. The hanger spans 0 to -0.10, and the bell
            // (profile height 0 to 0.33, shifted by -0.42) spans -0.42 to -0.09. The clapper spans
            // -0.465 to -0.395 near the mouth, the rope spans -0.455 to -1.205, and the knot spans
            // -1.18 to -1.26.
            AddPart(swing, "hanger", Cylinder(0.018f, 0.10f, 10), metal, new Vector3(0f, -0.05f, 0f), Quaternion.identity);
            AddPart(swing, "bell", BellMesh(), metal, new Vector3(0f, -0.42f, 0f), Quaternion.identity);
            AddPart(swing, "clapper", Cylinder(0.035f, 0.07f, 12), metal, new Vector3(0f, -0.43f, 0f), Quaternion.identity);
            AddPart(swing, "pull_rope", Cylinder(0.012f, 0.75f, 8), rope, new Vector3(0f, -0.83f, 0f), Quaternion.identity);
            AddPart(swing, "pull_knot", Box(new Vector3(0.05f, 0.08f, 0.05f)), rope, new Vector3(0f, -1.22f, 0f), Quaternion.identity);

            // The collider sits on the gear, not the swing, so it stays put while the bell moves.
            // Its center at y -0.38 and height 0.44 cover y -0.60 to -0.16.
            var hit = gear.AddComponent<BoxCollider>();
            hit.center = new Vector3(0.82f, -0.38f, 0f);
            hit.size = new Vector3(0.42f, 0.44f, 0.42f);

            return swing.transform;
        }

        /// <summary>
        /// A bell, generated rather than carried as an asset. An outer profile, the rim and an inner
        /// profile are each revolved around the vertical axis the bell hangs from.
        /// </summary>
        private static Mesh BellMesh()
        {
            // Each point is (radius, height). The body runs from the crown at height 0.33 down and
            // out to the mouth radius 0.185. The rim steps inward at height 0, and the waist
            // climbs the inside to 0.30, leaving a solid crown 0.03 thick.
            Vector2[] body = {
                new Vector2(0.000f, 0.330f), new Vector2(0.050f, 0.330f),
                new Vector2(0.090f, 0.310f), new Vector2(0.110f, 0.270f),
                new Vector2(0.115f, 0.200f), new Vector2(0.125f, 0.120f),
                new Vector2(0.150f, 0.050f), new Vector2(0.185f, 0.000f)
            };
            Vector2[] rim = { new Vector2(0.185f, 0.000f), new Vector2(0.160f, 0.000f) };
            Vector2[] waist = {
                new Vector2(0.160f, 0.000f), new Vector2(0.130f, 0.050f),
                new Vector2(0.105f, 0.120f), new Vector2(0.095f, 0.200f),
                new Vector2(0.090f, 0.260f), new Vector2(0.060f, 0.295f),
                new Vector2(0.000f, 0.300f)
            };
            // With 28 segments each ring has 29 vertices, so the 8 + 2 + 7 profile points give 493
            // vertices. The three profiles do not share vertices, so the rim keeps its own normals
            // instead of being smoothed into the walls.
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            Revolve(body, 28, v, uv, t);
            Revolve(rim, 28, v, uv, t);
            Revolve(waist, 28, v, uv, t);

            var mesh = new Mesh { name = "sylero_bell" };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            var colors = new Color[v.Count];
            for (int i = 0; i < colors.Length; i++) colors[i] = Color.white;
            mesh.colors = colors;
            mesh.SetTriangles(t, 0);
            // Revolve produces no normals, so they are computed here, before RecalculateTangents,
            // which depends on normals and UVs.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            return mesh;
        }

        /// <summary>
        /// Appends one ring of segments + 1 vertices per profile point. The last vertex at angle 2π
        /// repeats the first position so that u runs from 0 to 1 without wrapping. Indexes are
        /// offset by start so that several calls can share the same lists.
        /// </summary>
        private static void Revolve(Vector2[] profile, int segments, List<Vector3> v, List<Vector2> uv, List<int> t)
        {
            int start = v.Count;
            int ring = segments + 1;
            for (int p = 0; p < profile.Length; p++)
            {
                for (int s = 0; s <= segments; s++)
                {
                    float a = (float)s / segments * Mathf.PI * 2f;
                    v.Add(new Vector3(profile[p].x * Mathf.Cos(a), profile[p].y, profile[p].x * Mathf.Sin(a)));
                    // v is the profile index over the last index, so the two-point rim gets v 0
                    // and 1. Max keeps a one-point profile from dividing by zero.
                    uv.Add(new Vector2((float)s / segments, (float)p / Mathf.Max(1, profile.Length - 1)));
                }
            }
            for (int p = 0; p < profile.Length - 1; p++)
                for (int s = 0; s < segments; s++)
                {
                    // a is (point p, segment s) and b is the next profile point at the same angle;
                    // c and d step one segment around. With start 0 and ring 29, p = 0, s = 0
                    // gives a 0, b 29, c 30, d 1. The facing side follows the direction the
                    // profile is traced, so the descending body faces outward, the inward rim
                    // faces down and the ascending waist faces the axis.
                    int a = start + p * ring + s;
                    int b = start + (p + 1) * ring + s;
                    int c = b + 1, d = a + 1;
                    t.Add(a); t.Add(c); t.Add(b);
                    t.Add(a); t.Add(d); t.Add(c);
                }
        }

        /// <summary>
        /// The ringing of the bell: three strikes, each made of six inharmonic partials with
        /// exponential decay, plus a short burst of noise at the front for the clapper.
        /// Peak-normalized and faded out at the end.
        /// </summary>
        internal static AudioClip BellClip
        {
            get
            {
                // The first access synthesizes and stores the clip; later ones return it directly.
                if (s_clip != null) return s_clip;

                const float length = 2.4f;
                // 44100 × 2.4 = 105840 mono samples.
                int n = (int)(44100 * length);
                var data = new float[n];
                // Strikes start at samples 0, 18522 and 37926. Each rings until the end of the
                // buffer and is added in, so later strikes overlap the tails of earlier ones.
                float[] strikes = { 0.000f, 0.420f, 0.860f };
                float[] gains = { 1.0f, 0.8f, 0.9f };
                // Partial p sounds at 640 × ratios[p] Hz (640, 1299.2, 1753.6 …). Its amplitude
                // falls to 1/e after decay[p] seconds, and it starts at phase p radians.
                float[] ratios = { 1.00f, 2.03f, 2.74f, 3.92f, 5.41f, 6.80f };
                float[] amps = { 1.0f, 0.55f, 0.42f, 0.28f, 0.17f, 0.10f };
                float[] decay = { 1.10f, 0.65f, 0.45f, 0.32f, 0.22f, 0.15f };
                const float fundamental = 640f;
                // The fixed seed gives the same clapper noise on every load.
                var rng = new System.Random(7);

                for (int st = 0; st < strikes.Length; st++)
                {
                    int start = (int)(strikes[st] * 44100);
                    for (int i = start; i < n; i++)
                    {
                        float t = (i - start) / 44100f;
                        float s = 0f;
                        for (int p = 0; p < ratios.Length; p++)
                            s += amps[p] * Mathf.Exp(-t / decay[p]) * Mathf.Sin(2f * Mathf.PI * fundamental * ratios[p] * t + p);
                        // Noise lasts the first 4 ms (about 176 samples) of each strike, ramping
                        // linearly from ±0.6 to zero.
                        if (t < 0.004f) s += (float)(rng.NextDouble() * 2.0 - 1.0) * (1f - t / 0.004f) * 0.6f;
                        data[i] += s * gains[st];
                    }
                }
                // Starting the peak at 0.0001 keeps a silent buffer from dividing by zero. The
                // scale then brings the loudest sample to 0.85.
                float peak = 0.0001f;
                for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(data[i]));
                float scale = 0.85f / peak;
                int fade = 4410;
                for (int i = 0; i < n; i++)
                {
                    data[i] *= scale;
                    // The last 4410 samples (0.1 s) ramp linearly toward zero; sample n - 1 is
                    // multiplied by 1/4410.
                    if (i > n - fade) data[i] *= (float)(n - i) / fade;
                }

                // Mono, 44100 Hz, not streamed, with the buffer written from sample 0.
                s_clip = AudioClip.Create("sylero_herd_bell", n, 1, 44100, false);
                s_clip.SetData(data, 0);
                return s_clip;
            }
        }

        /// <summary>
        /// The mixer group of the game's own sfx prefabs, so that the bell follows the player's
        /// settings, with the ambient mixer as fallback. Returns null while the scene is not loaded
        /// or when no mixer can be found.
        /// </summary>
        internal static AudioMixerGroup SfxMixer
        {
            get
            {
                // After one completed search the cached value is returned, even when it is null.
                if (s_mixerSearched) return s_mixer;
                // Before the scene exists this returns without setting the flag, so a later access
                // searches again.
                if (ZNetScene.instance == null) return null;
                // The flag is set before the search, so an exception also ends any further
                // attempts.
                s_mixerSearched = true;
                try
                {
                    foreach (var prefab in ZNetScene.instance.m_prefabs)
                    {
                        // The first prefab in ZNetScene's list whose name starts with "sfx_" and
                        // that has an AudioSource (inactive included) with a mixer group wins.
                        if (prefab == null || !prefab.name.StartsWith("sfx_", StringComparison.Ordinal)) continue;
                        var src = prefab.GetComponentInChildren<AudioSource>(true);
                        if (src != null && src.outputAudioMixerGroup != null) { s_mixer = src.outputAudioMixerGroup; break; }
                    }
                    if (s_mixer == null && AudioMan.instance != null)
                        s_mixer = AudioMan.instance.m_ambientMixer;
                }
                catch (Exception ex) { HerdBellPlugin.Log.LogDebug("Looking up the sound mixer failed: " + ex.Message); }
                return s_mixer;
            }
        }

        // ------------------------------------------------------------------ meshes

        private static Bounds LocalBounds(GameObject root)
        {
            // The eight corners of each mesh's bounds are carried through its world matrix, then
            // into the root's local space, and gathered into one box.
            var toLocal = root.transform.worldToLocalMatrix;
            var filters = root.GetComponentsInChildren<MeshFilter>(true);
            bool any = false;
            Bounds result = new Bounds();
            foreach (var mf in filters)
            {
                if (mf.sharedMesh == null) continue;
                var toRoot = toLocal * mf.transform.localToWorldMatrix;
                var mb = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z; for example, i = 5 gives
                    // (+, -, +).
                    var corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    var p = toRoot.MultiplyPoint3x4(corner);
                    // The first corner seeds a zero-size box, because a default Bounds would also
                    // enclose the origin.
                    if (!any) { result = new Bounds(p, Vector3.zero); any = true; }
                    else result.Encapsulate(p);
                }
            }
            return any ? result : new Bounds(new Vector3(0f, 1f, 0f), new Vector3(0.2f, 2f, 0.2f));
        }

        /// <summary>
        /// Returns the first non-null shared material in GetComponentsInChildren order, inactive
        /// children included, or null.
        /// </summary>
        private static Material FirstMaterial(GameObject root)
        {
            foreach (var r in root.GetComponentsInChildren<MeshRenderer>(true))
                if (r.sharedMaterial != null) return r.sharedMaterial;
            return null;
        }

        private static Material ItemMaterial(params string[] names)
        {
            foreach (var name in names)
            {
                GameObject prefab = null;
                // A lookup that throws counts the same as a missing prefab, and the next name is
                // tried. When no name resolves the method returns null, and Decorate falls back to
                // the wood material.
                try { prefab = PrefabManager.Instance.GetPrefab(name); } catch { }
                if (prefab == null) continue;
                foreach (var r in prefab.GetComponentsInChildren<MeshRenderer>(true))
                    if (r.sharedMaterial != null) return r.sharedMaterial;
            }
            return null;
        }

        /// <summary>
        /// The post's own mesh, leaving out worn, broken, LOD and generated parts, with a preference
        /// for a "new" variant.
        /// </summary>
        private static bool PostMesh(GameObject post, out Mesh mesh, out Material[] materials)
        {
            mesh = null; materials = null;
            foreach (var r in post.GetComponentsInChildren<MeshRenderer>(true))
            {
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || r.sharedMaterial == null) continue;
                string path = PathOf(r.transform, post.transform).ToLowerInvariant();
                // Parts whose path holds "sylero_" are skipped, and that includes the gear this
                // class adds, so the frame is never copied from its own parts.
                if (path.Contains("worn") || path.Contains("broken") || path.Contains("sylero_")
                    || path.Contains("lod1") || path.Contains("lod2")) continue;
                // The first eligible renderer is kept as a fallback; one whose path contains "new"
                // replaces it and ends the loop. Parts "post" then "post_new" give "post_new".
                bool isNew = path.Contains("new");
                if (mesh == null || isNew)
                {
                    // The whole sharedMaterials array is kept so that each submesh of the copied
                    // mesh keeps its own material.
                    mesh = mf.sharedMesh; materials = r.sharedMaterials;
                }
                if (isNew) break;
            }
            return mesh != null;
        }

        /// <summary>
        /// Joins names with "/" from t upward, stopping below root; the root's own name is never
        /// included.
        /// </summary>
        private static string PathOf(Transform t, Transform root)
        {
            string path = t.name;
            for (var p = t.parent; p != null && p != root; p = p.parent) path = p.name + "/" + path;
            return path;
        }

        private static void AddMeshPart(GameObject parent, string name, Mesh mesh, Material[] materials,
            Vector3 size, Vector3 position, Quaternion rotation)
        {
            var go = new GameObject(name);
            go.layer = parent.layer;
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = position;
            go.transform.localRotation = rotation;

            // Turn the mesh so that its longest axis lies along X, scale it to the requested size
            // and center it on the part's origin.
            var b = mesh.bounds;
            // The 0.001 floor keeps flat meshes from dividing by zero.
            float bx = Mathf.Max(b.size.x, 0.001f), by = Mathf.Max(b.size.y, 0.001f), bz = Mathf.Max(b.size.z, 0.001f);
            Quaternion axes;
            Vector3 scale;
            // Example: a post mesh of 0.2 × 2 × 0.2 with the beam size (1, 0.12, 0.12) takes the
            // middle branch. The -90° turn about Z carries mesh +Y onto +X, and the scale is (0.6,
            // 0.5, 0.6), so the 2-long axis becomes 1.0.
            if (bx >= by && bx >= bz) { axes = Quaternion.identity; scale = new Vector3(size.x / bx, size.y / by, size.z / bz); }
            else if (by >= bz) { axes = Quaternion.Euler(0f, 0f, -90f); scale = new Vector3(size.y / bx, size.x / by, size.z / bz); }
            else { axes = Quaternion.Euler(0f, 90f, 0f); scale = new Vector3(size.z / bx, size.y / by, size.x / bz); }

            var inner = new GameObject("mesh"); inner.layer = parent.layer;
            inner.transform.SetParent(go.transform, false);
            inner.transform.localRotation = axes;
            inner.transform.localScale = scale;
            // A child point maps to rotation × (scale × point) + position, so this offset puts the
            // scaled, turned mesh center exactly at the part's origin.
            inner.transform.localPosition = -(axes * Vector3.Scale(b.center, scale));

            var mf = inner.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = inner.AddComponent<MeshRenderer>();
            mr.sharedMaterials = materials;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;
        }

        /// <summary>
        /// Unlike AddMeshPart, the mesh is used at its built size with one material and no
        /// intermediate child.
        /// </summary>
        private static void AddPart(GameObject parent, string name, Mesh mesh, Material material,
            Vector3 position, Quaternion rotation)
        {
            var go = new GameObject(name);
            go.layer = parent.layer;
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = position;
            go.transform.localRotation = rotation;
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;
        }

        /// <summary>
        /// Callers supply normals, so only bounds and tangents are recalculated; the normals must
        /// be set first for the tangents.
        /// </summary>
        private static Mesh Finish(string name, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> tris)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            var colors = new Color[v.Count];
            for (int i = 0; i < colors.Length; i++) colors[i] = Color.white;
            mesh.colors = colors;
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            return mesh;
        }

        /// <summary>A cylinder along the local Y axis, with both caps.</summary>
        internal static Mesh Cylinder(float radius, float height, int segments)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            float half = height * 0.5f;
            // Each angle adds a bottom vertex (index 2i) and a top vertex (2i + 1). The extra pair
            // at i = segments closes the seam for UVs.
            for (int i = 0; i <= segments; i++)
            {
                float a = (float)i / segments * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                v.Add(dir * radius + Vector3.down * half); n.Add(dir); uv.Add(new Vector2((float)i / segments, 0f));
                v.Add(dir * radius + Vector3.up * half); n.Add(dir); uv.Add(new Vector2((float)i / segments, 1f));
            }
            for (int i = 0; i < segments; i++)
            {
                // One quad per segment between vertex pairs i and i + 1.
                int b = i * 2;
                t.Add(b); t.Add(b + 1); t.Add(b + 2);
                t.Add(b + 2); t.Add(b + 1); t.Add(b + 3);
            }
            for (int cap = 0; cap < 2; cap++)
            {
                var dir = cap == 0 ? Vector3.down : Vector3.up;
                // The caps get their own vertices with axial normals, so the edge between cap and
                // side stays hard.
                int center = v.Count;
                v.Add(dir * half); n.Add(dir); uv.Add(new Vector2(0.5f, 0.5f));
                for (int i = 0; i <= segments; i++)
                {
                    float a = (float)i / segments * Mathf.PI * 2f;
                    var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    v.Add(d * radius + dir * half); n.Add(dir); uv.Add(new Vector2(0.5f + d.x * 0.5f, 0.5f + d.z * 0.5f));
                }
                for (int i = 0; i < segments; i++)
                {
                    // The two caps use opposite winding so that each faces away from the cylinder.
                    if (cap == 0) { t.Add(center); t.Add(center + 1 + i); t.Add(center + 2 + i); }
                    else { t.Add(center); t.Add(center + 2 + i); t.Add(center + 1 + i); }
                }
            }
            return Finish("sylero_cylinder", v, n, uv, t);
        }

        /// <summary>A box centered on the local origin.</summary>
        internal static Mesh Box(Vector3 size)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            Vector3 half = size * 0.5f;
            var faces = new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (var f in faces)
            {
                // Top and bottom faces take forward as u, because up would be parallel to them and
                // make the cross product zero.
                Vector3 u = (f.y != 0f) ? Vector3.forward : Vector3.up;
                Vector3 w = Vector3.Cross(f, u);
                int i0 = v.Count;
                Vector3 center = Vector3.Scale(f, half);
                Vector3 du = Vector3.Scale(u, half), dw = Vector3.Scale(w, half);
                // Four corners around the face center; for example, f = right with size 1 gives
                // center (0.5, 0, 0). Each face has its own vertices, giving 24 vertices with flat
                // normals and 36 indexes.
                v.Add(center - du - dw); v.Add(center - du + dw); v.Add(center + du + dw); v.Add(center + du - dw);
                for (int i = 0; i < 4; i++) n.Add(f);
                uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(1f, 0f)); uv.Add(new Vector2(1f, 1f)); uv.Add(new Vector2(0f, 1f));
                t.Add(i0); t.Add(i0 + 2); t.Add(i0 + 1);
                t.Add(i0); t.Add(i0 + 3); t.Add(i0 + 2);
            }
            return Finish("sylero_box", v, n, uv, t);
        }
    }
}
