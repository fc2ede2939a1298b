// Stand-in for the game's own types (Il2CppScheduleOne) that the mod uses: properties and their
// manager, grids and tiles, the build manager and grid items, loaders and the save and load
// managers, players, variables, the item registry, loading docks, NPC loaders, notifications and
// the console. Each keeps and changes its own fields and files; nothing here draws or networks.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Tiles;
using UnityEngine;
using UnityEngine.Events;
using Il2CppSystem.Collections.Generic;

namespace Il2CppScheduleOne.DevUtilities
{
    // Each singleton takes its place when its component wakes, as the game's do.
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }
        public static bool InstanceExists => Instance != null;
        protected internal override void Awake() { Instance = (T)this; }
    }

    public class NetworkSingleton<T> : Il2CppFishNet.Object.NetworkBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; private set; }
        protected internal override void Awake() { Instance = (T)this; }
    }

    public class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; private set; }
        protected internal override void Awake() { Instance = (T)this; }
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : Il2CppFishNet.Object.NetworkBehaviour
    {
        public static Player Local { get; private set; }
        protected internal override void Awake() { Local = this; }
    }

    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public void Teleport(Vector3 position, Quaternion rotation, bool resetVelocity) => transform.SetPositionAndRotation(position, rotation);
    }
}

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float onlineBalance;
        public float cashBalance;
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemDefinition : Il2CppSystem.Object
    {
        public string ID;
        public string Name;
        public ItemInstance GetDefaultInstance(int quantity) => new ItemInstance { Definition = this, Quantity = quantity };
    }

    public class ItemInstance : Il2CppSystem.Object
    {
        public ItemDefinition Definition;
        public int Quantity;
    }
}

namespace Il2CppScheduleOne
{
    /// <summary>The game's item list; the host fills Items.</summary>
    public static class Registry
    {
        public static readonly System.Collections.Generic.List<ItemDefinition> Items = new System.Collections.Generic.List<ItemDefinition>();
        public static ItemDefinition GetItem(string id) => Items.Find(i => i.ID == id);
    }

    /// <summary>The game's console: a submitted line whose first word is no command is reported.</summary>
    public static class Console
    {
        /// <summary>
        /// Every line is reported as unknown here, even one the game's console would run as a
        /// command of its own.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SubmitCommand(string args) => System.Console.WriteLine("Console: unknown command '" + args + "'");
    }
}

namespace Il2Cpp
{
    public static class GUIDManager
    {
        static readonly System.Collections.Generic.Dictionary<string, object> Objects = new System.Collections.Generic.Dictionary<string, object>();
        internal static void Register(Il2CppSystem.Guid guid, object o) => Objects[guid.ToString()] = o;
        public static T GetObject<T>(Il2CppSystem.Guid guid) where T : class => Objects.TryGetValue(guid.ToString(), out var o) ? o as T : null;
    }
}

namespace Il2CppScheduleOne.UI
{
    /// <summary>Keeps every notification sent, for the host to show.</summary>
    public class NotificationsManager : Singleton<NotificationsManager>
    {
        public readonly System.Collections.Generic.List<string> Sent = new System.Collections.Generic.List<string>();
        public void SendNotification(string title, string subtitle) => Sent.Add(title + ": " + subtitle);
    }
}

namespace Il2CppScheduleOne.Tiles
{
    public record struct Coordinate(int x, int y);

    public class CoordinateTilePair : ICopyable
    {
        public Coordinate coord;
        public Tile tile;
        public object CopyWith(Func<object, object> map) => new CoordinateTilePair { coord = coord, tile = (Tile)map(tile) };
    }

    public class Tile : MonoBehaviour
    {
        public int x, y;
        public Grid OwnerGrid;
        public List<BuildableItem> BuildableOccupants = new List<BuildableItem>();
        public void InitializePropertyTile(int x, int y, float heightOffset, Grid ownerGrid) { this.x = x; this.y = y; OwnerGrid = ownerGrid; }
    }

