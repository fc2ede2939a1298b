using MelonLoader;

namespace Schedule2.Game
{
    // A static class rather than a MelonMod: MansionBuild already registers a MelonMod in
    // this assembly, and one assembly yields one mod.
    internal static class S2Game
    {
        /// <summary>
        /// Logs go through MansionBuild's logger, so they appear under that mod.
        /// </summary>
        internal static MelonLogger.Instance L => MansionBuild.MansionCore.Log;
    }

    /// <summary>
    /// Fmt rounds x and z to whole numbers and keeps one decimal for y.
    /// </summary>
    internal static class Coords
    {
        // "(123, 6, 78)" — for the log, to record a place where it is found.
        internal static string Fmt(UnityEngine.Vector3 v)
            => "(" + v.x.ToString("0") + ", " + v.y.ToString("0.0") + ", " + v.z.ToString("0") + ")";
    }

    internal static class RoadMarks { internal static void Kick() { } }

    internal static class Me
    {
        // Put the player there: through the player's movement, or, without it, by the transform alone.
        public static void Teleport(UnityEngine.Vector3 at)
        {
            try
            {
                var p = Il2CppScheduleOne.PlayerScripts.Player.Local;
                // Without a local player, nothing happens.
                if (p == null) return;
                var move = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance;
                // The player's current rotation is kept, and only the position changes.
                if (move != null) move.Teleport(at, p.transform.rotation, true);
                else p.transform.position = at;
            }
            catch { }
        }
    }
}
