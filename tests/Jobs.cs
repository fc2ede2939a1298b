using System;
using System.IO;
using System.Linq;
using HoldTheFort;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using MansionBuild;
using MelonLoader;
using MelonLoader.Utils;
using Schedule2.Game;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MansionBuild.Tests
{
    /// <summary>Each test starts in a freshly loaded main scene with its own save folder, bank 50,000 and cash 30,000.</summary>
    public abstract class World : IDisposable
    {
        /// <summary>
        /// Output captured while Host.Start ran. It is static so the mod is started only once per
        /// run, and later tests can still assert on its start messages.
        /// </summary>
        protected static string Started;
        /// <summary>
        /// Receives everything written to Console during one test once the constructor redirects
        /// output here; Say and the log assertions read it.
        /// </summary>
        protected readonly StringWriter Log = new StringWriter();
        const string Lot_ = "ws_mb_mb_lot";

        /// <summary>
        /// The order matters: output is redirected before the first Start so Started holds its
        /// messages, and the old scene is unloaded before Save points at a new folder.
        /// </summary>
        protected World()
        {
            Console.SetOut(Log);
            if (Started == null)
            {
                Host.Start(Directory.CreateTempSubdirectory("mb-tests").FullName);
                Started = Log.ToString();
            }
            // A test that ran "leave" has already unloaded the scene, so the scene is unloaded
            // only when Main is still active.
            if (SceneManager.GetActiveScene().name == "Main")
                MelonHost.UnloadScene();
            // A new empty folder per test: Scene replays only the property files found under this
            // folder, so no test sees another's saves.
            Host.Save = Directory.CreateTempSubdirectory("mb-save").FullName;
            Host.Money.onlineBalance = 50000f;
            Host.Money.cashBalance = 30000f;
            // Some tests switch to guest by setting IsServer to false; every test starts as host.
            InstanceFinder.IsServer = true;
            // Both lists outlive a scene reload: Placement.All is static, and the notifications
            // live on the DontDestroyOnLoad object made in Start.
            Placement.All.Clear();
            Notes.Clear();
            Host.Scene();
        }

        /// <summary>
        /// Puts the real standard output back so nothing after the test is lost in the dropped Log.
        /// </summary>
        public void Dispose() => Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });

        protected static System.Collections.Generic.List<string> Notes => Singleton<NotificationsManager>.Instance.Sent;
        /// <summary>
        /// Null until the mod has made its property copy, as the replay test checks before its
        /// frames run.
        /// </summary>
        protected static Property Copy => Singleton<PropertyManager>.Instance.GetProperty(Lot_);
        protected static void Run(string line) => Host.Do(line);
        protected static PropertyData Held(bool owned) => new PropertyData { PropertyCode = Lot_, IsOwned = owned };
    }

    public class LotJobs : World
    {
        [Fact]
        public void StartGatesTheBuildersAimUntilTheLotIsOwned()
        {
            // Both builders were loaded in Host.Start. Before the lot is owned, House Builder's
            // Aim refuses a spot in the lot with the buy message, while HoldTheFort's Aim at z 120
            // still passes.
            Assert.Contains("House Builder gate on 2 builder(s).", Started);
            string problem = null;
            var inLot = new Vector3(3f, Lot.TopY, 154f);
            Assert.False(new HouseBuilder.Building().Aim(inLot, ref problem));
            Assert.StartsWith("Buy the Mansion Build Property first", problem);
            problem = null;
            Assert.True(new Building().Aim(new Vector3(-5f, Lot.TopY, 120f), ref problem));
            Assert.Null(problem);
            Assert.Equal("Bought.", Lot.Buy());
            Assert.True(new Building().Aim(inLot, ref problem));
            // Buying registers a HoldTheFort build area under "mansion_build_lot" whose test
            // covers a point at z 120.
            Assert.True(HoldTheFort.FortifyApi.Areas["mansion_build_lot"].Inside(new Vector3(0f, Lot.TopY, 120f)));
        }

        [Fact]
        public void LotIsBuiltOnLoadAndTornDownOnUnloadWithSceneryBack()
        {
            Assert.Contains("lot built (top -3.85, link from z 114.0), for sale.", Log.ToString());
            // The dumpster made in Host.World under "Small warehouse" is expected to be hidden and
            // "Tree (12)" removed while the lot stands.
            var dumpster = UnityEngine.Object.FindObjectsOfType<Transform>().Single(t => t.name == "Small warehouse").GetChild(0).gameObject;
            Assert.False(dumpster.activeSelf);
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "Tree (12)");
            var root = Lot.Root;
            Assert.NotNull(root);
            Assert.Equal(3, UnityEngine.AI.NavMesh.Links.Count);
            MelonHost.UnloadScene();
            Assert.True(dumpster.activeSelf);
            // root == null relies on Unity's equality for destroyed objects, so the lot root must
            // really be destroyed on unload.
            Assert.True(root == null && !Lot.Built);
            Assert.Empty(UnityEngine.AI.NavMesh.Links);
        }

        [Fact]
        public void BuyingTakesTheBankFirstThenCash()
        {
            Assert.Equal("Bought.", Lot.Buy());
            // The price is 75,000. The bank's 50,000 goes first, leaving 0, and the remaining
            // 25,000 comes from the 30,000 cash, leaving 5,000.
            Assert.Equal((0f, 5000f), (Host.Money.onlineBalance, Host.Money.cashBalance));
            Assert.Contains("Mansion Build Property is yours: Build your mansion", Notes.Last());
        }

        [Fact]
        public void BuyingIsRefusedBeforeABuildWhenOwnedOrShortWithNoMoneyTaken()
        {
            Run("money 40000 30000");
            // 40,000 + 30,000 = 70,000 is short of 75,000, so the buy is refused and neither
            // balance moves.
            Assert.Equal("The Mansion Build Property costs $75,000. You have $70,000.", Lot.Buy());
            Assert.Equal((40000f, 30000f), (Host.Money.onlineBalance, Host.Money.cashBalance));
            Run("money 80000 0");
            Assert.Equal("Bought.", Lot.Buy());
            Assert.Equal("You already own it.", Lot.Buy());
            Assert.Equal(5000f, Host.Money.onlineBalance);
            Run("leave");
            // With no scene loaded, buying is refused before any other check.
            Assert.Equal("Load a save first.", Lot.Buy());
        }

        [Fact]
        public void OwnershipAndTheNoticeAreSavedAndReadBack()
        {
            string file = Path.Combine(Host.Save, "S2_MB_Data.json");
            Run("save");
            // The saved value reads "0" before the notice and the buy, and "1t" after them.
            Assert.Contains("\"MansionBuildOwned\":\"0\"", File.ReadAllText(file));
            Run("move -8.8 -3.85 100");
            Run("frames 1");
            Lot.Buy();
            Run("save");
            Assert.Contains("\"MansionBuildOwned\":\"1t\"", File.ReadAllText(file));
            // Owned is cleared by hand so that only the reload can make it true again. Walking
            // back in range afterwards must not bring a second notice.
            Lot.Owned = false;
            Run("load");
            Assert.True(Lot.Owned);
            Run("move -8.8 -3.85 100");
            Run("frames 1");
            Assert.Empty(Notes.Where(n => n.StartsWith("Mansion Build Property:")).Skip(1));
        }

        [Fact]
        public void NoticeOncePerSaveWithin60mAndPromptWithin3mForTheHost()
        {
            // z 80 is out of notice range and z 100 is in it. z 143 is close enough for the
            // prompt, and each frame is 0.1 s.
            Run("move -8.8 -3.85 80");
            Run("frames 2");
            Assert.Empty(Notes);
            Run("move -8.8 -3.85 100");
            Run("frames 2");
            Assert.Single(Notes);
            Assert.Empty(GUI.Drawn);
            Run("move -8.8 -3.85 143");
            Run("frames 1");
            Assert.Equal("[E] Buy the Mansion Build Property ($75,000)", GUI.Drawn.Single());
            Run("money 10 10");
            Run("frames 1");
            // 10 bank + 10 cash gives the "$20" shown.
            Assert.Equal("Mansion Build Property: $75,000 (you have $20)", GUI.Drawn.Single());
            Run("money 75000 0");
            Run("use");
            Assert.True(Lot.Owned);
            Run("frames 1");
            Assert.Empty(GUI.Drawn);
        }

        [Fact]
        public void HoldingSomethingToBuildInTheUnownedLotRemindsThenWaits30s()
        {
            // Standing in the lot empty-handed gives no reminder; "hold" puts a build handler in
            // hand for the next frame.
            Run("move 3 -3.85 154");
            Run("frames 1");
            Assert.DoesNotContain(Notes, n => n.StartsWith("Buy the lot first"));
            Run("hold");
            Run("frames 1");
            Assert.Single(Notes, n => n.StartsWith("Buy the lot first: Items only go on the Mansion Build Property once you own it."));
            InstanceFinder.IsServer = false;
            // 295 frames is 29.5 s, still inside the wait. The next 10 frames pass 30 s, and the
            // second reminder uses the guest's wording because IsServer is false.
            Run("frames 295");
            Assert.Single(Notes, n => n.StartsWith("Buy the lot first"));
            Run("frames 10");
            Assert.StartsWith("Buy the lot first: Items only go on the Mansion Build Property once the host buys it", Notes.Last());
        }

        [Fact]
        public void ALampIsHiddenWhileABuiltPieceStandsAtItsPost()
        {
            // The search includes inactive children so the lamp is found whether shown or hidden.
            // The wall is placed at the lamp's post, and 16 frames is 1.6 s.
            var lamp = Lot.Root.GetComponentsInChildren<Transform>(true).Single(t => t.name == "MB_Lamp_0").gameObject;
            Lot.Buy();
            Run("piece hb wall -11.25 -3.85 169.25");
            Run("frames 16");
            Assert.False(lamp.activeSelf);
            UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectsOfType<Transform>().Single(t => t.name == "HB_Placed_wall").gameObject);
            Run("frames 16");
            Assert.True(lamp.activeSelf);
        }

        [Fact]
        public void AGuestIsOnlyToldTheHostCanBuy()
        {
            // As a guest, pressing use only changes the prompt text: nothing is bought, notified
            // or paid.
            InstanceFinder.IsServer = false;
            Run("move -8.8 -3.85 143");
            Run("use");
            Assert.Equal("Mansion Build Property: $75,000. The host can buy it.", GUI.Drawn.Single());
            Assert.False(Lot.Owned);
            Assert.Empty(Notes);
            Assert.Equal(50000f, Host.Money.onlineBalance);
        }
    }

    public class PropertyKitJobs : World
    {
        [Fact]
        public void HeldLoadIsReplayedOnceTheCopyIsMadeAndLookupAnswersIt()
        {
            // The copy does not exist yet, so an owned load is held and logged as waiting. After
            // 21 frames (2.1 s) it is replayed on the new copy, which House Builder's floor grids
            // are restored for.
            Singleton<PropertyManager>.Instance.LoadProperty(Held(true), "{}");
            Assert.Contains("ws_mb_mb_lot waits for its home to be built", Log.ToString());
            Assert.Null(Copy);
            Run("frames 21");
            Assert.Contains("Properties: Mansion Build Property loaded from the save.", Log.ToString());
            Assert.Equal("Mansion Build Property", Copy.propertyName);
            Assert.True(Copy.IsOwned);
            Assert.Contains(Copy, Property.OwnedProperties);
            Assert.Equal(Copy, HouseBuilder.FloorGrids.Restored.Last());
            Assert.Null(Singleton<PropertyManager>.Instance.GetProperty("ws_mb_unknown"));
        }

        [Fact]
        public void CopyIsMadeOwnedWhenTheLotIsOwned()
        {
            // The copy is not made while the lot is unowned. After buying it is made owned with 6
            // employee places and a grid 57 wide, and the game's storage unit remains.
            Run("frames 21");
            Assert.Null(Copy);
            Lot.Buy();
            Run("frames 21");
            Assert.True(Copy.IsOwned);
            Assert.Equal(6, Copy.EmployeeCapacity);
            Assert.Equal(57, Copy.Grids[0].Width);
            Assert.NotNull(Singleton<PropertyManager>.Instance.GetProperty("storageunit"));
        }

        [Fact]
        public void StaffLoadsWaitForTheirPropertyThenReplay()
        {
            // An employee assigned to the lot waits until the copy exists. After the buy and 40
            // frames it is loaded as a Botanist child of the copy.
            var data = new DynamicSaveData { BaseData = "{\"AssignedProperty\": \"ws_mb_mb_lot\"}" };
            new BotanistLoader().Load(data);
            Assert.Contains("an employee of ws_mb_mb_lot waits", Log.ToString());
            Lot.Buy();
            Run("frames 40");
            Assert.Contains("Properties: employee loaded for ws_mb_mb_lot.", Log.ToString());
            Assert.Single(Copy.GetComponentsInChildren<Transform>(true), t => t.name == "Botanist");
            // a vanilla property's employee loads at once
            new CleanerLoader().Load(new DynamicSaveData { BaseData = "{\"AssignedProperty\": \"storageunit\"}" });
            Assert.Single(Singleton<PropertyManager>.Instance.GetProperty("storageunit").GetComponentsInChildren<Transform>(true), t => t.name == "Cleaner");
        }

        [Fact]
        public void PlacedItemsAreBroughtBackAfterASaveAndALoad()
        {
            Lot.Buy();
            Run("frames 21");
            // The table's position is taken before save and load. "load" unloads the scene and
            // replays the property files, and the item must come back at the same place.
            Run("mb_place mb_lot table 2 3");
            var at = Copy.BuildableItems[0].transform.position;
            Run("save");
            Run("load");
            Run("frames 40");
            Assert.Contains("Properties: Mansion Build Property brought back 1 saved object(s).", Log.ToString());
            Assert.Equal(at, Copy.BuildableItems.Single().transform.position);
        }

        [Fact]
        public void UnbuiltPropertiesStayInTheSaveAfterWriteAndCleanUp()
        {
            // The held unowned data must still produce its file on save, while Junk.json, which no
            // property owns, is removed.
            Singleton<PropertyManager>.Instance.LoadProperty(Held(false), "{\"PropertyCode\": \"ws_mb_mb_lot\", \"IsOwned\": false}");
            Directory.CreateDirectory(Path.Combine(Host.Save, "Properties"));
            File.WriteAllText(Path.Combine(Host.Save, "Properties", "Junk.json"), "{}");
            Run("save");
            var files = Directory.GetFiles(Path.Combine(Host.Save, "Properties")).Select(Path.GetFileName).OrderBy(f => f);
            Assert.Equal(new[] { "Mansion Build Property.json", "Storage Unit.json" }, files);
        }

        [Fact]
        public void LayerGridsAreRestoredFromAndSavedToTheirFiles()
        {
            // After the restore, Info expects one layer of 2 tiles from this file's entries.
            File.WriteAllText(Path.Combine(Host.Save, "S2_GridLayers.json"), "{\"ws_mb_mb_lot\":{\"60\":[\"1,1\",\"1,2\",\"x\"],\"top\":[\"0,0\"]}}");
            Lot.Buy();
            Run("frames 21");
            Assert.Equal("ws_mb_mb_lot y 3.00 tiles 2; ", PropKitLayers.Info());
            var g = Copy.Grids[0].transform.position;
            var piece = new GameObject("HTF_Placed_Floor");
            piece.transform.position = g + new Vector3(3f, 3f, 3f);
            // The piece is added directly rather than through Place, so Version is raised the way
            // Place raises it; without that, the change would not be signalled.
            Placement.All.Add(new Placement { Go = piece, Spec = new PieceSpec { Id = "htf_house_floor" } });
            Placement.Version++;
            Run("frames 40");
            Assert.Contains("y -0.80 tiles 9", PropKitLayers.Info());
            // The layer file is saved under UserData/EldeLioLayers/MansionBuild, named after the
            // save folder with a suffix.
            var saved = Directory.GetFiles(Path.Combine(MelonEnvironment.UserDataDirectory, "EldeLioLayers", "MansionBuild"), Path.GetFileName(Host.Save) + "_*.json");
            Assert.Contains("\"-16\":[", File.ReadAllText(saved.Single()));
        }
    }

    public class ConsoleJobs : World
    {
        string Say(string line)
        {
            // Only text written after this length is returned, so each call sees only its own
            // command's output.
            int at = Log.ToString().Length;
            Il2CppScheduleOne.Console.SubmitCommand(line);
            return Log.ToString().Substring(at);
        }

        [Fact]
        public void EachCommandWritesItsResultToTheLog()
        {
            Lot.Buy();
            Run("frames 21");
            Assert.Contains("[MansionBuild] ws_mb_mb_lot 'Mansion Build Property' owned True frame True | made (", Say("mb_state"));
            Assert.Contains("placed table -> Table at", Say("mb_place mb_lot table 2 3"));
            Assert.Equal(1, Copy.BuildableItems.Count);
            Assert.Contains("at (3.0, -3.5, 154.0)", Say("mb_go mb_lot"));
            // The positions are compared at one decimal, which absorbs float error in the
            // teleport.
            Assert.Equal(new Vector3(3f, -3.52f, 154f).ToString("F1"), Il2CppScheduleOne.PlayerScripts.Player.Local.transform.position.ToString("F1"));
            Assert.Contains("no layers on ws_mb_mb_lot", Say("mb_layerplace mb_lot table"));
            Assert.Contains("no layers", Say("mb_layers"));
            string test = Say("mb_savetest " + Path.Combine(Host.Save, "devtest"));
            // Only the part after "after delete:" is checked, so the files listed earlier in the
            // output do not count.
            Assert.Contains("Dev Test Lot.json", test.Substring(test.IndexOf("after delete:")));
            Assert.DoesNotContain("Junk", test.Substring(test.IndexOf("after delete:")));
            Assert.Contains("alley redone", Say("mb_refence"));
        }

        [Fact]
        public void AWrongArgumentCountPrintsUsageAndOtherWordsGoToTheGame()
        {
            // Three arguments instead of four, or coordinates that are not numbers, print the
            // usage. Words that are not the mod's commands reach the game's console.
            Assert.Contains("Usage: mb_place <code> <item id> <x> <y>", Say("mb_place mb_lot table 2"));
            Assert.Contains("Usage: mb_place", Say("mb_place mb_lot table a b"));
            Assert.Contains("Console: unknown command 'give cash'", Say("give cash"));
        }
    }
}
