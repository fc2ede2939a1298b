/*
 * Keeps a floating tile grid for each upper floor of a kit prop, so items can be placed on
 * HoldTheFort floor pieces built above the prop's own base grid. Tick polls HoldTheFort by
 * reflection, and on a version change or a timed forced pass Rebuild works out the occupied cells
 * per floor height from the live pieces. Sync then adds and removes tiles on the layer grid that
 * Get creates or reuses, and schedules a delayed Write. Restore reads the saved cells once per
 * world and feeds them through the same Get and Sync path. Reset must run between worlds, because
 * the layer map, the loaded save, the poll state and the template objects are all shared static
 * state.
 */
using System.Collections;
using System.Reflection;
using System.Text;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Tiles;
using MelonLoader.Utils;
using UnityEngine;
using Grid = Il2CppScheduleOne.Tiles.Grid;
using IO = System.IO;
using Object = UnityEngine.Object;

namespace Schedule2.Game;

// Floating grid layers on big props: HoldTheFort floor pieces that sit above the base prop's grid get one floating Grid
// per floor height, with a tile under every cell those pieces cover. The occupied cells are saved per game folder and
// rebuilt onto fresh layer grids when the world loads.

/// <summary>
/// Upper-floor support for the kit's props: a floating layer grid per occupied floor, kept in sync with the live HTF
/// placements, saved per game and restored on load.
/// </summary>
internal static class PropKitLayers
{
    /// <summary>
    /// One floor of one prop: the cloned grid, its height key (world y times 20, rounded), and the
    /// tiles this code created on it.
    /// </summary>
    private sealed class Layer
    {
        public Grid G;
        public int Key;
        /// <summary>
        /// Keyed by CellKey(i, j) of each tile's grid coordinate; only tiles made by Sync go in
        /// here.
        /// </summary>
        public readonly Dictionary<long, Tile> Tiles = new();
    }

    private const string FileName = "S2_GridLayers.json";
    private const string FloorId = "htf_house_floor";
    private const string FoundationId = "htf_house_foundation";

    /// <summary>
    /// Prop code to height key to layer; Rebuild, Restore, Write, DevPlace and Info all read this
    /// one map.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<int, Layer>> Layers = new();
    /// <summary>
    /// The loaded save in the same shape Write produces: prop code, then height key as text, then
    /// cells as "i,j" strings; null until Restore first reads it after a Reset.
    /// </summary>
    private static Dictionary<string, Dictionary<string, List<string>>> _saved;
    /// <summary>
    /// _holder is an inactive parent that survives scene loads; _emptyGrid and _tile are the
    /// templates under it that Get and Sync clone.
    /// </summary>
    private static GameObject _holder, _emptyGrid, _tile;
    /// <summary>
    /// _next throttles Tick to once a second, _writeAt delays Write after a change, _forceAt and
    /// _resetAt time the forced rebuild passes.
    /// </summary>
    private static float _next, _writeAt, _forceAt, _resetAt;
    /// <summary>
    /// Starts at int.MinValue so that the first version Tick reads differs from it and triggers a
    /// rebuild.
    /// </summary>
    private static int _seenVersion = int.MinValue;
    private static bool _dirty, _forcedOnce;

    /// <summary>
    /// Packs the first index into the high 32 bits and the second, as uint, into the low 32. For
    /// example, CellKey(3, 5) is 0x0000000300000005. Decoding with (int)(k &gt;&gt; 32) and (int)(uint)k
    /// also gives back negative values.
    /// </summary>
    private static long CellKey(int j, int k) => ((long)j << 32) | (uint)k;

    /// <summary>
    /// Gives the same Guid for the same string, since the 16-byte MD5 digest is exactly what the
    /// Guid constructor takes; Get and Templates rely on this for ids that stay the same across
    /// sessions.
    /// </summary>
    private static System.Guid GuidFor(string s)
    {
        using var md = System.Security.Cryptography.MD5.Create();
        return new System.Guid(md.ComputeHash(Encoding.UTF8.GetBytes(s)));
    }

