/*
 * Adds buyable properties that are built as copies of an existing property in the game, preferring
 * the storage unit, and keeps them in step with ownership and save data. Register and the two
 * setters fill a Spec per code. Tick, throttled to every two seconds, builds each owned or
 * save-pending plot with Make, then applies any pending save record, marks ownership, and later
 * reloads saved objects. Make copies the source under an inactive holder, reshapes it to the plot,
 * adds it to the game's static property lists and spawns it on the server. Reset tears all of this
 * down and empties Specs.
 */
using System;
using Il2CppScheduleOne.Property;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2CppFishNet;
using Il2CppFishNet.Managing.Server;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;

namespace Schedule2.Game
{
    /// <summary>
    /// A new property available to buy, copied from the game's storage unit.
    ///
    /// The copy is built under an inactive holder, stripped of the source's furniture,
    /// docks and visuals, then placed on its plot with a grid sized to the plot and
    /// registered with the game's property lists before it is spawned.
    /// </summary>
    internal static class PropKit
    {
        /// <summary>
        /// Every code made by this class starts with this prefix; IsOurs and Drop rely on it to
        /// tell these copies from the game's own properties.
        /// </summary>
        internal const string Prefix = "ws_mb_";
        /// <summary>
        /// When true, Tick and Make treat every registered plot as owned, whatever its Owned
        /// callback returns.
        /// </summary>
        internal static bool DevAllOwned;

        /// <summary>
        /// Inactive parent for copies, docks and tile templates while they are being set up, so
        /// their components stay dormant until placed; created once and kept across scene loads.
        /// </summary>
        private static UnityEngine.GameObject _holder;
        /// <summary>
        /// Unscaled time before which Tick skips the build and load work.
        /// </summary>
        private static float _next;
        /// <summary>
        /// True only while Tick is inside LoadProperty for one of these copies, and reset in a
        /// finally block even when the load throws.
        /// </summary>
        internal static bool OurLoad;

        /// <summary>
        /// Keyed by prefixed code. Each Spec holds both the plot settings and the live copy built
        /// from them.
        /// </summary>
        internal static readonly System.Collections.Generic.Dictionary<string, Spec> Specs = new System.Collections.Generic.Dictionary<string, Spec>();

        /// <summary>
        /// Adds the prefix only when missing, and does nothing for a code that has not been
        /// registered. A negative count is stored as zero. The value is read when Make builds the
        /// copy, so it must be set before that.
        /// </summary>
        public static void SetEmployees(string code, int count)
        {
            if (!code.StartsWith(Prefix)) code = Prefix + code;
            Spec s;
            if (Specs.TryGetValue(code, out s)) s.Employees = Math.Max(0, count);
        }

        /// <summary>
        /// Prefixes like SetEmployees and ignores unknown codes. Dock and yaw are in the frame's
        /// local space and are read only by Make, so a dock must be set before the copy is built
        /// for it to appear.
        /// </summary>
        public static void SetDock(string code, Vector3 local, float yaw)
        {
            if (!code.StartsWith(Prefix)) code = Prefix + code;
            Spec s;
            if (Specs.TryGetValue(code, out s)) { s.Dock = local; s.DockYaw = yaw; }
        }

        /// <summary>
        /// Always adds the prefix, so pass the bare code. A repeat call updates the existing Spec
        /// in place and keeps its copy, save state, dock and staff settings. Frame and owned are
        /// callbacks that Tick and Make call each time they need them.
        /// </summary>
        public static void Register(string code, string name, Func<Transform> frame,
                                      Vector3 centre, float w, float d, Func<bool> owned,
                                      float h = 3.2f, bool autoFloor = false)
        {
            code = Prefix + code;
            Spec s;
            if (!Specs.TryGetValue(code, out s)) { s = new Spec { Code = code }; Specs[code] = s; }
            s.Name = name; s.Frame = frame; s.Centre = centre; s.W = w; s.D = d; s.Owned = owned; s.H = h;
            s.AutoFloor = autoFloor;
        }

        public static bool IsOurs(string code) { return code != null && code.StartsWith(Prefix); }
        /// <summary>
        /// Reading the code of a property whose native object is gone can throw, which counts as
        /// not ours.
        /// </summary>
        public static bool IsOurs(Property p)
        {
            try { return p != null && IsOurs(p.PropertyCode); } catch { return false; }
        }

