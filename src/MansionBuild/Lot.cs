/*
 * Builds and manages a buyable lot. Build first resets any earlier copy and measures the deck
 * height and the south yard's edge from the scene. It then lays slabs, lawn, paving, a delivery
 * pad, walkways, a sign, lamps, a smoothed driveway deck and a walk surface, all under one Root
 * object, and hides scenery in the way while recording each change so Reset can undo it. Ownership
 * lives in Owned, which Load reads and Save writes as a short string, and Buy charges the bank
 * before cash. Update, run each frame, keeps the build area in step with ownership, hides lamps
 * that placed items block, and sets the prompt that Gui draws. A Harmony postfix on a builder
 * type's Aim method refuses placement inside the lot until it is owned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.AI;
using S1API.Money;
using S2_MB.PrivonorCommon;
using PrivonorCommon = S2_MB.PrivonorCommon;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppTMPro;

namespace MansionBuild
{
    /// <summary>A nice plot behind the Hyland Range that House Builder can build on, with deliveries.</summary>
    internal static class Lot
    {
        /// <summary>
        /// Purchase cost in money units; Buy compares it against bank plus cash, and every message
        /// formats it with N0, e.g. 75,000 in an English culture.
        /// </summary>
        public const float Price = 75000f;
        /// <summary>
        /// Key for the main lot's PropKit registration; the yard registration appends _yard, and
        /// the dock and employee calls use this key unchanged.
        /// </summary>
        public const string Code = "mb_lot";
        /// <summary>
        /// Save-data key; the stored value is 1 or 0 for ownership, followed by an optional t once
        /// the host has seen the sale notice.
        /// </summary>
        private const string DataKey = "MansionBuildOwned";

        /// <summary>
        /// World-space rectangle of the main lot: x from -12 to 18 and z from 138 to 170, 30 by 32
        /// m. InLot, the slabs, lamps, nav mesh and tree clearings all derive from these bounds.
        /// </summary>
        private const float MainX0 = -12f;
        private const float MainX1 = 18f;
        private const float MainZ0 = 138f;
        private const float MainZ1 = 170f;
        /// <summary>
        /// The south yard spans x -2 to 18 and runs from LinkZ0 north to MainZ0, so it shares the
        /// main lot's east edge.
        /// </summary>
        private const float LinkX0 = -2f;
        private const float LinkX1 = 18f;
        /// <summary>
        /// Bottom height of the support slabs; with TopY at -3.85 they stand 7.15 m tall.
        /// </summary>
        private const float Seabed = -11f;

        /// <summary>
        /// Parent of everything Build creates; the ground probes, the wall-top scan and ClearProps
        /// skip objects under it, so the lot does not measure or hide its own parts.
        /// </summary>
        public static GameObject Root;
        /// <summary>
        /// Ownership flag, set by Load or Buy; Reset leaves it alone.
        /// </summary>
        public static bool Owned;
        /// <summary>
        /// Set by Build once the geometry, sign and lamps are in place, and cleared by Reset; while
        /// it is false InLot returns false, Apply removes the area and Buy and Update stop early.
        /// </summary>
        public static bool Built;
        // the delivery pad sits on the south yard
        public static Vector3 PadCentre => new Vector3(10.5f, TopY, LinkZ0 + 8f);
        /// <summary>
        /// _sign is the sign's world position, used for the 60 m sale notice and the 3.2 m buy
        /// prompt; Reset clears _signText and _signGo, and SetSign checks both for null.
        /// </summary>
        static Vector3 _sign;
        static TextMeshPro _signText;
        static GameObject _signGo;
        /// <summary>
        /// _hint is the prompt Update chose this frame and Gui draws; _area says whether the build
        /// area is registered; _told records that the host has seen the sale notice; _nextBuyHint
        /// is the unscaled time before which the buy reminder stays quiet.
        /// </summary>
        static string _hint;
        static bool _area;
        static bool _told;
        static float _nextBuyHint;
        /// <summary>
        /// Driveway centreline at z 167.5 with half width 1.75, so the deck spans z 165.75 to
        /// 169.25 inside the main lot's north edge; DriveStreetX is where the kerb-flared street
        /// part ends.
        /// </summary>
        const float DriveZ = 167.5f;
        const float DriveHalf = 1.75f;
        const float DriveStreetX = -36f;
        /// <summary>
        /// RampX0 anchors the start of the driveway's walk link; RampX1 is where the deck ends, 1.5
        /// m inside the lot's west edge, and where the street links land.
        /// </summary>
        const float RampX0 = -21f, RampX1 = -10.5f;
        /// <summary>
        /// Handles for the added nav mesh data and links, kept so NavClear can remove them; _navOn
        /// says whether _navInst holds live data.
        /// </summary>
        static NavMeshDataInstance _navInst;
        static List<NavMeshLinkInstance> _navLinks = new List<NavMeshLinkInstance>();
        static bool _navOn;
        /// <summary>
        /// South edge of the yard; Measure may move it north past the storage building, and
        /// PadCentre, the yard slab and the nav bounds follow it.
        /// </summary>
        static float LinkZ0 = 114f;
        /// <summary>
        /// Deck height, which Measure takes from nearby street surfaces; -3.85 is used when no
        /// surface is found.
        /// </summary>
        public static float TopY = -3.85f;
        /// <summary>
        /// Undo lists for RestoreHidden: objects deactivated, renderers turned off, renderers
        /// turned on, and LOD groups disabled.
        /// </summary>
        static readonly List<GameObject> _hidden = new List<GameObject>();
        static List<Renderer> _rOff = new List<Renderer>();
        static List<Renderer> _rOn = new List<Renderer>();
        static readonly List<LODGroup> _lgOff = new List<LODGroup>();
        /// <summary>
        /// One entry per lamp: its object, the post's base in world space, the flat direction its
        /// arm points, and that direction's yaw in degrees.
        /// </summary>
        static readonly List<(GameObject go, Vector3 pt, Vector3 dir, float yaw)> Lamps = new List<(GameObject, Vector3, Vector3, float)>();
        /// <summary>
        /// Unscaled time of the next lamp check.
        /// </summary>
        static float _lampAt;

        /// <summary>
        /// Online balance, or 0 when the money API throws, so a failure reads as no funds rather
        /// than aborting Buy or Update.
        /// </summary>
        static float Bank
        {
            get
            {
                try { return Money.GetOnlineBalance(); }
                catch { return 0f; }
            }
        }

        /// <summary>
        /// Cash balance, with the same 0 fallback as Bank.
        /// </summary>
        static float Cash
        {
            get
            {
                try { return Money.GetCashBalance(); }
                catch { return 0f; }
            }
        }

        /// <summary>
        /// Looks up a type by full name across every loaded assembly and returns the first match,
        /// or null; an assembly that throws on lookup is skipped. This lets the builder types be
        /// patched without a compile-time reference to them.
        /// </summary>
        static Type FindType(string name)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null;
                try { t = asm.GetType(name, false); } catch { }
                if (t != null)
                    return t;
            }
            return null;
        }

        /// <summary>
        /// True when a collider belongs to something a player placed: a transform from it up to the
        /// scene root has a name starting with HTF_Placed or HB_Placed, or a BuildableItem sits on
        /// it or on a parent. A throwing component lookup counts as not placed.
        /// </summary>
        static bool Placed(Collider c)
        {
            for (Transform t = c.transform; t != null; t = t.parent)
            {
                string n = t.name;
                if (n.StartsWith("HTF_Placed") || n.StartsWith("HB_Placed"))
                    return true;
            }
            try { if (c.GetComponentInParent<BuildableItem>() != null)
                return true; } catch { }
            return false;
        }

        /// <summary>Every 1.5 s: a lamp is hidden while something built stands at its post or in
        /// front of its head, and comes back once that is gone.</summary>
        static void LampTick()
        {
            // Runs at most every 1.5 s of real time, so pausing does not stop it; with no lamps it
            // returns at once.
            if (Time.unscaledTime < _lampAt || Lamps.Count == 0)
                return;
            _lampAt = Time.unscaledTime + 1.5f;
            foreach (var lamp in Lamps)
            {
                GameObject g = lamp.go;
                if (g == null)
                    continue;
                bool blocked = false;
                var rot = Quaternion.Euler(0f, lamp.yaw, 0f);
                // The first box covers the post: centred 2.9 m up with a half height of 2.8, so it
                // spans 0.1 to 5.7 m above the base and is 0.9 m square. The lamp's own colliders
                // are excluded, so the post never blocks itself.
                foreach (var o in Physics.OverlapBox(lamp.pt + Vector3.up * 2.9f, new Vector3(0.45f, 2.8f, 0.45f), Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (o != null && !o.transform.IsChildOf(g.transform) && Placed(o))
                    {
                        blocked = true;
                        break;
                    }
                }
                if (!blocked)
                {
                    // The second box follows the arm. It is centred 1.2 m out along dir at 5.45 m
                    // up and turned by the lamp's yaw. Being 2.5 m long, it reaches from -0.05 to
                    // 2.45 m out and covers both arm and head.
                    var bulb = lamp.pt + Vector3.up * 5.45f + lamp.dir * 1.2f;
                    foreach (var o in Physics.OverlapBox(bulb, new Vector3(0.3f, 0.25f, 1.25f), rot, ~0, QueryTriggerInteraction.Ignore))
                    {
                        if (o != null && !o.transform.IsChildOf(g.transform) && Placed(o))
                        {
                            blocked = true;
                            break;
                        }
                    }
                }
                // SetActive is called only when the state must change: a blocked active lamp goes
                // off, and a clear inactive one comes back.
                if (g.activeSelf == blocked)
                    g.SetActive(!blocked);
            }
        }

        /// <summary>
        /// Places six lamps, each as its own MB_Lamp_n child of t, with a collider only on
        /// the post and an unshadowed point light under the head, and records each in Lamps
        /// for LampTick. pt is the post base offset from t's position and is used as a
        /// local position, which matches world space while t is unrotated and unscaled, as
        /// Root is.
        /// </summary>
        static void LotLights(Transform t)
        {
            Lamps.Clear();
            // base plate, pole, arm toward the lot and a head with a glowing lens
            Material pole = PrivonorCommon.FortifyApi.Mat("mb_lamp_pole", new Color(0.19f, 0.20f, 0.21f), 0.6f, 0.4f);
            Material head = PrivonorCommon.FortifyApi.Mat("mb_lamp_head", new Color(0.22f, 0.23f, 0.24f), 0.3f, 0.45f);
            Material lens = PrivonorCommon.FortifyApi.Glow("mb_lamp_lens", new Color(1f, 0.88f, 0.62f));
            // lotCentre is the main lot's centre, (3, TopY, 154); yardPoint is at x 8, midway
            // between LinkZ0 and MainZ0. The arms point toward these.
            Vector3 c = t.position, lotCentre = new Vector3((MainX0 + MainX1) * 0.5f, TopY, 154f), yardPoint = new Vector3(8f, TopY, (LinkZ0 + MainZ0) * 0.5f);
            // Four posts stand 0.75 m inside the main lot's corners and two on the yard's south
            // edge. Example: the post at (-11.25, 169.25) aims at lotCentre, giving dir along (14.25, 0,
            // -15.25) normalised and a yaw near 137 degrees.
            var posts = new (float x, float z, Vector3 toward)[]
            {
                (-11.25f, 169.25f, lotCentre), (17.25f, 169.25f, lotCentre), (-11.25f, 138.75f, lotCentre), (17.25f, 138.75f, lotCentre),
                (-1.25f, LinkZ0 + 0.75f, yardPoint), (17.25f, LinkZ0 + 0.75f, yardPoint)
            };
            int n = 0;
            foreach (var s in posts)
            {
                // Lifted 0.03 m, the walkways' thickness, so the base rests level with the walkway
                // tops.
                Vector3 pt = new Vector3(s.x, TopY + 0.03f, s.z) - c;
                // Flattened before normalising so the arm stays horizontal.
                Vector3 dir = s.toward - new Vector3(s.x, TopY, s.z);
                dir.y = 0f;
                dir.Normalize();
                float yaw = Quaternion.LookRotation(dir, Vector3.up).eulerAngles.y;
                var lt = new GameObject("MB_Lamp_" + n).transform;
                lt.SetParent(t, false);
                // A Unity cylinder primitive is 2 units tall, so a y scale of 2.8 centred 2.8 m up
                // gives a 5.6 m pole standing on the base point.
                PrivonorCommon.FortifyApi.Part(lt, PrimitiveType.Cylinder, pt + Vector3.up * 2.8f, new Vector3(0.2f, 2.8f, 0.2f), pole, null, true, "MB_LampPost");
                PrivonorCommon.FortifyApi.Part(lt, PrimitiveType.Cylinder, pt + Vector3.up * 0.15f, new Vector3(0.38f, 0.15f, 0.38f), pole, null, false, "MB_LampBase");
                // The arm is 1.6 m long and centred 0.8 m out, so it runs from the pole to 1.6 m.
                // The head, 0.72 m long at 1.8 m out, overlaps the arm's tip, and the thin lens
                // sits just under the head.
                PrivonorCommon.FortifyApi.Part(lt, PrimitiveType.Cube, pt + Vector3.up * 5.48f + dir * 0.8f, new Vector3(0.09f, 0.09f, 1.6f), pole, new Vector3(0f, yaw, 0f), false, "MB_LampArm");
                PrivonorCommon.FortifyApi.Part(lt, PrimitiveType.Cube, pt + Vector3.up * 5.47f + dir * 1.8f, new Vector3(0.36f, 0.16f, 0.72f), head, new Vector3(0f, yaw, 0f), false, "MB_LampHead");
                PrivonorCommon.FortifyApi.Part(lt, PrimitiveType.Cube, pt + Vector3.up * 5.375f + dir * 1.8f, new Vector3(0.28f, 0.03f, 0.56f), lens, new Vector3(0f, yaw, 0f), false, "MB_LampLens");
                // Stores the base in world space for LampTick's overlap boxes.
                Lamps.Add((lt.gameObject, t.TransformPoint(pt), dir, yaw));
                var lg = new GameObject("MB_LampLight");
                lg.transform.SetParent(lt, false);
                // The light sits 0.3 m below the head's centre, under the lens, with a range of 16
                // m and no shadows.
                lg.transform.localPosition = pt + Vector3.up * 5.1f + dir * 1.8f;
                var light = lg.AddComponent<Light>();
                light.type = LightType.Point;
                light.range = 16f;
                light.intensity = 1.5f;
                light.color = new Color(1f, 0.86f, 0.68f);
                light.shadows = LightShadows.None;
                n++;
            }
            MansionCore.Log?.Msg("Mansion: " + n + " lamps light the lot at night.");
        }



        /// <summary>
        /// Ground height at (x, z): casts a 40 m ray down from y 20 and keeps the highest hit,
        /// ignoring the lot itself and tall narrow colliders. With nothing hit between y 20 and
        /// -20, it returns the caller's fallback.
        /// </summary>
        static float GroundAt(float x, float z, float fallback)
        {
            float top = float.NaN;
            foreach (var h in Physics.RaycastAll(new Vector3(x, 20f, z), Vector3.down, 40f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (Root != null && h.collider.transform.IsChildOf(Root.transform)) continue;
                // tall thin pieces (posts, poles) are not ground
                if (h.collider.bounds.size.y > 2f && h.collider.bounds.size.x < 1.5f) continue;
                if (float.IsNaN(top) || h.point.y > top) top = h.point.y;
            }
            if (!float.IsNaN(top))
                return top;
            return fallback;
        }

        /// <summary>
        /// Lays a cube from a to b: its length is the distance between them, width runs across,
        /// thick runs vertically, and it is turned to face b and lowered by half its thickness so
        /// its top surface passes through the a-b line. a and b must differ, since a zero direction
        /// gives no rotation. The collider is removed when collider is false, and the cube is
        /// parented with its world position kept.
        /// </summary>
        static void Slab(Transform root, string name, Vector3 a, Vector3 b, float width, float thick,
            Material m, bool collider)
        {
            var s = GameObject.CreatePrimitive(PrimitiveType.Cube);
            s.name = name;
            if (!collider)
            {
                var c = s.GetComponent<Collider>();
                if (c != null)
                    UnityEngine.Object.Destroy(c);
            }
            var fwd = (b - a);
            float len = fwd.magnitude;
            var rot = Quaternion.LookRotation(fwd.normalized, Vector3.up);
            s.transform.position = (a + b) * 0.5f - rot * Vector3.up * (thick * 0.5f);
            s.transform.rotation = rot;
            s.transform.localScale = new Vector3(width, thick, len);
            s.GetComponent<MeshRenderer>().sharedMaterial = m;
            s.transform.SetParent(root, true);
        }

        /// <summary>
        /// Highest usable surface under one driveway column. It casts three rays across the width,
        /// 0.15 m in from each edge and on the centreline, each starting 2.5 m above topY and
        /// reaching 12 m down. Triggers, the lot and tall narrow pieces are skipped; NaN means no
        /// ray hit anything.
        /// </summary>
        static float DriveGround(float x, float z, float half, float topY)
        {
            float top = float.NaN;
            foreach (float d in new[] { -half + 0.15f, 0f, half - 0.15f })
                foreach (var h in Physics.RaycastAll(new Vector3(x, topY + 2.5f, z + d), Vector3.down, 12f, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (h.collider == null || h.collider.isTrigger) continue;
                    if (Root != null && h.collider.transform.IsChildOf(Root.transform)) continue;
                    var b = h.collider.bounds;
                    // Tall and narrow in both x and z, such as posts, so a thin upright does not
                    // lift the deck over it.
                    if (b.size.y > 2f && b.size.x < 1.5f && b.size.z < 1.5f) continue;
                    if (float.IsNaN(top) || h.point.y > top) top = h.point.y;
                }
            return top;
        }

        // one continuous deck from the street up to the lot, smoothed over the ground under it
        static float SmoothDrive(Transform root, Material asphalt, Material stripe,
                                 float zc, float half, float xStart, float xStreet, float xEnd, float topY)
        {
            // Columns every 0.5 m from xStart to xEnd, with at least 4. For the driveway's -38 to
            // -10.5 that is 27.5 / 0.5 + 1 = 56 columns, exactly 0.5 m apart.
            int cols = Mathf.Max(4, Mathf.RoundToInt((xEnd - xStart) / 0.5f) + 1);
            var xs = new float[cols];
            var g = new float[cols];
            var lo = new float[cols];
            var hi = new float[cols];
            var h = new float[cols];
            // Per column, g is the lowest allowed deck height, just above the ground: 6 mm on the
            // street part west of xStreet and 4 cm elsewhere. hi caps the deck at 1 m above the
            // ground but never below the lot's deck, and lo, 15 cm under the ground, is the bottom
            // of the side skirts. A column with no ground is treated as 1 m below the deck.
            for (int i = 0; i < cols; i++)
            {
                float x = xs[i] = xStart + (xEnd - xStart) * i / (cols - 1);
                float g0 = DriveGround(x, zc, half, topY);
                if (float.IsNaN(g0))
                    g0 = topY - 1f;
                g[i] = g0 + (x < xStreet ? 0.006f : 0.04f);
                hi[i] = Mathf.Max(g[i] + 1f, topY + 0.05f);
                lo[i] = g0 - 0.15f;
            }
            // Pins both ends: the lot end sits exactly 2 cm above the deck, and the street end is
            // held at ground height by making its upper limit equal its lower one.
            g[cols - 1] = hi[cols - 1] = topY + 0.02f;
            hi[0] = g[0];
            // The starting profile is a straight line from street to lot, clamped into each
            // column's allowed band.
            for (int i = 0; i < cols; i++)
            {
                hi[i] = Mathf.Max(hi[i], g[i]);
                h[i] = Mathf.Clamp(Mathf.Lerp(g[0], g[cols - 1], i / (float)(cols - 1)), g[i], hi[i]);
            }
            var next = new float[cols];
            // Runs 20000 explicit sweeps of fourth-difference smoothing. Each interior height
            // moves against w - 4z + 6c - 4p + e, which bends the profile toward the smoothest
            // curve, and is then clamped back into [g, hi] so it never sinks into the ground or
            // rises too high. A step of 0.06 stays under the 1/8 limit above which this update
            // oscillates, and the ends never move.
            for (int sweep = 0; sweep < 20000; sweep++)
            {
                for (int i = 0; i < cols; i++)
                {
                    if (i == 0 || i == cols - 1)
                    {
                        next[i] = h[i];
                        continue;
                    }
                    // Indices are clamped near the ends, so column 1 uses h[0] for both w and z,
                    // and column cols - 2 uses the last height for both p and e.
                    float w = h[Mathf.Max(i - 2, 0)], z = h[i - 1], c = h[i], p = h[i + 1], e = h[Mathf.Min(i + 2, cols - 1)];
                    next[i] = Mathf.Clamp(c - 0.06f * (w - 4f * z + 6f * c - 4f * p + e), g[i], hi[i]);
                }

                // The buffers are swapped rather than copied; after the loop h holds the last
                // sweep.
                var tmp = h; h = next; next = tmp;
            }

            var verts = new List<Vector3>(); var tri = new List<int>(); var uv = new List<Vector2>();
            // Adds a double-sided quad: its two triangles are listed in both windings, so the
            // skirts and the end cap render from either side. Quad vertices get fixed small UVs.
            void Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
            {
                int b = verts.Count;
                verts.Add(root.InverseTransformPoint(p0));
                verts.Add(root.InverseTransformPoint(p1));
                verts.Add(root.InverseTransformPoint(p2));
                verts.Add(root.InverseTransformPoint(p3));
                uv.Add(Vector2.zero); uv.Add(Vector2.right * 0.05f);
                uv.Add(Vector2.one * 0.05f); uv.Add(Vector2.up * 0.05f);
                tri.Add(b); tri.Add(b + 1); tri.Add(b + 2); tri.Add(b); tri.Add(b + 2); tri.Add(b + 3);
                tri.Add(b); tri.Add(b + 2); tri.Add(b + 1); tri.Add(b); tri.Add(b + 3); tri.Add(b + 2);
            }
            // Top surface: two vertices per column, south edge then north edge, in root-local
            // space. The v coordinate grows 0.25 per metre of x, so the texture repeats every 4 m.
            for (int i = 0; i < cols; i++)
            {
                verts.Add(root.InverseTransformPoint(new Vector3(xs[i], h[i], zc - half)));
                verts.Add(root.InverseTransformPoint(new Vector3(xs[i], h[i], zc + half)));
                uv.Add(new Vector2(0f, xs[i] * 0.25f)); uv.Add(new Vector2(1f, xs[i] * 0.25f));
            }
            // Two triangles per gap between columns; these are the first (cols - 1) * 6 indices,
            // which the winding check below relies on.
            for (int i = 1; i < cols; i++)
            {
                int b = (i - 1) * 2;
                tri.Add(b); tri.Add(b + 1); tri.Add(b + 2);
                tri.Add(b + 1); tri.Add(b + 3); tri.Add(b + 2);
            }
            // side skirts: on the street side they flare out into a kerb
            foreach (float side in new[] { -1f, 1f })
                for (int i = 1; i < cols; i++)
                {
                    // Street columns get a kerb: the skirt's bottom edge flares 1.5 m past the
                    // deck edge and sits at lo + 0.154, which is the ground plus 4 mm. Elsewhere
                    // the skirt hangs straight down to lo, or to at least 5 cm below the deck.
                    bool street = xs[i] <= xStreet + 0.01f;
                    float edge = street ? half + 1.5f : half;
                    float by = street ? lo[i - 1] + 0.154f : Mathf.Min(lo[i - 1], h[i - 1] - 0.05f);
                    float bt = street ? lo[i] + 0.154f : Mathf.Min(lo[i], h[i] - 0.05f);
                    Quad(new Vector3(xs[i - 1], h[i - 1], zc + side * half), new Vector3(xs[i], h[i], zc + side * half),
                         new Vector3(xs[i], bt, zc + side * edge), new Vector3(xs[i - 1], by, zc + side * edge));
                }
            // end cap at the lot
            Quad(new Vector3(xs[cols - 1], h[cols - 1], zc - half), new Vector3(xs[cols - 1], h[cols - 1], zc + half),
                 new Vector3(xs[cols - 1], lo[cols - 1], zc + half), new Vector3(xs[cols - 1], lo[cols - 1], zc - half));
            var mesh = new Mesh
            {
                vertices = verts.ToArray(),
                uv = uv.ToArray(),
                triangles = tri.ToArray()
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // If the first top vertex's normal points down, swapping two indices in each triangle
            // of the first (cols - 1) * 6 entries flips only the top surface to face up and leaves
            // the double-sided skirts alone.
            if (mesh.normals.Length > 0 && mesh.normals[0].y < 0f)
            {
                for (int i = 0; i + 2 < (cols - 1) * 6; i += 3)
                {
                    int t = tri[i + 1];
                    tri[i + 1] = tri[i + 2];
                    tri[i + 2] = t;
                }
                mesh.triangles = tri.ToArray();
                mesh.RecalculateNormals();
            }
            // The deck's MeshCollider uses the same mesh, so the smoothed surface itself is solid.
            var deck = new GameObject("DriveDeck");
            deck.transform.SetParent(root, false);
            deck.AddComponent<MeshFilter>().sharedMesh = mesh;
            deck.AddComponent<MeshRenderer>().sharedMaterial = asphalt;
            deck.AddComponent<MeshCollider>().sharedMesh = mesh;

            // twin white lane lines
            foreach (float side in new[] { -1f, 1f })
            {
                // Each line is a 10 cm strip 12 cm in from a deck edge and 1.2 cm above the
                // surface, drawn only from 1 m east of xStreet. c counts the columns used so the
                // indices stay contiguous, and each segment is added in both windings. A line with
                // fewer than two columns is not created.
                var lv = new List<Vector3>();
                var lt = new List<int>();
                int c = 0;
                for (int i = 0; i < cols; i++)
                {
                    if (xs[i] < xStreet + 1f)
                        continue;
                    float lz = zc + side * (half - 0.12f);
                    lv.Add(root.InverseTransformPoint(new Vector3(xs[i], h[i] + 0.012f, lz - 0.05f)));
                    lv.Add(root.InverseTransformPoint(new Vector3(xs[i], h[i] + 0.012f, lz + 0.05f)));
                    if (c > 0)
                    {
                        int b = (c - 1) * 2;
                        lt.Add(b); lt.Add(b + 1); lt.Add(b + 2);
                        lt.Add(b + 1); lt.Add(b + 3); lt.Add(b + 2);
                        lt.Add(b); lt.Add(b + 2); lt.Add(b + 1);
                        lt.Add(b + 1); lt.Add(b + 2); lt.Add(b + 3);
                    }
                    c++;
                }
                if (c >= 2)
                {
                    var lm = new Mesh { vertices = lv.ToArray(), triangles = lt.ToArray() };
                    lm.RecalculateNormals();
                    lm.RecalculateBounds();
                    var lineGo = new GameObject("DriveLine");
                    lineGo.transform.SetParent(root, false);
                    lineGo.AddComponent<MeshFilter>().sharedMesh = lm;
                    lineGo.AddComponent<MeshRenderer>().sharedMaterial = stripe;
                }
            }

            // measure the result
            float worstBend = 0, worstMound = 0;
            // Bend is the second difference over three columns on each side, i.e. 1.5 m at 0.5 m
            // spacing, reported in cm; mound is the greatest lift above the allowed ground line.
            // Both only feed the log.
            for (int i = 3; i < cols - 3; i++)
                worstBend = Mathf.Max(worstBend, Mathf.Abs(h[i + 3] - 2 * h[i] + h[i - 3]));
            for (int i = 0; i < cols; i++)
                worstMound = Mathf.Max(worstMound, h[i] - g[i]);
            MansionCore.Log?.Msg($"Mansion: driveway deck {xs[0]:0}..{xs[cols - 1]:0} at z {zc:0.0}: street {h[0]:0.00} to lot {h[cols - 1]:0.00}, sharpest bend {worstBend * 100:0.0} cm over 1.5 m, at most {worstMound:0.00} m over the ground.");
            // Returns the deck height at the lot end, which is topY + 0.02.
            return h[cols - 1];
        }

        /// <summary>
        /// Hides what would block the driveway, then lays the deck. The clearing must come first:
        /// DriveGround casts rays against scene colliders and deactivated objects no longer return
        /// hits, so a fence or dumpster left active would lift the deck over itself.
        /// </summary>
        static void Driveway(Transform root)
        {
            Material asphalt = PrivonorCommon.FortifyApi.Mat("mb_drive", new Color(0.2f, 0.2f, 0.21f), 0f, 0.15f);
            Material stripe = PrivonorCommon.FortifyApi.Mat("mb_drive_line", new Color(0.92f, 0.92f, 0.88f), 0f, 0.3f);

            // clear the alley of fence, dumpster and props before laying the deck
            HideNamed("Brick Fence 4m (9)", "Small warehouse");
            HideNamed("Dumpster", "Small warehouse");
            // UnmergeFence runs after HideNamed, so the hidden fence segment, now inactive, is not
            // redrawn from its own renderers.
            UnmergeFence("Small warehouse");
            // The corridor and prop boxes are a little wider than the 3.5 m deck (z 165.7 to 169.3
            // and 165.45 to 169.55) and reach 4 m above the deck.
            ClearCorridor("Small warehouse", -37f, -10f, 165.7f, 169.3f, TopY + 4f);
            ClearProps(-37.5f, RampX1, 165.45f, 169.55f, TopY + 4f);

            // The deck runs from x -38, west of the street line at -36, to RampX1 inside the lot.
            SmoothDrive(root, asphalt, stripe, DriveZ, DriveHalf,
                               -38f, DriveStreetX, RampX1, TopY);
        }

        // flat slab source for the walk surface
        static NavMeshBuildSource SlabSource(float x0, float x1, float z0, float z1)
        {
            // A box 0.2 m thick whose top face lies at TopY; area 0 is the built-in walkable area.
            return new NavMeshBuildSource
            {
                m_Shape = NavMeshBuildSourceShape.Box,
                m_Size = new Vector3(x1 - x0, 0.2f, z1 - z0),
                m_Transform = Matrix4x4.TRS(new Vector3((x0 + x1) * 0.5f, TopY - 0.1f, (z0 + z1) * 0.5f), Quaternion.identity, Vector3.one),
                m_Area = 0
            };
        }

        /// <summary>
        /// Builds a walk surface over the lot. It clears any earlier one, takes the agent type of
        /// whatever NavMeshAgent is found first (else 0), and bakes the main lot and the yard as
        /// two overlapping boxes. It then adds links from the street and the driveway and carves
        /// obstacles under the deck and on dock wall tops. If baking yields nothing, it warns and
        /// stops before adding links or obstacles.
        /// </summary>
        static void NavTop(Transform root)
        {
            NavClear();
            int agent = 0;
            try
            {
                var any = UnityEngine.Object.FindObjectOfType<NavMeshAgent>();
                if (any != null) agent = any.agentTypeID;
            }
            catch { }
            var settings = NavMesh.GetSettingsByID(agent);
            var sources = new Il2CppSystem.Collections.Generic.List<NavMeshBuildSource>();
            sources.Add(SlabSource(MainX0, MainX1, MainZ0, MainZ1));
            // the south yard overlaps the main slab a little so both build as one surface
            sources.Add(SlabSource(LinkX0, LinkX1, LinkZ0, MainZ0 + 0.5f));
            // The bake bounds pad the combined area by 3 m on each side and give it 8 m of height;
            // with the default LinkZ0 the centre is (3, TopY, 142) and the size 36 by 8 by 62.
            var bounds = new Bounds(new Vector3((MainX0 + LinkX1) * 0.5f, TopY, (LinkZ0 + MainZ1) * 0.5f),
                new Vector3(LinkX1 - MainX0 + 6f, 8f, MainZ1 - LinkZ0 + 6f));
            var data = NavMeshBuilder.BuildNavMeshData(settings, sources,
                bounds, Vector3.zero, Quaternion.identity);
            if (data == null)
            {
                MansionCore.Log?.Warning("Mansion: no walk surface built.");
                return;
            }

            _navInst = NavMesh.AddNavMeshData(data);
            _navOn = true;
            // ways on from the street west of the lot
            foreach (float lz in new[] { 144f, 156f })
            {
                // Links step on from the street 2.5 m west of the lot at z 144 and 156 and land at
                // RampX1 on the deck; each is added only when the ground there is within 0.8 m of
                // the deck height.
                var wt = new Vector3(MainX0 - 2.5f, 0f, lz);
                wt.y = GroundAt(wt.x, wt.z, TopY);
                if (Mathf.Abs(wt.y - TopY) < 0.8f)
                    AddLink(wt, new Vector3(RampX1, TopY, lz), 3f, agent);
            }

            // The driveway link starts on the ground 0.8 m west of RampX0, falling back to 1 m
            // below the deck, and ends 1.2 m past the deck's end.
            var start = new Vector3(RampX0 - 0.8f, 0f, DriveZ);
            start.y = GroundAt(start.x, start.z, TopY - 1f);
            AddLink(start, new Vector3(RampX1 + 1.2f, TopY, DriveZ), 3.1f, agent);
            // Carving boxes below the deck, one per slab, cut away walkable area lying under the
            // lot.
            Carve(root, MainX0, MainX1, MainZ0, MainZ1);
            Carve(root, LinkX0, LinkX1, LinkZ0, MainZ0);
            CarveWallTops(root);
            MansionCore.Log?.Msg("Mansion: walk surface on the lot for people and raiders, with ways on from the street and the driveway.");
        }

        // dock wall tops near the lot are closed to walkers
        static void CarveWallTops(Transform root)
        {
            // Searches every collider that touches the lot's bounds (padded 3 m and 20 m tall),
            // keeping solid, enabled ones outside Root whose tops are 1.2 to 8 m above the deck. A
            // collider qualifies when its own name or one of up to four parents contains dockswall
            // or Docks wall, ignoring case, and each one gets a carving box over its top. A
            // failure on one collider skips just that collider.
            int n = 0;
            var box = new Bounds(new Vector3((MainX0 + LinkX1) * 0.5f, TopY, (LinkZ0 + MainZ1) * 0.5f),
                new Vector3(LinkX1 - MainX0 + 6f, 20f, MainZ1 - LinkZ0 + 6f));
            foreach (var col in UnityEngine.Object.FindObjectsOfType<Collider>())
            {
                try
                {
                    if (col == null || col.isTrigger || !col.enabled)
                        continue;
                    if (Root != null && col.transform.IsChildOf(Root.transform))
                        continue;
                    var b = col.bounds;
                    if (!box.Intersects(b))
                        continue;
                    if (b.max.y < TopY + 1.2f || b.max.y > TopY + 8f)
                        continue;
                    string path = col.name;
                    var par = col.transform.parent;
                    int guard = 0;
                    // Builds a path of at most five names, e.g. Parent/Child/Collider, for the
                    // name test.
                    while (par != null && guard++ < 4)
                    {
                        path = par.name + "/" + path;
                        par = par.parent;
                    }
                    if (path.IndexOf("dockswall", StringComparison.OrdinalIgnoreCase) < 0
                        && path.IndexOf("Docks wall", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    var go = new GameObject("MB_WallTopCarve");
                    go.transform.SetParent(root, false);
                    // The box is centred on the collider's top and is 1.6 m tall, so it reaches
                    // 0.8 m above and below, and it is 0.3 m wider on every side.
                    go.transform.position = new Vector3(b.center.x, b.max.y, b.center.z);
                    var ob = go.AddComponent<NavMeshObstacle>();
                    ob.shape = NavMeshObstacleShape.Box;
                    ob.center = Vector3.zero;
                    ob.size = new Vector3(b.size.x + 0.6f, 1.6f, b.size.z + 0.6f);
                    // With carveOnlyStationary off, the carve takes effect without waiting for the
                    // obstacle to count as stationary.
                    ob.carving = true;
                    ob.carveOnlyStationary = false;
                    n++;
                }
                catch { }
            }

            MansionCore.Log?.Msg($"Mansion: {n} dock wall top(s) by the lot closed to walkers.");
        }



        /// <summary>
        /// Registers a two-way link for the given agent type, at least 1 m wide, and stores its
        /// handle for NavClear. The negative cost modifier keeps the area's normal cost. Failures
        /// are logged and skipped.
        /// </summary>
        static void AddLink(Vector3 a, Vector3 b, float width, int agent)
        {
            try
            {
                var d = new NavMeshLinkData
                {
                    m_StartPosition = a,
                    m_EndPosition = b,
                    m_Width = Mathf.Max(1f, width),
                    m_CostModifier = -1f,
                    m_Bidirectional = 1,
                    m_Area = 0,
                    m_AgentTypeID = agent
                };
                _navLinks.Add(NavMesh.AddLink(d));
            }
            catch (System.Exception e)
            {
                MansionCore.Log?.Warning("Mansion: walk link skipped (" + e.Message + ").");
            }
        }

        /// <summary>
        /// Adds a carving box under a rectangle, 0.1 m in from each edge; its top stays 0.45 m
        /// below the deck, so the surface baked at TopY is not cut.
        /// </summary>
        static void Carve(Transform root, float x0, float x1, float z0, float z1)
        {
            var go = new GameObject("MB_UnderCarve");
            go.transform.SetParent(root, false);
            float underBottom = Seabed - 1f;
            float underTop = TopY - 0.45f;
            go.transform.position = new Vector3((x0 + x1) * 0.5f, (underBottom + underTop) * 0.5f, (z0 + z1) * 0.5f);
            var ob = go.AddComponent<NavMeshObstacle>();
            ob.shape = NavMeshObstacleShape.Box;
            ob.center = Vector3.zero;
            ob.size = new Vector3(x1 - x0 - 0.2f, underTop - underBottom, z1 - z0 - 0.2f);
            ob.carving = true;
            ob.carveOnlyStationary = false;
        }

        /// <summary>
        /// Removes the baked data only if some was added, then removes every link. A failed removal
        /// is ignored, so Reset and NavTop can always call this, and both handles are left cleared.
        /// </summary>
        static void NavClear()
        {
            try
            {
                if (_navOn)
                    NavMesh.RemoveNavMeshData(_navInst);
            }
            catch { }
            
            _navOn = false;
            foreach (var link in _navLinks)
            {
                try { NavMesh.RemoveLink(link); } catch { }
            }

            _navLinks.Clear();
        }

        /// <summary>
        /// Deactivates every active object with exactly this name whose direct parent has exactly
        /// parentName, and records each for RestoreHidden. Matches that are already inactive stay
        /// off the list, so restoring never turns on something that was off beforehand.
        /// </summary>
        static void HideNamed(string name, string parentName)
        {
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                if (t == null || t.name != name || t.parent == null || t.parent.name != parentName)
                    continue;
                if (!t.gameObject.activeSelf)
                    continue;
                t.gameObject.SetActive(false);
                _hidden.Add(t.gameObject);
            }
        }

        /// <summary>
        /// True when the name carries LOD followed by a digit other than 0: LOD1 and lod3 match,
        /// while LOD0, LODGroup and names without the tag do not.
        /// </summary>
        static bool FarLod(Renderer r)
        {
            string n = r.name;
            int i = n.IndexOf("LOD", StringComparison.OrdinalIgnoreCase);
            if (i < 0 || i + 3 >= n.Length)
                return false;
            return char.IsDigit(n[i + 3]) && n[i + 3] != '0';
        }

        // helper meshes: no material, plain "Lit" or a default material
        static bool Helper(Renderer r)
        {
            // A name like Lit (Instance) matches the Lit prefix with its space, but Lighting does
            // not; an exception while reading the material counts as not a helper.
            try
            {
                string mn = r.sharedMaterial != null ? r.sharedMaterial.name : "";
                if (r.sharedMaterial == null || mn == "Lit" || mn.StartsWith("Lit ") || mn.StartsWith("Default"))
                    return true;
            }
            catch { }
            return false;
        }

        // 0 for names without an LOD tag, 1 + level for LOD0..LOD9, 99 otherwise
        static int LodIndex(string n)
        {
            int q = n.IndexOf("LOD", StringComparison.OrdinalIgnoreCase);
            if (q < 0)
                return 0;
            // Fence_LOD2 gives 3 and Fence_LODx gives 99. Untagged names rank 0, ahead of LOD0, so
            // UnmergeFence's nearest-level fallback prefers them.
            if (q + 3 < n.Length && char.IsDigit(n[q + 3]))
                return 1 + (n[q + 3] - '0');
            return 99;
        }

        /// <summary>
        /// For each child named with EMC Merge under parentName, switches the fence from the
        /// merged renderers to the separate Brick Fence segments beside it. For each active
        /// segment it keeps one detail level, turns off the other copies and the helper meshes,
        /// and disables the segment's LODGroup. It then turns on the kept renderers and turns
        /// off everything under the merge, recording every change in the undo lists.
        /// </summary>
        static void UnmergeFence(string parentName)
        {
            foreach (Transform merge in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                if (merge == null || merge.parent == null || merge.parent.name != parentName || !merge.name.Contains("EMC Merge"))
                    continue;
                Transform fences = merge.parent;
                int n = 0, off = 0, offM = 0;

                // The first enabled renderer under the merge, read before it is turned off, so
                // kept pieces can copy its receiveShadows.
                Renderer firstMerged = null;
                foreach (var hr in merge.GetComponentsInChildren<Renderer>(true))
                    if (hr.enabled)
                    {
                        firstMerged = hr;
                        break;
                    }

                var kept = new List<Renderer>();
                string log = null;
                for (int i = 0; i < fences.childCount; i++)
                {
                    var seg = fences.GetChild(i);
                    // Inactive segments, such as one HideNamed turned off, are skipped and so stay
                    // invisible once the merge is hidden.
                    if (seg == merge || !seg.gameObject.activeSelf || !seg.name.StartsWith("Brick Fence"))
                        continue;
                    var own = new List<Renderer>();
                    foreach (var r in seg.GetComponentsInChildren<Renderer>(true))
                        if (r != null && r.GetComponent<MeshFilter>() != null && r.GetComponent<MeshFilter>().sharedMesh != null)
                        {
                            // Helper-material meshes are turned off at once; the rest become
                            // candidates in own.
                            if (Helper(r))
                            { if (r.enabled) { r.enabled = false; _rOff.Add(r); off++; } }
                            else
                                own.Add(r);
                        }
                    if (own.Count == 0)
                        continue;
                    // keep the segment's LOD0 renderers, or failing that its nearest level
                    var keep = new HashSet<IntPtr>();
                    var lg = seg.GetComponentInChildren<LODGroup>(true);
                    if (lg != null)
                    {
                        try { var lods = lg.GetLODs(); if (lods != null && lods.Length > 0)
                                foreach (var r in lods[0].renderers)
                                    if (r != null && own.Exists(x => x.Pointer == r.Pointer))
                                        keep.Add(r.Pointer); } catch { }
                    }
                    // Without LOD0 data, every renderer at the lowest LodIndex is kept; e.g.
                    // pieces named LOD1 and LOD2 keep only the LOD1 ones.
                    if (keep.Count == 0)
                    {
                        int near = int.MaxValue;
                        foreach (var r in own)
                            near = Math.Min(near, LodIndex(r.name));
                        foreach (var r in own)
                            if (LodIndex(r.name) == near)
                                keep.Add(r.Pointer);
                    }

                    if (log == null)
                        log = seg.name + ": " + own.Count + " mesh(es), " + keep.Count + " kept";
                    foreach (var r in own)
                    {
                        if (keep.Contains(r.Pointer)) { kept.Add(r);
                            continue; }
                        if (r.enabled) { r.enabled = false; _rOff.Add(r); off++; }
                    }

                    // The LODGroup is disabled so it no longer switches the kept and hidden
                    // renderers.
                    if (lg != null && lg.enabled) { lg.enabled = false; _lgOff.Add(lg); }
                }

                // With nothing kept, the merge is left drawing.
                if (kept.Count == 0)
                {
                    MansionCore.Log?.Msg("Mansion: fence has no own renderers, leaving it.");
                    continue;
                }
                foreach (var r in kept)
                {
                    if (!r.enabled) { r.enabled = true; _rOn.Add(r); }
                    n++;
                    // Kept pieces cast no shadows and take receiveShadows from the merge's first
                    // renderer, or true when there was none.
                    try { r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = firstMerged != null ? firstMerged.receiveShadows : true; } catch { }
                    try { r.lightProbeUsage = LightProbeUsage.BlendProbes; } catch { }
                }

                // Finally, every enabled renderer under the merge goes off.
                foreach (var r in merge.GetComponentsInChildren<Renderer>(true))
                {
                    if (!r.enabled) continue;
                    r.enabled = false;
                    _rOff.Add(r); offM++;
                }
                MansionCore.Log?.Msg("Mansion: fence redrawn from " + n + " pieces (" + off + " other copies off, " + offM + " merged off; e.g. " + log + ").");
            }
        }

        /// <summary>
        /// Deactivates direct children of parentName whose names contain fence, pillar or post, in
        /// any case. A child goes when an enabled renderer, or failing that a solid enabled
        /// collider, has bounds overlapping the x-z box and reaching below yTop. The merge object
        /// is never hidden here, and each hidden object is recorded.
        /// </summary>
        static void ClearCorridor(string parentName, float x0, float x1, float z0, float z1, float yTop)
        {
            int n = 0;
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                if (t == null || t.parent == null || t.parent.name != parentName || t.name.Contains("EMC Merge")
                    || !t.gameObject.activeSelf)
                    continue;

                var lower = t.name.ToLowerInvariant();
                if (!(lower.Contains("fence") || lower.Contains("pillar") || lower.Contains("post")))
                    continue;

                bool overlaps = false;
                foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || !r.enabled)
                        continue;
                    var b = r.bounds;
                    if (b.max.x > x0 && b.min.x < x1 && b.max.z > z0 && b.min.z < z1 && b.min.y < yTop)
                    {
                        overlaps = true;
                        break;
                    }
                }

                if (!overlaps)
                    foreach (var col in t.GetComponentsInChildren<Collider>(true))
                    {
                        if (col == null || !col.enabled || col.isTrigger)
                            continue;
                        var b = col.bounds;
                        if (b.max.x > x0 && b.min.x < x1 && b.max.z > z0 && b.min.z < z1 && b.min.y < yTop)
                        {
                            overlaps = true;
                            break;
                        }
                    }

                if (!overlaps)
                    continue;

                t.gameObject.SetActive(false);
                _hidden.Add(t.gameObject);
                n++;
            }

            if (n > 0)
                MansionCore.Log?.Msg($"Mansion: {n} fence part(s) cleared out of the driveway.");
        }

        /// <summary>
        /// Hides small loose props in a box: any active object outside Root whose lowercase name
        /// contains one of the words and whose direct parent's name does not. It must also have no
        /// NetworkObject on it or above, its active renderers together must span at most 8 m in x
        /// and z, and their combined bounds must overlap the box below yTop. Words match as
        /// substrings, so Crate_02 and Trash Bin both count.
        /// </summary>
        static void ClearProps(float x0, float x1, float z0, float z1, float yTop)
        {
            string[] propWords = { "forklift", "pallet", "crate", "dumpster", "bin", "barrel", "cone", "wheelchair" };
            const float maxSpan = 8f;
            int n = 0;
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                if (t == null || !t.gameObject.activeInHierarchy)
                    continue;
                if (Root != null && t.IsChildOf(Root.transform))
                    continue;
                var name = t.name.ToLowerInvariant();
                bool nameHit = false;
                foreach (var w in propWords)
                    if (name.Contains(w)) { nameHit = true; break; }
                if (!nameHit)
                    continue;

                // a prop inside another prop goes with its parent
                if (t.parent != null)
                {
                    var pn = t.parent.name.ToLowerInvariant();
                    bool container = false;
                    foreach (var w in propWords)
                        if (pn.Contains(w)) { container = true; break; }
                    if (container)
                        continue;
                }

                // networked objects are left alone
                if (t.GetComponentInParent<Il2CppFishNet.Object.NetworkObject>() != null)
                    continue;

                var rs = t.GetComponentsInChildren<Renderer>(false);
                if (rs.Length == 0)
                    continue;
                // The combined bounds start from the first renderer and grow over all of them.
                var b = rs[0].bounds;
                foreach (var r in rs)
                    b.Encapsulate(r.bounds);
                if (b.size.x > maxSpan || b.size.z > maxSpan)
                    continue;
                if (b.max.x <= x0 || b.min.x >= x1 || b.max.z <= z0 || b.min.z >= z1 || b.min.y >= yTop)
                    continue;

                t.gameObject.SetActive(false);
                _hidden.Add(t.gameObject);
                n++;
            }

            if (n > 0)
                MansionCore.Log?.Msg($"Mansion: {n} yard prop(s) moved off the driveway.");
        }

        /// <summary>
        /// Undoes every recorded change: LOD groups go back on, renderers this code turned on go
        /// off, those it turned off go on, and hidden objects are reactivated; then every list is
        /// emptied. Destroyed entries are skipped.
        /// </summary>
        static void RestoreHidden()
        {
            foreach (var g in _lgOff)
            {
                try
                {
                    if (g != null) g.enabled = true;
                }
                catch { }
            }
            _lgOff.Clear();
            foreach (var r in _rOn)
            {
                try { if (r != null) r.enabled = false; } catch { }
            }

            foreach (var r in _rOff)
            {
                try { if (r != null) r.enabled = true; } catch { }
            }

            _rOn.Clear();
            _rOff.Clear();
            foreach (var g in _hidden)
            {
                try { if (g != null) g.SetActive(true); } catch { }
            }

            _hidden.Clear();
        }

        /// <summary>
        /// Undoes the previous pass, then repeats the alley clearing with the same names and boxes
        /// Driveway uses, without rebuilding the deck, and returns a status text.
        /// </summary>
        internal static string DevRefence()
        {
            RestoreHidden();
            HideNamed("Brick Fence 4m (9)", "Small warehouse");
            HideNamed("Dumpster", "Small warehouse");
            UnmergeFence("Small warehouse");
            ClearCorridor("Small warehouse", -37f, -10f, 165.7f, 169.3f, TopY + 4f);
            ClearProps(-37.5f, RampX1, 165.45f, 169.55f, TopY + 4f);
            return "alley redone";
        }

        /// <summary>
        /// Reset runs first so a rebuild starts from a clean scene, and Measure must run before any
        /// geometry because TopY and LinkZ0 feed every position below. A failure in the driveway,
        /// the lamps or the walk surface is logged and the rest still builds; any other exception
        /// aborts the build with a warning.
        /// </summary>
        public static void Build()
        {
            Reset();
            try
            {
                Measure();
                Root = new GameObject("MansionBuildProperty");
                // Root sits at the main lot's centre, (3, TopY, 154); Box converts world corners
                // into its local space.
                Root.transform.position = new Vector3((MainX0 + MainX1) * 0.5f, TopY, (MainZ0 + MainZ1) * 0.5f);
                var root = Root.transform;
                Material slab = PrivonorCommon.FortifyApi.Mat("mb_wall", new Color(0.40f, 0.39f, 0.37f), 0f, 0.10f);
                Material grass = PrivonorCommon.FortifyApi.Mat("mb_lawn", new Color(0.20f, 0.31f, 0.15f), 0f, 0.05f);
                Material concrete = PrivonorCommon.FortifyApi.Mat("mb_slab", new Color(0.45f, 0.45f, 0.43f), 0f, 0.10f);
                Material pad = PrivonorCommon.FortifyApi.Mat("mb_pad", new Color(0.24f, 0.25f, 0.27f), 0f, 0.15f);
                Material paint = PrivonorCommon.FortifyApi.Mat("mb_paint", new Color(0.95f, 0.78f, 0.15f), 0f, 0.30f);
                PrivonorCommon.FortifyApi.Mat("mb_rail", new Color(0.18f, 0.19f, 0.20f), 0.6f, 0.4f);

                ClearTrees();
                try { Driveway(root); }
                catch (Exception e) { MansionCore.Log?.Warning("Mansion: driveway skipped (" + e.Message + ")."); }

                // solid slabs from the seabed up to the deck
                float ySlab = TopY - Seabed;
                // ySlab = TopY - Seabed, e.g. -3.85 + 11 = 7.15 m, so the slabs run from -11 up to
                // the deck; the 6 cm insets keep their sides just inside the nominal bounds.
                Box(root, "Main", MainX0 + 0.06f, MainX1 - 0.06f, MainZ0 + 0.06f, MainZ1 - 0.06f, TopY - ySlab, TopY, slab, true);

                // The yard slab reaches 0.3 m into the main lot and its top sits 4 mm lower, so
                // the overlapping top faces are not coplanar.
                Box(root, "Link", LinkX0 + 0.06f, LinkX1 - 0.06f, LinkZ0 + 0.06f, MainZ0 + 0.3f, TopY - ySlab, TopY - 0.004f, slab, true);

                // The lawn and paving are 2 cm layers without colliders; the lawn is inset 1.5 m,
                // which leaves room for the walkways.
                Box(root, "Lawn", MainX0 + 1.5f, MainX1 - 1.5f, MainZ0 + 1.5f, MainZ1 - 1.5f, TopY, TopY + 0.02f, grass, false);
                Box(root, "Paving", -0.5f, LinkX1 - 1.5f, LinkZ0 + 1.5f, MainZ0 + 1.5f, TopY, TopY + 0.02f, concrete, false);

                Vector3 pc = PadCentre;
                // The pad is 11 by 11 m around PadCentre, 5 cm thick on the paving; the four
                // yellow lines are 0.3 m wide and 1.5 cm thick on top of it, and meet at the
                // corners without overlapping.
                Box(root, "Pad", pc.x - 5.5f, pc.x + 5.5f, pc.z - 5.5f, pc.z + 5.5f, TopY + 0.02f, TopY + 0.07f, pad, false);
                Box(root, "PadLineW", pc.x - 5.5f, pc.x - 5.2f, pc.z - 5.5f, pc.z + 5.5f, TopY + 0.07f, TopY + 0.085f, paint, false);
                Box(root, "PadLineE", pc.x + 5.2f, pc.x + 5.5f, pc.z - 5.5f, pc.z + 5.5f, TopY + 0.07f, TopY + 0.085f, paint, false);
                Box(root, "PadLineS", pc.x - 5.2f, pc.x + 5.2f, pc.z - 5.5f, pc.z - 5.2f, TopY + 0.07f, TopY + 0.085f, paint, false);
                Box(root, "PadLineN", pc.x - 5.2f, pc.x + 5.2f, pc.z + 5.2f, pc.z + 5.5f, TopY + 0.07f, TopY + 0.085f, paint, false);
                PadText(root, pc);

                // walkways around the lawn and the yard
                Material asph = PrivonorCommon.FortifyApi.Mat("mb_walk", new Color(0.47f, 0.47f, 0.45f), 0f, 0.05f);
                // Walkways are 1.5 m strips, 3 cm thick, along the lot's edges and the paving's
                // west side; none has a collider.
                Box(root, "WalkN", MainX0, MainX1, MainZ1 - 1.5f, MainZ1, TopY, TopY + 0.03f, asph, false);
                Box(root, "WalkW", MainX0, RampX1, MainZ0 + 1.5f, MainZ1 - 1.5f, TopY, TopY + 0.03f, asph, false);
                Box(root, "WalkE", MainX1 - 1.5f, MainX1, LinkZ0 + 1.5f, MainZ1 - 1.5f, TopY, TopY + 0.03f, asph, false);
                Box(root, "WalkS", LinkX0, LinkX1, LinkZ0, LinkZ0 + 1.5f, TopY, TopY + 0.03f, asph, false);
                Box(root, "WalkLinkW", LinkX0, -0.5f, LinkZ0 + 1.5f, MainZ0, TopY, TopY + 0.03f, asph, false);
                Box(root, "WalkMainS", MainX0, -0.5f, MainZ0, MainZ0 + 1.5f, TopY, TopY + 0.03f, asph, false);

                MakeSign(root);
                try { LotLights(root); }
                catch (Exception e) { MansionCore.Log?.Warning("Mansion: lot lights skipped (" + e.Message + ")."); }
                Built = true;
                // Both registrations take getters, so they read Root and Owned when called and
                // keep working after a rebuild or a purchase. The yard's offset (5, 0.03, -28) is
                // the yard centre (8, 126) minus Root's (3, 154) with the default LinkZ0.
                Schedule2.Game.PropKit.Register(Code, "Mansion Build Property", () => (Lot.Root != null ? Lot.Root.transform : null), new UnityEngine.Vector3(0f, 0.03f, 0f), 29f, 31f, () => Owned, 12f, false);
                Schedule2.Game.PropKit.Register($"{Code}_yard", "Mansion Build Property (South Yard)", () => (Lot.Root != null ? Lot.Root.transform : null), new UnityEngine.Vector3(5f, 0.03f, (LinkZ0 + MainZ0) * 0.5f - (MainZ0 + MainZ1) * 0.5f), 19f, MainZ0 - LinkZ0 + 1f, () => Owned, 12f, false);
                // The dock point is the pad centre 8 cm up, just above the pad's top at 7 cm, in
                // Root's local space.
                Vector3 padLocal = Root.transform.InverseTransformPoint(pc + Vector3.up * 0.08f);
                Schedule2.Game.PropKit.SetDock(Code, padLocal, 0f);
                Schedule2.Game.PropKit.SetEmployees(Code, 6);
                try { NavTop(root); }
                catch (Exception e) { MansionCore.Log?.Warning("Mansion: walk surface skipped (" + e.Message + ")."); }
                MansionCore.Log.Msg($"Mansion Build Property: lot built (top {TopY:0.00}, link from z {LinkZ0:0.0}), {(Owned ? "owned" : "for sale")}.");
            }
            catch (Exception e)
            {
                MansionCore.Log.Warning("Mansion Build Property: build failed: " + e);
            }
        }

        // deck height from the street around the lot, and where the south yard starts
        static void Measure()
        {
            // Casts down from y 25 at four points west of the lot and keeps hits between y -6 and
            // 1 on colliders whose name or parent name contains road, sidewalk or terrain. TopY
            // becomes the median plus 6 cm, taking the upper middle for an even count. Example:
            // hits at -3.95, -3.91 and -3.90 give -3.91 + 0.06 = -3.85.
            var ys = new List<float>();
            foreach (var p in new[] { new Vector3(-17f, 0f, 137f), new Vector3(-17f, 0f, 142f), new Vector3(-17f, 0f, 148f), new Vector3(-11f, 0f, 137f) })
                foreach (var h in Physics.RaycastAll(new Vector3(p.x, 25f, p.z), Vector3.down, 50f, ~0, QueryTriggerInteraction.Ignore))
                {
                    var n = h.collider.name.ToLowerInvariant() + "|" + (h.collider.transform.parent != null ? h.collider.transform.parent.name.ToLowerInvariant() : "");
                    if (n.Contains("road") || n.Contains("sidewalk") || n.Contains("terrain"))
                    {
                        if (h.point.y > -6f && h.point.y < 1f)
                            ys.Add(h.point.y);
                    }
                }

            ys.Sort();
            TopY = ys.Count == 0 ? -3.85f : ys[ys.Count / 2] + 0.06f;
            // LinkZ0 is reset before the scan so a repeated build does not keep the previous
            // value.
            LinkZ0 = 114f;
            // the south yard starts just north of the storage warehouse
            try
            {
                foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
                {
                    if (t == null || t.name != "Storage warehouse")
                        continue;
                    foreach (var r in t.GetComponentsInChildren<Renderer>())
                    {
                        var b = r.bounds;
                        // Renderers of any object named Storage warehouse that overlap the yard's
                        // x range and end between LinkZ0 - 0.3 and z 125 push LinkZ0 to their
                        // north face plus 0.3 m. Each hit raises the threshold, so the result is
                        // the largest such face: faces at 117 and 118.2 give 118.5 in either
                        // order.
                        if (b.max.x >= LinkX0 && b.min.x <= LinkX1 && b.max.z > LinkZ0 - 0.3f && b.max.z < 125f)
                            LinkZ0 = b.max.z + 0.3f;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// True for a point over the main lot or the yard, edges included, from 1.5 m below to 40 m
        /// above the deck, and false while Built is false. Example: (0, TopY, 120) is in the yard,
        /// while (-5, TopY, 120) lies west of it.
        /// </summary>
        public static bool InLot(Vector3 p)
        {
            if (!Built)
                return false;
            if (p.y < TopY - 1.5f || p.y > TopY + 40f)
                return false;
            bool main = p.x >= MainX0 && p.x <= MainX1 && p.z >= MainZ0 && p.z <= MainZ1;
            bool link = p.x >= LinkX0 && p.x <= LinkX1 && p.z >= LinkZ0 && p.z <= MainZ0;
            return main || link;
        }

        /// <summary>
        /// Registers overlapping circles over the lot. Four cover the main lot at (3 ± 7.5, 154 ±
        /// 8), each with radius sqrt(7.5² + 8²) + 0.5 ≈ 11.47 m. Two run along the yard at x 8, a
        /// quarter and three quarters of the way from LinkZ0 to MainZ0; with LinkZ0 at 114 that is
        /// z 120 and 132, with radius sqrt(100 + 36) + 0.5 ≈ 12.16 m. Ids run from mb_lot_0 to
        /// mb_lot_5, and a failed call skips only that circle.
        /// </summary>
        static void ClearTrees()
        {
            float cx = (MainX0 + MainX1) * 0.5f;
            float cz = (MainZ0 + MainZ1) * 0.5f;
            float sx = 7.5f, sz = 8f;
            float r = Mathf.Sqrt(sx * sx + sz * sz) + 0.5f;
            int n = 0;
            foreach (var px in new[] { -1f, 1f })
                foreach (var pz in new[] { -1f, 1f })
                    try { FortifyApi.AddTreeClearing("mb_lot_" + n++, new Vector3(cx + px * sx, TopY, cz + pz * sz), r); }
                    catch { }
            float dx = 8f, dzLen = (MainZ0 - LinkZ0) * 0.25f;
            float dr = Mathf.Sqrt(10f * 10f + dzLen * dzLen) + 0.5f;
            foreach (var mult in new[] { 1f, 3f })
                try { FortifyApi.AddTreeClearing("mb_lot_" + n++, new Vector3(dx, TopY, LinkZ0 + mult * dzLen), dr); }
                catch { }
        }

        /// <summary>
        /// Places a static cube spanning a world-space box, with its centre converted into root's
        /// local space. The size is passed unchanged, which matches world size while root is
        /// unscaled, as Root is.
        /// </summary>
        static void Box(Transform root, string name, float x0, float x1, float z0, float z1, float y0, float y1,
                        Material m, bool collider)
        {
            var c = new Vector3((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, (z0 + z1) * 0.5f);
            var p = PrivonorCommon.FortifyApi.Part(root, PrimitiveType.Cube, root.InverseTransformPoint(c),
                new Vector3(x1 - x0, y1 - y0, z1 - z0), m, default, collider: collider, name: name);
            p.isStatic = true;
        }

        /// <summary>
        /// The sign stands at (-8.8, TopY, 140.6), 3.2 m and 2.6 m in from the lot's south-west
        /// corner, turned -135 degrees. It has two 3 m posts and a 3.4 by 1.6 m board, which
        /// carries its only collider. The text starts empty, and SetSign fills it.
        /// </summary>
        static void MakeSign(Transform root)
        {
            _sign = new Vector3(MainX0 + 3.2f, TopY, MainZ0 + 2.6f);
            Material post = PrivonorCommon.FortifyApi.Mat("mb_post", new Color(0.35f, 0.24f, 0.15f), 0f, 0.2f);
            Material board = PrivonorCommon.FortifyApi.Mat("mb_board", new Color(0.96f, 0.95f, 0.9f), 0f, 0.3f);
            var sign = new GameObject("Sign");
            sign.transform.SetParent(root, false);
            _signGo = sign;
            sign.transform.position = _sign;
            sign.transform.rotation = Quaternion.Euler(0f, -135f, 0f);
            PrivonorCommon.FortifyApi.Part(sign.transform, PrimitiveType.Cube, new Vector3(-1.5f, 1.5f, 0.0f),
                new Vector3(0.14f, 3f, 0.14f), post, default, collider: false);
            PrivonorCommon.FortifyApi.Part(sign.transform, PrimitiveType.Cube, new Vector3(1.5f, 1.5f, 0.0f),
                new Vector3(0.14f, 3f, 0.14f), post, default, collider: false);
            PrivonorCommon.FortifyApi.Part(sign.transform, PrimitiveType.Cube, new Vector3(0f, 2.2f, 0f),
                new Vector3(3.4f, 1.6f, 0.06f), board, default, collider: true, name: "Board");
            _signText = Text(sign.transform, "", new Vector3(0f, 2.2f, 0.04f), new Vector2(3.1f, 1.4f),
                Color.black);
            SetSign();
        }

        /// <summary>
        /// The text is created at root, then moved in world space to 3.8 m south of the pad centre
        /// at the painted-line height. It is laid flat by a 90 degree tilt that replaces the 180
        /// degree turn Text applies; a null from Text means nothing is placed.
        /// </summary>
        static void PadText(Transform root, Vector3 pc)
        {
            var t = Text(root, "DELIVERIES", Vector3.zero,
                new Vector2(8f, 1.6f), new Color(0.95f, 0.78f, 0.15f));
            if (t == null)
                return;
            t.fontSizeMax = 30f;
            t.ForceMeshUpdate();
            t.transform.position = new Vector3(pc.x, TopY + 0.085f, pc.z - 3.8f);
            t.transform.rotation = Quaternion.Euler(90f, 0f, 0f); // flat on the pad
        }

        /// <summary>
        /// Makes a bold, centred, auto-sized TextMeshPro in a box of the given size, turned 180
        /// degrees about y. On any exception it logs and returns null, which both callers handle.
        /// </summary>
        static TextMeshPro Text(Transform parent, string text, Vector3 local, Vector2 size, Color col)
        {
            try
            {
                var go = new GameObject("Text");
                go.transform.SetParent(parent, false);
                go.transform.localPosition = local;
                go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                var t = go.AddComponent<TextMeshPro>();
                t.text = text;
                t.enableAutoSizing = true;
                t.fontSizeMin = 0.3f;
                t.fontSizeMax = 4f;
                t.alignment = TextAlignmentOptions.Center;
                t.color = col;
                t.fontStyle = FontStyles.Bold;
                t.textWrappingMode = TextWrappingModes.Normal;
                t.rectTransform.sizeDelta = size;
                t.ForceMeshUpdate();
                return t;
            }
            catch (Exception e)
            {
                MansionCore.Log.Msg("Mansion Build Property: text skipped (" + e.Message + ").");
                return null;
            }
        }

        /// <summary>
        /// Shows the sign only while the lot is unowned, and in that case writes the sale text over
        /// four lines, e.g. FOR SALE, MANSION BUILD, PROPERTY, $75,000.
        /// </summary>
        static void SetSign()
        {
            try
            {
                if (_signGo != null)
                    _signGo.SetActive(!Owned);     // once you own it there is no sign
            }
            catch { }
            if (_signText == null || Owned)
                return;
            try
            {
                _signText.text = $"FOR SALE\nMANSION BUILD\nPROPERTY\n${Price:N0}";
                _signText.color = new Color(0.12f, 0.12f, 0.14f);
                _signText.ForceMeshUpdate();
            }
            catch { }
        }

        /// <summary>
        /// Defaults both flags to false, then reads the stored string: a leading 1 means owned and
        /// any t means told, so 1t sets both and 0 sets neither. A missing key or a failed read
        /// keeps the defaults.
        /// </summary>
        public static void Load()
        {
            Owned = false;
            _told = false;
            try
            {
                string s = PrivonorCommon.FortifyApi.GetData(DataKey);
                if (!string.IsNullOrEmpty(s))
                {
                    Owned = s.StartsWith("1");
                    _told = s.Contains("t");
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the format Load reads; write failures are ignored.
        /// </summary>
        public static void Save()
        {
            try
            {
                PrivonorCommon.FortifyApi.SetData(DataKey, (Owned ? "1" : "0") + (_told ? "t" : ""));
            }
            catch { }
        }

        /// <summary>
        /// Refuses before a build, when already owned, or when bank plus cash falls short.
        /// Otherwise the bank pays up to the price and cash pays the rest. Example: bank 50,000 and
        /// cash 30,000 give an online charge of 50,000 and a cash charge of 25,000, while bank
        /// 80,000 pays all 75,000. A thrown payment returns a failure text without granting
        /// ownership.
        /// </summary>
        public static string Buy()
        {
            if (!Built)
                return "Load a save first.";
            if (Owned)
                return "You already own it.";
            // paid from the bank first, the rest in cash
            float bank = Bank, cash = Cash;
            if (bank + cash < Price)
                return $"The Mansion Build Property costs ${Price:N0}. You have ${bank + cash:N0}.";
            try
            {
                if (bank >= Price)
                    Money.CreateOnlineTransaction("Mansion Build Property", -Price, 1f, "Bought the Mansion Build Property");
                else
                {
                    if (bank > 0f)
                        Money.CreateOnlineTransaction("Mansion Build Property", -bank, 1f, "Bought the Mansion Build Property");
                    Money.ChangeCashBalance(-(Price - bank), true, true);
                }
            }
            catch (System.Exception e)
            {
                MansionCore.Log.Warning("Mansion Build Property: payment failed: " + e.Message);
                return "Payment failed.";
            }

            // After paying, the flag is saved at once, the sign hides, and Apply registers the
            // build area within this call instead of waiting for Update.
            Owned = true;
            Save();
            SetSign();
            Apply();
            PrivonorCommon.FortifyApi.Notify("Mansion Build Property is yours", "Build your mansion on it with House Builder. Regular items place on it like any property, and deliveries come to the pad by the Stash and Dash.");
            return "Bought.";
        }

        // the lot is a build area only while it is owned
        static void Apply()
        {
            // Acts only when the wanted state differs from _area, so Update can call this every
            // frame; the area test is InLot, so the area covers the yard too. API errors are
            // swallowed after _area has been updated.
            bool want = Owned && Built;
            if (want == _area)
                return;
            _area = want;
            try
            {
                if (want)
                    PrivonorCommon.FortifyApi.AddBuildArea("mansion_build_lot", new Func<Vector3, bool>(InLot), Root != null ? Root.transform : null);
                else
                    PrivonorCommon.FortifyApi.RemoveBuildArea("mansion_build_lot");
            }
            catch { }
        }

        /// <summary>
        /// Tears down everything Build made: the lamp list, build area, nav data, hidden scenery
        /// and Root; then clears Built and the sign and hint references. Owned and _told are left
        /// alone, so ownership survives a rebuild.
        /// </summary>
        public static void Reset()
        {
            Lamps.Clear();
            _area = false;
            NavClear();
            try { FortifyApi.RemoveBuildArea("mansion_build_lot"); } catch { }
            RestoreHidden();
            if (Root != null)
                UnityEngine.Object.DestroyImmediate(Root);
            Root = null;
            Built = false;
            _signText = null;
            _signGo = null;
            _hint = null;
        }

        public static void Update()
        {
            // _hint is cleared first, so Gui only draws a prompt chosen this frame; nothing else
            // runs until the lot is built and save data is ready.
            _hint = null;
            if (!Built || !PrivonorCommon.FortifyApi.DataReady)
                return;
            Apply();
            try { LampTick(); } catch { }
            Player p = Player.Local;
            if (p == null)
                return;
            Vector3 pp = p.transform.position;

            // The sale notice fires once per save, only for the host within 60 m of the sign; Save
            // stores _told alongside ownership.
            if (!_told && PrivonorCommon.FortifyApi.IsHost && Vector3.Distance(pp, _sign) < 60f)
            {
                _told = true;
                PrivonorCommon.FortifyApi.Notify("Mansion Build Property", $"A flat lot behind the shooting range is for sale, ${Price:N0}. Buy it at its sign, then build a mansion on it with House Builder.");
            }

            // While the lot is unowned and the player stands in it with a build handler active on
            // the build manager, a reminder is shown and then held back for 30 s of real time;
            // guests are told the host must buy.
            if (!Owned && Time.unscaledTime > _nextBuyHint && InLot(pp))
            {
                bool building = false;
                try
                {
                    var bm = NetworkSingleton<BuildManager>.Instance;
                    building = bm != null && bm.currentBuildHandler != null;
                }
                catch { }

                if (building)
                {
                    _nextBuyHint = Time.unscaledTime + 30f;
                    PrivonorCommon.FortifyApi.Notify("Buy the lot first",
                        PrivonorCommon.FortifyApi.IsGuest
                            ? $"Items only go on the Mansion Build Property once the host buys it (${Price:N0}, sign at the lot's corner by Hyland Range)."
                            : $"Items only go on the Mansion Build Property once you own it. Buy it at the sign on the lot's corner by Hyland Range (${Price:N0}).");
                }
            }

            // Past here the player is within 3.2 m of the sign of an unowned lot.
            if (Owned || Vector3.Distance(pp, _sign) > 3.2f)
                return;
            if (PrivonorCommon.FortifyApi.IsGuest)
            {
                _hint = $"Mansion Build Property: ${Price:N0}. The host can buy it.";
                return;
            }

            // A host who is short sees the price and their combined funds; otherwise they get a
            // key prompt, and pressing the use key buys, with Buy's result text discarded.
            float have = Bank + Cash;
            if (have < Price)
            {
                _hint = $"Mansion Build Property: ${Price:N0} (you have ${have:N0})";
                return;
            }

            _hint = $"[{PrivonorCommon.FortifyApi.UseKey}] Buy the Mansion Build Property (${Price:N0})";
            if (PrivonorCommon.FortifyApi.KeyDown(PrivonorCommon.FortifyApi.UseKey))
                Buy();
        }

        /// <summary>
        /// Draws whatever prompt Update left in _hint.
        /// </summary>
        public static void Gui()
        {
            if (_hint != null)
                PrivonorCommon.FortifyApi.Hint(_hint);
        }

        // House Builder refuses to place on the lot until it is bought
        static void AimPost(ref bool __result, ref Vector3 pos, ref string problem)
        {
            // As a Harmony postfix, __result is the original Aim's return value, while pos and
            // problem bind by name to Aim's parameters, so the patched method must have parameters
            // with those names. It only turns an accepted placement inside an unowned lot into a
            // refusal with a reason, and an exception leaves the result unchanged.
            try
            {
                if (__result && !Owned && InLot(pos))
                {
                    __result = false;
                    problem = $"Buy the Mansion Build Property first (${Price:N0}, sign at the lot's corner by Hyland Range).";
                }
            }
            catch { }
        }

        /// <summary>
        /// Looks up each builder type by full name and patches its Aim method with AimPost. A
        /// missing type or method is skipped quietly, other failures are logged, and the final log
        /// reports how many were patched.
        /// </summary>
        public static void PatchHouseBuilder(HarmonyLib.Harmony h)
        {
            int ok = 0;
            foreach (var hbName in new[] { "HouseBuilder.Building", "HoldTheFort.Building" })
                try
                {
                    var pt = FindType(hbName);
                    if (pt == null)
                        continue;
                    var m = AccessTools.Method(pt, "Aim");
                    if (m == null)
                        continue;
                    h.Patch(m, postfix: new HarmonyMethod(typeof(Lot), nameof(AimPost)));
                    ok++;
                }
                catch (Exception e)
                {
                    MansionCore.Log.Msg("Mansion Build Property: " + hbName + " gate skipped (" + e.Message + ").");
                }

            MansionCore.Log.Msg($"Mansion Build Property: House Builder gate on {ok} builder(s).");
        }

        // one strip along a polyline, edges offset along the bend normal
        static void AlleyStrip(Transform root, string name, List<Vector3> pts, float width, Material m)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            var uv = new List<Vector2>();
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                // The tangent comes from the neighbours on each side, one-sided at the ends, and
                // is flattened to the ground plane, with +z as the fallback for a zero tangent.
                // The offset (tz, 0, -tx) is its horizontal perpendicular, so for a tangent along
                // +z the edges sit at x ± width / 2.
                Vector3 prev = pts[Mathf.Max(0, i - 1)];
                Vector3 next = pts[Mathf.Min(n - 1, i + 1)];
                Vector3 tg = next - prev;
                tg.y = 0f;
                if (tg.sqrMagnitude < 1e-6f)
                    tg = Vector3.forward;
                tg.Normalize();
                Vector3 nrm = new Vector3(tg.z, 0f, -tg.x) * (width * 0.5f);
                v.Add(pts[i] - nrm);
                v.Add(pts[i] + nrm);
                // v grows by one unit per point, so the texture repeats once per segment.
                uv.Add(new Vector2(0f, i));
                uv.Add(new Vector2(1f, i));
                if (i == 0)
                    continue;

                int b = (i - 1) * 2;
                t.Add(b); t.Add(b + 2); t.Add(b + 1);
                t.Add(b + 1); t.Add(b + 2); t.Add(b + 3);
            }

            var mesh = new Mesh
            {
                vertices = v.ToArray(),
                uv = uv.ToArray(),
                triangles = t.ToArray()
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // If the first vertex's normal points down, reversing the whole index list reverses
            // every triangle's winding and flips the strip to face up.
            if (mesh.normals.Length > 0 && mesh.normals[0].y < 0f)
            {
                t.Reverse();
                mesh.triangles = t.ToArray();
                mesh.RecalculateNormals();
            }

            // The points are used unchanged as local coordinates, so pts must already be in root's
            // space; the strip also gets a collider from the same mesh.
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = m;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
        }
    }
}