    public class Grid : MonoBehaviour
    {
        public string _guid;
        public List<Tile> Tiles = new List<Tile>();
        public List<CoordinateTilePair> CoordinateTilePairs = new List<CoordinateTilePair>();
        public Dictionary<Coordinate, Tile> _coordinateToTile = new Dictionary<Coordinate, Tile>();
        public int _Width_k__BackingField, _Height_k__BackingField;
        public int Width => _Width_k__BackingField;
        public int Height => _Height_k__BackingField;

        public void RegisterTile(Tile t)
        {
            Tiles.Add(t);
            CoordinateTilePairs.Add(new CoordinateTilePair { coord = new Coordinate(t.x, t.y), tile = t });
        }

        public void DeregisterTile(Tile t)
        {
            Tiles.Remove(t);
            for (int i = CoordinateTilePairs.Count - 1; i >= 0; i--)
                if (CoordinateTilePairs[i].tile == t) CoordinateTilePairs.RemoveAt(i);
        }

        // The size covers the furthest registered tile.
        public void SetGridSize()
        {
            int w = 0, h = 0;
            foreach (var t in Tiles) { w = Math.Max(w, t.x + 1); h = Math.Max(h, t.y + 1); }
            _Width_k__BackingField = w;
            _Height_k__BackingField = h;
        }

        public void ProcessCoordinateDataPairs()
        {
            foreach (var p in CoordinateTilePairs) _coordinateToTile[p.coord] = p.tile;
        }

        public Tile GetTile(Coordinate c) => _coordinateToTile.TryGetValue(c, out var t) ? t : null;

        public void SetGUID(Il2CppSystem.Guid guid) { _guid = guid.ToString(); Il2Cpp.GUIDManager.Register(guid, this); }
    }
}

namespace Il2CppScheduleOne.EntityFramework
{
    public class BuildableItem : MonoBehaviour
    {
        public ItemInstance ItemInstance;
        public string GUID;
    }

    public class GridItem : BuildableItem
    {
        public Vector2 OriginCoordinate;
    }
}

namespace Il2CppScheduleOne.Building
{
    public class BuildManager : NetworkSingleton<BuildManager>
    {
        /// <summary>Set while the player holds something to build.</summary>
        public GameObject currentBuildHandler;

        // The item goes on the grid at the origin tile, as an occupant of that tile and an item
        // of the property that holds the grid.
        public GridItem CreateGridItem(ItemInstance item, Grid grid, Vector2 originCoordinate, int rotation, string guid, string parentGuid)
        {
            var tile = grid.GetTile(new Coordinate((int)originCoordinate.x, (int)originCoordinate.y));
            if (tile == null) throw new ArgumentException("no tile at " + originCoordinate.x + "," + originCoordinate.y);
            // The rotation and parentGuid arguments go unused and the item is a bare GameObject,
            // whereas the game builds the item's own object turned by rotation.
            var gi = new GameObject(item.Definition.Name ?? item.Definition.ID).AddComponent<GridItem>();
            gi.ItemInstance = item;
            gi.GUID = guid;
            gi.OriginCoordinate = originCoordinate;
            gi.transform.SetParent(grid.transform, false);
            gi.transform.localPosition = tile.transform.localPosition;
            tile.BuildableOccupants.Add(gi);
            grid.GetComponentInParent<Property.Property>()?.BuildableItems.Add(gi);
            return gi;
        }
    }
}

namespace Il2CppScheduleOne.Delivery
{
    public class LoadingDock : MonoBehaviour
    {
        public string BakedGUID;
        public Property.Property ParentProperty;
    }
}

namespace Il2CppScheduleOne.Map
{
    public class ParkingLot : MonoBehaviour { public string BakedGUID; }
}

namespace Il2CppScheduleOne.Variables
{
    public enum EVariableMode { Global, Player }
    public enum EVariableReplicationMode { Networked, Local }