        /// <summary>
        /// Destroys every copy and dock and clears all pending save state before emptying Specs, so
        /// a later Register starts from nothing. Drop runs before each destroy and removes dead and
        /// orphaned list entries. Exceptions per spec are swallowed so one failure does not stop
        /// the rest.
        /// </summary>
        public static void Reset()
        {
            PropKitLayers.Reset();
            foreach (Spec s in PropKit.Specs.Values)
            {
                try
                {
                    if (s.Prop != null)
                    {
                        Drop(s.Prop);
                        UnityEngine.Object.Destroy(s.Prop.gameObject);
                    }
                    if (s.DockObj != null) UnityEngine.Object.Destroy(s.DockObj);
                }
                catch { }
                s.Prop = null; s.DockObj = null; s.Pending = null; s.PendingJson = null;
                s.Why = "not made";
            }
            PropKit.Specs.Clear();
            if (_holder != null) UnityEngine.Object.Destroy(_holder);
            _holder = null;
        }

        /// <summary>
        /// Layer ticking runs on every call. The rest is throttled: with _next set two seconds
        /// ahead, calls at 10.0 s and 11.5 s only tick layers, and the next full pass runs at 12.0
        /// s or later.
        /// </summary>
        public static void Tick()
        {
            try { PropKitLayers.Tick(); } catch { }
            if (UnityEngine.Time.unscaledTime < _next) return;
            _next = UnityEngine.Time.unscaledTime + 2f;
            PropKitSave.Hook();
            foreach (Spec s in PropKit.Specs.Values)
            {
                // Each plot is wrapped separately so one failing plot does not stop the others.
                try
            {
                bool owned = false;
                try { owned = PropKit.DevAllOwned || (s.Owned != null && s.Owned()); } catch { }
                // Nothing to do for a plot that is neither owned nor waiting on a save record.
                if (!owned && s.Pending == null) continue;
                Transform frame = null;
                // Without a frame the plot cannot be placed. It is retried on the next pass, and a
                // pending save record stays pending.
                try { frame = s.Frame?.Invoke(); } catch { }
                if (frame == null) continue;
                if (s.Prop == null)
                {
                    // After Make returns, s.Why holds the reason when no copy was made. Layers and
                    // house-builder grids are restored only for a fresh copy.
                    Make(s, frame);
                    if (s.Prop != null) { PropKitLayers.Restore(s); HbRestore(s.Prop); }
                }
                if (s.Prop == null) continue;
                if (s.Pending != null)
                {
                    // Both pending fields are cleared before loading, so a load that throws is not
                    // retried on the next pass.
                    Il2CppScheduleOne.Persistence.Datas.PropertyData pd = s.Pending;
                    string pj = s.PendingJson;
                    s.Pending = null; s.PendingJson = null;
                    PropKit.OurLoad = true;
                    try
                    {
                        Singleton<PropertyManager>.Instance.LoadProperty(pd, pj);
                        S2Game.L.Msg("Properties: " + s.Name + " loaded from the save.");
                        // The saved objects are brought back separately, once the grid has settled.
                        if (pd.Objects != null && pd.Objects.Length > 0)
                        {
                            s.SavedObjects = pd.Objects;
                            // The delay starts from the load. At load 20.0 s the objects are
                            // loaded on the first pass at or after 21.5 s.
                            s.SavedObjectsAt = UnityEngine.Time.unscaledTime + 1.5f;
                        }
                    }
                    catch (Exception ex)
                    {
                        S2Game.L.Warning("Properties: " + s.Name + " load: " + (ex.InnerException ?? ex).Message.Split('\n')[0]);
                    }
                    finally { PropKit.OurLoad = false; }
                }
                if (owned && !s.Prop.IsOwned) PropKit.SetOwned(s.Prop);
                // Runs only once no saved objects are waiting and at least a second has passed
                // since their load time. From then on it runs on every throttled pass, and a plot
                // that never had saved objects passes this test from one second of unscaled time.
                if (s.SavedObjects == null && UnityEngine.Time.unscaledTime >= s.SavedObjectsAt + 1.0f)
                { PropKitStaff.Replay(s.Code); }
                if (s.SavedObjects != null && UnityEngine.Time.unscaledTime >= s.SavedObjectsAt)
                {
                    Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppScheduleOne.Persistence.Datas.DynamicSaveData> pending = s.SavedObjects;
                    s.SavedObjects = null;
                    int heldBefore = 0;
                    // Saved objects are loaded only into an empty property, so a copy that already
                    // holds items does not receive them a second time. The pending array is
                    // cleared either way.
                    try { heldBefore = s.Prop.BuildableItems.Count; } catch { }
                    if (heldBefore == 0)
                    {
                        int ok = 0, fail = 0;
                        for (int i = 0; i < pending.Length; i++)
                        {
                            Il2CppScheduleOne.Persistence.Datas.DynamicSaveData d = pending[i];
                            try
                            {
                                Il2CppScheduleOne.Persistence.Loaders.BuildableItemLoader ld = d != null ?
                                    Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance.GetObjectLoader(d.DataType) : null;
                                if (ld == null) { fail++; continue; }
                                ld.Load(d);
                                ok++;
                            }
                            catch (Exception ex)
                            {
                                fail++;
                                S2Game.L.Warning("Properties: " + s.Name + " object " + d?.DataType + ": " + (ex.InnerException ?? ex).Message.Split('\n')[0]);
                            }
                        }
                        S2Game.L.Msg("Properties: " + s.Name + " brought back " + ok + " saved object(s)" + (fail > 0 ? ", " + fail + " failed" : "") + ".");
                    }
                }
                }
                catch (Exception ex) { S2Game.L.Warning("Properties: " + s.Name + ": " + ex.Message); }
            }
        }

