/*
 * The arena's surroundings, built in Awake from plain shapes: the sun, the oval sand floor that
 * the camera keeps to, a citadel at each end, and the ram with its rig. ArenaView hands it each
 * citadel's health ratio and moves the ram; CameraRig reads the citadel anchors for their bounds.
 * The shapes are blank placeholders for the arena's art.
 */
using BelreLio.Kit;
using UnityEngine;

namespace HoldTheGate
{
    public sealed class HtgEnvironment : MonoBehaviour
    {
        // The floor ellipse's semi-axes, the same as the camera's field.
        public const float FieldX = 40f;
        public const float FieldZ = 26f;

        // Each citadel stands at x ∓34: 14 wide, 16 tall and 20 deep, in this many stacked tiers.
        public const float CitadelX = 34f;
        public static readonly Vector3 CitadelSize = new Vector3(14f, 16f, 20f);
        public const int CitadelTiers = 4;

        public static readonly Color Sand = new Color(0.82f, 0.72f, 0.52f);
        public static readonly Color Stone = new Color(0.78f, 0.75f, 0.68f);

        /// <summary>Everything below hangs from this; ArenaView places the ram in its space.</summary>
        public Transform Root { get; private set; }
        public Transform Horse { get; private set; }
        public HorseRig HorseRig { get; private set; }

        private readonly Transform[] _citadels = new Transform[3];
        private readonly GameObject[][] _tiers = new GameObject[3][];

        public Transform CitadelAnchor(Side side) => (int)side >= 1 && (int)side <= 2 ? _citadels[(int)side] : null;

        /// <summary>
        /// Takes the citadel's health ratio, as ArenaView passes it: each tier above the first
        /// stands while the ratio is above its share, so a falling citadel loses its top first.
        /// </summary>
        public void SetCitadelDamage(Side side, double ratio)
        {
            var tiers = (int)side >= 1 && (int)side <= 2 ? _tiers[(int)side] : null;
            if (tiers == null) return;
            for (int i = 1; i < tiers.Length; i++)
            {
                bool show = ratio > (double)i / tiers.Length;
                if (tiers[i].activeSelf != show) tiers[i].SetActive(show);
            }
        }

        void Awake()
        {
            Root = new GameObject("Environment").transform;
            Root.SetParent(transform, false);

            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.transform.SetParent(Root, false);
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            RenderSettings.sun = sun;

            MeshGen.Prim(PrimitiveType.Cylinder, "Floor", KitMaterials.Toon(Sand), Root,
                new Vector3(0f, -0.05f, 0f), new Vector3(FieldX * 2f, 0.05f, FieldZ * 2f));

            for (int s = 1; s <= 2; s++)
            {
                var anchor = new GameObject(s == 1 ? "Citadel Olympus" : "Citadel Hades").transform;
                anchor.SetParent(Root, false);
                anchor.localPosition = new Vector3(s == 1 ? -CitadelX : CitadelX, 0f, 0f);
                _citadels[s] = anchor;
                _tiers[s] = new GameObject[CitadelTiers];
                float h = CitadelSize.y / CitadelTiers;
                for (int i = 0; i < CitadelTiers; i++)
                {
                    _tiers[s][i] = MeshGen.Prim(PrimitiveType.Cube, "Tier " + i, KitMaterials.Toon(Stone), anchor,
                        new Vector3(0f, h * (i + 0.5f), 0f), new Vector3(CitadelSize.x, h, CitadelSize.z) * (1f - 0.06f * i));
                }
            }

            var horse = new GameObject("Horse");
            horse.transform.SetParent(Root, false);
            horse.SetActive(false);
            Horse = horse.transform;
            HorseRig = horse.AddComponent<HorseRig>();
            HorseRig.Builder = BuildHorse;
        }

        /// <summary>A box body on four wheels, with a planked hatch on a hinge and a dark recess behind it.</summary>
        static void BuildHorse(HorseRig rig)
        {
            var wood = KitMaterials.Toon(rig.BodyWood);
            var root = rig.transform;
            rig.Body = MeshGen.Prim(PrimitiveType.Cube, "Body", wood, root, new Vector3(0f, 3.2f, 0f), new Vector3(5f, 3.5f, 2.2f)).transform;
            rig.Wheels = new Transform[4];
            for (int i = 0; i < 4; i++)
            {
                var wheel = MeshGen.Prim(PrimitiveType.Cylinder, "Wheel " + i, wood, root,
                    new Vector3(i < 2 ? -1.8f : 1.8f, rig.WheelRadius, i % 2 == 0 ? -1.3f : 1.3f), new Vector3(rig.WheelRadius * 2f, 0.1f, rig.WheelRadius * 2f));
                var hub = new GameObject("Hub " + i).transform;
                hub.SetParent(root, false);
                hub.localPosition = wheel.transform.localPosition;
                wheel.transform.SetParent(hub, true);
                wheel.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                rig.Wheels[i] = hub;
            }
            var pivot = new GameObject("Hatch Pivot").transform;
            pivot.SetParent(rig.Body, false);
            pivot.localPosition = new Vector3(0f, -0.2f, 0.5f + HorseRig.HatchInset);
            rig.HatchPivot = pivot;
            var door = MeshGen.Prim(PrimitiveType.Quad, "Door", KitMaterials.Toon(HorseRig.DoorColor(rig.BodyWood), HorseRig.DoorTexture()), pivot,
                new Vector3(0f, 0.25f, 0f), new Vector3(0.4f, 0.5f, 1f));
            rig.Door = door.transform;
            rig.Recess = MeshGen.Prim(PrimitiveType.Quad, "Recess", KitMaterials.Toon(Color.black), rig.Body,
                new Vector3(0f, 0.05f, 0.5f), new Vector3(0.38f, 0.48f, 1f));
        }
    }
}