    public class VariableDatabase : NetworkSingleton<VariableDatabase>
    {
        public enum EVariableType { Bool, Number }
        /// <summary>Variable values by lower-case name.</summary>
        public Dictionary<string, string> VariableDict = new Dictionary<string, string>();
        /// <summary>
        /// Only the name and initial value are kept, whereas the game's database makes a typed
        /// variable that the persistent, mode and replication arguments govern.
        /// </summary>
        public void CreateVariable(string name, EVariableType type, string initialValue, bool persistent, EVariableMode mode,
            PlayerScripts.Player owner, EVariableReplicationMode replication) => VariableDict[name.ToLower()] = initialValue;
    }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    public class DynamicSaveData : Il2CppSystem.Object
    {
        public string DataType;
        public string BaseData;
    }

    public class PropertyData : Il2CppSystem.Object
    {
        public string PropertyCode;
        public bool IsOwned;
        public Il2CppReferenceArray<DynamicSaveData> Objects;
    }
}

namespace Il2CppScheduleOne.Persistence.Loaders
{
    /// <summary>Places a saved item: BaseData names ItemID, Property, the Grid's GUID and the tile X and Y.</summary>
    public class BuildableItemLoader : Il2CppSystem.Object
    {
        public virtual void Load(DynamicSaveData data)
        {
            var j = JsonDocument.Parse(data.BaseData).RootElement;
            var p = Singleton<Property.PropertyManager>.Instance.GetProperty(j.GetProperty("Property").GetString());
            NetworkSingleton<Building.BuildManager>.Instance.CreateGridItem(Registry.GetItem(j.GetProperty("ItemID").GetString()).GetDefaultInstance(1),
                p.Grids.First(g => g._guid == j.GetProperty("Grid").GetString()), new Vector2(j.GetProperty("X").GetInt32(), j.GetProperty("Y").GetInt32()), 0, Guid.NewGuid().ToString(), null);
        }
    }

    /// <summary>Puts an employee, named by its kind, at the property its BaseData assigns.</summary>
    public class EmployeeLoader : Il2CppSystem.Object
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Load(DynamicSaveData saveData)
        {
            string code = JsonDocument.Parse(saveData.BaseData).RootElement.GetProperty("AssignedProperty").GetString();
            var p = Singleton<Property.PropertyManager>.Instance.GetProperty(code);
            if (p == null) throw new InvalidOperationException("no property " + code);
            new GameObject(GetType().Name.Replace("Loader", "")).transform.SetParent(p.transform, false);
        }
    }

    public class BotanistLoader : EmployeeLoader { [MethodImpl(MethodImplOptions.NoInlining)] public override void Load(DynamicSaveData saveData) => base.Load(saveData); }
    public class ChemistLoader : EmployeeLoader { [MethodImpl(MethodImplOptions.NoInlining)] public override void Load(DynamicSaveData saveData) => base.Load(saveData); }
    public class CleanerLoader : EmployeeLoader { [MethodImpl(MethodImplOptions.NoInlining)] public override void Load(DynamicSaveData saveData) => base.Load(saveData); }
    public class PackagerLoader : EmployeeLoader { [MethodImpl(MethodImplOptions.NoInlining)] public override void Load(DynamicSaveData saveData) => base.Load(saveData); }
}

namespace Il2CppScheduleOne.Persistence
{
    public class LoadManager : Singleton<LoadManager>
    {
        public string LoadedGameFolderPath;
        public readonly System.Collections.Generic.Dictionary<string, Loaders.BuildableItemLoader> ObjectLoaders = new System.Collections.Generic.Dictionary<string, Loaders.BuildableItemLoader>();
        public Loaders.BuildableItemLoader GetObjectLoader(string dataType) => ObjectLoaders.TryGetValue(dataType, out var l) ? l : null;
    }

    public class SaveManager : Singleton<SaveManager>
    {
        public UnityEvent onSaveComplete = new UnityEvent();

