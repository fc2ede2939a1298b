/*
 * Creates a buyable building lot on the map at runtime and tracks who owns it. Build measures the
 * ground and lays collider blocks for the main pad and the causeway. It paves a driveway ramp
 * after hiding the fence pieces and props in its path, registers the lot with PropKit as two
 * properties with a delivery dock, and bakes a walk surface with links and carving obstacles. Load
 * and Save keep ownership and a one-time notice flag in one stored string, and Buy takes payment
 * from the bank first and then from cash. Update runs each frame and drives the notices, the buy
 * hint and the buy key, Gui draws that hint, and Reset undoes everything Build changed. A Harmony
 * postfix on the builders' Aim method refuses any placement inside the lot until it is owned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MelonLoader;
using S1API.Money;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using FybApi = S2_MB.FybCommon.FortifyApi;

namespace MansionBuild
{
    // The Mansion Build Property: a lot behind the shooting range, sold at a sign.
    // Once bought, House Builder may build on it, deliveries land on a pad, and regular
    // items place on it like on any other property. The host buys it.
    internal static class Lot
    {
        /// <summary>
        /// Buy compares this against bank plus cash. The sign, hints and notices print it with
        /// thousands separators, e.g. $75,000.
        /// </summary>
        public const float Price = 75000f;
        /// <summary>
        /// Property id given to PropKit. The south yard registers under this id with "_yard"
        /// appended, and the dock and the employee count are set on this id only.
        /// </summary>
        public const string Code = "mb_lot";
        /// <summary>
        /// Key under which Save writes the ownership string through FybApi.SetData and Load reads
        /// it back.
        /// </summary>
        private const string DataKey = "MansionBuildOwned";

        // The main pad spans x -12..18, z 138..170. Its top height is measured when the
        // lot is built; this is the fallback.
        private const float MainX0 = -12f, MainX1 = 18f, MainZ0 = 138f, MainZ1 = 170f;
        // The causeway: x -2..18, from z 114 (moved north past a storage warehouse standing
        // there) up to the main pad.
        private static float LinkZ0 = 114f;
        /// <summary>
        /// Top height of the pad and causeway. Measure overwrites it on every Build, and every box,
        /// label, walk source, link and InLot's height band is placed relative to it, so it must be
        /// set before anything is laid.
        /// </summary>
        public static float TopY = -3.85f;
        private const float LinkX0 = -2f, LinkX1 = 18f;
        /// <summary>
        /// Bottom of the fill blocks. With the fallback top of -3.85 each fill block is 7.15 m
        /// deep.
        /// </summary>
        private const float Seabed = -11f;

        /// <summary>
        /// Parent of everything Build creates, centred on the main pad. Reset destroys it, and
        /// GroundAt, CarveWallTops and ClearProps skip its children so the lot's own geometry never
        /// counts as map ground or clutter.
        /// </summary>
        public static GameObject Root;
        /// <summary>
        /// Owned is the stored purchase state. Built becomes true only once the blocks and the sign
        /// exist, and until then InLot returns false, Buy refuses and Update returns at once.
        /// </summary>
        public static bool Owned, Built;
        /// <summary>
        /// World position of the sign's foot. Update measures the 60 m notice range and the 3.2 m
        /// buy range from it.
        /// </summary>
        private static Vector3 _sign;
        private static Il2CppTMPro.TextMeshPro _signText;
        private static GameObject _signGo;
        /// <summary>
        /// Cleared at the start of every Update and drawn by Gui when it is not null.
        /// </summary>
        private static string _hint;
        /// <summary>
        /// _area remembers whether the build area is registered, so Apply adds or removes it only
        /// on a change. _told is the one-time notice flag, stored together with ownership.
        /// </summary>
        private static bool _area, _told;
        /// <summary>
        /// Unscaled time before which the "buy the lot first" notice stays quiet. Each time it is
        /// shown this moves 30 s ahead.
        /// </summary>
        private static float _nextBuyHint;

        // The driveway from the street along z 167.5, up a ramp onto the lot's west edge.
        private const float DriveZ = 167.5f;
        private const float DriveHalf = 1.75f; // a 3.5m lane
        /// <summary>
        /// West end of the paved strip, where the first ground sample is taken.
        /// </summary>
        private const float DriveStreetX = -36.0f;
        private const float RampX0 = -21f;     // ramp foot (on the street)
        private const float RampX1 = -10.5f;   // ramp top (on the lot's pad)

        // ---- building -----------------------------------------------------------------

        private static Type FindType(string name)
        {
            // Looks the full type name up in each loaded assembly, so the builder types are found
            // without a compile-time reference. Assemblies whose GetType throws are skipped, and
            // the first match wins.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null;
                try { t = a.GetType(name, false); } catch { }
                if (t != null) return t;
            }
            // Null when no assembly has the type, and PatchHouseBuilder then skips that name.
            return null;
        }

        /// <summary>
        /// Centre of the 11 m delivery pad, 8 m north of the causeway's south end. With LinkZ0 at
        /// 114 this is z 122, so the pad spans x 5..16 and z 116.5..127.5.
        /// </summary>
        public static Vector3 PadCentre => new Vector3(10.5f, TopY, LinkZ0 + 8f);

        /// <summary>
        /// Point test used as the build-area predicate, by Update's warning and by the Aim postfix.
        /// It is true only after Build, within a band from 1.5 m below the top to 40 m above it,
        /// and inside either rectangle. Example: with TopY -3.85, the point (0, -3, 150) passes the
        /// band and the main rectangle.
        /// </summary>
        public static bool InLot(Vector3 p)
        {
            if (!Built) return false;
            if (p.y < TopY - 1.5f || p.y > TopY + 40f) return false;
            bool main = p.x >= MainX0 && p.x <= MainX1 && p.z >= MainZ0 && p.z <= MainZ1;
            bool link = p.x >= LinkX0 && p.x <= LinkX1 && p.z >= LinkZ0 && p.z <= MainZ0;
            // The causeway rectangle runs up to MainZ0, so the two rectangles share the seam line
            // and no gap opens between them.
            return main | link;
        }

        // Keep the map's trees off the lot: four round clearings over the main pad and two
        // along the causeway.
        private static void ClearTrees()
        {
            // The clearing centres are the four corners of a 15 by 16 m box around (3, 154). The
            // radius is the half-diagonal plus 0.5, sqrt(7.5² + 8²) + 0.5 ≈ 11.47 m, so each
            // circle reaches both the box centre and its own corner of the main pad.
            float cx = 3f, cz = 154f, hx = 7.5f, hz = 8f;
            float r = Mathf.Sqrt(hx * hx + hz * hz) + 0.5f;
            // Running counter that gives each clearing its own id, mb_lot_0 to mb_lot_5, across
            // both loops. Each clearing has its own try, so one failure does not stop the rest.
            int n = 0;
            foreach (float sx in new[] { -1f, 1f })
            {
                foreach (float sz in new[] { -1f, 1f })
                {
                    try { FybApi.AddTreeClearing("mb_lot_" + n++, new Vector3(cx + sx * hx, TopY, cz + sz * hz), r); }
                    catch { }
                }
            }
            float lx = 8f;
            // A quarter of the causeway's length. With LinkZ0 at 114 this is 6 m, so the circles
            // at k = 1 and 3 sit at z 120 and 132 with radius sqrt(100 + 36) + 0.5 ≈ 12.16 m.
            float step = (MainZ0 - LinkZ0) * 0.25f;
            float lr = Mathf.Sqrt(10f * 10f + step * step) + 0.5f;
            foreach (float k in new[] { 1f, 3f })
            {
                try { FybApi.AddTreeClearing("mb_lot_" + n++, new Vector3(lx, TopY, LinkZ0 + k * step), lr); }
                catch { }
            }
        }

        /// <summary>
        /// Rebuilds from scratch. Reset first drops any earlier lot, its walk data and the
        /// hidden-object changes, so calling Build twice does not stack copies. An exception in the
        /// main block is logged, and Built stays false if it is thrown before the sign is made.
        /// </summary>
        public static void Build()
        {
            Reset();
            try
            {
                // Measure must come before Root is placed, because every height below is taken
                // from the TopY it sets.
                Measure();
                Root = new GameObject("MansionBuildProperty");
                // Root sits at the main pad's centre at top height, e.g. (3, TopY, 154). Box and
                // the dock point convert world coordinates into this local space.
                Root.transform.position = new Vector3((MainX0 + MainX1) * 0.5f, TopY,
                                                      (MainZ0 + MainZ1) * 0.5f);
                Transform t = Root.transform;
                var wall = S2_MB.FybCommon.FortifyApi.Mat("mb_wall", new Color(0.40f, 0.39f, 0.37f), 0f, 0.10f);
                var lawn = S2_MB.FybCommon.FortifyApi.Mat("mb_lawn", new Color(0.20f, 0.31f, 0.15f), 0f, 0.05f);
                var slab = S2_MB.FybCommon.FortifyApi.Mat("mb_slab", new Color(0.45f, 0.45f, 0.43f), 0f, 0.10f);
                var padm = S2_MB.FybCommon.FortifyApi.Mat("mb_pad", new Color(0.24f, 0.25f, 0.27f), 0f, 0.15f);
                var paint = S2_MB.FybCommon.FortifyApi.Mat("mb_paint", new Color(0.95f, 0.78f, 0.15f), 0f, 0.3f);
                var rail = S2_MB.FybCommon.FortifyApi.Mat("mb_rail", new Color(0.18f, 0.19f, 0.2f), 0.6f, 0.4f);

                // Tree clearings and the driveway come before the fill blocks. A driveway failure
                // is only logged, and the rest of the lot still builds.
                ClearTrees();
                try { Driveway(t); }
                catch (Exception de) { MansionCore.Log?.Warning("Mansion: driveway skipped (" + de.Message + ")."); }

                // Main pad: one solid block down to seabed.
                float fill = TopY - Seabed;
                // Fill blocks are inset 0.06 m from the nominal edges, run from Seabed up to the
                // top and get colliders. With the top at -3.85 the main block is 29.88 by 7.15 by
                // 31.88 m.
                Box(t, "Main", MainX0 + 0.06f, MainX1 - 0.06f, MainZ0 + 0.06f, MainZ1 - 0.06f,
                    TopY - fill, TopY, wall, true);
                // Causeway down to seabed.
                Box(t, "Link", LinkX0 + 0.06f, LinkX1 - 0.06f, LinkZ0 + 0.06f, MainZ0 + 0.3f,
                    TopY - fill, TopY - 0.004f, wall, true);
                // Lawn and concrete on top (visual, sits just above the surface).
                Box(t, "Lawn", MainX0 + 0.4f, MainX1 - 0.4f, MainZ0 + 0.4f, MainZ1 - 0.4f,
                    TopY, TopY + 0.02f, lawn, false);
                // The paving runs 0.4 m past MainZ0 onto the main pad and the causeway fill runs
                // 0.3 m past it, so the seam is covered above and below. The causeway's top is 4
                // mm lower, so the two tops are not coplanar where they overlap.
                Box(t, "Paving", LinkX0 + 0.4f, LinkX1 - 0.4f, LinkZ0 + 0.4f, MainZ0 + 0.4f,
                    TopY, TopY + 0.02f, slab, false);

                // Delivery pad: an 11m concrete square on the causeway.
                Vector3 pc = PadCentre;
                // Pad corners taken from its centre. With PadCentre at (10.5, TopY, 122) this
                // gives x 5..16 and z 116.5..127.5.
                float px0 = pc.x - 5.5f, px1 = pc.x + 5.5f, pz0 = pc.z - 5.5f, pz1 = pc.z + 5.5f;
                // Surfaces stack upward: the lawn and paving end at +0.02, the pad at +0.035 and
                // the painted lines at +0.045.
                Box(t, "Pad", px0, px1, pz0, pz1, TopY + 0.02f, TopY + 0.035f, padm, false);
                // Painted edge lines and the pad's lettering.
                const float lw = 0.3f;
                // Four 0.3 m lines lie along the inside of the pad's edges. The west and east
                // lines run the full depth and the south and north lines the full width, so they
                // overlap at the corners.
                Box(t, "PadLineW", px0, px0 + lw, pz0, pz1, TopY + 0.035f, TopY + 0.045f, paint, false);
                Box(t, "PadLineE", px1 - lw, px1, pz0, pz1, TopY + 0.035f, TopY + 0.045f, paint, false);
                Box(t, "PadLineS", px0, px1, pz0, pz0 + lw, TopY + 0.035f, TopY + 0.045f, paint, false);
                Box(t, "PadLineN", px0, px1, pz1 - lw, pz1, TopY + 0.035f, TopY + 0.045f, paint, false);
                PadText(t, pc);
                // Concrete walkways around the lot.
                var walk = S2_MB.FybCommon.FortifyApi.Mat("mb_walk", new Color(0.47f, 0.47f, 0.45f), 0f, 0.05f);
                // Walkways start 1 mm above the lawn top and end at +0.03, below the painted
                // lines.
                float wy = TopY + 0.021f;
                // The west walkway spans x -12 to -10.5, from the lot's west edge to the ramp top,
                // over the whole depth of the main pad.
                Box(t, "WalkW", MainX0, RampX1, MainZ0, MainZ1, wy, TopY + 0.03f, walk, false);
                // Along the north edge.
                Box(t, "WalkN", MainX0, MainX1, 168.5f, MainZ1, wy, TopY + 0.03f, walk, false);
                // Along the east edge, from the causeway's end to the north edge.
                Box(t, "WalkE", MainX1 - 1.5f, MainX1, LinkZ0, MainZ1, wy, TopY + 0.03f, walk, false);
                // Along the causeway's south end.
                Box(t, "WalkS", LinkX0, MainX1, LinkZ0, LinkZ0 + 1.5f, wy, TopY + 0.03f, walk, false);
                // Up the causeway's west edge and along the main pad's south edge.
                Box(t, "WalkLinkW", LinkX0, LinkX0 + 1.5f, LinkZ0, MainZ0 + 1.5f, wy, TopY + 0.03f, walk, false);
                Box(t, "WalkMainS", MainX0, LinkX0 + 1.5f, MainZ0, MainZ0 + 1.5f, wy, TopY + 0.03f, walk, false);

                // The sign is made before Built is set. A PropKit registration that throws after
                // that point is logged by the outer catch, and Built stays true.
                MakeSign(t);
                // The south yard's z offset from Root is (LinkZ0 + MainZ0) / 2 - 154, e.g. 126 -
                // 154 = -28 for LinkZ0 at 114, with a depth of 138 - 114 + 1 = 25 m.
                Built = true;
                // The main lot as a property, usable while owned.
                Schedule2.Game.PropKit.Register(Code, "Mansion Build Property",
                    () => Root != null ? Root.transform : null,
                    new Vector3(0f, 0.03f, 0f), 29f, 31f,
                    () => Owned, 12f, false);
                // The causeway as a second property.
                Schedule2.Game.PropKit.Register(Code + "_yard", "Mansion Build Property (South Yard)",
                    () => Root != null ? Root.transform : null,
                    new Vector3(5f, 0.03f, (LinkZ0 + MainZ0) * 0.5f - 154f), 19f, MainZ0 - LinkZ0 + 1f,
                    () => Owned, 12f, false);
                // Deliveries land in the middle of the pad.
                Vector3 landAt = t.InverseTransformPoint(pc + Vector3.up * 0.04f);
                // The dock point is given in Root's local space, 4 cm above the top. With Root at
                // (3, TopY, 154) the pad centre becomes local (7.5, 0.04, -32).
                Schedule2.Game.PropKit.SetDock(Code, landAt, 0f);
                // The employee count is set on the main id only. The yard id gets none here.
                Schedule2.Game.PropKit.SetEmployees(Code, 6);
                // The walk surface is baked last, after every collider exists. If it fails, the
                // failure is logged and the lot stays in place.
                try { NavTop(t); }
                catch (Exception ne) { MansionCore.Log?.Warning("Mansion: walk surface skipped (" + ne.Message + ")."); }
                MansionCore.Log.Msg($"Mansion Build Property: lot built (top {TopY:0.00}, link from z {LinkZ0:0.0}), {(Owned ? "owned" : "for sale")}.");
            }
            catch (Exception e) { MansionCore.Log.Warning("Mansion Build Property: build failed: " + e); }
        }

        // Sample the road/terrain height by the lot's west edge so the slab sits on the
        // map's ground, and find where the causeway starts.
        private static void Measure()
        {
            // Ground heights are collected from four sample columns. Each ray starts at y 25 and
            // runs 50 m down.
            var ys = new List<float>();
            Vector3[] samples = {
                new Vector3(-17f, 0f, 137f), new Vector3(-17f, 0f, 142f), new Vector3(-17f, 0f, 148f),
                new Vector3(Seabed, 0f, 137f)
            };
            foreach (var s in samples)
            {
                // RaycastAll returns every collider crossed, on all layers, ignoring triggers.
                var hits = Physics.RaycastAll(new Vector3(s.x, 25f, s.z), Vector3.down, 50f, -1, QueryTriggerInteraction.Ignore);
                foreach (var h in hits)
                {
                    // A hit counts as ground when its collider's name or its parent's name,
                    // lower-cased and joined with a bar, contains road, sidewalk or terrain.
                    string nm = h.collider.name.ToLowerInvariant() + "|" +
                                (h.collider.transform.parent != null ? h.collider.transform.parent.name.ToLowerInvariant() : "");
                    if (nm.Contains("road") || nm.Contains("sidewalk") || nm.Contains("terrain"))
                    {
                        // Only heights between -6 and 1 are kept.
                        if (h.point.y > -6f && h.point.y < 1f) ys.Add(h.point.y);
                    }
                }
            }
            // Sorting lets the middle entry serve as the median. For hits at -3.95, -3.91 and
            // -3.90, index 3 / 2 = 1 picks -3.91, so TopY becomes -3.85. With an even count, the
            // upper of the two middle entries is taken.
            ys.Sort();
            // The median ground height plus a few centimetres; the fallback if nothing was hit.
            TopY = ys.Count == 0 ? -3.85f : ys[ys.Count / 2] + 0.06f;

            // The causeway's south end: just north of a storage warehouse standing in that strip.
            LinkZ0 = 114f;
            // LinkZ0 is reset to 114 first, so every build starts from the default. Each renderer
            // of an object named exactly "Storage warehouse" that overlaps the causeway's x span
            // and ends north of the current start but south of z 125 moves the start 0.3 m past
            // its north face. The threshold follows LinkZ0, so the northernmost face wins in any
            // order, e.g. a face at 117.2 gives 117.5.
            try
            {
                foreach (var tr in UnityEngine.Object.FindObjectsOfType<Transform>())
                {
                    if (tr == null || tr.name != "Storage warehouse") continue;
                    foreach (var r in tr.GetComponentsInChildren<Renderer>())
                    {
                        var b = r.bounds;
                        if (b.max.x < LinkX0 || b.min.x > LinkX1 || b.max.z <= LinkZ0 - 0.3f || b.max.z >= 125f) continue;
                        LinkZ0 = b.max.z + 0.3f;
                    }
                }
            }
            catch { }
        }

        // A static box (fill, lawn, pad, line, walkway).
        private static void Box(Transform root, string name, float x0, float x1, float z0, float z1,
                                float y0, float y1, Material m, bool collider)
        {
            // Box takes world-space extents and a height range and converts the centre into root's
            // local space. Example: the pad, x 5..16, z 116.5..127.5, y +0.02..+0.035, becomes an
            // 11 by 0.015 by 11 m cube.
            var centre = new Vector3((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, (z0 + z1) * 0.5f);
            var p = S2_MB.FybCommon.FortifyApi.Part(root, PrimitiveType.Cube,
                root.InverseTransformPoint(centre), new Vector3(x1 - x0, y1 - y0, z1 - z0), m,
                null, collider, name);
            // Marked as a static object once it has been created.
            p.isStatic = true;
        }

        // The for-sale sign: a board on two posts with dark lettering, hidden once the lot
        // is owned. The text is left out without TextMeshPro.
        private static void MakeSign(Transform root)
        {
            // The position is stored in _sign first, so Update can measure distances even if the
            // label fails. The sign stands near the main pad's south-west corner at top height.
            _sign = new Vector3(-8.8f, TopY, 140.6f);
            var wood = S2_MB.FybCommon.FortifyApi.Mat("mb_post", new Color(0.35f, 0.24f, 0.15f), 0f, 0.2f);
            var board = S2_MB.FybCommon.FortifyApi.Mat("mb_board", new Color(0.96f, 0.95f, 0.9f), 0f, 0.3f);
            var go = new GameObject("Sign");
            go.transform.SetParent(root, false);
            _signGo = go;
            go.transform.position = _sign;
            // Turned -135° about the vertical axis. The posts, board and label below are laid out
            // in this turned local frame.
            go.transform.rotation = Quaternion.Euler(0f, -135f, 0f);
            FybApi.Part(go.transform, PrimitiveType.Cube, new Vector3(-1.5f, 1.5f, 0f), new Vector3(0.14f, 3f, 0.14f), wood, null, false);
            FybApi.Part(go.transform, PrimitiveType.Cube, new Vector3(1.5f, 1.5f, 0f), new Vector3(0.14f, 3f, 0.14f), wood, null, false);
            // Only the board, named Board, gets a collider. The two posts are purely visual.
            FybApi.Part(go.transform, PrimitiveType.Cube, new Vector3(0f, 2.2f, 0f), new Vector3(3.4f, 1.6f, 0.06f), board, null, true, "Board");
            // The label is made empty, 4 cm in front of the board's centre along local z, and
            // SetSign fills it in. Text returns null on failure, which SetSign tolerates.
            _signText = Text(go.transform, "", new Vector3(0f, 2.2f, 0.04f), new Vector2(3.1f, 1.4f), Color.black);
            SetSign();
        }

        // "DELIVERIES" lying flat on the pad, near its south edge.
        private static void PadText(Transform root, Vector3 pc)
        {
            // The label is made at root's origin and then moved in world space. Its maximum font
            // size is raised from Text's 4 to 30, so auto-sizing can fill the 8 by 1.6 m rect.
            var tm = Text(root, "DELIVERIES", Vector3.zero, new Vector2(8f, 1.6f), new Color(0.95f, 0.78f, 0.15f));
            if (tm == null) return;
            tm.fontSizeMax = 30f;
            tm.ForceMeshUpdate();
            // Placed 3.8 m south of the pad centre, e.g. z 118.2 when the pad centre is at z 122,
            // which is inside the south line ending at 116.8. It sits 5 mm above the painted
            // lines.
            tm.transform.position = new Vector3(pc.x, TopY + 0.05f, pc.z - 3.8f);
            tm.transform.rotation = Quaternion.Euler(90f, 0f, 0f); // lying flat on the pad
        }

        /// <summary>
        /// Builds a bold, centred, wrapping TextMeshPro label under parent, turned 180° about y and
        /// auto-sized between 0.3 and 4 within the given rect. Any failure is logged and returns
        /// null, so callers must check.
        /// </summary>
        private static Il2CppTMPro.TextMeshPro Text(Transform parent, string text, Vector3 local,
                                                    Vector2 size, Color col)
        {
            try
            {
                var go = new GameObject("Text");
                go.transform.SetParent(parent, false);
                go.transform.localPosition = local;
                go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                var tm = go.AddComponent<Il2CppTMPro.TextMeshPro>();
                tm.text = text;
                tm.enableAutoSizing = true;
                tm.fontSizeMin = 0.3f;
                tm.fontSizeMax = 4f;
                tm.alignment = Il2CppTMPro.TextAlignmentOptions.Center;
                tm.color = col;
                tm.fontStyle = Il2CppTMPro.FontStyles.Bold;
                tm.textWrappingMode = Il2CppTMPro.TextWrappingModes.Normal;
                tm.rectTransform.sizeDelta = size;
                tm.ForceMeshUpdate();
                return tm;
            }
            catch (Exception e) { MansionCore.Log.Msg("Mansion Build Property: text skipped (" + e.Message + ")."); return null; }
        }

        /// <summary>
        /// Called from MakeSign and after a purchase. The sign object is active only while the lot
        /// is unowned, and only then is the four-line text written, ending in the price, e.g.
        /// $75,000.
        /// </summary>
        private static void SetSign()
        {
            // The sign shows until the property is bought, then it is hidden.
            try { if (_signGo != null) _signGo.SetActive(!Owned); } catch { }
            if (_signText == null || Owned) return;
            try
            {
                _signText.text = $"FOR SALE\nMANSION BUILD\nPROPERTY\n${Price:N0}";
                _signText.color = new Color(0.12f, 0.12f, 0.14f);
                _signText.ForceMeshUpdate();
            }
            catch { }
        }

        // ---- ownership ---------------------------------------------------------------

        public static void Load()
        {
            // Both flags start false, so a missing or empty record means unsold and not yet
            // announced. A read failure leaves them that way.
            Owned = false;
            _told = false;
            try
            {
                string d = FybApi.GetData(DataKey);
                if (!string.IsNullOrEmpty(d))
                {
                    // The record is "1" or "0", optionally followed by "t". For example, "1t" is
                    // owned and announced, and "0" is unowned and not announced.
                    Owned = d.StartsWith("1");
                    _told = d.Contains("t");
                }
            }
            catch { }
        }

        public static void Save()
        {
            // Writes the same format that Load reads. A failed write is ignored.
            try { FybApi.SetData(DataKey, (Owned ? "1" : "0") + (_told ? "t" : "")); } catch { }
        }

        /// <summary>
        /// Balance reads that return 0 when the money API throws, so a failure looks like an empty
        /// account rather than an error.
        /// </summary>
        private static float Bank { get { try { return Money.GetOnlineBalance(); } catch { return 0f; } } }
        private static float Cash { get { try { return Money.GetCashBalance(); } catch { return 0f; } } }

        /// <summary>
        /// Returns a message instead of throwing. It needs a built lot and no earlier purchase, and
        /// bank plus cash must reach the price.
        /// </summary>
        public static string Buy()
        {
            if (!Built) return "Load a save first.";
            if (Owned) return "You already own it.";
            float b = Bank, c = Cash;
            if (b + c < Price) return $"The Mansion Build Property costs ${Price:N0}. You have ${b + c:N0}.";
            try
            {
                // The bank pays in full when it can. Otherwise the whole bank balance is taken and
                // cash covers the rest, e.g. bank 50,000 and cash 30,000 give a -50,000 online
                // transaction and a -25,000 cash change.
                if (b >= Price) Money.CreateOnlineTransaction("Mansion Build Property", -Price, 1f, "Bought the Mansion Build Property");
                else
                {
                    if (b > 0f) Money.CreateOnlineTransaction("Mansion Build Property", -b, 1f, "Bought the Mansion Build Property");
                    Money.ChangeCashBalance(-(Price - b), true, true);
                }
            }
            catch (Exception e) { MansionCore.Log.Warning("Mansion Build Property: payment failed: " + e.Message); return "Payment failed."; }
            // State changes only after payment: ownership is saved, the sign is hidden and the
            // build area is turned on.
            Owned = true;
            Save();
            SetSign();
            Apply();
            FybApi.Notify("Mansion Build Property is yours",
                "Build your mansion on it with House Builder. Regular items place on it like any property, and deliveries come to the pad by the Stash and Dash.");
            return "Bought.";
        }

        // The lot is a build area while it is owned.
        private static void Apply()
        {
            // Toggle keyed on _area, so the build area is added once when the lot is both owned
            // and built and removed once when it stops being so. InLot is passed as the area test,
            // with Root as its anchor.
            bool on = Owned && Built;
            if (on == _area) return;
            _area = on;
            try
            {
                if (on) FybApi.AddBuildArea("mansion_build_lot", InLot, Root != null ? Root.transform : null);
                else FybApi.RemoveBuildArea("mansion_build_lot");
            }
            catch { }
        }

        /// <summary>
        /// Per-frame driver. It clears the hint, waits until the lot is built and stored data is
        /// ready, re-runs Apply, and then works on the local player's position: a one-time host
        /// notice within 60 m of the sign, a throttled warning when a builder is active inside the
        /// unowned lot, and the buy hint within 3.2 m of the sign.
        /// </summary>
        public static void Update()
        {
            _hint = null;
            if (!Built || !FybApi.DataReady) return;
            Apply();
            var pl = Il2CppScheduleOne.PlayerScripts.Player.Local;
            if (pl == null) return;
            Vector3 p = pl.transform.position;

            if (!_told && FybApi.IsHost && Vector3.Distance(p, _sign) < 60f)
            {
                // Set here in memory. It is written out only when Save next runs, for example at
                // purchase.
                _told = true;
                FybApi.Notify("Mansion Build Property", $"A flat lot behind the shooting range is for sale, ${Price:N0}. Buy it at its sign, then build a mansion on it with House Builder.");
            }

            // House Builder in its footprint but the lot not yours: say so.
            if (!Owned && Time.unscaledTime > _nextBuyHint && InLot(p))
            {
                // A builder counts as active when the build manager singleton has a current build
                // handler. Any failure counts as not active.
                bool builderOut = false;
                try
                {
                    var bm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Building.BuildManager>.Instance;
                    builderOut = bm != null && bm.currentBuildHandler != null;
                }
                catch { }
                if (builderOut)
                {
                    // The throttle moves only when the notice is shown, so the check repeats every
                    // frame until then and afterwards waits 30 s of unscaled time. Guests and
                    // hosts get different wording.
                    _nextBuyHint = Time.unscaledTime + 30f;
                    FybApi.Notify("Buy the lot first",
                        FybApi.IsGuest
                            ? $"Items only go on the Mansion Build Property once the host buys it (${Price:N0}, sign at the lot's corner by Hyland Range)."
                            : $"Items only go on the Mansion Build Property once you own it. Buy it at the sign on the lot's corner by Hyland Range (${Price:N0}).");
                }
            }

            // From here only the unowned case near the sign remains. Guests get a hint they cannot
            // act on, players short of money see their total, and anyone else may buy with the use
            // key.
            if (Owned || Vector3.Distance(p, _sign) > 3.2f) return;
            if (FybApi.IsGuest) { _hint = $"Mansion Build Property: ${Price:N0}. The host can buy it."; return; }
            float total = Bank + Cash;
            if (total < Price) { _hint = $"Mansion Build Property: ${Price:N0} (you have ${total:N0})"; return; }
            _hint = $"[{FybApi.UseKey}] Buy the Mansion Build Property (${Price:N0})";
            // Buy's message is dropped. On success Owned flips, so the next frame returns at the
            // check above.
            if (FybApi.KeyDown(FybApi.UseKey)) Buy();
        }

        /// <summary>
        /// Draws whatever hint Update left for this frame, if any.
        /// </summary>
        public static void Gui() { if (_hint != null) FybApi.Hint(_hint); }

        // ---- driveway + walk surface ----------------------------------------------------

        // Topmost solid (non-trigger) surface under a point, skipping our own slabs, so the ramp
        // ends sit on whatever the map has there.
        private static float GroundAt(float x, float z, float fallback)
        {
            // NaN means no hit yet, and the highest qualifying hit wins. Colliders under Root are
            // skipped, as are tall thin ones, more than 2 m high and less than 1.5 m wide in x.
            // Example: hits at -3.9 and -0.5 give -0.5, and no hits give fallback.
            float best = float.NaN;
            var hits = Physics.RaycastAll(new Vector3(x, 20f, z), Vector3.down, 40f, -1, QueryTriggerInteraction.Ignore);
            foreach (var h in hits)
            {
                if (Root != null && h.collider.transform.IsChildOf(Root.transform)) continue;
                if (h.collider.bounds.size.y > 2f && h.collider.bounds.size.x < 1.5f) continue; // a post, not ground
                if (float.IsNaN(best) || h.point.y > best) best = h.point.y;
            }
            return float.IsNaN(best) ? fallback : best;
        }

        // A box from a to b, `width` wide and `thick` thick, with its top on the line between them.
        private static void Slab(Transform root, string name, Vector3 a, Vector3 b, float width, float thick, Material m, bool collider)
        {
            // LookRotation points local z from a to b, so length goes on z, width on x and
            // thickness on y. The centre is lowered by half the thickness along the slab's own up
            // axis, so the top face lies on the line from a to b.
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            var c = go.GetComponent<Collider>();
            // The primitive's collider is removed when none is wanted, as for the painted lines.
            if (!collider && c != null) UnityEngine.Object.Destroy(c);
            Vector3 d = b - a;
            Vector3 mid = (a + b) * 0.5f;
            float len = d.magnitude;
            Quaternion rot = Quaternion.LookRotation(d.normalized, Vector3.up);
            go.transform.position = mid - rot * Vector3.up * (thick * 0.5f);
            go.transform.rotation = rot;
            go.transform.localScale = new Vector3(width, thick, len);
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            // worldPositionStays keeps the world placement computed above.
            go.transform.SetParent(root, true);
        }

        // The driveway: clears the warehouse's dumpster, fence pieces and loose props out of the
        // route, paves the street strip following the ground, and ramps up onto the lot.
        private static void Driveway(Transform root)
        {
            var asphalt = S2_MB.FybCommon.FortifyApi.Mat("mb_drive", new Color(0.2f, 0.2f, 0.21f), 0f, 0.15f);
            var line = S2_MB.FybCommon.FortifyApi.Mat("mb_drive_line", new Color(0.92f, 0.92f, 0.88f), 0f, 0.3f);
            // Hides one named fence piece and a dumpster under the warehouse, then unmerges its
            // fence so that hidden pieces actually disappear. It then clears the remaining fence
            // parts and the props inside the route, where ClearCorridor acts on single pieces and
            // skips the merge object.
            HideNamed("Brick Fence 4m (9)", "Small warehouse");
            HideNamed("Dumpster", "Small warehouse");
            UnmergeFence("Small warehouse");
            ClearCorridor("Small warehouse", -22.5f, -10f, 165.7f, 169.3f, TopY + 4f);
            // The props box spans z 165.75 to 169.25, exactly the 3.5 m lane around DriveZ, and
            // runs from x -34 to the ramp top.
            ClearProps(-34f, RampX1, 165.75f, 169.25f, TopY + 4f);

            // The street end takes the ground height plus 4 cm. The loop then samples every 1 m
            // from x -35 to -21, 16 points in all, and each sample falls back on the previous
            // height when its ray finds nothing.
            float y = GroundAt(DriveStreetX, DriveZ, TopY) + 0.04f;
            var pts = new List<Vector3> { new Vector3(DriveStreetX, y, DriveZ) };
            for (float x = -35f; x <= -20.99f; x++)
            {
                float gy = GroundAt(x, DriveZ, y) + 0.04f;
                pts.Add(new Vector3(x, gy, DriveZ));
                y = gy;
            }
            if (pts.Count >= 2)
            {
                var local = new List<Vector3>();
                // Converted to root's local space, since the strip's object sits at root's origin.
                foreach (var p in pts) local.Add(root.InverseTransformPoint(p));
                AlleyStrip(root, "DriveAlley", local, DriveHalf * 2f, asphalt);
            }

            // The ramp foot reuses the height sampled last, at x -21 (RampX0), so it meets the end
            // of the strip. The top sits 2 cm above the lot's top, level with the lawn.
            var foot = new Vector3(RampX0, y, DriveZ);
            var top = new Vector3(RampX1, TopY + 0.02f, DriveZ);
            // A 3.5 m wide, 0.4 m thick ramp with a collider, running 10.5 m horizontally from x
            // -21 to -10.5.
            Slab(root, "DriveRamp", foot, top, 3.5f, 0.4f, asphalt, true);
            foreach (float s in new[] { -1f, 1f })
            {
                // Two lines, 1.63 m each side of centre and 12 mm above the ramp's top, so they
                // stay inside its 1.75 m half-width. They have no collider.
                var off = new Vector3(0f, 0.012f, s * 1.63f);
                Slab(root, "DriveLine", foot + off, top + off, 0.1f, 0.02f, line, false);
            }
            MansionCore.Log?.Msg($"Mansion: driveway from the street ({DriveStreetX:0}, {DriveZ:0}) up onto the lot, ramp {foot.y:0.00} to {top.y:0.00}.");
        }

        // A flat box source for the walk-surface bake, at the lot's top height.
        private static NavMeshBuildSource SlabSource(float x0, float x1, float z0, float z1)
        {
            // A 0.2 m thick box whose top lies at TopY, with its centre 0.1 m lower. Area 0 is the
            // default walkable area.
            return new NavMeshBuildSource
            {
                m_Shape = NavMeshBuildSourceShape.Box,
                m_Size = new Vector3(x1 - x0, 0.2f, z1 - z0),
                m_Transform = Matrix4x4.TRS(new Vector3((x0 + x1) * 0.5f, TopY - 0.1f, (z0 + z1) * 0.5f), Quaternion.identity, Vector3.one),
                m_Area = 0
            };
        }

        // Bake a walk surface over the lot, join it to the ground west of it and to the driveway
        // with links, and close the fill's underside and the dock wall tops to walkers.
        private static void NavTop(Transform root)
        {
            // Earlier walk data and links are removed first, so rebuilding does not stack
            // surfaces.
            NavClear();
            int agent = 0;
            // The agent type comes from any agent found in the scene, falling back to 0. The bake
            // settings and every link use the same id.
            try { var an = UnityEngine.Object.FindObjectOfType<NavMeshAgent>(); if (an != null) agent = an.agentTypeID; } catch { }
            var set = NavMesh.GetSettingsByID(agent);

            var sources = new Il2CppSystem.Collections.Generic.List<NavMeshBuildSource>();
            sources.Add(SlabSource(MainX0, MainX1, MainZ0, MainZ1));
            // The causeway, up to the pad's front edge.
            sources.Add(SlabSource(LinkX0, MainX1, LinkZ0, 138.5f));

            // The bounds cover x -15..21, 8 m of height around the top, and the lot's z span plus
            // 3 m at each end. For LinkZ0 114 that is centre z 142 and depth 62.
            var bounds = new Bounds(new Vector3(3f, TopY, (LinkZ0 + MainZ1) * 0.5f),
                new Vector3(36f, 8f, MainZ1 - LinkZ0 + 6f));
            var data = NavMeshBuilder.BuildNavMeshData(set, sources, bounds,
                Vector3.zero, Quaternion.identity);
            // A null result is logged and returns before any links or carving, leaving _navOn
            // false.
            if (data == null) { MansionCore.Log?.Warning("Mansion: no walk surface built."); return; }
            _navInst = NavMesh.AddNavMeshData(data);
            _navOn = true;
            // Links from the ground west of the lot, where it is about level with the top.
            foreach (float z in new[] { 144f, 156f })
            {
                var from = new Vector3(-14.5f, 0f, z);
                from.y = GroundAt(from.x, from.z, TopY);
                // Links from the west ground at z 144 and 156 to x -10.5 on the lot are added only
                // where that ground is within 0.8 m of the top.
                if (Mathf.Abs(from.y - TopY) < 0.8f)
                    AddLink(from, new Vector3(RampX1, TopY, z), 3f, agent);
            }
            // Up the driveway ramp.
            var drive = new Vector3(-21.8f, 0f, DriveZ);
            // The driveway link runs from near the ramp foot at x -21.8 to x -9.3 on the lot and
            // is 3.1 m wide. Its fallback height is 1 m below the top.
            drive.y = GroundAt(drive.x, drive.z, TopY - 1f);
            AddLink(drive, new Vector3(-9.3f, TopY, DriveZ), 3.1f, agent);
            // One obstacle per fill block, added after the bake. The causeway's obstacle stops at
            // MainZ0, so the two do not overlap.
            Carve(root, MainX0, MainX1, MainZ0, MainZ1);
            Carve(root, LinkX0, MainX1, LinkZ0, MainZ0);
            CarveWallTops(root);
            MansionCore.Log?.Msg("Mansion: walk surface on the lot for people and raiders, with ways on from the street and the driveway.");
        }

        // Close the tops of the dock walls standing in or by the lot to walkers.
        private static void CarveWallTops(Transform root)
        {
            // Considers every enabled, non-trigger collider outside Root whose bounds meet a 20 m
            // tall box around the lot and whose top lies between 1.2 and 8 m above the lot's top.
            // Each collider has its own try, so one failure does not stop the scan.
            int n = 0;
            var lot = new Bounds(new Vector3(3f, TopY, (LinkZ0 + MainZ1) * 0.5f),
                new Vector3(36f, 20f, MainZ1 - LinkZ0 + 6f));
            foreach (var c in UnityEngine.Object.FindObjectsOfType<Collider>())
            {
                try
                {
                    if (c == null || c.isTrigger || !c.enabled) continue;
                    if (Root != null && c.transform.IsChildOf(Root.transform)) continue;
                    var b = c.bounds;
                    if (!lot.Intersects(b) || b.max.y < TopY + 1.2f || b.max.y > TopY + 8f) continue;
                    string nm = c.name;
                    var pt = c.transform.parent;
                    // The tested name includes up to four ancestors joined by slashes, and it must
                    // contain either spelling, ignoring case.
                    for (int i = 0; pt != null && i++ < 4; pt = pt.parent) nm = pt.name + "/" + nm;
                    if (nm.IndexOf("dockswall", StringComparison.OrdinalIgnoreCase) < 0
                        && nm.IndexOf("Docks wall", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    var cgo = new GameObject("MB_WallTopCarve");
                    cgo.transform.SetParent(root, false);
                    // Centred on the wall's top face, 0.6 m wider than the wall in x and z and 1.6
                    // m tall, so half of it rises above the top.
                    cgo.transform.position = new Vector3(b.center.x, b.max.y, b.center.z);
                    var ob = cgo.AddComponent<NavMeshObstacle>();
                    ob.shape = NavMeshObstacleShape.Box;
                    ob.center = Vector3.zero;
                    ob.size = new Vector3(b.size.x + 0.6f, 1.6f, b.size.z + 0.6f);
                    ob.carving = true;
                    ob.carveOnlyStationary = false;
                    n++;
                }
                catch { }
            }
            MansionCore.Log?.Msg("Mansion: " + n + " dock wall top(s) by the lot closed to walkers.");
        }

        // An off-mesh link usable both ways.
        private static void AddLink(Vector3 a, Vector3 b, float width, int agent)
        {
            try
            {
                // Width is at least 1 m, and a negative cost modifier keeps the area's own cost.
                // The link works in both directions, and each instance is kept in _navLinks for
                // NavClear.
                var l = new NavMeshLinkData();
                l.m_StartPosition = a;
                l.m_EndPosition = b;
                l.m_Width = Mathf.Max(1f, width);
                l.m_CostModifier = -1f;
                l.m_Bidirectional = 1;
                l.m_Area = 0;
                l.m_AgentTypeID = agent;
                _navLinks.Add(NavMesh.AddLink(l));
            }
            catch (Exception e) { MansionCore.Log?.Warning("Mansion: walk link skipped (" + e.Message + ")."); }
        }

        // A carving obstacle filling the space under the lot's top, so nothing walks inside the fill.
        private static void Carve(Transform root, float x0, float x1, float z0, float z1)
        {
            // A box obstacle over the rectangle, 0.1 m short on each side, reaching up to 0.45 m
            // below the top, so the walkable top itself stays uncarved.
            var go = new GameObject("MB_UnderCarve");
            go.transform.SetParent(root, false);
            const float yLo = MainX0;              // underside, below seabed
            float yHi = TopY - 0.45f;             // just under the top
            go.transform.position = new Vector3((x0 + x1) * 0.5f, (yLo + yHi) * 0.5f, (z0 + z1) * 0.5f);
            var ob = go.AddComponent<NavMeshObstacle>();
            ob.shape = NavMeshObstacleShape.Box;
            ob.center = Vector3.zero;
            ob.size = new Vector3(x1 - x0 - 0.2f, yHi - yLo, z1 - z0 - 0.2f);
            ob.carving = true;
            ob.carveOnlyStationary = false;
        }

        /// <summary>
        /// _navOn records whether _navInst was added, so NavClear removes only data that exists.
        /// </summary>
        private static NavMeshDataInstance _navInst;
        private static bool _navOn;
        /// <summary>
        /// Every link AddLink created, so NavClear can remove them all.
        /// </summary>
        private static readonly List<NavMeshLinkInstance> _navLinks = new List<NavMeshLinkInstance>();

        private static void NavClear()
        {
            try { if (_navOn) NavMesh.RemoveNavMeshData(_navInst); } catch { }
            _navOn = false;
            foreach (var l in _navLinks) { try { NavMesh.RemoveLink(l); } catch { } }
            _navLinks.Clear();
        }

        // Hide active children of a given parent by exact name; they come back on reset.
        private static readonly List<GameObject> _hidden = new List<GameObject>();
        /// <summary>
        /// Merged fence renderers switched off by UnmergeFence. RestoreHidden turns them back on.
        /// </summary>
        private static readonly List<Renderer> _rOff = new List<Renderer>();
        /// <summary>
        /// Fence piece renderers switched on by UnmergeFence. RestoreHidden turns them back off.
        /// </summary>
        private static readonly List<Renderer> _rOn = new List<Renderer>();

        private static void HideNamed(string name, string parentName)
        {
            // Matches an exact name under an exact parent name. Only active objects are hidden and
            // recorded, so RestoreHidden never switches on something that was already off.
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                if (t == null || t.name != name || t.parent == null || t.parent.name != parentName) continue;
                if (!t.gameObject.activeSelf) continue;
                t.gameObject.SetActive(false);
                _hidden.Add(t.gameObject);
            }
        }

        // A renderer named LOD1, LOD2, ...: a far level of detail.
        private static bool FarLod(Renderer r)
        {
            // Finds the first "LOD" in the name and checks the next character. "LOD1" or "lod2"
            // counts as far, while "LOD0", a trailing "LOD" or no "LOD" at all does not.
            string nm = r.name;
            int li = nm.IndexOf("LOD", StringComparison.OrdinalIgnoreCase);
            if (li < 0 || li + 3 >= nm.Length) return false;
            return char.IsDigit(nm[li + 3]) && nm[li + 3] != '0';
        }

        // The parent's fence is drawn by one merged mesh ("EMC Merge"), so hiding a piece would
        // leave it drawn. Switch the merge off and draw the pieces' own nearest-detail renderers.
        private static void UnmergeFence(string parentName)
        {
            // For each merge object under the parent, it keeps one enabled merged renderer as a
            // shadow reference. It collects the disabled mesh renderers of active "Brick Fence"
            // siblings and keeps those in the nearest detail level, or without an LOD group those
            // FarLod rejects. It switches them on and only then switches the merge off.
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                if (t == null || t.parent == null || t.parent.name != parentName || !t.name.Contains("EMC Merge")) continue;
                Transform parent = t.parent;
                int on = 0, off = 0, far = 0;
                Renderer sample = null;
                foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.enabled) { sample = r; break; }
                }
                var own = new List<Renderer>();
                string example = null;
                for (int i = 0; i < parent.childCount; i++)
                {
                    Transform piece = parent.GetChild(i);
                    if (piece == t || !piece.gameObject.activeSelf || !piece.name.StartsWith("Brick Fence")) continue;
                    var lg = piece.GetComponentInChildren<LODGroup>(true);
                    // Renderers are compared by their native Pointer. Null means the piece has no
                    // usable LOD list, and FarLod decides instead.
                    HashSet<nint> near = null;
                    if (lg != null)
                    {
                        try
                        {
                            var lods = lg.GetLODs();
                            if (lods != null && lods.Length > 0)
                            {
                                near = new HashSet<nint>();
                                foreach (var r in lods[0].renderers)
                                    if (r != null) near.Add(r.Pointer);
                            }
                        }
                        catch { }
                    }
                    foreach (var r in piece.GetComponentsInChildren<Renderer>(true))
                    {
                        // Only disabled renderers that have a mesh are candidates. The example
                        // name is the first one found, for the log line.
                        if (r.enabled) continue;
                        var mf = r.GetComponent<MeshFilter>();
                        if (mf == null || mf.sharedMesh == null) continue;
                        if (example == null) example = piece.name + ": " + r.name;
                        if (near != null ? !near.Contains(r.Pointer) : FarLod(r)) far++;
                        else own.Add(r);
                    }
                }
                // When no piece renderer qualifies, the merge stays on and nothing is recorded for
                // this merge object.
                if (own.Count == 0)
                {
                    MansionCore.Log?.Msg("Mansion: fence has no own renderers, leaving it.");
                    continue;
                }
                foreach (var r in own)
                {
                    r.enabled = true;
                    _rOn.Add(r);
                    on++;
                    try
                    {
                        // Pieces cast no shadows, and whether they receive shadows follows the
                        // merged sample, defaulting to true.
                        r.shadowCastingMode = ShadowCastingMode.Off;
                        r.receiveShadows = sample != null ? sample.receiveShadows : true;
                    }
                    catch { }
                    try { r.lightProbeUsage = LightProbeUsage.BlendProbes; } catch { }
                }
                // Merged renderers go off only after the pieces are on, and each one is recorded
                // for RestoreHidden.
                foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                {
                    if (!r.enabled) continue;
                    r.enabled = false;
                    _rOff.Add(r);
                    off++;
                }
                MansionCore.Log?.Msg($"Mansion: fence redrawn from {on} pieces ({far} far copies left off, {off} merged off; e.g. {example}).");
            }
        }

        // Hide the parent's fence pieces, pillars and posts that stand in the given box.
        private static void ClearCorridor(string parentName, float x0, float x1, float z0, float z1, float yTop)
        {
            // Hides an active direct child of the parent whose name contains fence, pillar or post
            // (not the merge object) when an enabled renderer overlaps the x/z box and starts
            // below yTop. If no renderer does, an enabled solid collider doing so also counts.
            int n = 0;
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                if (t == null || t.parent == null || t.parent.name != parentName || t.name.Contains("EMC Merge")
                    || !t.gameObject.activeSelf) continue;
                string nm = t.name.ToLowerInvariant();
                if (!nm.Contains("fence") && !nm.Contains("pillar") && !nm.Contains("post")) continue;
                bool inRoute = false;
                foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || !r.enabled) continue;
                    var b = r.bounds;
                    if (b.max.x > x0 && b.min.x < x1 && b.max.z > z0 && b.min.z < z1 && b.min.y < yTop) { inRoute = true; break; }
                }
                if (!inRoute)
                {
                    foreach (var c in t.GetComponentsInChildren<Collider>(true))
                    {
                        if (c == null || !c.enabled || c.isTrigger) continue;
                        var b = c.bounds;
                        if (b.max.x > x0 && b.min.x < x1 && b.max.z > z0 && b.min.z < z1 && b.min.y < yTop) { inRoute = true; break; }
                    }
                }
                if (!inRoute) continue;
                t.gameObject.SetActive(false);
                _hidden.Add(t.gameObject);
                n++;
            }
            if (n > 0) MansionCore.Log?.Msg($"Mansion: {n} fence part(s) cleared out of the driveway.");
        }

        // Hide small loose props (forklifts, pallets, bins, ...) in the given box; networked
        // objects and parts of a bigger prop stay.
        private static void ClearProps(float x0, float x1, float z0, float z1, float yTop)
        {
            // Matching is by substring, so any lower-cased name containing one of these words
            // qualifies.
            string[] words = { "forklift", "pallet", "crate", "dumpster", "bin", "barrel", "cone" };
            int n = 0;
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                if (Root != null && t.IsChildOf(Root.transform)) continue;
                string nm = t.name.ToLowerInvariant();
                if (!words.Any(w => nm.Contains(w))) continue;
                if (t.parent != null)
                {
                    string pn = t.parent.name.ToLowerInvariant();
                    // Skipped when the immediate parent also matches, so the outer object is
                    // handled and not each of its parts.
                    if (words.Any(w => pn.Contains(w))) continue;
                }
                if (t.GetComponentInParent<Il2CppFishNet.Object.NetworkObject>() != null) continue;
                var rs = t.GetComponentsInChildren<Renderer>(false);
                if (rs.Length == 0) continue;
                // The bounds start from the first active renderer and grow to take in all of them.
                // Anything wider than 8 m in x or z is left standing.
                Bounds b = rs[0].bounds;
                foreach (var r in rs) b.Encapsulate(r.bounds);
                if (b.size.x > 8f || b.size.z > 8f) continue;
                if (b.max.x > x0 && b.min.x < x1 && b.max.z > z0 && b.min.z < z1 && b.min.y < yTop)
                {
                    t.gameObject.SetActive(false);
                    _hidden.Add(t.gameObject);
                    n++;
                }
            }
            if (n > 0) MansionCore.Log?.Msg($"Mansion: {n} yard prop(s) moved off the driveway.");
        }

        private static void RestoreHidden()
        {
            // Undoes each kind of change: pieces UnmergeFence switched on go off, merged renderers
            // come back on, and hidden objects are switched back on. Destroyed entries are
            // skipped, and the lists are emptied, so a second call does nothing.
            foreach (var r in _rOn) { try { if (r != null) r.enabled = false; } catch { } }
            foreach (var r in _rOff) { try { if (r != null) r.enabled = true; } catch { } }
            _rOn.Clear();
            _rOff.Clear();
            foreach (var go in _hidden) { try { if (go != null) go.SetActive(true); } catch { } }
            _hidden.Clear();
        }

        public static void Reset()
        {
            // _area is cleared and the build area is removed unconditionally, so the next Apply
            // adds it again if the lot is owned. Owned is left as it is, since it comes from the
            // stored data.
            _area = false;
            NavClear();
            try { FybApi.RemoveBuildArea("mansion_build_lot"); } catch { }
            RestoreHidden();
            // DestroyImmediate removes Root's objects and colliders at once instead of at the end
            // of the frame.
            if (Root != null) UnityEngine.Object.DestroyImmediate(Root);
            Root = null;
            Built = false;
            _signText = null;
            _signGo = null;
            _hint = null;
        }

        // Stop House Builder from aiming at the lot until it is owned.
        public static void PatchHouseBuilder(HarmonyLib.Harmony h)
        {
            // Looks up each of the two builder type names and, where the type has a method named
            // Aim, attaches AimPost as a postfix. Missing types or methods are skipped silently,
            // other failures are logged, and n counts the builders patched.
            int n = 0;
            foreach (string tn in new[] { "HouseBuilder.Building", "HoldTheFort.Building" })
            {
                try
                {
                    Type t = FindType(tn);
                    if (t == null) continue;
                    var aim = AccessTools.Method(t, "Aim");
                    if (aim == null) continue;
                    h.Patch(aim, postfix: new HarmonyMethod(typeof(Lot), nameof(AimPost)));
                    n++;
                }
                catch (Exception e) { MansionCore.Log.Msg("Mansion Build Property: " + tn + " gate skipped (" + e.Message + ")."); }
            }
            MansionCore.Log.Msg($"Mansion Build Property: House Builder gate on {n} builder(s).");
        }

        // A flat strip mesh of the given width along the points, with a collider.
        private static void AlleyStrip(Transform root, string name, List<Vector3> pts, float width, Material m)
        {
            // Each point gets two vertices, offset sideways by half the width. The direction at a
            // point runs from the previous to the next point, clamped at the ends and flattened,
            // so vertices keep their point's height. Example: along +x, side is (0, 0, -half), so
            // the first vertex lies at z + half.
            var verts = new List<Vector3>();
            var tris = new List<int>();
            var uvs = new List<Vector2>();
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                Vector3 dir = pts[Mathf.Min(n - 1, i + 1)] - pts[Mathf.Max(0, i - 1)];
                dir.y = 0f;
                if (dir.sqrMagnitude < 1e-6f) dir = Vector3.forward;
                dir.Normalize();
                Vector3 side = new Vector3(dir.z, 0f, -dir.x) * (width * 0.5f);
                verts.Add(pts[i] - side);
                verts.Add(pts[i] + side);
                uvs.Add(new Vector2(0f, i));
                uvs.Add(new Vector2(1f, i));
                if (i > 0)
                {
                    // Each step adds a quad between consecutive point pairs as two triangles. For
                    // i = 1, b = 0 gives 0, 2, 1 and 1, 2, 3.
                    int b = (i - 1) * 2;
                    tris.Add(b); tris.Add(b + 2); tris.Add(b + 1);
                    tris.Add(b + 1); tris.Add(b + 2); tris.Add(b + 3);
                }
            }
            var mesh = new Mesh();
            mesh.vertices = verts.ToArray();
            mesh.uv = uvs.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var normals = mesh.normals;
            // Only the first normal is checked. If it points down, reversing the whole index list
            // flips every triangle's winding, and normals are recomputed.
            if (normals.Length > 0 && normals[0].y < 0f)
            {
                // Facing down: flip the winding.
                tris.Reverse();
                mesh.triangles = tris.ToArray();
                mesh.RecalculateNormals();
            }
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = m;
            // The collider uses the same mesh as the renderer.
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        /// <summary>
        /// Harmony postfix on Aim, matched by parameter name. It only turns an accepted aim into a
        /// refusal, when the target lies in the lot while unowned, and then sets the problem text.
        /// Aims that already failed are left alone.
        /// </summary>
        private static void AimPost(ref bool __result, ref Vector3 pos, ref string problem)
        {
            try
            {
                if (!__result || Owned || !InLot(pos)) return;
                __result = false;
                problem = $"Buy the Mansion Build Property first (${Price:N0}, sign at the lot's corner by Hyland Range).";
            }
            catch { }
        }
    }
}