        // Lets the house builder, when it is loaded, restore its own floor grids for the property.
        private static System.Reflection.MethodInfo _hbRestore;
        /// <summary>
        /// Makes the assembly search run only once per session, even when no matching method is
        /// found; after that the cached method, possibly null, is used.
        /// </summary>
        private static bool _hbLooked;
        /// <summary>
        /// Looks up, by reflection, a static RestoreFor method on a type in the separately loaded
        /// house builder assembly and calls it with the property. Nothing happens when that
        /// assembly or method is absent, and any exception is swallowed.
        /// </summary>
        private static void HbRestore(Il2CppScheduleOne.Property.Property p)
        {
            try
            {
                if (!_hbLooked)
                {
                    _hbLooked = true;
                    foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                        if (a.GetName().Name == "EldeLio.HouseBuilder")
                            _hbRestore = a.GetType("HouseBuilder.FloorGrids", false)?.GetMethod("RestoreFor", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                }
                _hbRestore?.Invoke(null, new object[] { p });
            }
            catch { }
        }

        /// <summary>
        /// Skips copies made by this class, so a copy is never used as the source. The motel room
        /// is used only when no storage unit is listed, and the first one found wins. Returns null
        /// when neither exists.
        /// </summary>
        private static Il2CppScheduleOne.Property.Property Source()
        {
            Il2CppSystem.Collections.Generic.List<Property> all = Property.Properties;
            Property fallback = null;
            for (int i = 0; all != null && i < all.Count; i++)
            {
                Property c = all[i];
                if (c == null || PropKit.IsOurs(c)) continue;
                string code = ""; try { code = c.PropertyCode ?? ""; } catch { }
                // The storage unit is preferred; the motel room is the fallback.
                if (code == "storageunit") return c;
                if (fallback == null && code == "motelroom") fallback = c;
            }
            return fallback;
        }

        /// <summary>
        /// MD5 gives exactly the 16 bytes a Guid needs, so the same text always maps to the same
        /// GUID. The dock, lot and grid GUIDs therefore stay the same between sessions for a given
        /// code.
        /// </summary>
        private static System.Guid GuidFor(string s)
        {
            using (System.Security.Cryptography.MD5 md = System.Security.Cryptography.MD5.Create())
                return new System.Guid(md.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s)));
        }

