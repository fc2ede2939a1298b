using System.Reflection;
using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.Events;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Injection;

namespace Schedule2.Game
{
    // A property's employee is briefed on the property before she is built. The property may
    // not be built yet, so she is kept until it is, and applied to it there.

    [HarmonyPatch]
    internal static class PropKitStaff
    {
        // The four kinds all run Load(DynamicSaveData). Harmony applies this to the concrete
        // classes only where a class declares the method, so it resolves all four and skips
        // any that lacks it.
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            // Each loader type is looked up on its own, so one without a Load(DynamicSaveData)
            // overload does not stop the others from being patched.
            foreach (var t in new[]
            {
                typeof(BotanistLoader), typeof(ChemistLoader), typeof(CleanerLoader), typeof(PackagerLoader)
            })
            {
                MethodBase m = null;
                // A lookup that throws is treated like one that finds nothing.
                try { m = AccessTools.Method(t, "Load", new[] { typeof(DynamicSaveData) }); } catch { }
                if (m != null) yield return m;
            }
        }

        static bool Prefix(Il2CppSystem.Object __instance, DynamicSaveData saveData)
        {
            // Replay calls Load again, which passes through this same prefix. The flag lets that
            // call reach the game's Load instead of being held a second time.
            if (_replaying || saveData == null) return true;
            try
            {
                var j = saveData.BaseData;
                if (string.IsNullOrEmpty(j)) return true;
                // This is a plain text scan, not a JSON parse. It takes the first
                // "AssignedProperty" key, then the first quoted string after its colon. From
                // "AssignedProperty": "s2_lot" it gives p = "s2_lot". Anything it cannot read
                // loads as usual.
                int k = j.IndexOf("\"AssignedProperty\"", System.StringComparison.Ordinal);
                if (k < 0) return true;
                int c = j.IndexOf(':', k), s = j.IndexOf('"', c + 1);
                int e = s < 0 ? -1 : j.IndexOf('"', s + 1);
                if (s < 0 || e < 0) return true;
                string p = j.Substring(s + 1, e - s - 1);
                if (!PropKit.IsOurs(p)) return true;              // vanilla property, theirs

                var sp = PropKit.Find(p);
                if (sp != null && sp.Prop != null) return true;   // built; applies as before

                // Only an EmployeeLoader can be replayed later, so anything else loads as usual.
                var loader = __instance.TryCast<EmployeeLoader>();
                if (loader == null) return true;
                // The loader and its save data are kept together, so the same loader applies the
                // same data later.
                Held.Add((loader, saveData, p));
                S2Game.L.Msg("Properties: an employee of " + p + " waits for the property before loading.");
                // Returning false skips the game's Load for now.
                return false;                                      // loaded later, when it is built
            }
            catch { return true; }
        }

        // Called as a property is built: apply, in the employee's own loader, what waited.
        internal static void Replay(string code)
        {
            if (Held.Count == 0) return;
            // The loop walks backwards because matched entries are removed while iterating.
            for (int i = Held.Count - 1; i >= 0; i--)
            {
                // Codes match ignoring case, so "S2_Lot" replays what was held under "s2_lot".
                if (!string.Equals(Held[i].Code, code, System.StringComparison.OrdinalIgnoreCase)) continue;
                var h = Held[i];
                // The entry is removed before loading, so a load that throws is logged once and
                // not retried.
                Held.RemoveAt(i);
                _replaying = true;
                try { h.Loader.Load(h.Save); S2Game.L.Msg("Properties: employee loaded for " + code + "."); }
                catch (System.Exception e)
                { S2Game.L.Warning("Properties: employee for " + code + ": " + e.Message.Split('\n')[0]); }
                finally { _replaying = false; }
            }
        }

        /// <summary>
        /// Without this, employees held from an earlier save would be loaded into this one.
        /// </summary>
        internal static void Reset() { Held.Clear(); }   // a new load starts clean

