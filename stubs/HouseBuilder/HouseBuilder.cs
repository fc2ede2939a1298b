// Stand-in for House Builder, another mod: a builder that places house parts and restores its own
// floor grids on a property. The mod reaches it by reflection only.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Property;
using UnityEngine;

namespace HouseBuilder
{
    public class Building
    {
        /// <summary>Whether a part may go at pos; the stand-in's builder takes every spot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Aim(Vector3 pos, ref string problem) => true;
    }

    public static class FloorGrids
    {
        /// <summary>The properties whose floor grids were restored, in order.</summary>
        public static readonly List<Property> Restored = new List<Property>();
        public static void RestoreFor(Property p) => Restored.Add(p);
    }
}
