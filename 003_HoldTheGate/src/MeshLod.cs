/*
 * Builds a lighter skinned mesh by snapping vertices to a grid keyed by cell, dominant bone and UV
 * cell, then merging each cell's vertices into one. A bisection over cell size runs Cluster
 * repeatedly with a shared dictionary until the cluster count fits the target. A last Cluster pass
 * assigns each vertex to a cluster. Triangles are then remapped onto the clusters, and those that
 * collapse or repeat are dropped.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HoldTheGate
{
  // Consolidation for a skinned mesh by spatial clustering: hash each vert into
  // a pos-cell/dominant-bone/UV-cell key, average each cluster's position, and
  // rebuild the triangles on the clusters, dropping collapsed and duplicate
  // faces. Keying by bone keeps differently skinned parts apart. Meshes that are
  // unreadable, already light, multi-submesh or unweighted pass through untouched.
  public static class MeshLod
  {
    /// <summary>
    /// UVs are split into 24 cells per unit on each axis, so vertices whose UVs differ by more than
    /// 1/24 usually stay apart.
    /// </summary>
    const int UvCells = 24;

    struct Key : System.IEquatable<Key>
    {
      public int X, Y, Z, Bone, U, V;

      public bool Equals(Key o) { return X == o.X && Y == o.Y && Z == o.Z && Bone == o.Bone && U == o.U && V == o.V; }
      public override bool Equals(object o) { return o is Key k && Equals(k); }

      /// <summary>
      /// The multiplications wrap on overflow in the default unchecked context; collisions only
      /// slow lookups, since Equals still compares all six fields.
      /// </summary>
      public override int GetHashCode()
      {
        return (((X * 73856093) ^ (Y * 19349663) ^ (Z * 83492791)) * 31 + Bone) * 31 + U * 7 + V;
      }
    }

    // Consolidated copy of src with roughly <= targetVerts vertices. The original
    // is untouched: the output carries over positions, normals, UVs, bone
    // weights and bind poses.
    public static Mesh Decimate(Mesh src, int targetVerts)
    {
      // These cases return src itself rather than a copy.
      if (src == null || !src.isReadable || src.vertexCount <= targetVerts || src.subMeshCount != 1) return src;

      var verts = src.vertices;
      var normals = src.normals;
      var uvs = src.uv;
      var weights = src.boneWeights;
      var tris = src.triangles;

      if (weights.Length != verts.Length) return src; // unweighted mesh: nothing to animate

      // per-vertex dominant bone for the key hash: grouping is purely spatial;
      // the weights are untouched
      var domBone = new int[verts.Length];
      // The comparisons are strict, so ties keep the earlier slot: weights 0.5/0.5 pick
      // boneIndex0.
      for (var i = 0; i < verts.Length; i++)
      {
        var w = weights[i];
        var b = w.boneIndex0;
        var bw = w.weight0;
        if (w.weight1 > bw) { bw = w.weight1; b = w.boneIndex1; }
        if (w.weight2 > bw) { bw = w.weight2; b = w.boneIndex2; }
        if (w.weight3 > bw) { bw = w.weight3; b = w.boneIndex3; }
        domBone[i] = b;
      }

      var hasNormals = normals.Length == verts.Length;
      var hasUvs = uvs.Length == verts.Length;
      var diag = src.bounds.size.magnitude;

      var cMin = diag / 400f; // finest cell size searched
      var cMax = diag / 4f;   // coarsest cell size searched

      // geometric bisection of the cell size so the cluster count ends at or
      // under targetVerts
      var map = new Dictionary<Key, int>(verts.Length);
      var cell = cMax;
      // Each step tries the geometric mean of the bounds; the first try is sqrt(diag/400 * diag/4)
      // = diag/40. cMin moves up when the cell gives too many clusters, and cMax moves down
      // otherwise.
      for (var iter = 0; iter < 14; iter++)
      {
        cell = Mathf.Sqrt(cMin * cMax);
        var n = Cluster(verts, uvs, hasUvs, domBone, src.bounds.min, cell, map, null);
        if (n > targetVerts) cMin = cell; else cMax = cell;
      }
      // The final size is the coarser bound, not the last cell that was tried.
      cell = cMax;

      var clusterOf = new int[verts.Length];
      // Cluster ids run from 0 in first-seen vertex order, so every id has at least one vertex and
      // count is never zero below.
      var clusters = Cluster(verts, uvs, hasUvs, domBone, src.bounds.min, cell, map, clusterOf);

      // cluster averages and a representative source vertex per cluster (the one
      // nearest the mean keeps the cluster's normal/UV/bone assignment)
      var sum = new Vector3[clusters];
      var count = new int[clusters];
      for (var i = 0; i < verts.Length; i++) { sum[clusterOf[i]] += verts[i]; count[clusterOf[i]]++; }
      var rep = new int[clusters];
      var best = new float[clusters];
      for (var c = 0; c < clusters; c++) { sum[c] /= count[c]; best[c] = float.MaxValue; }
      for (var i = 0; i < verts.Length; i++)
      {
        var d = (verts[i] - sum[clusterOf[i]]).sqrMagnitude;
        // The strict comparison keeps the lowest-index vertex on ties.
        if (d < best[clusterOf[i]]) { best[clusterOf[i]] = d; rep[clusterOf[i]] = i; }
      }

      var outVerts = new Vector3[clusters];
      var outNormals = hasNormals ? new Vector3[clusters] : null;
      var outUvs = hasUvs ? new Vector2[clusters] : null;
      var outWeights = new BoneWeight[clusters];
      for (var c = 0; c < clusters; c++)
      {
        // The position is the cluster mean, but normal, UV and weights come from the
        // representative vertex.
        outVerts[c] = sum[c];
        if (hasNormals) outNormals[c] = normals[rep[c]];
        if (hasUvs) outUvs[c] = uvs[rep[c]];
        outWeights[c] = weights[rep[c]];
      }

      // collapse each source triangle onto its three clusters and emit the
      // distinct faces once
      var outTris = new List<int>(tris.Length / 3);
      var seen = new HashSet<long>();
      for (var t = 0; t + 2 < tris.Length; t += 3)
      {
        var a = clusterOf[tris[t]];
        var b = clusterOf[tris[t + 1]];
        var c = clusterOf[tris[t + 2]];
        if (a == b || b == c || a == c) continue; // sliver: corners merged

        var lo = Mathf.Min(a, Mathf.Min(b, c));
        var hi = Mathf.Max(a, Mathf.Max(b, c));
        var mid = a + b + c - lo - hi;
        // 2097152 is 2^21, so the three sorted ids pack into one long and stay distinct while ids
        // are below 2^21. Sorting makes the key ignore corner order, so the same three clusters in
        // the opposite winding also count as a duplicate.
        var key = ((long)lo * 2097152 + mid) * 2097152 + hi;
        if (!seen.Add(key)) continue; // duplicate face from a different source triangle

        outTris.Add(a); outTris.Add(b); outTris.Add(c); // keep the source winding
      }

      var m = new Mesh();
      m.name = src.name + "-lod";
      // 16-bit indices can address at most 65535 vertices, so larger outputs switch to 32-bit
      // indices.
      m.indexFormat = clusters > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
      m.vertices = outVerts;
      if (hasNormals) m.normals = outNormals;
      if (hasUvs) m.uv = outUvs;
      m.boneWeights = outWeights;
      m.bindposes = src.bindposes; // same skeleton: same bone indices, same matrices
      m.SetTriangles(outTris, 0);
      // The bounds are copied from the source, not recomputed from the averaged positions.
      m.bounds = src.bounds;
      return m;
    }

    static int Cluster(Vector3[] pos, Vector2[] uv, bool hasUv, int[] dom,
      Vector3 origin, float cell, Dictionary<Key, int> map, int[] outCluster)
    {
      // The dictionary is reused across every search call, so it must be cleared; a null
      // outCluster skips the per-vertex write during the search.
      map.Clear();
      var inv = 1 / cell;
      for (var i = 0; i < pos.Length; i++)
      {
        // Offsets are taken from bounds.min; with cell 0.5, an offset of 1.2 falls in cell 2.
        var d = pos[i] - origin;
        var k = new Key
        {
          X = Mathf.FloorToInt(d.x * inv),
          Y = Mathf.FloorToInt(d.y * inv),
          Z = Mathf.FloorToInt(d.z * inv),
          Bone = dom[i],
          U = hasUv ? Mathf.FloorToInt(uv[i].x * UvCells) : 0,
          V = hasUv ? Mathf.FloorToInt(uv[i].y * UvCells) : 0,
        };
        if (!map.TryGetValue(k, out var c)) { c = map.Count; map[k] = c; }
        if (outCluster != null) outCluster[i] = c;
      }
      return map.Count;
    }
  }
}
