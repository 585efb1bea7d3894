/*
 * Stand-in for the game's mod loading (Verse): reading a mod folder, its keyed translations and
 * assemblies, constructing each Mod with its settings, running [StaticConstructorOnStartup] types
 * and the ExecuteWhenFinished actions; plus Log and translation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public static class Log
    {
        /// <summary>
        /// Each of these three methods only writes a line to the console, with a prefix for
        /// warnings and errors, whereas the game's Log also keeps its messages for the in-game log
        /// window.
        /// </summary>
        public static void Message(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("[Warning] " + text);
        public static void Error(string text) => Console.WriteLine("[Error] " + text);
    }

    public struct TaggedString
    {
        private readonly string text;
        public TaggedString(string text) { this.text = text; }
        public static implicit operator string(TaggedString s) => s.text ?? "";
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public override string ToString() => text ?? "";
    }

    public static class Translator
    {
        /// <summary>Keyed strings of every loaded mod; later mods override earlier ones.</summary>
        public static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();

        public static TaggedString Translate(this string key) =>
            key != null && Keyed.TryGetValue(key, out var text) ? new TaggedString(text) : new TaggedString(key);

        internal static void LoadKeyed(string modFolder)
        {
            string dir = Path.Combine(modFolder, "Languages", "English", "Keyed");
            if (!Directory.Exists(dir)) return;
            foreach (string file in Directory.GetFiles(dir, "*.xml"))
                foreach (XElement e in XDocument.Load(file).Root.Elements())
                    Keyed[e.Name.LocalName] = e.Value.Replace("\\n", "\n");
        }
    }

    public class ModContentPack
    {
        public string RootDir, Name, PackageId;
        public List<Assembly> assemblies = new List<Assembly>();
    }

    public abstract class Mod
    {
        private ModSettings modSettings;
        public ModContentPack Content { get; }
        protected Mod(ModContentPack content) { Content = content; }

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T { Mod = this };
                string path = LoadedModManager.SettingsPath(this);
                if (File.Exists(path))
                {
                    XElement node = XDocument.Load(path).Root;
                    // Only the LoadingVars and PostLoadInit passes run here, whereas the game also
                    // runs a ResolvingCrossRefs pass between them when it loads settings.
                    Scribe.Run(LoadSaveMode.LoadingVars, node, modSettings.ExposeData);
                    Scribe.Run(LoadSaveMode.PostLoadInit, node, modSettings.ExposeData);
                }
            }
            return (T)modSettings;
        }

        public void WriteSettings()
        {
            if (modSettings == null) return;
            var node = new XElement("SettingsBlock");
            Scribe.Run(LoadSaveMode.Saving, node, modSettings.ExposeData);
            Directory.CreateDirectory(LoadedModManager.ConfigFolder);
            node.Save(LoadedModManager.SettingsPath(this));
        }

        public virtual void DoSettingsWindowContents(UnityEngine.Rect inRect) { }
        public virtual string SettingsCategory() => "";
    }

    public class ModSettings : IExposable
    {
        public Mod Mod;
        public virtual void ExposeData() { }
    }

    public static class LongEventHandler
    {
        private static readonly Queue<Action> toExecuteWhenFinished = new Queue<Action>();
        public static void ExecuteWhenFinished(Action action) => toExecuteWhenFinished.Enqueue(action);
        internal static void RunWhenFinished()
        {
            while (toExecuteWhenFinished.Count > 0) toExecuteWhenFinished.Dequeue()();
        }
    }

    /// <summary>The host's loading of mod folders, in the order given (dependencies first).</summary>
    public static class LoadedModManager
    {
        public static string ConfigFolder = "Config";
        public static readonly List<ModContentPack> RunningMods = new List<ModContentPack>();
        public static readonly List<Mod> ModHandles = new List<Mod>();

        public static IEnumerable<Type> AllModTypes =>
            RunningMods.SelectMany(m => m.assemblies).Distinct().SelectMany(a => a.GetTypes());

        /// <summary>
        /// The file sits under a Config folder relative to the working directory, which
        /// ConfigFolder can change, whereas the game keeps mod settings in the config folder of its
        /// user data directory.
        /// </summary>
        internal static string SettingsPath(Mod mod) =>
            Path.Combine(ConfigFolder, $"Mod_{mod.Content.PackageId}_{mod.GetType().Name}.xml");

        public static void LoadMods(params string[] folders)
        {
            var packs = new List<ModContentPack>();
            foreach (string folder in folders)
            {
                XElement about = XDocument.Load(Path.Combine(folder, "About", "About.xml")).Root;
                var pack = new ModContentPack
                {
                    RootDir = folder,
                    Name = (string)about.Element("name"),
                    PackageId = (string)about.Element("packageId"),
                };
                string asmDir = Path.Combine(folder, "Assemblies");
                if (Directory.Exists(asmDir))
                    foreach (string dll in Directory.GetFiles(asmDir, "*.dll").OrderBy(f => f))
                        pack.assemblies.Add(LoadAssembly(dll));
                Translator.LoadKeyed(folder);
                RunningMods.Add(pack);
                packs.Add(pack);
                Log.Message($"Loaded mod {pack.Name} ({pack.PackageId})");
            }
            foreach (ModContentPack pack in packs)
                foreach (Type t in pack.assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract))
                    ModHandles.Add((Mod)Activator.CreateInstance(t, pack));
            foreach (Type t in packs.SelectMany(p => p.assemblies).SelectMany(a => a.GetTypes()))
                if (t.IsDefined(typeof(StaticConstructorOnStartup), false))
                    System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            LongEventHandler.RunWhenFinished();
        }

        /// <summary>An assembly already loaded under the same name (the same build) is reused.</summary>
        private static Assembly LoadAssembly(string path)
        {
            string name = AssemblyName.GetAssemblyName(path).Name;
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (loaded != null) return loaded;
            string[] appAssemblies = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator);
            if (appAssemblies.Any(p => Path.GetFileNameWithoutExtension(p) == name)) return Assembly.Load(name);
            return Assembly.LoadFrom(path);
        }
    }
}
