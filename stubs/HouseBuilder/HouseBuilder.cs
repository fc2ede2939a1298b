// Stand-in for House Builder, another mod: a builder that aims and places house parts and restores its own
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

        /// <summary>Aims the part at pos and, when Aim takes the spot, places it there; returns the problem, or what was placed.</summary>
        public string Place(string id, Vector3 pos)
        {
            string problem = null;
            if (!Aim(pos, ref problem))
                return problem;
            var go = new GameObject("HB_Placed_" + id);
            go.transform.position = pos;
            go.AddComponent<BoxCollider>();
            return "placed " + go.name + " at " + pos;
        }
    }

    public static class FloorGrids
    {
        /// <summary>The properties whose floor grids were restored, in order.</summary>
        public static readonly List<Property> Restored = new List<Property>();
        public static void RestoreFor(Property p) => Restored.Add(p);
    }
}