        /// <summary>Writes the properties into the loaded save folder, clears what it did not write, then reports.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            // Only the properties are written, whereas the game's save also writes players, money
            // and the rest of the world.
            string folder = Singleton<LoadManager>.Instance.LoadedGameFolderPath;
            var pm = Singleton<Property.PropertyManager>.Instance;
            pm.WriteData(folder);
            pm.DeleteUnapprovedFiles(folder);
            onSaveComplete.Invoke();
        }
    }
}

namespace Il2CppScheduleOne.Property
{
    public class Property : Il2CppFishNet.Object.NetworkBehaviour
    {
        public static List<Property> Properties = new List<Property>();
        public static List<Property> OwnedProperties = new List<Property>();
        public static List<Property> UnownedProperties = new List<Property>();

        public string propertyCode;
        public string propertyName;
        public float Price;
        public bool OwnedByDefault;
        public string IsOwnedVariable;
        public bool _IsOwned_k__BackingField;
        public int EmployeeCapacity;
        public bool ContentCullingEnabled = true;
        public BoxCollider[] propertyBoundsColliders = new BoxCollider[0];
        public Transform SpawnPoint, InteriorSpawnPoint, NPCSpawnPoint;
        public Il2CppReferenceArray<Transform> EmployeeIdlePoints = new Il2CppReferenceArray<Transform>(0L);
        public List<Grid> Grids = new List<Grid>();
        public List<BuildableItem> BuildableItems = new List<BuildableItem>();
        public Il2CppReferenceArray<Delivery.LoadingDock> LoadingDocks = new Il2CppReferenceArray<Delivery.LoadingDock>(0L);
        public GameObject ForSaleSign;
        public Transform ListingPoster;

        public string PropertyCode => propertyCode;
        public bool IsOwned => _IsOwned_k__BackingField;
        public void RecieveOwned() => _IsOwned_k__BackingField = true;

        /// <summary>The property's own saved state; ownership comes back through its variable, which the stand-in has none of.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(PropertyData propertyData) { }
    }

    public class PropertyManager : Singleton<PropertyManager>
    {
        readonly System.Collections.Generic.HashSet<string> _written = new System.Collections.Generic.HashSet<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadProperty(PropertyData propertyData, string propertyDataString) => GetProperty(propertyData.PropertyCode)?.Load(propertyData);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Property GetProperty(string code)
        {
            foreach (var p in Property.Properties)
                if (p != null && p.PropertyCode == code) return p;
            return null;
        }

        /// <summary>One file per property in the folder's Properties folder, with its placed items as saved objects.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteData(string parentFolderPath)
        {
            string dir = Path.Combine(parentFolderPath, "Properties");
            Directory.CreateDirectory(dir);
            _written.Clear();
            foreach (var p in Property.Properties)
            {
                if (p == null) continue;
                string file = p.propertyName + ".json";
                var objects = new System.Collections.Generic.List<object>();
                foreach (var b in p.BuildableItems)
                    if (b is GridItem g && g != null)
                        objects.Add(new { DataType = "BuildableItemData", BaseData = JsonSerializer.Serialize(new { ItemID = g.ItemInstance.Definition.ID, Property = p.PropertyCode, Grid = g.GetComponentInParent<Grid>()._guid, X = (int)g.OriginCoordinate.x, Y = (int)g.OriginCoordinate.y }) });
                File.WriteAllText(Path.Combine(dir, file), JsonSerializer.Serialize(new { p.PropertyCode, p.IsOwned, Objects = objects }));
                _written.Add(file);
            }
        }

        /// <summary>Deletes the files of the Properties folder that the last WriteData did not write.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeleteUnapprovedFiles(string parentFolderPath)
        {
            string dir = Path.Combine(parentFolderPath, "Properties");
            if (!Directory.Exists(dir)) return;
            foreach (var f in Directory.GetFiles(dir))
                if (!_written.Contains(Path.GetFileName(f))) File.Delete(f);
        }
    }
}

// Namespaces the mod names in its usings, whose types it does not use.
namespace Il2CppScheduleOne.NPCs.Behaviour { internal class Unused { } }
namespace Il2CppScheduleOne.NPCs.Relation { internal class Unused { } }
