// Stand-in for HoldTheFort, another mod: a builder that aims and places pieces, keeps the areas other mods
// open to building, and says whether this game is a guest's. The mod reaches it by reflection only.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace HoldTheFort
{
    public class Building
    {
        /// <summary>Whether a piece may go at pos; the stand-in's builder takes every spot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Aim(Vector3 pos, ref string problem) => true;

        /// <summary>Aims the piece at pos and, when Aim takes the spot, places it there and lists it; returns the problem, or what was placed.</summary>
        public string Place(string id, Vector3 pos)
        {
            string problem = null;
            if (!Aim(pos, ref problem))
                return problem;
            var go = new GameObject("HTF_Placed_" + id);
            go.transform.position = pos;
            go.AddComponent<BoxCollider>();
            Placement.All.Add(new Placement { Go = go, Spec = new PieceSpec { Id = id } });
            Placement.Version++;
            return "placed " + go.name + " at " + pos;
        }
    }

    public class PieceSpec
    {
        public string Id;
    }

    /// <summary>The placed pieces; Version changes whenever they do.</summary>
    public class Placement
    {
        public static int Version;
        public static List<Placement> All { get; } = new List<Placement>();
        public GameObject Go;
        public PieceSpec Spec;
    }

    public static class FortifyApi
    {
        public static bool IsGuest { get; set; }
        public static readonly Dictionary<string, (Func<Vector3, bool> Inside, Transform Root)> Areas = new Dictionary<string, (Func<Vector3, bool>, Transform)>();
        public static void AddBuildArea(string id, Func<Vector3, bool> inside, Transform root) => Areas[id] = (inside, root);
        public static void RemoveBuildArea(string id) => Areas.Remove(id);
    }
}
