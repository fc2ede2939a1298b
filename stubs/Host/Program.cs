// Host example: does the game's part around the mod on the stand-ins. It loads the mod through
// the MelonLoader stand-in, sets up a small world (the player, bank and cash, a "storageunit"
// property with a grid to copy, a road, trees, a fence and a save folder), loads the main scene,
// then reads lines from standard input. A line is a host action or else a line for the game's
// console:
//   move <x> <y> <z>     put the player there
//   frames <n>           run n frames of 0.1 s
//   use                  press the use key for one frame
//   money <bank> <cash>  set the balances; money alone prints them
//   piece <hb|htf> <piece id> <x> <y> <z>
//                        that builder aims a piece there and places it if it may
//   hold, hold off       take something to build in hand, or put it away
//   guest, host          the game becomes a guest's, or the host's
//   staff <kind> <code>  the game's loader of that kind (Botanist, Chemist, Cleaner, Packager)
//                        loads a saved employee of that property
//   save                 save the game
//   load                 leave the scene, load it again and load the saved properties
//   leave                leave the scene
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Il2CppFishNet;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Variables;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

public static class Host
{
    public static string Save;
    public static MoneyManager Money;
    static int _shown, _lamps;

    static void Main()
    {
        Start(Directory.CreateTempSubdirectory("mansionbuild-host").FullName);
        Scene();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length == 0)
                continue;
            Console.WriteLine("> " + line);
            Do(line);
            Show();
        }
    }

    /// <summary>The game starts: the other mods, the network, money and the mod itself.</summary>
    public static void Start(string root)
    {
        MelonEnvironment.UserDataDirectory = Path.Combine(root, "UserData");
        Save = Path.Combine(root, "Saves", "SaveGame_1");
        Directory.CreateDirectory(Save);
        // the builder mods that the mod looks for are loaded beside it
        Assembly.Load("HoldTheFort");
        Assembly.Load("EldeLio.HouseBuilder");
        InstanceFinder.IsServer = InstanceFinder.IsClient = true;
        InstanceFinder.ServerManager = new Il2CppFishNet.Managing.Server.ServerManager();
        Il2CppScheduleOne.Registry.Items.Add(new ItemDefinition { ID = "table", Name = "Table" });
        var keep = new GameObject("Game");
        UnityEngine.Object.DontDestroyOnLoad(keep);
        Money = keep.AddComponent<MoneyManager>();
        Money.onlineBalance = 50000f;
        Money.cashBalance = 30000f;
        keep.AddComponent<NotificationsManager>();
        MelonHost.Load(Assembly.Load("MansionBuild"));
    }

    /// <summary>One line: a host action, or else a line for the game's console.</summary>
    public static void Do(string line)
    {
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (w[0])
        {
            case "move": Player.Local.transform.position = new Vector3(float.Parse(w[1]), float.Parse(w[2]), float.Parse(w[3])); break;
            case "frames": for (int i = int.Parse(w[1]); i > 0; i--) MelonHost.Frame(0.1f); break;
            case "use": Input.Down.Add(KeyCode.E); MelonHost.Frame(0.1f); break;
            case "money" when w.Length == 1: Console.WriteLine($"Bank ${Money.onlineBalance:N0}, cash ${Money.cashBalance:N0}"); break;
            case "money": Money.onlineBalance = float.Parse(w[1]); Money.cashBalance = float.Parse(w[2]); break;
            case "piece":
                var at = new Vector3(float.Parse(w[3]), float.Parse(w[4]), float.Parse(w[5]));
                Console.WriteLine(w[1] == "hb" ? new HouseBuilder.Building().Place(w[2], at) : new HoldTheFort.Building().Place(w[2], at));
                break;
            case "hold": NetworkSingleton<BuildManager>.Instance.currentBuildHandler = w.Length > 1 ? null : new GameObject("Build handler"); break;
            case "guest": case "host": InstanceFinder.IsServer = w[0] == "host"; HoldTheFort.FortifyApi.IsGuest = w[0] == "guest"; break;
            case "staff":
                var loader = (EmployeeLoader)Activator.CreateInstance(typeof(EmployeeLoader).Assembly.GetType("Il2CppScheduleOne.Persistence.Loaders." + w[1] + "Loader"));
                loader.Load(new DynamicSaveData { BaseData = JsonSerializer.Serialize(new { AssignedProperty = w[2] }) });
                break;
            case "save": Singleton<SaveManager>.Instance.Save(); break;
            case "load": MelonHost.UnloadScene(); Scene(); break;
            case "leave": MelonHost.UnloadScene(); break;
            default: Il2CppScheduleOne.Console.SubmitCommand(line); break;
        }
    }

    // The main scene loads, then the saved properties.
    public static void Scene()
    {
        MelonHost.LoadScene("Main", World);
        // the scene loaded before the mod sees it again: replay the saved properties
        var dir = Path.Combine(Save, "Properties");
        if (Directory.Exists(dir))
            foreach (var f in Directory.GetFiles(dir, "*.json"))
            {
                var json = File.ReadAllText(f);
                var j = JsonDocument.Parse(json).RootElement;
                var objects = j.TryGetProperty("Objects", out var saved) ? saved.EnumerateArray().Select(o => new DynamicSaveData { DataType = o.GetProperty("DataType").GetString(), BaseData = o.GetProperty("BaseData").GetString() }) : Enumerable.Empty<DynamicSaveData>();
                Singleton<PropertyManager>.Instance.LoadProperty(new PropertyData { PropertyCode = j.GetProperty("PropertyCode").GetString(), IsOwned = j.GetProperty("IsOwned").GetBoolean(),
                    Objects = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<DynamicSaveData>(objects.ToArray()) }, json);
            }
        MelonHost.Frame(0.1f);
    }

    // The main scene's objects: managers, player, the storage unit, a road, a tree and a dumpster.
    static void World()
    {
        Property.Properties.Clear();
        Property.OwnedProperties.Clear();
        Property.UnownedProperties.Clear();
        var game = new GameObject("Managers");
        game.AddComponent<LoadManager>().LoadedGameFolderPath = Save;
        Singleton<LoadManager>.Instance.ObjectLoaders["BuildableItemData"] = new BuildableItemLoader();
        game.AddComponent<SaveManager>();
        game.AddComponent<PropertyManager>();
        game.AddComponent<BuildManager>();
        game.AddComponent<VariableDatabase>();
        var player = new GameObject("Player");
        player.AddComponent<Player>();
        player.AddComponent<PlayerMovement>();
        StorageUnit();
        Solid("Road", new Vector3(-17f, -4.41f, 142f), new Vector3(8f, 1f, 16f));
        new GameObject("Tree (12)").transform.position = new Vector3(5f, -4f, 150f);
        var warehouse = new GameObject("Small warehouse");
        Solid("Dumpster", new Vector3(-30f, -3f, 167f), new Vector3(2f, 1.5f, 1.5f)).transform.SetParent(warehouse.transform);
    }

    static GameObject Solid(string name, Vector3 at, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<BoxCollider>().size = size;
        go.AddComponent<MeshRenderer>().bounds = new Bounds(at, size);
        return go;
    }

    // The game's storage unit: a property with a 4 by 4 grid, a bounds box and a loading dock.
    static void StorageUnit()
    {
        var go = new GameObject("Storage Unit");
        go.transform.position = new Vector3(60f, 0f, 40f);
        go.AddComponent<Il2CppFishNet.Object.NetworkObject>();
        var p = go.AddComponent<Property>();
        p.propertyCode = "storageunit";
        p.propertyName = "Storage Unit";
        p.Price = 10000f;
        var grid = new GameObject("Grid").AddComponent<Grid>();
        grid.transform.SetParent(go.transform, false);
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
            {
                var t = new GameObject("Tile").AddComponent<Tile>();
                t.transform.SetParent(grid.transform, false);
                t.transform.localPosition = new Vector3(i * 0.5f, 0f, j * 0.5f);
                t.InitializePropertyTile(i, j, 0f, grid);
                grid.RegisterTile(t);
            }
        grid.SetGridSize();
        grid.ProcessCoordinateDataPairs();
        p.Grids.Add(grid);
        var bounds = new GameObject("Bounds").AddComponent<BoxCollider>();
        bounds.transform.SetParent(go.transform, false);
        p.propertyBoundsColliders = new[] { bounds };
        p.SpawnPoint = new GameObject("SpawnPoint").transform;
        p.SpawnPoint.SetParent(go.transform, false);
        var dock = new GameObject("Loading Dock").AddComponent<Il2CppScheduleOne.Delivery.LoadingDock>();
        dock.transform.SetParent(go.transform, false);
        dock.ParentProperty = p;
        p.LoadingDocks = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppScheduleOne.Delivery.LoadingDock>(new[] { dock });
        Property.Properties.Add(p);
        Property.UnownedProperties.Add(p);
    }

    // what the game shows: new notifications, the lot's lamps standing when their count changes and the prompt drawn last frame
    static void Show()
    {
        int lamps = UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name.StartsWith("MB_Lamp_"));
        if (lamps != _lamps)
            Console.WriteLine("[Scene] lamps standing: " + (_lamps = lamps));
        var sent = Singleton<NotificationsManager>.Instance.Sent;
        for (; _shown < sent.Count; _shown++)
            Console.WriteLine("[Notification] " + sent[_shown]);
        foreach (var d in GUI.Drawn)
            Console.WriteLine("[Prompt] " + d);
    }
}
