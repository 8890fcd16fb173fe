/*
 * Builds a cartoon weapon from toon-shaded primitives, cones and bars and hangs it on a
 * character's hand. Attach finds the hand bone by name and places an empty root just past the palm
 * in world space. It then adds the pieces for the chosen kind as children, with every size and
 * offset multiplied by h, and gives each renderer a second outline material. Only then is the root
 * parented to the hand, keeping its world pose, so the rotations set here are world rotations, not
 * hand-relative ones.
 */
using BelreLio.Kit;
using UnityEngine;

namespace HoldTheGate
{
    /// <summary>
    /// Every soldier swings a big, cartoonish weapon with a dark comic outline.
    /// </summary>
    public static class Weapons
    {
        static readonly Color Wood = new Color(0.55f, 0.36f, 0.20f);
        static readonly Color Bronze = new Color(0.86f, 0.62f, 0.30f);
        static readonly Color Steel = new Color(0.82f, 0.85f, 0.90f);
        static readonly Color Crimson = new Color(0.75f, 0.16f, 0.14f);
        static readonly Color Bone = new Color(0.86f, 0.82f, 0.70f);
        static readonly Color Flame = new Color(1f, 0.55f, 0.12f);
        static readonly Color Core = new Color(1f, 0.90f, 0.40f);

        /// <summary>Attach a weapon to a hand bone.</summary>
        public static Transform Attach(GameObject body, string kind, bool left, float h,
                                       Color outline, Color? field = null)
        {
            var hand = Find(body.transform, left ? "LeftHand" : "RightHand");
            // A missing hand bone gives a warning and a null result, so callers must handle null.
            if (hand == null) { Debug.LogWarning("[HoldTheGate] " + body.name + ": no hand bone for " + kind); return null; }
            var forearm = Find(body.transform, left ? "LeftForeArm" : "RightForeArm");
            // The forearm-to-hand direction points along the fingers; without a forearm bone the
            // offset falls back to straight down.
            Vector3 dir = forearm != null ? (hand.position - forearm.position).normalized : Vector3.down;
            // This is -1 for the left hand and +1 for the right. It mirrors the shield's sideways
            // tilt.
            float side = left ? -1f : 1f;
            var w = new GameObject(kind).transform;
            // Push from the palm centre toward the fingers.
            w.position = hand.position + dir * 0.045f * h;
            switch (kind)
            {
                case "Sword":
                    w.rotation = Quaternion.Euler(15f, 0f, 0f);
                    Part(PrimitiveType.Cylinder, "grip", Wood, w, Vector3.zero, new Vector3(0.03f, 0.045f, 0.03f) * h);
                    Part(PrimitiveType.Cube, "guard", Bronze, w, new Vector3(0f, 0.05f * h, 0f), new Vector3(0.15f, 0.022f, 0.04f) * h);
                    Part(PrimitiveType.Cube, "blade", Steel, w, new Vector3(0f, 0.27f * h, 0f), new Vector3(0.055f, 0.42f, 0.014f) * h);
                    Cone("point", Steel, w, new Vector3(0f, 0.48f * h, 0f), new Vector3(0.055f, 0.06f, 0.014f) * h);
                    break;
                case "Spear":
                    w.rotation = Quaternion.Euler(12f, 0f, 0f);
                    Part(PrimitiveType.Cylinder, "shaft", Wood, w, new Vector3(0f, 0.20f * h, 0f), new Vector3(0.024f, 0.56f, 0.024f) * h);
                    Cone("tip", Bronze, w, new Vector3(0f, 0.76f * h, 0f), new Vector3(0.06f, 0.12f, 0.06f) * h);
                    break;
                case "Shield":
                    // A round shield, face turned toward the enemy.
                    var grip = new Vector3(0.6f * side, 0f, 0.8f);
                    // The disc's flat face (its local up) is turned along grip. For the right hand
                    // grip is (0.6, 0, 0.8), a unit vector mostly forward and tilted outward, and
                    // x flips for the left hand. The centre then moves 0.03*h along it, away from
                    // the palm.
                    w.rotation = Quaternion.FromToRotation(Vector3.up, grip);
                    w.position += grip * 0.03f * h;
                    Part(PrimitiveType.Cylinder, "disc", Bronze, w, Vector3.zero, new Vector3(0.42f, 0.015f, 0.42f) * h);
                    // With no field colour passed this is crimson. It sits just above the disc and
                    // is narrower (0.32 against 0.42), so the bronze shows only as a rim.
                    Part(PrimitiveType.Cylinder, "field", field ?? Crimson, w, new Vector3(0f, 0.012f * h, 0f), new Vector3(0.32f, 0.006f, 0.32f) * h);
                    Part(PrimitiveType.Sphere, "boss", Bronze, w, new Vector3(0f, 0.02f * h, 0f), new Vector3(0.08f, 0.04f, 0.08f) * h);
                    break;
                case "Axe":
                    w.rotation = Quaternion.Euler(10f, 0f, 0f);
                    Part(PrimitiveType.Cylinder, "haft", Wood, w, new Vector3(0f, 0.14f * h, 0f), new Vector3(0.032f, 0.35f, 0.032f) * h);
                    foreach (float s in new[] { -1f, 1f })
                    {
                        // The two flat discs are mirrored by s to x = ±0.1*h. Turning them 90°
                        // about x stands them upright on either side of the haft.
                        Part(PrimitiveType.Cylinder, "blade", Steel * 0.72f, w, new Vector3(0.1f * s * h, 0.42f * h, 0f), new Vector3(0.24f, 0.008f, 0.2f) * h)
                            .transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                    }
                    Part(PrimitiveType.Sphere, "cap", Bronze, w, new Vector3(0f, 0.42f * h, 0f), Vector3.one * 0.06f * h);
                    break;
                case "Club":
                    w.rotation = Quaternion.Euler(20f, 0f, 0f);
                    Part(PrimitiveType.Cylinder, "handle", Wood, w, new Vector3(0f, 0.10f * h, 0f), new Vector3(0.05f, 0.18f, 0.05f) * h);
                    Part(PrimitiveType.Sphere, "head", Wood * 0.85f, w, new Vector3(0f, 0.36f * h, 0f), new Vector3(0.15f, 0.26f, 0.15f) * h);
                    foreach (var c in new[] { new Vector3(0.06f, 0.40f, 0.03f), new Vector3(-0.05f, 0.32f, 0.05f), new Vector3(0.01f, 0.45f, -0.06f) })
                        Cone("spike", Bone, w, c * h, Vector3.one * 0.04f * h).transform.localRotation = Quaternion.FromToRotation(Vector3.up, new Vector3(c.x, 0.15f, c.z));
                    break;
                case "Bow":
                    // Stands upright instead of lying flat over the forearm.
                    w.rotation = Quaternion.identity;
                    // The limbs curve toward the enemy.
                    var pts = new System.Collections.Generic.List<Vector3>();
                    for (int i = 0; i <= 8; i++)
                    {
                        // The angle goes from -68° to 68° in steps of 17°, giving 9 points on an
                        // arc. The middle point has z = (1 - 0.75) * 0.34h ≈ 0.085h. The ends have
                        // z ≈ (0.375 - 0.75) * 0.34h ≈ -0.127h and y ≈ ±0.315h.
                        float ang = Mathf.Lerp(-68f, 68f, i / 8f) * Mathf.Deg2Rad;
                        pts.Add(new Vector3(0f, Mathf.Sin(ang), Mathf.Cos(ang) - 0.75f) * 0.34f * h);
                    }
                    // Eight bars join neighbouring points; the string is one straight chord
                    // between the two end points.
                    for (int i = 0; i < 8; i++) Bar("limb", Wood, w, pts[i], pts[i + 1], 0.022f * h);
                    Bar("string", Bone, w, pts[0], pts[8], 0.005f * h);
                    break;
                case "Torch":
                    w.rotation = Quaternion.Euler(8f, 0f, 0f);
                    Part(PrimitiveType.Cylinder, "handle", Wood, w, new Vector3(0f, 0.08f * h, 0f), new Vector3(0.035f, 0.13f, 0.035f) * h);
                    Part(PrimitiveType.Cylinder, "cup", Bronze, w, new Vector3(0f, 0.22f * h, 0f), new Vector3(0.07f, 0.02f, 0.07f) * h);
                    Part(PrimitiveType.Sphere, "flame", Flame, w, new Vector3(0f, 0.29f * h, 0f), new Vector3(0.09f, 0.14f, 0.09f) * h);
                    // The core is set slightly forward and lower inside the flame.
                    Part(PrimitiveType.Sphere, "core", Core, w, new Vector3(0f, 0.27f * h, 0.012f * h), new Vector3(0.05f, 0.08f, 0.05f) * h);
                    break;
                // An unknown kind still goes on to be returned as an empty root parented to the
                // hand.
                default: Debug.LogWarning("[HoldTheGate] unknown weapon " + kind); break;
            }
            // A second material draws the comic edge.
            foreach (var r in w.GetComponentsInChildren<Renderer>(true))
            {
                // Only the renderer's first material is kept, and the outline is added as a second
                // one.
                r.sharedMaterials = new Material[] { r.sharedMaterial, KitMaterials.Outline(outline, 1.25f, 25f, 70f) };
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }
            // Passing true keeps the world position and rotation built above instead of
            // reinterpreting them in hand space.
            w.SetParent(hand, true);
            return w;
        }