        static bool _replaying;
        static readonly System.Collections.Generic.List<(EmployeeLoader Loader, DynamicSaveData Save, string Code)> Held
            = new System.Collections.Generic.List<(EmployeeLoader, DynamicSaveData, string)>();
    }

    // A property that is not built yet has no part in the world's save, and the world deletes
    // files it did not write itself. So its file is written back after the world's own write
    // and after its clean-up.
    [HarmonyPatch(typeof(Il2CppScheduleOne.Property.PropertyManager), "WriteData")]
    static class PropKitSaveWrite
    {
        /// <summary>
        /// This writes back after the world has written its own property files.
        /// </summary>
        static void Postfix(string parentFolderPath) { PropKitSave.Keep(parentFolderPath); }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.Property.PropertyManager), "DeleteUnapprovedFiles")]
    static class PropKitSaveDelete
    {
        /// <summary>
        /// Keep runs after the clean-up as well, since that step removes files the world did not
        /// write, including the ones written back above.
        /// </summary>
        static void Postfix(string parentFolderPath) { PropKitSave.Keep(parentFolderPath); }
    }

    internal static class PropKitSave
    {
        // The file in the loaded save that holds the property of this code, if there is one.
        internal static string FindFile(string code)
        {
            try
            {
                string p = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance.LoadedGameFolderPath;
                if (string.IsNullOrEmpty(p)) return null;
                p = System.IO.Path.Combine(p, "Properties");
                if (!System.IO.Directory.Exists(p)) return null;
                // The code is escaped so its characters match literally. Any spacing around the
                // colon is allowed.
                var re = new System.Text.RegularExpressions.Regex("\"PropertyCode\"\\s*:\\s*\"" + System.Text.RegularExpressions.Regex.Escape(code) + "\"");
                // The first matching file wins. Files that cannot be read are skipped.
                foreach (var f in System.IO.Directory.GetFiles(p, "*.json"))
                    try { if (re.IsMatch(System.IO.File.ReadAllText(f))) return System.IO.Path.GetFileName(f); } catch { }
            }
            catch { }
            return null;
        }
        static Il2CppScheduleOne.Persistence.SaveManager _hooked;

        internal static void Hook()
        {
            try
            {
                if (!Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.SaveManager>.InstanceExists) return;
                var sm = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.SaveManager>.Instance;
                // Hook can be called repeatedly. The listener is added once per SaveManager
                // instance, and again only when a new instance appears.
                if (sm == null || (object)sm == (object)_hooked) return;
                _hooked = sm;
                // After the save, write back the properties that are not built yet.
                sm.onSaveComplete.AddListener(DelegateSupport.ConvertDelegate<UnityAction>((System.Action)AfterSave));
            }
            catch (System.Exception e) { S2Game.L.Warning("Properties: save hook: " + e.Message); }
        }

        static void AfterSave()
        {
            try
            {
                string path = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance.LoadedGameFolderPath;
                if (!string.IsNullOrEmpty(path)) Keep(path);
            }
            catch { }
        }

        internal static void Keep(string parentFolderPath)
        {
            if (string.IsNullOrEmpty(parentFolderPath)) return;
            try
            {
                // Keep accepts either the save folder or its Properties folder. ".../Save1/" and
                // ".../Save1/Properties" both lead to writing into ".../Save1/Properties".
                var folder = string.Equals(System.IO.Path.GetFileName(parentFolderPath.TrimEnd('/', '\\')), "Properties",
                    System.StringComparison.OrdinalIgnoreCase)
                    ? parentFolderPath
                    : System.IO.Path.Combine(parentFolderPath, "Properties");
                foreach (var sp in PropKit.Specs.Values)
                {
                    if (sp == null || string.IsNullOrEmpty(sp.PendingJson) || sp.Prop != null) continue;  // built is for the world to save
                    var file = sp.PendingFile;
                    if (string.IsNullOrEmpty(file))
                    {
                        // Without a recorded file name, the name is used, or the code if there is
                        // no name. Characters not allowed in file names become '_', so "A/B"
                        // becomes "A_B.json".
                        var name = sp.Name ?? sp.Code;
                        foreach (var c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
                        file = name + ".json";
                    }
                    try
                    {
                        System.IO.Directory.CreateDirectory(folder);
                        var p = System.IO.Path.Combine(folder, file);
                        // Keep runs up to three times per save, and a file already holding the
                        // same text is not rewritten.
                        if (!System.IO.File.Exists(p) || System.IO.File.ReadAllText(p) != sp.PendingJson)
                            System.IO.File.WriteAllText(p, sp.PendingJson);
                    }
                    catch (System.Exception e)
                    { S2Game.L.Warning("Properties: keeping " + sp.Code + " in the save: " + e.Message); }
                }
            }
            catch { }
        }

        // Runs the world's write and clean-up on a test folder with one property not yet built,
        // and reports which files are left after each step.
        public static string DevTest(string dir)
        {
            var sb = new System.Text.StringBuilder();
            // The spec is temporary and is removed in the finally block, so it never outlives the
            // test.
            var sp = new PropKit.Spec { Code = "s2_devtest_lot", Name = "Dev Test Lot",
                PendingJson = "{\"PropertyCode\": \"s2_devtest_lot\", \"IsOwned\": true}", PendingFile = "Dev Test Lot.json" };
            PropKit.Specs[sp.Code] = sp;
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                var folder = System.IO.Path.Combine(dir, "Properties");
                System.IO.Directory.CreateDirectory(folder);
                // This is a file the world did not write, to show what its clean-up removes.
                System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "Junk.json"), "{}");

                var pm = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Property.PropertyManager>.Instance;
                // The patches above also run Keep here, so the listings include the write-back.
                pm.WriteData(dir);                          // the game's own part
                sb.Append("after write: ").Append(string.Join(",", System.Array.ConvertAll(System.IO.Directory.GetFiles(folder), System.IO.Path.GetFileName))).Append(" | ");
                pm.DeleteUnapprovedFiles(dir);
                sb.Append("after delete: ").Append(string.Join(",", System.Array.ConvertAll(System.IO.Directory.GetFiles(folder), System.IO.Path.GetFileName)));
            }
            catch (System.Exception e) { sb.Append(" err ").Append(e.Message); }
            finally { PropKit.Specs.Remove(sp.Code); }
            return sb.ToString();
        }
    }
}
