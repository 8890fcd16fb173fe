/*
 * Swaps the Hydra's plain MeshRenderer for a SkinnedMeshRenderer over a baked mesh loaded from
 * Resources, building one bone Transform per bind pose and placing each at the pivot that bind
 * pose encodes. The bone array is ordered by the index constants here, and HydraRig reads the
 * bones back by the same constants. The loaded mesh is cached in static fields shared by every
 * call.
 */
using UnityEngine;

namespace HoldTheGate
{
    /// <summary>Converts the imported Hydra model (a plain MeshRenderer under its Model child) into a
    /// SkinnedMeshRenderer that plays the baked skin: 12 bones (body, 5 necks, 2 tail segments, 4
    /// legs) built from the bind poses, and the baked mesh asset. Falls back to a statue (keeps the
    /// plain mesh) if the baked asset is missing or stale - the game never hard-depends on the skin.</summary>
    public static class HydraSkin
    {
        public const int Necks = 5;
        public const int BodyBone = 0;
        public const int FirstNeck = 1;
        public const int Tail1Bone = 1 + Necks;
        public const int Tail2Bone = 2 + Necks;
        public const int FirstLeg = 3 + Necks;
        public const int Legs = 4;
        public const int FrontLeg0 = 0;

        /// <summary>
        /// 1 body + 5 necks + 2 tail segments + 4 legs gives 12, and Convert rejects a baked mesh
        /// whose bind pose count differs from this.
        /// </summary>
        public const int BoneCount = FirstLeg + Legs;
        public const string ResourcePath = "Game/Greek/hydra-skin";

        private static Mesh _baked;
        private static bool _tried;

        /// <summary>World position of a bone pivot: the inverse of its bind pose.</summary>
        public static Vector3 PivotOf(Mesh baked, int bone)
        {
            // Negating the translation column inverts the bind pose only when it carries no
            // rotation or scale: for example, a bind pose translating by (0,-1.2,-0.4) gives a
            // pivot at (0,1.2,0.4).
            Vector4 c = baked.bindposes[bone].GetColumn(3);
            return new Vector3(-c.x, -c.y, -c.z);
        }

        public static bool Convert(GameObject model)
        {
            var mf = model.GetComponentInChildren<MeshFilter>(true);
            var mr = mf != null ? mf.GetComponent<MeshRenderer>() : null;
            if (mf == null || mr == null) return false;
            // The load is retried on every call while the cached mesh is still null, so only a
            // successful load is kept.
            if (!_tried || _baked == null) { _tried = true; _baked = Resources.Load<Mesh>(ResourcePath); }
            if (_baked == null || _baked.bindposes.Length != BoneCount || _baked.boneWeights.Length != _baked.vertexCount)
            {
                Debug.LogWarning("[HoldTheGate] baked hydra mesh '" + ResourcePath + "' is missing or stale " +
                                 "(run HoldTheGate.Editor.HydraSkinBaker.Bake): the Hydra keeps the plain sway");
                return false;
            }

            var go = mf.gameObject;
            var materials = mr.sharedMaterials;
            // The materials are read first. The old components are then destroyed immediately
            // because a GameObject can hold only one Renderer, and the AddComponent below would
            // fail otherwise.
            Object.DestroyImmediate(mr);
            Object.DestroyImmediate(mf);

            var smr = go.AddComponent<SkinnedMeshRenderer>();
            var bones = new Transform[BoneCount];
            var names = new[] { "HydraBody", "HydraNeck0", "HydraNeck1", "HydraNeck2", "HydraNeck3", "HydraNeck4",
                                "HydraTail1", "HydraTail2", "HydraLegF0", "HydraLegF1", "HydraLegH0", "HydraLegH1" };
            for (int i = 0; i < BoneCount; i++)
            {
                bones[i] = new GameObject(names[i]).transform;
                // Tail2 hangs under Tail1 so it follows the first segment's swing. The body hangs
                // under the model object, and every other bone hangs under the body.
                bones[i].SetParent(i == Tail2Bone ? bones[Tail1Bone] : i == BodyBone ? go.transform : bones[0], false);
                // Pivots are in the model's space. Since the body sits at the origin, they serve
                // directly as local positions, except Tail2, which takes its offset from Tail1's
                // pivot because it is parented there.
                bones[i].localPosition = i == BodyBone ? Vector3.zero
                    : i == Tail2Bone ? PivotOf(_baked, i) - PivotOf(_baked, Tail1Bone)
                    : PivotOf(_baked, i);
            }

            smr.sharedMesh = _baked;
            smr.bones = bones;
            smr.rootBone = bones[BodyBone];
            smr.sharedMaterials = materials;
            smr.localBounds = _baked.bounds;
            // With off-screen updates off, culling relies on localBounds, which HydraRig widens to
            // cover the animated motion.
            smr.updateWhenOffscreen = false;
            return true;
        }
    }
}