        /// <summary>
        /// This is a depth-first search by exact name that checks t itself first. It returns the
        /// first match, or null if nothing matches.
        /// </summary>
        static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            foreach (Transform child in t) { var f = Find(child, name); if (f != null) return f; }
            return null;
        }

        /// <summary>
        /// Each part gets its own toon material in the given colour.
        /// </summary>
        static GameObject Part(PrimitiveType type, string name, Color c, Transform parent, Vector3 pos, Vector3 scale)
            => MeshGen.Prim(type, name, KitMaterials.Toon(c, null), parent, pos, scale);

        static GameObject Cone(string name, Color c, Transform parent, Vector3 pos, Vector3 scale)
            => MeshGen.Shape(name, MeshGen.Cone(16), KitMaterials.Toon(c, null), parent, pos, scale, null);

        static void Bar(string name, Color c, Transform parent, Vector3 a, Vector3 b, float thick)
        {
            // Unity's cylinder primitive is two units tall, so a y scale of half the distance
            // spans exactly from a to b, centred on their midpoint.
            var go = Part(PrimitiveType.Cylinder, name, c, parent, (a + b) / 2f, new Vector3(thick, (b - a).magnitude / 2f, thick));
            go.transform.localRotation = Quaternion.FromToRotation(Vector3.up, b - a);
        }
    }
}
