// Stand-in for MelonLoader, the mod loader of the game: it loads a mod's assembly, calls its
// MelonMod's lifecycle methods as scenes load and frames pass, and gives it a logger that
// writes to standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string txt) => Console.WriteLine("[" + _name + "] " + txt);
            public void Warning(string txt) => Console.WriteLine("[" + _name + "] [Warning] " + txt);
            public void Error(string txt) => Console.WriteLine("[" + _name + "] [Error] " + txt);
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
    }

    /// <summary>The loader's part: what MelonLoader does for the game it runs in.</summary>
    public static class MelonHost
    {
        public static readonly List<MelonMod> Mods = new List<MelonMod>();
        static int _sceneIndex;

        public static MelonMod Load(Assembly asm)
        {
            var info = asm.GetCustomAttribute<MelonInfoAttribute>();
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            Mods.Add(mod);
            mod.OnInitializeMelon();
            return mod;
        }

        /// <summary>Loads a scene: populate puts its objects in before the mods hear of it.</summary>
        public static void LoadScene(string name, Action populate)
        {
            SceneManager.LoadScene(name);
            populate();
            foreach (var m in Mods) m.OnSceneWasLoaded(++_sceneIndex, name);
        }

        public static void UnloadScene()
        {
            var s = SceneManager.GetActiveScene();
            foreach (var m in Mods) m.OnSceneWasUnloaded(_sceneIndex, s.name);
            SceneManager.UnloadScene(s);
        }

        /// <summary>One frame: time moves on, then each mod's update and GUI pass; keys pressed last only this frame.</summary>
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.unscaledTime += dt;
            foreach (var m in Mods) m.OnUpdate();
            GUI.Drawn.Clear();
            foreach (var m in Mods) m.OnGUI();
            Input.Down.Clear();
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