        /// <summary>
        /// Each failure exit destroys the partial copy and leaves s.Prop null with the reason in
        /// s.Why, so Tick retries on its next pass. On success s.Prop is set, the copy is active
        /// and listed as unowned, and the network object is spawned.
        /// </summary>
        private static void Make(Spec s, UnityEngine.Transform frame)
        {
            Il2CppScheduleOne.Property.Property src = Source();
            if (src == null) { s.Why = "the game's storage unit wasn't found"; return; }
            if (_holder == null)
            {
                _holder = new UnityEngine.GameObject("S2_PropKit_Holder");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            // The copy is made under the inactive holder, so its components do not wake while its
            // code, price and ownership are still those of the source.
            UnityEngine.GameObject go = UnityEngine.Object.Instantiate(src.gameObject, _holder.transform);
            go.name = "S2_Prop_" + s.Code;
            Il2CppScheduleOne.Property.Property p = go.GetComponent<Il2CppScheduleOne.Property.Property>();
            if (p == null) { UnityEngine.Object.Destroy(go); s.Why = "no property on the copy"; return; }
            p.propertyCode = s.Code;
            p.propertyName = s.Name;
            p.Price = 0f;
            p.OwnedByDefault = false;
            // Each property gets its own ownership variable, registered if the database lacks it.
            p.IsOwnedVariable = "S2_" + s.Code + "_Owned";
            try
            {
                Il2CppScheduleOne.Variables.VariableDatabase db = NetworkSingleton<Il2CppScheduleOne.Variables.VariableDatabase>.Instance;
                // Both the exact name and its lower-case form are checked before creating the
                // variable, so a variable already stored under either spelling is not made twice.
                if (db != null && db.VariableDict != null && !db.VariableDict.ContainsKey(p.IsOwnedVariable) && !db.VariableDict.ContainsKey(p.IsOwnedVariable.ToLower()))
                    db.CreateVariable(p.IsOwnedVariable, Il2CppScheduleOne.Variables.VariableDatabase.EVariableType.Bool, "false", false,
                        Il2CppScheduleOne.Variables.EVariableMode.Global, null, Il2CppScheduleOne.Variables.EVariableReplicationMode.Local);
            }
            catch { }
            // Sets the backing field directly, so the copy starts unowned even if the source was
            // owned.
            p._IsOwned_k__BackingField = false;
            p.EmployeeCapacity = s.Employees;
            p.ContentCullingEnabled = false;
            // The loading dock: copied from the copy's first dock when this plot has one,
            // with its own GUIDs, otherwise none.
            try
            {
                Il2CppScheduleOne.Delivery.LoadingDock srcDock = null;
                // The source dock is read from the copy, before the copy's own docks are destroyed
                // below.
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppScheduleOne.Delivery.LoadingDock> ds = p.LoadingDocks;
                if (ds != null && ds.Length > 0) srcDock = ds[0];
                if (s.Dock.HasValue && srcDock != null)
                {
                    // The dock copy is made under the holder and not inside the property copy, so
                    // the cleanup below does not destroy it. It stays inactive until it is placed
                    // later.
                    UnityEngine.GameObject dg = UnityEngine.Object.Instantiate(srcDock.gameObject, _holder.transform);
                    dg.name = "S2_Dock_" + s.Code;
                    Il2CppScheduleOne.Delivery.LoadingDock ld = dg.GetComponent<Il2CppScheduleOne.Delivery.LoadingDock>();
                    ld.BakedGUID = GuidFor(s.Code + ":dock").ToString();
                    ld.ParentProperty = p;
                    // Every parking lot under the dock gets a numbered GUID: the first is code +
                    // ":lot:0", the next ":lot:1", and so on.
                    try { int i = 0; foreach (Il2CppScheduleOne.Map.ParkingLot lot in dg.GetComponentsInChildren<Il2CppScheduleOne.Map.ParkingLot>(true)) lot.BakedGUID = GuidFor(s.Code + ":lot:" + i++).ToString(); } catch { }
                    s.DockObj = dg;
                    p.LoadingDocks = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppScheduleOne.Delivery.LoadingDock>(new Il2CppScheduleOne.Delivery.LoadingDock[] { ld });
                }
                else p.LoadingDocks = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppScheduleOne.Delivery.LoadingDock>(0L);
            }
            catch (Exception ex) { S2Game.L.Warning("Properties: " + s.Name + " dock: " + ex.Message); }
            // Clear the copied docks; the new dock was instantiated above, outside the copy.
            try
            {
                // A dock on the copy's root object is skipped, because destroying its game object
                // would destroy the whole copy.
                foreach (var ld in go.GetComponentsInChildren<Il2CppScheduleOne.Delivery.LoadingDock>(true))
                    if (ld != null && ld.gameObject != go) UnityEngine.Object.Destroy(ld.gameObject);
            }
            catch { }
            // The copy still comes with the source's buildable furniture.
            foreach (var bi in go.GetComponentsInChildren<Il2CppScheduleOne.EntityFramework.BuildableItem>(true))
            {
                // Destroyed at once, not at the end of the frame, so the component searches below
                // do not find them.
                if (bi != null) UnityEngine.Object.DestroyImmediate(bi.gameObject);
            }
            try { if (p.ForSaleSign != null) p.ForSaleSign.SetActive(false); } catch { }
            try { if (p.ListingPoster != null) p.ListingPoster.gameObject.SetActive(false); } catch { }
            Il2CppScheduleOne.Tiles.Grid grid = null;
            // Only the first grid in the copy is resized and retiled. Any others only get new
            // GUIDs below.
            try { var gs = go.GetComponentsInChildren<Il2CppScheduleOne.Tiles.Grid>(true); if (gs != null && gs.Length > 0) grid = gs[0]; } catch { }
            if (grid == null) { UnityEngine.Object.Destroy(go); s.Why = "the storage unit has no grid"; return; }
            // Everything outside the grid is hidden and its colliders disabled, except the
            // property's bounds colliders.
            var gridTrees = new System.Collections.Generic.HashSet<nint>();
            // Keyed by native pointer rather than by the managed wrapper, so a component matches
            // whichever wrapper object reaches it.
            foreach (Transform t in grid.GetComponentsInChildren<Transform>(true)) gridTrees.Add(t.Pointer);
            var skipCols = new System.Collections.Generic.HashSet<nint>();
            try
            { foreach (var bc in p.propertyBoundsColliders) if (bc != null) skipCols.Add(bc.Pointer); }
            catch { }
            // Only renderers whose own transform is inside the grid's subtree stay visible.
            foreach (var rn in go.GetComponentsInChildren<Renderer>(true))
                if (rn != null && !gridTrees.Contains(rn.transform.Pointer)) rn.enabled = false;
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
                if (c != null && !gridTrees.Contains(c.transform.Pointer) && !skipCols.Contains(c.Pointer)) c.enabled = false;
            foreach (var lt in go.GetComponentsInChildren<Light>(true)) if (lt != null) lt.enabled = false;
            // Each grid gets its own GUID, distinct per grid.
            int gi = 0;
            // Names run code + ":grid:0", ":grid:1", and so on, in hierarchy order.
            foreach (Il2CppScheduleOne.Tiles.Grid g in go.GetComponentsInChildren<Il2CppScheduleOne.Tiles.Grid>(true))
                g._guid = GuidFor(s.Code + ":grid:" + gi++).ToString();
            // Centre sunk onto whatever the frame really stands on: the lowest of five
            // downward probes, a centimetre above it.
            if (s.AutoFloor)
            {
                // Probes go from 2.4 above the frame origin, down 4.5, at the centre and at four
                // points a third of the width and depth out. With hits at local heights 0.30 and
                // 0.05, the centre height becomes 0.06. With no hit, the centre keeps its height.
                float best = float.MaxValue;
                (float dx, float dz)[] offs = new[] { (0f, 0f), (-s.W / 3f, -s.D / 3f), (s.W / 3f, -s.D / 3f), (-s.W / 3f, s.D / 3f), (s.W / 3f, s.D / 3f) };
                RaycastHit h = default;
                foreach (var (dx, dz) in offs)
                {
                    Vector3 world = frame.TransformPoint(new Vector3(s.Centre.x + dx, 2.4f, s.Centre.z + dz));
                    if (Physics.Raycast(world, Vector3.down, out h, 4.5f, ~0, QueryTriggerInteraction.Ignore))
                    {
                        float y = frame.InverseTransformPoint(h.point).y;
                        if (y < best) best = y;
                    }
                }
                if (best < float.MaxValue) s.Centre = new Vector3(s.Centre.x, best + 0.01f, s.Centre.z);
                // Cleared so the probe runs only once per spec. The adjusted centre is kept for
                // later rebuilds and for DevGo.
                s.AutoFloor = false;
            }
            Vector3 anchor = frame.TransformPoint(s.Centre);
            Quaternion rot = frame.rotation;
            // Detached without keeping the world pose and moved into the source's scene, out of
            // the holder's persistent scene; the final pose is set just after.
            go.transform.SetParent(null, false);
            try { SceneManager.MoveGameObjectToScene(go, src.gameObject.scene); } catch { }
            go.transform.SetPositionAndRotation(anchor, rot);
            if (s.DockObj != null && s.Dock.HasValue)
            {
                try
                {
                    s.DockObj.transform.SetParent(null, false);
                    try { SceneManager.MoveGameObjectToScene(s.DockObj, src.gameObject.scene); } catch { }
                    // Dock yaw is added to the frame's rotation, so a yaw of 90 turns the dock a
                    // quarter turn from the frame's facing.
                    s.DockObj.transform.SetPositionAndRotation(frame.TransformPoint(s.Dock.Value), rot * Quaternion.Euler(0f, s.DockYaw, 0f));
                    s.DockObj.SetActive(true);     // built inactive with the rest of its tree
                }
                catch (Exception ex) { S2Game.L.Warning("Properties: " + s.Name + " dock place: " + ex.Message); }
            }
            // Grid size in half-metre tiles, and the grid moved so it is centred on the plot.
            int gw = Mathf.Max(1, Mathf.FloorToInt((s.W - 0.1f) / 0.5f));
            // The 0.1 margin keeps the tiles inside the plot: a 6 m width gives floor(5.9/0.5) =
            // 11 tiles. The shift of -11*0.25+0.25 = -2.5 puts the tile centres from -2.5 to +2.5
            // around the plot centre, lifted 1 cm.
            int gd = Mathf.Max(1, Mathf.FloorToInt((s.D - 0.1f) / 0.5f));
            Vector3 gridShift = frame.TransformPoint(s.Centre + new Vector3(-gw * 0.25f + 0.25f, 0.01f, -gd * 0.25f + 0.25f));
            grid.transform.SetPositionAndRotation(gridShift, rot);
            // The bounds colliders are resized to cover the plot.
            try
            {
                foreach (var bc in p.propertyBoundsColliders)
                {
                    if (bc == null) continue;
                    bc.transform.SetPositionAndRotation(anchor, rot);
                    var ls = bc.transform.lossyScale;
                    // Dividing by the lossy scale makes the world size exactly W by H by D; with a
                    // scale of 2 on x, size.x is W/2. The centre is raised half the height so the
                    // box rests on the anchor. The 0.01 floor avoids dividing by zero.
                    bc.center = new Vector3(0f, s.H * 0.5f / Mathf.Max(0.01f, ls.y), 0f);
                    bc.size = new Vector3(s.W / Mathf.Max(0.01f, ls.x), s.H / Mathf.Max(0.01f, ls.y), s.D / Mathf.Max(0.01f, ls.z));
                }
            }
            catch { }
            // The player, interior and NPC spawn points all go to 10 cm above the plot centre.
            foreach (Transform point in new Transform[] { p.SpawnPoint, p.InteriorSpawnPoint, p.NPCSpawnPoint })
                try { if (point != null) point.position = anchor + Vector3.up * 0.1f; } catch { }
            // Where staff stand when off duty, in a ring around the centre.
            if (s.Employees > 0)
            {
                try
                {
                    // At least four points are made: two employees still get four, at 0, 90, 180
                    // and 270 degrees, on an ellipse 0.3 of the width and 0.3 of the depth across.
                    int n = Mathf.Max(4, s.Employees);
                    Transform[] pts = new Transform[n];
                    for (int i = 0; i < n; i++)
                    {
                        float a = i * Mathf.PI * 2f / n;
                        Transform t = new UnityEngine.GameObject("S2_IdlePoint_" + i).transform;
                        t.SetParent(go.transform, true);
                        t.position = frame.TransformPoint(s.Centre + new Vector3(Mathf.Cos(a) * s.W * 0.3f, 0.1f, Mathf.Sin(a) * s.D * 0.3f));
                        t.rotation = rot;
                        pts[i] = t;
                    }
                    p.EmployeeIdlePoints = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform>(pts);
                }
                catch { }
            }
            // Clears dead and orphaned copies from the game's lists before this copy is listed.
            Drop(null);
            s.Prop = p;
            // Activated before being listed and retiled, so the tile and grid calls below run on
            // live components.
            go.SetActive(true);
            try { if (!Property.Properties.Contains(p)) Property.Properties.Add(p); } catch { }
            try { if (!Property.UnownedProperties.Contains(p)) Property.UnownedProperties.Add(p); } catch { }
            try { if (!p.Grids.Contains(grid)) p.Grids.Add(grid); } catch { }
            // The grid's old tiles are replaced with a fresh set covering the plot, cloned
            // from the first of them.
            int made = 0, dropped = 0;
            // When the grid has no tiles, nothing is rebuilt and the made count stays zero. The
            // template clone lives under the inactive holder, so the new tiles start inactive and
            // are turned on one by one.
            try
            {
                System.Collections.Generic.List<Il2CppScheduleOne.Tiles.Tile> old = new System.Collections.Generic.List<Il2CppScheduleOne.Tiles.Tile>();
                Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Tiles.Tile>.Enumerator e = grid.Tiles.GetEnumerator();
                while (e.MoveNext()) { Il2CppScheduleOne.Tiles.Tile t = e.Current; if (t != null) old.Add(t); }
                Il2CppScheduleOne.Tiles.Tile firstTile = old.Count > 0 ? old[0] : null;
                if (firstTile != null)
                {
                    UnityEngine.GameObject tileHold = UnityEngine.Object.Instantiate(firstTile.gameObject, _holder.transform);
                    // Each old tile is deregistered before it is destroyed immediately, so the
                    // grid does not keep entries for tiles that are gone.
                    foreach (Il2CppScheduleOne.Tiles.Tile t in old) { try { grid.DeregisterTile(t); } catch { } UnityEngine.Object.DestroyImmediate(t.gameObject); dropped++; }
                    for (int ri = 0; ri < gw; ri++)
                        for (int rj = 0; rj < gd; rj++)
                        {
                            UnityEngine.GameObject tileGo = UnityEngine.Object.Instantiate(tileHold, grid.transform);
                            tileGo.name = "Tile (" + ri + "," + rj + ")";
                            // Tiles are laid out from the grid origin in half-metre steps, so the
                            // shift computed earlier is what centres them.
                            tileGo.transform.localPosition = new Vector3(ri * 0.5f, 0f, rj * 0.5f);
                            tileGo.transform.localRotation = UnityEngine.Quaternion.identity;
                            tileGo.SetActive(true);
                            Il2CppScheduleOne.Tiles.Tile tile = tileGo.GetComponent<Il2CppScheduleOne.Tiles.Tile>();
                            tile.InitializePropertyTile(ri, rj, 0f, grid);
                            if (!grid.Tiles.Contains(tile)) grid.RegisterTile(tile);
                            made++;
                        }
                    UnityEngine.Object.Destroy(tileHold);
                    // The size and coordinate lookup are rebuilt after all tiles are registered.
                    // The lookup dictionary is cleared first so only the new tiles are in it.
                    grid.SetGridSize();
                    try { grid._coordinateToTile?.Clear(); } catch { }
                    grid.ProcessCoordinateDataPairs();
                }
            }
            catch (Exception ex) { S2Game.L.Warning("Properties: " + s.Name + " grid: " + (ex.InnerException ?? ex).Message.Split('\n')[0]); }
            // Spawned last, after the grid is final. Spawn does nothing on a client.
            Spawn(go, s.Code);
            s.Why = "made (" + made + " tiles, " + gw + "x" + gd + ", grid " + grid.Width + "x" + grid.Height + ", " + dropped + " old tiles out)";
            S2Game.L.Msg("Properties: " + s.Name + " " + s.Why + " at " + Coords.Fmt(anchor) + ".");
        }

        // Gives the copy a scene id derived from its code and spawns it on the server.
        private static void Spawn(UnityEngine.GameObject go, string code)
        {
            try
            {
                NetworkObject no = go.GetComponent<NetworkObject>();
                if (no == null || no.IsSpawned) return;
                // The fixed high bits are combined with the low 31 bits of the code's hash, so the
                // scene id depends only on the code.
                no._SceneId_k__BackingField = 5995135528960262144UL | (ulong)(code.GetHashCode() & 0x7FFFFFFF);
                ServerManager sm = InstanceFinder.ServerManager;
                // Only the server spawns. On a client, or when the object is missing or already
                // spawned, the copy is left as it is.
                if (sm != null && InstanceFinder.IsServer)
                    sm.Spawn(no, null, default(Scene));
            }
            catch (Exception ex) { S2Game.L.Warning("Properties network: " + (ex.InnerException ?? ex).Message.Split('\n')[0]); }
        }

        internal static void SetOwned(Il2CppScheduleOne.Property.Property p)
        {
            // The list move below still runs when this call throws.
            try { p.RecieveOwned(); } catch (Exception ex) { S2Game.L.Warning("Properties owned: " + ex.Message); }
            // The property moves into OwnedProperties.
            try
            {
                if (!Property.OwnedProperties.Contains(p)) Property.OwnedProperties.Add(p);
                Property.UnownedProperties.Remove(p);
            }
            catch { }
        }

        // Removes dead entries and copies this class made that are no longer in use from
        // the game's three property lists; the live ones and 'keep' stay.
        private static void Drop(Il2CppScheduleOne.Property.Property keep)
        {
            // Walks each list backwards so RemoveAt does not skip the entry after a removed one.
            Il2CppSystem.Collections.Generic.List<Property>[] lists = { Property.Properties, Property.OwnedProperties, Property.UnownedProperties };
            foreach (var l in lists)
            {
                try
                {
                    for (int i = l.Count - 1; i >= 0; i--)
                    {
                        Property x = l[i];
                        bool junk = x == null;
                        bool ours = false;
                        try
                        {
                            if (!junk && PropKit.IsOurs(x.PropertyCode))
                            {
                                ours = true;
                                // A copy stays listed when it is keep or when any Spec still holds
                                // it as its Prop. Only orphaned copies, and entries that are null
                                // or whose code cannot be read, are removed.
                                if (keep != null && keep.Pointer == x.Pointer) ours = false;
                                foreach (Spec s in PropKit.Specs.Values)
                                    if (s.Prop != null && s.Prop.Pointer == x.Pointer) ours = false;
                            }
                        }
                        catch { junk = true; }
                        if (junk || ours) l.RemoveAt(i);
                    }
                }
                catch { }
            }
        }

        // ---- console access ------------------------------------------------------

        internal static Spec Find(string code)
        {
            // Looks up the exact key with no prefix added; null or unknown codes give null.
            Spec s;
            return code != null && PropKit.Specs.TryGetValue(code, out s) ? s : null;
        }

        /// <summary>
        /// One entry per spec, each ending in " || ". Grid, tile and item details are added only
        /// when a copy exists, and are silently left out when reading them fails.
        /// </summary>
        public static string DevState()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (Spec s in PropKit.Specs.Values)
            {
                // Not guarded against a null callback; the catch turns that into false.
                bool owned = false; try { owned = s.Owned(); } catch { }
                sb.Append(s.Code).Append(" '").Append(s.Name).Append("' owned ").Append(owned)
                  .Append(" frame ").Append(s.Frame?.Invoke() != null).Append(" | ").Append(s.Why);
                if (s.Prop != null)
                {
                    try
                    {
                        Il2CppScheduleOne.Tiles.Grid g = s.Prop.Grids[0];
                        sb.Append(" | grid ").Append(g.Width).Append('x').Append(g.Height)
                          .Append(" tiles ").Append(g.Tiles.Count)
                          .Append(" propOwned ").Append(s.Prop.IsOwned)
                          .Append(" items ").Append(s.Prop.BuildableItems.Count)
                          .Append(" at ").Append(g.transform.position.ToString("F1"));
                    }
                    catch { }
                }
                sb.Append(" || ");
            }
            return sb.ToString();
        }

