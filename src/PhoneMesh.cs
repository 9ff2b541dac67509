/*
 * Generates the phone's meshes in code: a rounded slab for the body and camera bump, a flat quad
 * for the screen and a shallow disc for lenses and LED. RoundedSlab traces a rounded-rectangle
 * outline, fans each cap out from a centre vertex and joins two copies of the outline with side
 * quads. Each shape feeds vertices, normals and UVs through the private Builder. Builder's Tri
 * picks the winding from a facing direction, so the corner order used at call sites does not
 * matter.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CompanyPhone
{
    // Outer dimensions in metres.
    internal static class PhoneMesh
    {
        internal const float Width = 0.085f;
        internal const float Height = 0.175f;
        internal const float Depth = 0.011f;
        internal const float Corner = 0.013f;

        // Screen inset from the outer edge.
        internal const float ScreenInsetX = 0.0045f;
        /// <summary>
        /// Each inset applies on both sides, so the screen quad comes out 0.085 - 2 × 0.0045 =
        /// 0.076 m wide by 0.175 - 2 × 0.0085 = 0.158 m tall.
        /// </summary>
        internal const float ScreenInsetY = 0.0085f;

        // Counter-clockwise outline of a rounded rectangle, starting at the
        // top-right corner. Caller decides which way to wind the triangles.
        private static List<Vector2> Outline(float w, float h, float r, int seg)
        {
            var o = new List<Vector2>();
            float x = w / 2 - r, y = h / 2 - r;
            var center = new[]
            {
                new Vector2(x, y), new Vector2(-x, y),
                new Vector2(-x, -y), new Vector2(x, -y),
            };
            // Each corner adds seg + 1 points, sweeping 90° from c × 90° around an arc centre
            // inset r from both edges. Corner 0 runs 0°–90° at top-right, and the default seg of 6
            // gives 28 points. Each arc ends and the next starts on a different centre, and the
            // gap between them is a straight edge.
            for (int c = 0; c < 4; c++)
            {
                float a0 = c * 90f;
                for (int s = 0; s <= seg; s++)
                {
                    float a = (a0 + 90f * s / seg) * Mathf.Deg2Rad;
                    o.Add(center[c] + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r);
                }
            }
            return o;
        }

        internal static Mesh RoundedSlab(string name, float w, float h, float d, float r, int seg = 6)
        {
            var b = new Builder();
            List<Vector2> o = Outline(w, h, r, seg);
            int n = o.Count;
            float front = d / 2, back = -d / 2;

            // Caps are drawn as fans around their own centre vertex.
            foreach (float z in new[] { front, back })
            {
                var capNormal = z > 0 ? Vector3.forward : Vector3.back;
                int ci = b.Add(new Vector3(0, 0, z), capNormal, new Vector2(0.5f, 0.5f));
                int ring = b.V.Count;
                foreach (Vector2 p in o)
                    b.Add(new Vector3(p.x, p.y, z), capNormal, new Vector2(p.x / w + 0.5f, p.y / h + 0.5f));
                // The modulo makes the last fan triangle close back onto outline point 0.
                for (int i = 0; i < n; i++)
                    b.Tri(ci, ring + i, ring + (i + 1) % n, capNormal);
            }

            // Sides, one quad per outline segment.
            int fk = b.V.Count;
            // The sides reuse the outline as separate vertices, so they keep their own normals and
            // the rim shades as a hard edge. Each side normal is tilted 0.35 toward the face it
            // borders, which softens that edge.
            for (int i = 0; i < n; i++)
            {
                Vector2 p = o[i];
                Vector3 rn = RadialNormal(o, i);
                b.Add(new Vector3(p.x, p.y, front), (rn + Vector3.forward * 0.35f).normalized, new Vector2((float)i / n, 1f));
            }
            int bk = b.V.Count;
            for (int i = 0; i < n; i++)
            {
                Vector2 p = o[i];
                Vector3 rn = RadialNormal(o, i);
                b.Add(new Vector3(p.x, p.y, back), (rn + Vector3.back * 0.35f).normalized, new Vector2((float)i / n, 0f));
            }
            // Segment i→j becomes two triangles between front ring fk and back ring bk; j wraps to
            // 0 to close the loop.
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                Vector3 rn = RadialNormal(o, i);
                b.Tri(fk + i, bk + i, bk + j, rn);
                b.Tri(fk + i, bk + j, fk + j, rn);
            }
            return b.Build(name);
        }

        // Outward direction at an outline vertex, from its two neighbours.
        private static Vector3 RadialNormal(List<Vector2> outline, int i)
        {
            int n = outline.Count;
            // (t.y, -t.x) is perpendicular to the tangent running from neighbour to neighbour. The
            // dot test flips it if it points toward the origin, which makes it point outward for
            // an outline centred there.
            Vector2 a = outline[(i - 1 + n) % n], b = outline[(i + 1) % n];
            Vector2 t = (b - a).normalized;
            Vector2 r = new Vector2(t.y, -t.x);
            if (Vector2.Dot(r, outline[i]) < 0) r = -r;
            return new Vector3(r.x, r.y, 0);
        }

        internal static Mesh Quad(string name, float w, float h)
        {
            var b = new Builder();
            int a = b.Add(new Vector3(-w / 2, -h / 2, 0), Vector3.forward, new Vector2(0, 0));
            int c = b.Add(new Vector3(w / 2, -h / 2, 0), Vector3.forward, new Vector2(1, 0));
            int d = b.Add(new Vector3(w / 2, h / 2, 0), Vector3.forward, new Vector2(1, 1));
            int e = b.Add(new Vector3(-w / 2, h / 2, 0), Vector3.forward, new Vector2(0, 1));
            b.Tri(a, c, d, Vector3.forward);
            b.Tri(a, d, e, Vector3.forward);
            return b.Build(name);
        }

        // Disc facing -z, for the lenses and the LED.
        internal static Mesh Disc(string name, float radius, float thickness, int seg = 20)
        {
            var b = new Builder();
            // Only the -z end is capped; the face at z = 0 is left open.
            int top = b.Add(new Vector3(0, 0, -thickness), Vector3.back, new Vector2(0.5f, 0.5f));
            int ring = b.V.Count;
            for (int i = 0; i < seg; i++)
            {
                float a = i * Mathf.PI * 2 / seg;
                b.Add(new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, -thickness), Vector3.back,
                      new Vector2(Mathf.Cos(a) * 0.5f + 0.5f, Mathf.Sin(a) * 0.5f + 0.5f));
            }
            for (int i = 0; i < seg; i++)
                b.Tri(top, ring + i, ring + (i + 1) % seg, Vector3.back);

            // Side vertices come in pairs per angle: the rim at -thickness sits at index i × 2 and
            // the base at z = 0 at i × 2 + 1. Each has a radial normal.
            int sk = b.V.Count;
            for (int i = 0; i < seg; i++)
            {
                float a = i * Mathf.PI * 2 / seg;
                var n = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
                b.Add(n * radius + new Vector3(0, 0, -thickness), n, new Vector2((float)i / seg, 1));
                b.Add(n * radius, n, new Vector2((float)i / seg, 0));
            }
            for (int i = 0; i < seg; i++)
            {
                int j = (i + 1) % seg;
                Vector3 n = new Vector3(Mathf.Cos((i + 0.5f) * Mathf.PI * 2 / seg),
                                        Mathf.Sin((i + 0.5f) * Mathf.PI * 2 / seg), 0);
                b.Tri(sk + i * 2, sk + i * 2 + 1, sk + j * 2 + 1, n);
                b.Tri(sk + i * 2, sk + j * 2 + 1, sk + j * 2, n);
            }
            return b.Build(name);
        }

        private class Builder
        {
            internal readonly List<Vector3> V = new List<Vector3>();
            internal readonly List<Vector3> Nrm = new List<Vector3>();
            internal readonly List<Vector2> UV = new List<Vector2>();
            internal readonly List<int> T = new List<int>();

            internal int Add(Vector3 p, Vector3 n, Vector2 uv)
            {
                V.Add(p); Nrm.Add(n); UV.Add(uv);
                return V.Count - 1;
            }

            // Always front-facing, regardless of the order the caller wound it.
            internal void Tri(int a, int b, int c, Vector3 facing)
            {
                // Keeps a, b, c when the cross product of the two edges points along facing or is
                // zero, and otherwise swaps b and c.
                if (Vector3.Dot(Vector3.Cross(V[b] - V[a], V[c] - V[a]), facing) >= 0)
                { T.Add(a); T.Add(b); T.Add(c); }
                else
                { T.Add(a); T.Add(c); T.Add(b); }
            }

            internal Mesh Build(string name)
            {
                var m = new Mesh { name = name };
                // RecalculateTangents derives tangents from the normals and UVs set just before
                // it. DontUnloadUnusedAsset stops Resources.UnloadUnusedAssets from freeing meshes
                // that are held only in static fields.
                m.SetVertices(V); m.SetNormals(Nrm); m.SetUVs(0, UV); m.SetTriangles(T, 0);
                m.RecalculateBounds(); m.RecalculateTangents();
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return m;
            }
        }
    }
}
