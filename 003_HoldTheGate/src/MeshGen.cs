/*
 * Builds the procedural meshes that skill effects, shields, side rings and weapon parts use, and
 * the objects that show them. Every Fx shape is vertex-coloured and sized to a unit radius (or a
 * unit length along its axis), so callers size it by scale alone. Flat shapes lie in the x/z
 * plane facing up; upright ones stand on y = 0. Meshes are shared: callers that tint per instance
 * copy them first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HoldTheGate
{
    public static class MeshGen
    {
        /// <summary>Collects vertices, colours and triangles for one mesh.</summary>
        private sealed class Builder
        {
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Color> C = new List<Color>();
            public readonly List<Vector2> U = new List<Vector2>();
            public readonly List<int> T = new List<int>();

            public int Add(Vector3 p, Color c, Vector2 uv) { V.Add(p); C.Add(c); U.Add(uv); return V.Count - 1; }

            // Both windings, so flat effects show from above and below.
            public void Tri(int a, int b, int c) { T.Add(a); T.Add(b); T.Add(c); T.Add(a); T.Add(c); T.Add(b); }

            public void Quad(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }

            public Mesh Build(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(V);
                m.SetColors(C);
                m.SetUVs(0, U);
                m.SetTriangles(T, 0);
                m.RecalculateNormals();
                m.RecalculateBounds();
                return m;
            }
        }

        private static readonly Dictionary<string, Mesh> Cache = new Dictionary<string, Mesh>();

        private static Mesh Cached(string key, System.Func<Mesh> make)
        {
            if (!Cache.TryGetValue(key, out var m) || m == null) Cache[key] = m = make();
            return m;
        }

        private static Color Clear(Color c) => new Color(c.r, c.g, c.b, 0f);

        private static Vector3 Flat(float degrees, float r) =>
            new Vector3(Mathf.Sin(degrees * Mathf.Deg2Rad) * r, 0f, Mathf.Cos(degrees * Mathf.Deg2Rad) * r);

        /// <summary>A band between two radii over an arc centred on +z; the alpha of each edge is given.</summary>
        private static void Band(Builder b, int segments, float degrees, float inner, float outer, Color c, float innerA, float outerA)
        {
            int first = b.V.Count;
            for (int i = 0; i <= segments; i++)
            {
                float a = -degrees / 2f + degrees * i / segments;
                float u = (float)i / segments;
                b.Add(Flat(a, inner), new Color(c.r, c.g, c.b, c.a * innerA), new Vector2(u, 0f));
                b.Add(Flat(a, outer), new Color(c.r, c.g, c.b, c.a * outerA), new Vector2(u, 1f));
            }
            for (int i = 0; i < segments; i++)
            {
                int k = first + i * 2;
                b.Quad(k, k + 1, k + 3, k + 2);
            }
        }

        /// <summary>Triangles from the centre out to an arc of the given radius around +z.</summary>
        private static void Fan(Builder b, int segments, float degrees, float r, Color centre, Color rim)
        {
            int mid = b.Add(Vector3.zero, centre, new Vector2(0.5f, 0f));
            int first = b.V.Count;
            for (int i = 0; i <= segments; i++) b.Add(Flat(-degrees / 2f + degrees * i / segments, r), rim, new Vector2((float)i / segments, 1f));
            for (int i = 0; i < segments; i++) b.Tri(mid, first + i, first + i + 1);
        }

        /// <summary>A square of side 2 on the ground.</summary>
        public static Mesh FlatQuad(Color c) => Cached("quad" + c, () =>
        {
            var b = new Builder();
            b.Quad(b.Add(new Vector3(-1f, 0f, -1f), c, new Vector2(0f, 0f)), b.Add(new Vector3(-1f, 0f, 1f), c, new Vector2(0f, 1f)),
                b.Add(new Vector3(1f, 0f, 1f), c, new Vector2(1f, 1f)), b.Add(new Vector3(1f, 0f, -1f), c, new Vector2(1f, 0f)));
            return b.Build("FlatQuad");
        });

        /// <summary>A disc solid out to <paramref name="solid"/> of its radius, fading to clear at the rim.</summary>
        public static Mesh FxDisc(Color c, float solid) => Cached("disc" + c + solid, () =>
        {
            var b = new Builder();
            Fan(b, 32, 360f, solid, c, c);
            Band(b, 32, 360f, solid, 1f, c, 1f, 0f);
            return b.Build("FxDisc");
        });

        /// <summary>A ring from <paramref name="inner"/> to the unit radius; few segments make a polygon (6 a hexagon).</summary>
        public static Mesh FxRing(int segments, float inner, Color c) => Cached("ring" + segments + inner + c, () =>
        {
            var b = new Builder();
            Band(b, Mathf.Max(3, segments), 360f, inner, 1f, c, 1f, 1f);
            return b.Build("FxRing");
        });

        /// <summary>A wedge of the given angle around +z, fading toward its rim.</summary>
        public static Mesh FxSector(float degrees, Color c) => Cached("sector" + degrees + c, () =>
        {
            var b = new Builder();
            Fan(b, 12, degrees, 1f, c, Clear(c));
            return b.Build("FxSector");
        });

        /// <summary>An arc of the given angle around +z that thins to points at its ends.</summary>
        public static Mesh FxCrescent(float degrees, Color c) => Cached("crescent" + degrees + c, () =>
        {
            var b = new Builder();
            const int n = 16;
            int first = b.V.Count;
            for (int i = 0; i <= n; i++)
            {
                float u = (float)i / n;
                float a = -degrees / 2f + degrees * u;
                float w = Mathf.Sin(u * Mathf.PI) * 0.35f;
                b.Add(Flat(a, 1f - w), c, new Vector2(u, 0f));
                b.Add(Flat(a, 1f), c, new Vector2(u, 1f));
            }
            for (int i = 0; i < n; i++) { int k = first + i * 2; b.Quad(k, k + 1, k + 3, k + 2); }
            return b.Build("FxCrescent");
        });

        /// <summary>A flat arrowhead pointing along +z.</summary>
        public static Mesh FxChevron(Color c) => Cached("chevron" + c, () =>
        {
            var b = new Builder();
            int tip = b.Add(new Vector3(0f, 0f, 1f), c, new Vector2(0.5f, 1f));
            int notch = b.Add(new Vector3(0f, 0f, 0.3f), c, new Vector2(0.5f, 0.5f));
            int left = b.Add(new Vector3(-1f, 0f, -0.2f), c, new Vector2(0f, 0f));
            int right = b.Add(new Vector3(1f, 0f, -0.2f), c, new Vector2(1f, 0f));
            b.Tri(tip, notch, left);
            b.Tri(tip, right, notch);
            return b.Build("FxChevron");
        });

        /// <summary>A flat strip from z 0 to 1, 1 wide, clear at both ends.</summary>
        public static Mesh FxStrip(Color c) => Cached("strip" + c, () =>
        {
            var b = new Builder();
            const int n = 8;
            for (int i = 0; i <= n; i++)
            {
                float z = (float)i / n;
                var k = new Color(c.r, c.g, c.b, c.a * Mathf.Sin(z * Mathf.PI));
                b.Add(new Vector3(-0.5f, 0f, z), k, new Vector2(0f, z));
                b.Add(new Vector3(0.5f, 0f, z), k, new Vector2(1f, z));
            }
            for (int i = 0; i < n; i++) b.Quad(i * 2, i * 2 + 1, i * 2 + 3, i * 2 + 2);
            return b.Build("FxStrip");
        });

        /// <summary>Arms curling out from <paramref name="inner"/> of the radius to the rim, each shading from a to b.</summary>
        public static Mesh FxSpiral(int arms, float inner, Color a, Color c) => Cached("spiral" + arms + inner + a + c, () =>
        {
            var b = new Builder();
            const int n = 16;
            for (int arm = 0; arm < arms; arm++)
            {
                int first = b.V.Count;
                for (int i = 0; i <= n; i++)
                {
                    float u = (float)i / n;
                    float deg = 360f * arm / arms + 240f * u;
                    float r = Mathf.Lerp(inner * 0.2f, 1f, u);
                    var k = Color.Lerp(a, c, u);
                    b.Add(Flat(deg, r * (1f - 0.12f * (1f - inner))), k, new Vector2(u, 0f));
                    b.Add(Flat(deg + 12f, r), k, new Vector2(u, 1f));
                }
                for (int i = 0; i < n; i++) { int k = first + i * 2; b.Quad(k, k + 1, k + 3, k + 2); }
            }
            return b.Build("FxSpiral");
        });

        /// <summary>Two upright quads crossed on the y axis, 1 tall and 1 wide.</summary>
        public static Mesh FxCross(Color c) => Cached("cross" + c, () =>
        {
            var b = new Builder();
            for (int s = 0; s < 2; s++)
            {
                var side = s == 0 ? new Vector3(0.5f, 0f, 0f) : new Vector3(0f, 0f, 0.5f);
                b.Quad(b.Add(-side, c, new Vector2(0f, 0f)), b.Add(-side + Vector3.up, Clear(c), new Vector2(0f, 1f)),
                    b.Add(side + Vector3.up, Clear(c), new Vector2(1f, 1f)), b.Add(side, c, new Vector2(1f, 0f)));
            }
            return b.Build("FxCross");
        });

        /// <summary>A crossed pair of diamonds along +z: a dart from 0 to 1, widest a quarter of the way.</summary>
        public static Mesh FxDart(Color c) => Cached("dart" + c, () =>
        {
            var b = new Builder();
            for (int s = 0; s < 2; s++)
            {
                var side = s == 0 ? new Vector3(0.15f, 0f, 0.25f) : new Vector3(0f, 0.15f, 0.25f);
                var other = new Vector3(-side.x, -side.y, side.z);
                b.Quad(b.Add(Vector3.zero, Clear(c), new Vector2(0.5f, 0f)), b.Add(side, c, new Vector2(0f, 0.25f)),
                    b.Add(new Vector3(0f, 0f, 1f), c, new Vector2(0.5f, 1f)), b.Add(other, c, new Vector2(1f, 0.25f)));
            }
            return b.Build("FxDart");
        });

        /// <summary>A four-sided spike from y 0 to 1, shading from the base colour to the tip's.</summary>
        public static Mesh FxSpike(Color baseColour, Color tipColour) => Cached("spike" + baseColour + tipColour, () =>
        {
            var b = new Builder();
            int tip = b.Add(Vector3.up, tipColour, new Vector2(0.5f, 1f));
            int first = b.V.Count;
            for (int i = 0; i <= 4; i++) b.Add(Flat(90f * i, 0.25f), baseColour, new Vector2(i / 4f, 0f));
            for (int i = 0; i < 4; i++) b.Tri(tip, first + i, first + i + 1);
            return b.Build("FxSpike");
        });

        /// <summary>An upright band curled along +z, its foot in one colour and its crest in the other.</summary>
        public static Mesh FxWave(Color foot, Color crest) => Cached("wave" + foot + crest, () =>
        {
            var b = new Builder();
            const int n = 12;
            for (int i = 0; i <= n; i++)
            {
                float u = (float)i / n;
                float x = u * 2f - 1f;
                b.Add(new Vector3(x, 0f, 0f), foot, new Vector2(u, 0f));
                b.Add(new Vector3(x, 1f, 0.3f * Mathf.Cos(x * Mathf.PI / 2f)), crest, new Vector2(u, 1f));
            }
            for (int i = 0; i < n; i++) b.Quad(i * 2, i * 2 + 1, i * 2 + 3, i * 2 + 2);
            return b.Build("FxWave");
        });

        /// <summary>A low-poly sphere of unit radius, clear toward its silhouette.</summary>
        public static Mesh FxBall(Color c) => Cached("ball" + c, () => Sphere("FxBall", c, 180f));

        /// <summary>The upper half of a unit sphere, for shields.</summary>
        public static Mesh FxDome(Color c) => Cached("dome" + c, () => Sphere("FxDome", c, 90f));

        private static Mesh Sphere(string name, Color c, float fromTop)
        {
            var b = new Builder();
            const int rings = 8, seg = 16;
            for (int r = 0; r <= rings; r++)
            {
                float polar = fromTop * r / rings * Mathf.Deg2Rad;
                for (int s = 0; s <= seg; s++)
                {
                    float az = 360f * s / seg * Mathf.Deg2Rad;
                    var p = new Vector3(Mathf.Sin(polar) * Mathf.Cos(az), Mathf.Cos(polar), Mathf.Sin(polar) * Mathf.Sin(az));
                    b.Add(p, c, new Vector2((float)s / seg, (float)r / rings));
                }
            }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < seg; s++)
                {
                    int k = r * (seg + 1) + s;
                    b.Quad(k, k + seg + 1, k + seg + 2, k + 1);
                }
            return b.Build(name);
        }

        /// <summary>
        /// A lightning bolt from y 0 to 1 as crossed zigzag ribbons; the shape (0 to 5) picks one
        /// of six fixed zigzags.
        /// </summary>
        public static Mesh FxBolt(int shape, Color c) => Cached("bolt" + shape + c, () => Bolt(new System.Random(1000 + ((shape % 6) + 6) % 6), c, 0.08f));

        /// <summary>A bolt whose kinks follow the seed, with the given ribbon width.</summary>
        public static Mesh FxBoltKinked(int seed, Color c, float width) => Cached("kinked" + seed + c + width, () => Bolt(new System.Random(seed), c, width));

        private static Mesh Bolt(System.Random rng, Color c, float width)
        {
            const int n = 7;
            var pts = new Vector3[n + 1];
            for (int i = 0; i <= n; i++)
            {
                float off = i == 0 || i == n ? 0f : (float)rng.NextDouble() * 0.3f - 0.15f;
                float off2 = i == 0 || i == n ? 0f : (float)rng.NextDouble() * 0.3f - 0.15f;
                pts[i] = new Vector3(off, (float)i / n, off2);
            }
            var b = new Builder();
            for (int s = 0; s < 2; s++)
            {
                var side = s == 0 ? new Vector3(width / 2f, 0f, 0f) : new Vector3(0f, 0f, width / 2f);
                int first = b.V.Count;
                for (int i = 0; i <= n; i++)
                {
                    b.Add(pts[i] - side, c, new Vector2(0f, (float)i / n));
                    b.Add(pts[i] + side, c, new Vector2(1f, (float)i / n));
                }
                for (int i = 0; i < n; i++) { int k = first + i * 2; b.Quad(k, k + 1, k + 3, k + 2); }
            }
            return b.Build("FxBolt");
        }

        /// <summary>A cone of radius 0.5 from y -1 to its tip at y 1, like Unity's cylinder in size.</summary>
        public static Mesh Cone(int segments) => Cached("cone" + segments, () =>
        {
            var b = new Builder();
            int tip = b.Add(Vector3.up, Color.white, new Vector2(0.5f, 1f));
            int centre = b.Add(Vector3.down, Color.white, new Vector2(0.5f, 0f));
            int first = b.V.Count;
            for (int i = 0; i <= segments; i++) b.Add(Flat(360f * i / segments, 0.5f) + Vector3.down, Color.white, new Vector2((float)i / segments, 0f));
            for (int i = 0; i < segments; i++) { b.Tri(tip, first + i, first + i + 1); b.Tri(centre, first + i + 1, first + i); }
            return b.Build("Cone");
        });

        /// <summary>A child object showing the mesh with the material, at a local position, scale and rotation.</summary>
        public static GameObject Shape(string name, Mesh mesh, Material mat, Transform parent, Vector3 pos, Vector3 scale, Quaternion? rot = null)
        {
            var go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            Place(go, parent, pos, scale, rot);
            return go;
        }

        /// <summary>A Unity primitive without its collider, placed like Shape.</summary>
        public static GameObject Prim(PrimitiveType type, string name, Material mat, Transform parent, Vector3 pos, Vector3 scale)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            var col = go.GetComponent<Collider>();
            if (col != null) Object.Destroy(col);
            go.GetComponent<Renderer>().sharedMaterial = mat;
            Place(go, parent, pos, scale, null);
            return go;
        }

        private static void Place(GameObject go, Transform parent, Vector3 pos, Vector3 scale, Quaternion? rot)
        {
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot ?? Quaternion.identity;
            go.transform.localScale = scale;
        }
    }
}
