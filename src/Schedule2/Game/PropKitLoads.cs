using HarmonyLib;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Persistence.Datas;

namespace Schedule2.Game
{
    // A load of one of our properties that has not been built yet is not
    // passed on to the game. It is kept with its spec until the property
    // exists.
    [HarmonyPatch(typeof(PropertyManager), nameof(PropertyManager.LoadProperty))]
    static class PropKitHold
    {
        static bool Prefix(PropertyData propertyData, ref string propertyDataString)
        {
            // Any error here lets the game load the property itself.
            try
            {
                string code = propertyData?.PropertyCode;
                // Loads made while PropKit.OurLoad is set go straight to the game and are never
                // held.
                if (PropKit.OurLoad || propertyData == null || !PropKit.IsOurs(code))
                    return true;
                PropKit.Spec spec = PropKit.Find(code);
                if (spec?.Prop != null) return true;       // already built, use it
                if (spec == null)
                {
                    // An unknown code gets a spec named by its code so the load has somewhere to
                    // wait.
                    spec = new PropKit.Spec { Code = code, Name = code };
                    PropKit.Specs[spec.Code] = spec;
                }
                // A second held load for the same code replaces the first; only the latest data is
                // kept.
                spec.Pending = propertyData;
                spec.PendingJson = propertyDataString;
                // If finding the file fails, the load is still held.
                try { spec.PendingFile = PropKitSave.FindFile(code); } catch { }
                S2Game.L.Msg("Properties: " + code + " waits for its home to be built before loading.");
                return false;
            }
            catch { return true; }
        }
    }

    // A property saved as owned that loads unowned is set owned.
    [HarmonyPatch(typeof(Il2CppScheduleOne.Property.Property), nameof(Il2CppScheduleOne.Property.Property.Load))]
    static class PropKitLoaded
    {
        static void Postfix(Il2CppScheduleOne.Property.Property __instance, PropertyData propertyData)
        {
            try
            {
                if (PropKit.IsOurs(__instance) && propertyData != null
                    && propertyData.IsOwned && !__instance.IsOwned)
                    PropKit.SetOwned(__instance);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(PropertyManager), nameof(PropertyManager.GetProperty))]
    static class PropKitLookup
    {
        static bool Prefix(string code, ref Il2CppScheduleOne.Property.Property __result)
        {
            if (!PropKit.IsOurs(code)) return true;
            // For our codes the game's own lookup never runs, so a property not yet built yields
            // null.
            __result = PropKit.Find(code)?.Prop;
            return false;
        }
    }
}