    // one JSON per save folder under UserData, kept apart per mod assembly
    private static string SaveFile()
    {
        string folder = null;
        try { folder = Singleton<LoadManager>.Instance.LoadedGameFolderPath; } catch { }
        if (string.IsNullOrEmpty(folder))
            return null;
        // The folder's last name goes into the file name, with any character that is not a letter,
        // digit, underscore or dash turned into an underscore.
        string trimmed = folder.TrimEnd('/', '\\');
        var safeName = new StringBuilder();
        foreach (char c in System.IO.Path.GetFileName(trimmed))
            safeName.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
        // A 32-bit xor-then-multiply hash over the whole path, lowercased and with backslashes
        // turned into forward slashes, so two saves whose folders share a name still get different
        // files.
        uint hash = 2166136261;
        foreach (char c in trimmed.ToLowerInvariant().Replace('\\', '/'))
        {
            hash ^= c;
            hash *= 16777619;
        }
        string assembly = "Schedule2";
        // If the assembly name cannot be read, the folder name stays "Schedule2".
        try { assembly = typeof(PropKitLayers).Assembly.GetName().Name!.Replace("EldeLio.", ""); } catch { }
        string dir = System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, "EldeLioLayers", assembly);
        System.IO.Directory.CreateDirectory(dir);
        // The result looks like "<folder name>_<8 hex digits>.json" in a directory that is created
        // here if it does not exist.
        return System.IO.Path.Combine(dir, safeName + "_" + hash.ToString("x8") + ".json");
    }

    // the older location inside the save folder
    private static string OldSaveFile()
    {
        // Used only as a read fallback by Restore; Write never writes to this path.
        string folder = null;
        try { folder = Singleton<LoadManager>.Instance.LoadedGameFolderPath; } catch { }
        return folder != null && folder.Length > 0 ? System.IO.Path.Combine(folder, FileName) : null;
    }

    /// <summary>
    /// Runs when a new world starts; it needs no live layers, since it only resets statics.
    /// </summary>
    internal static void Reset()
    {
        // a new world: restart the forced rebuild timer and drop everything from the last one
        _forceAt = 0f;
        _forcedOnce = false;
        // Tick waits 20 seconds after this time before the first forced pass.
        _resetAt = Time.unscaledTime;
        Layers.Clear();
        _saved = null;
        _seenVersion = int.MinValue;
        _dirty = false;
        // Destroying the holder also destroys both templates under it, so Templates builds new
        // ones from the next world's base grid.
        if (_holder != null)
            Object.Destroy(_holder);
        _tile = null;
        _emptyGrid = null;
        _holder = null;
    }

    /// <summary>
    /// Re-materialize the saved upper-floor layers of a prop.
    /// </summary>
    internal static void Restore(PropKit.Spec s)
    {
        try
        {
            // The save is read only on the first Restore after a Reset; later props reuse the
            // parsed map, even if it came back empty.
            if (_saved == null)
            {
                _saved = new Dictionary<string, Dictionary<string, List<string>>>();
                var file = SaveFile();
                if (file == null || !IO.File.Exists(file))
                    // fall back to the file inside the save folder
                    file = OldSaveFile();
                if (file != null && IO.File.Exists(file))
                    _saved = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, List<string>>>>(IO.File.ReadAllText(file)) ?? _saved;
            }
            // Props with nothing saved are left alone and get no layer grids.
            if (!_saved.TryGetValue(s.Code, out var floors))
                return;
            int restored = 0;
            foreach (var floor in floors)
            {
                // Height keys are stored as strings in JSON; an entry that does not parse as an
                // int is skipped, as is any cell that is not exactly two ints.
                if (!int.TryParse(floor.Key, out int key))
                    continue;
                var want = new HashSet<long>();
                foreach (string t in floor.Value)
                {
                    var parts = t.Split(',');
                    if (parts.Length == 2 && int.TryParse(parts[0], out int j) && int.TryParse(parts[1], out int k))
                        want.Add(CellKey(j, k));
                }
                // Creates the layer grid if needed; a null result means the base grid or a
                // template tile was missing, and that floor is not counted.
                Layer l = Get(s, key, true);
                if (l != null)
                {
                    // save is false because this state came from the file, so nothing has to be
                    // written back.
                    Sync(l, want, false);
                    restored++;
                }
            }
            if (restored > 0)
                S2Game.L.Msg("Properties: " + s.Name + " upper floor placement: " + restored + " layer(s) back from the save.");
        }
        catch (Exception e) { S2Game.L.Warning("Properties: " + s.Name + " layers restore: " + e.Message); }
    }

    // HoldTheFort is optional, so its placement list is read by reflection
    private static Type _plT;
    private static FieldInfo _verF;
    private static PropertyInfo _allP;
    private static int _htf = -1, _fakeVer;
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    /// <summary>
    /// -1 means not yet checked; the assembly scan runs once, and the result is kept even across
    /// Reset.
    /// </summary>
    private static bool HtfHere()
    {
        if (_htf < 0)
        {
            _htf = 0;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == "HoldTheFort" || a.GetType("HoldTheFort.Placement", false) != null)
                {
                    _htf = 1;
                    break;
                }
        }
        return _htf == 1;
    }

    /// <summary>
    /// Until the Placement type is found this scans again on every call; once found, the type and
    /// its members are cached. Version and All may still be null if the type lacks them.
    /// </summary>
    private static bool Refl()
    {
        if (_plT != null)
            return true;
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
        {
            var t = a.GetType("HoldTheFort.Placement", false);
            if (t != null)
            {
                _plT = t;
                break;
            }
        }
        if (_plT == null)
            return false;
        _verF = _plT.GetField("Version", Any);
        _allP = _plT.GetProperty("All", Any);
        return true;
    }

    // HTF's placement version; without the field the value changes every third call, so a rebuild still happens now and then
    private static int HtfVersion()
    {
        if (!Refl())
            return 0;
        if (_verF != null)
            return (int)_verF.GetValue(null);
        return ++_fakeVer / 3;
    }

    // HTF's guest flag, read by reflection
    private static bool HtfGuest()
    {
        // Scans the assemblies on every call and uses the first FortifyApi type that has an
        // IsGuest property; any failure counts as not a guest.
        try
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetType("HoldTheFort.FortifyApi", false)?.GetProperty("IsGuest", Any) is PropertyInfo p)
                    return (bool)p.GetValue(null);
        }
        catch { }
        return false;
    }

    // the live pieces as (spec id, object)
    private static IEnumerable<(string Id, GameObject Go)> HtfPieces()
    {
        // Returns an empty list when reflection or the All property is unavailable, so callers
        // need no null check.
        var pieces = new List<(string, GameObject)>();
        if (!Refl() || _allP == null)
            return pieces;
        if (_allP.GetValue(null) is not IEnumerable all)
            return pieces;
        foreach (var pl in all)
        {
            if (pl == null)
                continue;
            var t = pl.GetType();
            var go = t.GetField("Go", Any)?.GetValue(pl) as GameObject;
            var spec = t.GetField("Spec", Any)?.GetValue(pl);
            if (go == null || spec == null)
                continue;
            var st = spec.GetType();
            // Id is tried as a field first, then as a property; a non-string id ends up as null
            // and is later rejected by Rebuild.
            var idObj = st.GetField("Id", Any)?.GetValue(spec) ?? st.GetProperty("Id", Any)?.GetValue(spec);
            pieces.Add((idObj as string, go));
        }
        return pieces;
    }

    // once a second: rebuild when HTF's placements changed; 20s after a load one pass is forced, repeated every 15s as a guest
    internal static void Tick()
    {
        // A pending write runs as soon as its delay has passed, before the once-a-second throttle.
        if (_dirty && Time.unscaledTime >= _writeAt)
            Write();
        if (Time.unscaledTime < _next)
            return;
        _next = Time.unscaledTime + 1f;
        // without HTF there are no pieces to track
        if (!HtfHere())
            return;
        int v;
        try
        {
            // A reflection failure here skips this tick without touching _seenVersion, so the next
            // tick tries again.
            v = HtfVersion();
        }
        catch { return; }
        bool retry = false;
        // Example: reset at t=100 and _forceAt at 0; at t=121 retry is true (first pass) and
        // _forceAt becomes 136; from then on, every 15 s retry is true only when HtfGuest reports
        // a guest.
        if (Time.unscaledTime >= _forceAt && Time.unscaledTime - _resetAt > 20f)
        {
            retry = !_forcedOnce || HtfGuest();
            _forcedOnce = true;
            _forceAt = Time.unscaledTime + 15f;
        }
        // Without a version change or a forced pass, nothing is rebuilt.
        if (v == _seenVersion && !retry)
            return;
        _seenVersion = v;
        foreach (var s in PropKit.Specs.Values)
            if (s.Prop != null)
                try
                {
                    // Each prop is rebuilt on its own try, so one failing prop does not stop the
                    // others.
                    Rebuild(s);
                }
                catch (Exception e) { S2Game.L.Warning("Properties: " + s.Name + " layers: " + e.Message); }
    }

    /// <summary>
    /// The prop's first grid is taken as the base; layer grids are added after it in Get, so they
    /// never take that slot.
    /// </summary>
    private static Grid Base(PropKit.Spec s)
    {
        try
        {
            return s.Prop != null && s.Prop.Grids.Count > 0 ? s.Prop.Grids[0] : null;
        }
        catch { return null; }
    }

    // derived from the live pieces: group by world height, mark the cells around each piece, keep only cells whose four
    // corners lie under a piece of the same floor, then sync every layer of the prop
    private static void Rebuild(PropKit.Spec s)
    {
        // No base grid means no coordinate frame for cells, so the prop is skipped.
        Grid b0 = Base(s);
        if (b0 == null)
            return;
        int w = b0.Width, h = b0.Height;
        var t = b0.transform;
        // f0 is the base height minus 0.01, so pieces less than 0.25 above it count as ground
        // level and are ignored.
        float f0 = t.position.y - 0.01f;

        var want = new Dictionary<int, HashSet<long>>();
        var ppos = new Dictionary<int, List<Transform>>();
        foreach (var pc in HtfPieces())
        {
            // only HTF's house floor and foundation pieces
            string pid = pc.Id;
            GameObject pgo = pc.Go;
            if (pgo == null || (pid != FloorId && pid != FoundationId))
                continue;
            var pt = pgo.transform;
            var pp = pt.position;
            if (pp.y - f0 < 0.25f)
                continue;
            var loc = t.InverseTransformPoint(pp);
            // Pieces more than 2 units outside the base grid's local extent (width times 0.5 cell
            // size) belong to other props.
            if (loc.x < -2f || loc.z < -2f || loc.x > w * 0.5f + 2f || loc.z > h * 0.5f + 2f)
                continue;
            // Floors are grouped by height in 0.05 steps; for example a piece at y 3.02 gets key
            // 60, the same as one at y 3.0.
            int key = Mathf.RoundToInt(pp.y * 20f);
            if (!want.TryGetValue(key, out var set))
                want[key] = set = new HashSet<long>();
            if (!ppos.TryGetValue(key, out var pl))
                ppos[key] = pl = new List<Transform>();
            pl.Add(pt);
            // Only cells within 1.5 units of the piece are tested; for example loc.x 4 gives i
            // from floor(5)=5 to ceil(11)=11, clamped to 0..w-1.
            int i0 = Mathf.Max(0, Mathf.FloorToInt((loc.x - 1.5f) / 0.5f)), i1 = Mathf.Min(w - 1, Mathf.CeilToInt((loc.x + 1.5f) / 0.5f));
            int j0 = Mathf.Max(0, Mathf.FloorToInt((loc.z - 1.5f) / 0.5f)), j1 = Mathf.Min(h - 1, Mathf.CeilToInt((loc.z + 1.5f) / 0.5f));
            for (int i = i0; i <= i1; i++)
                for (int j = j0; j <= j1; j++)
                {
                    var w3 = t.TransformPoint(new Vector3(i * 0.5f, 0, j * 0.5f));
                    // The cell centre is moved to the piece's own height and into its local space,
                    // so a piece rotated relative to the prop is still tested against its own
                    // square.
                    var lp = pt.InverseTransformPoint(new Vector3(w3.x, pp.y, w3.z));
                    if (Mathf.Abs(lp.x) <= 1.01f && Mathf.Abs(lp.z) <= 1.01f)
                        // the cell centre lies under this piece
                        set.Add(CellKey(i, j));
                }
        }

        // keep a cell only if all four of its corners lie under a piece of the same floor
        foreach (var kv in want)
        {
            var ps = ppos[kv.Key];
            var fill = new HashSet<long>();
            foreach (long k in kv.Value)
            {
                // Decodes the key as CellKey packed it: high 32 bits are i, low 32 bits are j.
                int gi = (int)(k >> 32), gj = (int)(uint)k;
                bool full = true;
                for (int di = -1; di <= 1 && full; di += 2)
                    for (int dj = -1; dj <= 1 && full; dj += 2)
                    {
                        // Corners are taken 0.24 from the centre, just inside the 0.25 half-cell,
                        // and each may be covered by any piece on that floor, so cells on the seam
                        // between two pieces are kept.
                        var c = t.TransformPoint(new Vector3(gi * 0.5f + di * 0.24f, 0, gj * 0.5f + dj * 0.24f));
                        bool near = false;
                        foreach (var pt in ps)
                        {
                            var l = pt.InverseTransformPoint(new Vector3(c.x, pt.position.y, c.z));
                            if (Mathf.Abs(l.x) <= 1.02f && Mathf.Abs(l.z) <= 1.02f)
                            {
                                near = true;
                                break;
                            }
                        }
                        full = near;
                    }
                if (full)
                    fill.Add(k);
            }
            kv.Value.Clear();
            kv.Value.UnionWith(fill);
        }

        // Layers present before this rebuild; any whose height no longer has pieces is synced to
        // an empty set below.
        Layers.TryGetValue(s.Code, out var cur);
        foreach (var kv in want)
        {
            Layer l = Get(s, kv.Key, true);
            if (l != null)
                Sync(l, kv.Value, true);
        }
        // Emptying a layer removes only tiles with no occupants; the grid object itself stays in
        // Layers.
        if (cur != null)
            foreach (var kv in cur)
                if (!want.ContainsKey(kv.Key))
                    Sync(kv.Value, new HashSet<long>(), true);
        // Runs after every layer is synced so that the height is taken from the tile counts as
        // they now stand.
        GrowBounds(s);
    }

    // grow the prop's bounds colliders to 3.5 above the highest occupied layer; never shrink below the committed height
    private static void GrowBounds(PropKit.Spec s)
    {
        if (!Layers.TryGetValue(s.Code, out var floors) || floors.Count == 0)
            return;
        Grid b = Base(s);
        if (b == null)
            return;
        // Only floors that still hold tiles count toward the top height.
        float f0 = float.MinValue;
        foreach (var f in floors.Values)
            if (f.Tiles.Count > 0)
                f0 = Mathf.Max(f0, f.Key / 20f);
        if (f0 == float.MinValue)
            return;
        // For example, with a base at y 0 and a top layer key of 60 the wanted height is 3.0 + 3.5
        // = 6.5, which is applied only if it is above the current s.H.
        float height = f0 - b.transform.position.y + 3.5f;
        if (height <= s.H)
            return;
        s.H = height;
        try
        {
            foreach (var c in s.Prop.propertyBoundsColliders)
                if (c != null)
                {
                    var sc = c.transform.lossyScale;
                    // The collider's local centre and size are divided by its world y scale (never
                    // below 0.01), so its world height equals s.H with the bottom at its origin.
                    c.center = new Vector3(c.center.x, s.H * 0.5f / Mathf.Max(0.01f, sc.y), c.center.z);
                    c.size = new Vector3(c.size.x, s.H / Mathf.Max(0.01f, sc.y), c.size.z);
                }
        }
        catch { }
    }

    /// <summary>
    /// Finds the prop whose layers include this grid and returns that prop's base width and height;
    /// a grid that belongs to no prop keeps its own size.
    /// </summary>
    private static Vector2Int BaseSize(Grid layer)
    {
        foreach (var s in PropKit.Specs.Values)
        {
            Grid b = Base(s);
            if (b != null && Layers.TryGetValue(s.Code, out var floors))
                foreach (var l in floors.Values)
                    if (l.G == layer)
                        return new Vector2Int(b.Width, b.Height);
        }
        return new Vector2Int(layer.Width, layer.Height);
    }

    /// <summary>
    /// A layer whose grid has been destroyed is treated as missing and is rebuilt under the same
    /// key when make is true.
    /// </summary>
    private static Layer Get(PropKit.Spec s, int key, bool make)
    {
        if (!Layers.TryGetValue(s.Code, out var floors))
            Layers[s.Code] = floors = new Dictionary<int, Layer>();
        if (floors.TryGetValue(key, out var l) && l.G != null)
            return l;
        if (!make)
            return null;
        Grid b0 = Base(s);
        if (b0 == null || !Templates(b0))
            return null;
        // a stable id per prop and floor, set on the template before cloning so the clone starts with it
        var id = GuidFor(s.Code + ":layer:" + key).ToString();
        try
        {
            _emptyGrid.GetComponent<Grid>()._guid = id;
        }
        catch { }
        // The clone is parented beside the base grid, so it moves with the same parent.
        var go = Object.Instantiate(_emptyGrid, b0.transform.parent);
        go.name = "S2_FloorLayer_" + key;
        var bp = b0.transform.position;
        // The layer sits 0.01 above the floor height the key encodes, for example key 60 gives y
        // 3.01.
        bp.y = key / 20f + 0.01f;
        go.transform.SetPositionAndRotation(bp, b0.transform.rotation);
        go.SetActive(true);
        var g = go.GetComponent<Grid>();
        try
        {
            var li = new Il2CppSystem.Guid(id);
            // SetGUID is called only when the manager does not already map this id to the new
            // grid.
            if (Il2Cpp.GUIDManager.GetObject<Grid>(li) != g)
                g.SetGUID(li);
        }
        catch (Exception e) { S2Game.L.Warning("Properties: layer id: " + e.Message); }
        try
        {
            // Adding the layer to the prop's grid list keeps it with the prop's other grids; Base
            // still reads index 0.
            if (!s.Prop.Grids.Contains(g))
                s.Prop.Grids.Add(g);
        }
        catch { }
        l = new Layer { G = g, Key = key };
        floors[key] = l;
        return l;
    }

    // an empty copy of the base grid and one of its tiles, kept inactive as the templates for every layer
    private static bool Templates(Grid g0)
    {
        // Templates are built once per world; the holder is cleared again by Reset.
        if (_emptyGrid != null && _tile != null)
            return true;
        // The holder is kept inactive so that the templates under it stay inactive until a copy is
        // activated.
        if (_holder == null)
        {
            _holder = new GameObject("S2_FloorLayer_Holder");
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);
        }
        // The first non-null tile of the base grid is the tile template; if the base has no tile,
        // no layer can be made.
        Tile t0 = null;
        try
        {
            foreach (var tile in g0.Tiles)
                if (tile != null)
                {
                    t0 = tile;
                    break;
                }
        }
        catch { }
        if (t0 == null)
            return false;
        // Both templates are cloned from the base, so layer tiles and grids take the base's
        // components and settings.
        _tile = Object.Instantiate(t0.gameObject, _holder.transform);
        _emptyGrid = Object.Instantiate(g0.gameObject, _holder.transform);
        // Tiles are collected first and destroyed afterwards so the child list is not changed
        // while it is being walked.
        var doomed = new List<GameObject>();
        foreach (var tile in _emptyGrid.GetComponentsInChildren<Tile>(true))
            doomed.Add(tile.gameObject);
        // DestroyImmediate is used so the tiles are already gone when Get clones this template in
        // the same frame.
        foreach (var go in doomed)
            Object.DestroyImmediate(go);
        var g = _emptyGrid.GetComponent<Grid>();
        try
        {
            g._guid = GuidFor("s2_floorlayer_template").ToString();
        }
        catch { }
        // the clone still holds the base grid's tile lists
        try
        {
            g.Tiles.Clear();
        }
        catch { }
        try
        {
            g.CoordinateTilePairs.Clear();
        }
        catch { }
        try
        {
            g._coordinateToTile?.Clear();
        }
        catch { }
        return true;
    }

    /// <summary>
    /// Makes the layer's tiles match want: unwanted tiles are removed, missing ones are created and
    /// registered, and the grid's lookups are rebuilt only if something changed.
    /// </summary>
    private static void Sync(Layer l, HashSet<long> want, bool save)
    {
        bool changed = false;
        var gone = new List<long>();
        foreach (var kv in l.Tiles)
        {
            if (want.Contains(kv.Key))
                continue;
            // A tile that still holds buildables is kept even when no piece covers it any more, so
            // placed items are not left without a tile; a null entry counts as empty.
            int occupants = 0;
            try
            {
                occupants = kv.Value == null ? 0 : kv.Value.BuildableOccupants.Count;
            }
            catch { }
            if (occupants == 0)
                gone.Add(kv.Key);
        }
        foreach (long k in gone)
        {
            var t = l.Tiles[k];
            l.Tiles.Remove(k);
            // deregister before destroying so the grid no longer refers to the tile
            try
            {
                if (t != null)
                {
                    l.G.DeregisterTile(t);
                    Object.Destroy(t.gameObject);
                }
            }
            catch { }
            changed = true;
        }
        foreach (var k in want)
            if (!l.Tiles.ContainsKey(k))
            {
                // For example key (3, 5) gives a tile named "Tile (3,5)" at local position (1.5,
                // 0, 2.5), which is 0.5 units per cell as in Rebuild.
                int ti = (int)(k >> 32), tj = (int)(uint)k;
                var go = Object.Instantiate(_tile, l.G.transform);
                go.name = "Tile (" + ti + "," + tj + ")";
                go.transform.localPosition = new Vector3(ti * 0.5f, 0f, tj * 0.5f);
                go.transform.localRotation = Quaternion.identity;
                go.SetActive(true);
                var tt = go.GetComponent<Tile>();
                // The tile is initialised with the layer grid and its coordinate before being
                // registered with that grid.
                tt.InitializePropertyTile(ti, tj, 0f, l.G);
                // a tile already registered must not be added a second time
                if (!l.G.Tiles.Contains(tt))
                    l.G.RegisterTile(tt);
                l.Tiles[k] = tt;
                changed = true;
            }
        if (!changed)
            return;
        // grow to the base's size and redo the coordinate lookups
        var bs = BaseSize(l.G);
        // A layer keeps the base grid's width and height, so any cell coordinate valid on the base
        // is in range on the layer.
        try
        {
            l.G._Width_k__BackingField = bs.x;
            l.G._Height_k__BackingField = bs.y;
        }
        catch { }
        try
        {
            // The coordinate pairs are rebuilt from this layer's own tile map, then the grid
            // rebuilds its coordinate lookup from them.
            l.G.CoordinateTilePairs.Clear();
            foreach (var kv in l.Tiles)
                if (kv.Value != null)
                    l.G.CoordinateTilePairs.Add(new CoordinateTilePair { coord = new Coordinate((int)(kv.Key >> 32), (int)(uint)kv.Key), tile = kv.Value });
        }
        catch (Exception e) { S2Game.L.Warning("Properties: layer tiles: " + e.Message); }
        try
        {
            l.G._coordinateToTile?.Clear();
        }
        catch { }
        try
        {
            l.G.ProcessCoordinateDataPairs();
        }
        catch (Exception e) { S2Game.L.Warning("Properties: layer lookup: " + e.Message); }
        // Each saving change pushes the write back to 2 s from now, so a burst of syncs results in
        // one Write from Tick.
        if (save)
        {
            _dirty = true;
            _writeAt = Time.unscaledTime + 2f;
        }
    }

    /// <summary>
    /// Writes only to the per-save file under UserData; nothing happens if no game folder is
    /// loaded.
    /// </summary>
    private static void Write()
    {
        // The flag is cleared before writing, so a failed write is not retried until another
        // change sets it again.
        _dirty = false;
        var file = SaveFile();
        if (file == null)
            return;
        try
        {
            // entries loaded from the save stay, props with live layers get refreshed
            var all = new Dictionary<string, Dictionary<string, List<string>>>();
            // Props that have no live layers this session keep their loaded entries unchanged.
            if (_saved != null)
                foreach (var kv in _saved)
                    all[kv.Key] = kv.Value;
            foreach (var s in Layers)
            {
                var d = new Dictionary<string, List<string>>();
                foreach (var l in s.Value.Values)
                {
                    // Empty floors are left out, so a prop whose layers are all empty is written
                    // as an empty map, which replaces its loaded entry.
                    if (l.Tiles.Count == 0)
                        continue;
                    var v = new List<string>(l.Tiles.Count);
                    foreach (long k in l.Tiles.Keys)
                        v.Add(((int)(k >> 32)) + "," + (int)(uint)k);
                    d[l.Key.ToString()] = v;
                }
                all[s.Key] = d;
            }
            IO.File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(all));
        }
        catch (Exception e) { S2Game.L.Warning("Properties: layers write: " + e.Message); }
    }

    /// <summary>
    /// Dev console: places an item on the top upper floor of a prop, at the tile nearest the floor's centre.
    /// </summary>
    internal static string DevPlace(string code, string id)
    {
        // Accepts a prop code with or without the kit prefix.
        if (!code.StartsWith(PropKit.Prefix))
            code = PropKit.Prefix + code;
        if (!Layers.TryGetValue(code, out var floors) || floors.Count == 0)
            return "no layers on " + code;
        // The top floor is the layer with the highest height key that still holds tiles.
        Layer top = null;
        foreach (var l in floors.Values)
            if (l.Tiles.Count > 0 && (top == null || l.Key > top.Key))
                top = l;
        if (top == null)
            return "empty layers";
        // anchor at the floor's centroid, not a random tile
        long sumI = 0, sumJ = 0;
        foreach (long k in top.Tiles.Keys)
        {
            sumI += (int)(k >> 32);
            sumJ += (int)(uint)k;
        }

        // The mean uses integer division, for example tiles (2,2), (2,3) and (4,2) give (8/3, 7/3)
        // = (2, 2).
        int ci = (int)(sumI / top.Tiles.Count), cj = (int)(sumJ / top.Tiles.Count);
        long best = 0;
        int bd = int.MaxValue;
        // The tile with the smallest Manhattan distance to that mean wins, and on a tie the first
        // one found is kept; with the example above this is (2,2) at distance 0.
        foreach (long k in top.Tiles.Keys)
        {
            int d = Math.Abs((int)(k >> 32) - ci) + Math.Abs((int)(uint)k - cj);
            if (d < bd)
            {
                bd = d;
                best = k;
            }
        }

        var def = Il2CppScheduleOne.Registry.GetItem(id);
        if (def == null)
            return "no item " + id;
        // Places one default instance of the item at that tile coordinate with rotation 0 and a
        // new random guid.
        var item = NetworkSingleton<BuildManager>.Instance.CreateGridItem(def.GetDefaultInstance(1), top.G, new Vector2((int)(best >> 32), (int)(uint)best), 0, Guid.NewGuid().ToString(), null);
        return "placed " + id + " on layer y " + (top.Key / 20f).ToString("F2") + " tile " + ((int)(best >> 32)) + "," + (int)(uint)best + " -> " + (item != null ? item.transform.position.ToString("F2") : "null");
    }

    /// <summary>
    /// Lists each layer as "code y &lt;height&gt; tiles &lt;count&gt;; ", with the height being the
    /// key divided by 20 to two decimals.
    /// </summary>
    internal static string Info()
    {
        var sb = new StringBuilder();
        foreach (var s in Layers)
            foreach (var l in s.Value.Values)
                sb.Append(s.Key).Append(" y ").Append((l.Key / 20f).ToString("F2")).Append(" tiles ").Append(l.Tiles.Count).Append("; ");
        return sb.Length == 0 ? "no layers" : sb.ToString();
    }
}