        public static string DevPlace(string code, string id, int x, int y)
        {
            // The prefixed code is tried first and then the raw code. When neither names a built
            // copy, the game's list is searched and the last match wins.
            Spec s = Find(Prefix + code) ?? Find(code);
            Il2CppScheduleOne.Property.Property p = s?.Prop;
            if (p == null)
            {
                // Any other property, found by its code in the game's own list.
                Il2CppSystem.Collections.Generic.List<Property> all = Property.Properties;
                for (int i = 0; all != null && i < all.Count; i++)
                    if (all[i] != null && all[i].PropertyCode == code) p = all[i];
            }
            if (p == null) return "no property " + code;
            try
            {
                Il2CppScheduleOne.ItemFramework.ItemDefinition def = Il2CppScheduleOne.Registry.GetItem(id);
                if (def == null) return "no item " + id;
                // Places one instance of the item on the property's first grid at tile (x, y),
                // with rotation 0 and a new GUID. The reply reports the item count and whether the
                // property's network object is spawned.
                Il2CppScheduleOne.EntityFramework.GridItem gi = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Building.BuildManager>.Instance.CreateGridItem(
                    def.GetDefaultInstance(1), p.Grids[0], new UnityEngine.Vector2(x, y), 0, System.Guid.NewGuid().ToString(), null);
                return "placed " + id + " -> " + (gi != null ? gi.name + " at " + gi.transform.position.ToString("F1") : "null")
                    + " | items " + p.BuildableItems.Count
                    + " | spawned " + (p.GetComponent<NetworkObject>()
                        is NetworkObject no && no != null && no.IsSpawned);
            }
            catch (Exception ex) { return "place failed: " + (ex.InnerException ?? ex).Message.Split('\n')[0]; }
        }

