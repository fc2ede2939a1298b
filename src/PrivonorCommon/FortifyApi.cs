/*
 * Shared helpers of the S2_MB mods: cached materials and primitive parts, tree clearings, build
 * areas (handed on to HoldTheFort when it is loaded), small per-save data kept in the loaded save
 * folder, notifications and a one-line prompt, the network role and the use key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace S2_MB.PrivonorCommon
{
    public static class FortifyApi
    {
        /// <summary>
        /// The key that buys or uses things.
        /// </summary>
        public static KeyCode UseKey = KeyCode.E;
        /// <summary>
        /// Per-save data lives in this file of the loaded save folder.
        /// </summary>
        const string DataFile = "S2_MB_Data.json";

        static readonly Dictionary<string, Material> Mats = new Dictionary<string, Material>();
        static readonly Dictionary<string, List<GameObject>> Clearings = new Dictionary<string, List<GameObject>>();
        static readonly Dictionary<string, (Func<Vector3, bool> Inside, Transform Root)> Areas = new Dictionary<string, (Func<Vector3, bool>, Transform)>();
        static Dictionary<string, string> _data;
        static string _dataFolder;

        /// <summary>
        /// One lit material per key, made on the first call and reused after.
        /// </summary>
        public static Material Mat(string key, Color color, float metallic, float smoothness)
        {
            if (Mats.TryGetValue(key, out var m) && m != null)
                return m;
            m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = key, color = color };
            m.SetFloat("_Metallic", metallic);
            m.SetFloat("_Smoothness", smoothness);
            return Mats[key] = m;
        }

        /// <summary>
        /// A material that glows in its own colour, cached like Mat.
        /// </summary>
        public static Material Glow(string key, Color color)
        {
            var m = Mat(key, color, 0f, 0.5f);
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", color);
            return m;
        }

        /// <summary>
        /// A primitive under parent at localPos, scaled, turned by rot (degrees) and painted with m;
        /// its collider is removed unless collider is set.
        /// </summary>
        public static GameObject Part(Transform parent, PrimitiveType type, Vector3 localPos, Vector3 scale, Material m, Vector3? rot, bool collider, string name = null)
        {
            var go = GameObject.CreatePrimitive(type);
            if (name != null)
                go.name = name;
            if (!collider)
                Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.Euler(rot ?? Vector3.zero);
            go.transform.localScale = scale;
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            return go;
        }

        /// <summary>
        /// Hides the scene's trees standing within radius of centre, measured flat; the clearing is
        /// kept under its id.
        /// </summary>
        public static void AddTreeClearing(string id, Vector3 centre, float radius)
        {
            if (!Clearings.TryGetValue(id, out var hidden))
                Clearings[id] = hidden = new List<GameObject>();
            foreach (var t in Object.FindObjectsOfType<Transform>())
            {
                if (t == null || !Regex.IsMatch(t.name, @"\btree", RegexOptions.IgnoreCase))
                    continue;
                var d = t.position - centre;
                d.y = 0f;
                if (d.magnitude > radius)
                    continue;
                t.gameObject.SetActive(false);
                hidden.Add(t.gameObject);
            }
        }

        /// <summary>
        /// Opens an area to building: inside says which points are in it.
        /// </summary>
        public static void AddBuildArea(string id, Func<Vector3, bool> inside, Transform root)
        {
            Areas[id] = (inside, root);
            Builder("AddBuildArea", id, inside, root);
        }

        public static void RemoveBuildArea(string id)
        {
            Areas.Remove(id);
            Builder("RemoveBuildArea", id);
        }

        // HoldTheFort is optional, so its API is called by reflection when it is loaded
        static void Builder(string method, params object[] args)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetType("HoldTheFort.FortifyApi", false)?.GetMethod(method, BindingFlags.Public | BindingFlags.Static) is MethodInfo m)
                {
                    m.Invoke(null, args);
                    return;
                }
        }

        /// <summary>
        /// The loaded save's data, read from its folder when that folder changes; null while no
        /// save is loaded.
        /// </summary>
        static Dictionary<string, string> Data()
        {
            string folder = null;
            try { folder = Singleton<LoadManager>.Instance.LoadedGameFolderPath; } catch { }
            if (string.IsNullOrEmpty(folder))
                return null;
            if (_data == null || folder != _dataFolder)
            {
                string file = Path.Combine(folder, DataFile);
                _data = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
                _dataFolder = folder;
            }
            return _data;
        }

        public static bool DataReady => Data() != null;

        public static string GetData(string key)
        {
            var d = Data();
            return d != null && d.TryGetValue(key, out var v) ? v : null;
        }

        public static void SetData(string key, string value)
        {
            var d = Data();
            if (d == null)
                return;
            d[key] = value;
            File.WriteAllText(Path.Combine(_dataFolder, DataFile), JsonSerializer.Serialize(d));
        }

        public static void Notify(string title, string body)
        {
            var n = Singleton<NotificationsManager>.Instance;
            if (n != null)
                n.SendNotification(title, body);
        }

        /// <summary>
        /// Draws one line of prompt; call it from a GUI pass.
        /// </summary>
        public static void Hint(string text)
        {
            GUI.Label(new Rect(20f, 20f, 900f, 30f), text);
        }

        /// <summary>
        /// The server is host, and so is a game with no network running.
        /// </summary>
        public static bool IsHost => InstanceFinder.IsServer || !InstanceFinder.IsClient;
        public static bool IsGuest => !IsHost;

        public static bool KeyDown(KeyCode key) => Input.GetKeyDown(key);
    }
}
