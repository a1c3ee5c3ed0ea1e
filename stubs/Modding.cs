/*
 * Stand-in of the game for running the mod here: loading a mod folder in the game's order (its
 * assemblies, the HediffDefs under Defs/, every Mod subclass, then every
 * [StaticConstructorOnStartup] class), the def database, the log, mod settings saved by key to one
 * XML file per mod class, and a headless settings listing that prints each line it draws and takes
 * the host's typed slider values and clicked labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using UnityEngine;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
    }

    public static class Log
    {
        public static void Message(string text) => Console.WriteLine(text);

        public static void Warning(string text) => Console.WriteLine("Warning: " + text);
    }

    public class Def
    {
        public string defName;
        public string label;
        public string description;
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> defs = new Dictionary<string, T>();

        public static void Add(T def) => defs[def.defName] = def;

        public static T GetNamedSilentFail(string defName)
        {
            T def;
            defs.TryGetValue(defName, out def);
            return def;
        }
    }

    public class ModContentPack
    {
        public readonly string RootDir;

        public ModContentPack(string rootDir)
        {
            RootDir = rootDir;
        }
    }

    public static class LoadedModManager
    {
        private static readonly List<Assembly> runningAssemblies = new List<Assembly> { typeof(Mod).Assembly };

        /// <summary>
        /// Loads the mod folder at rootDir and returns its Mod instances. Assemblies are loaded by
        /// name, so a host that references the mod gets the very assembly it already uses.
        /// </summary>
        public static List<Mod> LoadMod(string rootDir)
        {
            var assemblies = Directory.GetFiles(Path.Combine(rootDir, "Assemblies"), "*.dll")
                .Select(file => Assembly.Load(AssemblyName.GetAssemblyName(file))).ToList();
            runningAssemblies.AddRange(assemblies.Except(runningAssemblies));

            foreach (var file in Directory.GetFiles(Path.Combine(rootDir, "Defs"), "*.xml", SearchOption.AllDirectories))
            {
                foreach (var e in XDocument.Load(file).Root.Elements("HediffDef"))
                {
                    var def = new HediffDef
                    {
                        defName = (string)e.Element("defName"),
                        label = (string)e.Element("label"),
                        description = (string)e.Element("description")
                    };
                    var hediffClass = (string)e.Element("hediffClass");
                    if (hediffClass != null)
                        def.hediffClass = AllTypes(runningAssemblies).First(t => t.FullName == hediffClass);
                    DefDatabase<HediffDef>.Add(def);
                }
            }

            var content = new ModContentPack(rootDir);
            var mods = CreateAll<Mod>(assemblies, content);
            foreach (var type in AllTypes(assemblies).Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            return mods;
        }

        /// <summary>One instance of every concrete subclass of T in the running assemblies, made with arg.</summary>
        internal static List<T> CreateAll<T>(object arg) => CreateAll<T>(runningAssemblies, arg);

        private static List<T> CreateAll<T>(IEnumerable<Assembly> assemblies, object arg) =>
            AllTypes(assemblies).Where(t => !t.IsAbstract && typeof(T).IsAssignableFrom(t))
                .Select(t => (T)Activator.CreateInstance(t, arg)).ToList();

        private static IEnumerable<Type> AllTypes(IEnumerable<Assembly> assemblies) => assemblies.SelectMany(a => a.GetTypes());
    }

    public abstract class Mod
    {
        private ModSettings modSettings;

        public ModContentPack Content { get; }

        protected Mod(ModContentPack content)
        {
            Content = content;
        }

        /// <summary>Reads this mod's settings file once, or gives new settings when there is none.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                var settings = new T { mod = this };
                if (File.Exists(settings.FilePath))
                    Scribe.Run(settings, XDocument.Load(settings.FilePath).Root, false);
                modSettings = settings;
            }
            return (T)modSettings;
        }

        public virtual string SettingsCategory() => "";

        public virtual void DoSettingsWindowContents(Rect inRect)
        {
        }
    }

    public static class GenFilePaths
    {
        /// <summary>The folder the settings files go to; the host may point it elsewhere.</summary>
        public static string ConfigFolderPath = "Config";
    }

    public class ModSettings
    {
        internal Mod mod;

        internal string FilePath => Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_" + mod.GetType().Name + ".xml");

        public virtual void ExposeData()
        {
        }

        public void Write()
        {
            var root = new XElement("SettingsBlock");
            Scribe.Run(this, root, true);
            Directory.CreateDirectory(GenFilePaths.ConfigFolderPath);
            root.Save(FilePath);
        }
    }

    public static class Scribe
    {
        internal static XElement node;
        internal static bool saving;

        internal static void Run(ModSettings settings, XElement root, bool save)
        {
            node = root;
            saving = save;
            settings.ExposeData();
            node = null;
        }
    }

    public static class Scribe_Values
    {
        /// <summary>Saves value under key, or loads it from there; an absent key loads defaultValue.</summary>
        public static void Look<T>(ref T value, string key, T defaultValue = default(T))
        {
            if (Scribe.saving)
            {
                Scribe.node.Add(new XElement(key, Convert.ToString(value, CultureInfo.InvariantCulture)));
                return;
            }
            var e = Scribe.node.Element(key);
            value = e == null ? defaultValue : (T)Convert.ChangeType(e.Value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class Listing_Standard
    {
        /// <summary>What the host typed into a slider, by its order in the window from 0.</summary>
        public static readonly Dictionary<int, float> TypedSliders = new Dictionary<int, float>();

        /// <summary>The labels of the checkboxes and buttons the host clicked.</summary>
        public static readonly HashSet<string> ClickedLabels = new HashSet<string>();

        private int sliders;

        public void Begin(Rect rect) => sliders = 0;

        public void End()
        {
        }

        public void Label(string label) => Console.WriteLine(label);

        public void Gap(float gapHeight = 12f)
        {
        }

        public float Slider(float val, float min, float max)
        {
            int index = sliders++;
            float typed;
            float result = Mathf.Clamp(TypedSliders.TryGetValue(index, out typed) ? typed : val, min, max);
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  [slider {0}: {1:0.00} of {2:0.00}-{3:0.00}]", index, result, min, max));
            return result;
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            if (ClickedLabels.Contains(label))
                checkOn = !checkOn;
            Console.WriteLine("  [" + (checkOn ? "x" : " ") + "] " + label);
        }

        public bool ButtonText(string label)
        {
            Console.WriteLine("  [button] " + label);
            return ClickedLabels.Contains(label);
        }
    }
}