        public static string DevGo(string code)
        {
            // Does not check whether a copy exists. It only needs the frame, and targets 0.3 above
            // the plot centre in world space.
            Spec s = Find(Prefix + code) ?? Find(code);
            if (s == null) return "no " + code;
            UnityEngine.Transform fr = s.Frame?.Invoke();
            if (fr == null) return "no frame";
            UnityEngine.Vector3 p = fr.TransformPoint(s.Centre) + UnityEngine.Vector3.up * 0.3f;
            Me.Teleport(p);
            return "at " + p.ToString("F1");
        }

        /// <summary>
        /// Holds both the registered settings and the live state of one plot. Centre, W, D and H
        /// are in the frame's local space and metres. Prop and DockObj are the built objects.
        /// Pending, PendingJson, SavedObjects and SavedObjectsAt carry save data until Tick applies
        /// them.
        /// </summary>
        internal sealed class Spec
        {
            public string Code;
            public string Name;
            public Func<Transform> Frame;
            public Vector3 Centre;
            public float W;
            public float D;
            public bool AutoFloor;
            public Func<bool> Owned;
            public Il2CppScheduleOne.Property.Property Prop;
            public Il2CppScheduleOne.Persistence.Datas.PropertyData Pending;
            public string PendingJson;
            public string PendingFile;
            public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppScheduleOne.Persistence.Datas.DynamicSaveData> SavedObjects;
            /// <summary>
            /// Unscaled time from which saved objects load. It starts at zero, so the staff replay
            /// check in Tick passes from one second onward for plots with nothing to reload.
            /// </summary>
            public float SavedObjectsAt;
            public Vector3? Dock;
            public float DockYaw;
            public UnityEngine.GameObject DockObj;
            public int Employees;
            /// <summary>
            /// Matches Register's default height, which is used to size the bounds colliders.
            /// </summary>
            public float H = 3.2f;
            /// <summary>
            /// Status text shown by DevState; Make sets it to the failure reason or to the tile and
            /// grid counts.
            /// </summary>
            public string Why = "not made";
        }
    }
}
