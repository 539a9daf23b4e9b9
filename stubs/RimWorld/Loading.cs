// A stand-in for the game's startup: it loads the stand-in's own data and then mod folders (manifest,
// defs, XML patches, keyed strings and assemblies), binds [DefOf] classes and runs the static
// constructors of [StaticConstructorOnStartup] classes, as the game does when it starts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class ModContentPack
    {
        public string RootDir;
        public string Name;
        public string PackageId;
        public readonly List<Assembly> assemblies = new List<Assembly>();
    }

    public static class LoadedModManager
    {
        public static readonly List<ModContentPack> RunningMods = new List<ModContentPack>();
    }

    public static class PlayDataLoader
    {
        public static bool Loaded { get; private set; }

        /// <summary>
        /// Loads the stand-in's own data folder, then each mod folder in order.
        /// </summary>
        public static void LoadAllPlayData(params string[] modFolders)
        {
            if (Loaded)
            {
                return;
            }

            Loaded = true;
            var combined = new XmlDocument();
            combined.AppendChild(combined.CreateElement("Defs"));
            var packs = new List<ModContentPack>
            {
                new ModContentPack { RootDir = Path.Combine(Path.GetDirectoryName(typeof(PlayDataLoader).Assembly.Location), "Data"), Name = "Core" }
            };
            foreach (string folder in modFolders)
            {
                var about = new XmlDocument();
                about.Load(Path.Combine(folder, "About", "About.xml"));
                packs.Add(new ModContentPack
                {
                    RootDir = Path.GetFullPath(folder),
                    Name = about.DocumentElement["name"]?.InnerText,
                    PackageId = about.DocumentElement["packageId"]?.InnerText
                });
            }

            LoadedModManager.RunningMods.AddRange(packs);
            foreach (ModContentPack pack in packs)
            {
                foreach (string file in XmlFiles(pack.RootDir, "Defs"))
                {
                    var doc = new XmlDocument();
                    doc.Load(file);
                    foreach (XmlNode node in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                    {
                        combined.DocumentElement.AppendChild(combined.ImportNode(node, true));
                    }
                }

                // Patches run as each pack is read, so they see only the defs of this pack and
                // earlier ones; the game combines every mod's defs before applying any patch.
                foreach (string file in XmlFiles(pack.RootDir, "Patches"))
                {
                    ApplyPatches(combined, file);
                }

                foreach (string file in XmlFiles(pack.RootDir, Path.Combine("Languages", "English", "Keyed")))
                {
                    var doc = new XmlDocument();
                    doc.Load(file);
                    foreach (XmlElement node in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                    {
                        Translator.keyed[node.Name] = node.InnerText;
                    }
                }

                string assemblies = Path.Combine(pack.RootDir, "Assemblies");
                if (Directory.Exists(assemblies))
                {
                    foreach (string file in Directory.GetFiles(assemblies, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
                    {
                        pack.assemblies.Add(LoadAssemblyOnce(file));
                    }
                }
            }

            DirectXmlLoader.LoadDefs(combined);
            var types = new[] { typeof(PlayDataLoader).Assembly }.Concat(packs.SelectMany(p => p.assemblies)).SelectMany(a => a.GetTypes()).ToList();
            DefOfHelper.RebindAllDefOfs(types);
            foreach (Type type in types.Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute), false)))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }
        }

        private static IEnumerable<string> XmlFiles(string root, string folder)
        {
            string path = Path.Combine(root, folder);
            return Directory.Exists(path) ? Directory.GetFiles(path, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();
        }

        private static Assembly LoadAssemblyOnce(string file)
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(file);
        }

        /// <summary>
        /// Applies a file of patch operations to the combined def XML; PatchOperationAdd appends its
        /// value's children to every node its xpath selects.
        /// </summary>
        private static void ApplyPatches(XmlDocument combined, string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            foreach (XmlElement operation in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                // Only PatchOperationAdd is carried out, always appending and ignoring any order
                // or success setting; the game also supports other operations such as replace and
                // remove.
                if (operation.GetAttribute("Class") != "PatchOperationAdd")
                {
                    Log.Error("Unsupported patch operation " + operation.GetAttribute("Class") + " in " + file);
                    continue;
                }

                XmlNodeList targets = combined.SelectNodes(operation["xpath"].InnerText);
                if (targets.Count == 0)
                {
                    Log.Error("Patch operation matched nothing: " + operation["xpath"].InnerText);
                }

                foreach (XmlNode target in targets)
                {
                    foreach (XmlNode value in operation["value"].ChildNodes.OfType<XmlElement>())
                    {
                        target.AppendChild(combined.ImportNode(value, true));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Turns def XML into objects: fields by element name, &lt;li&gt; lists, Class attributes, defs
    /// referenced by defName and stat lists keyed by the stat's defName.
    /// </summary>
    public static class DirectXmlLoader
    {
        private static readonly Dictionary<(Type, string), Def> allDefs = new Dictionary<(Type, string), Def>();

        public static void LoadDefs(XmlDocument combined)
        {
            var loaded = new List<(Def, XmlElement)>();
            // Each top-level element becomes a def of its own: Name, ParentName and Abstract
            // attributes are not handled, whereas the game merges parent nodes into their children
            // and makes no def from abstract ones.
            foreach (XmlElement node in combined.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                Type type = ResolveType(node.Name);
                if (type == null || !typeof(Def).IsAssignableFrom(type))
                {
                    Log.Error("Unknown def type " + node.Name);
                    continue;
                }

                var def = (Def)Activator.CreateInstance(type);
                def.defName = node["defName"]?.InnerText;
                allDefs[(type, def.defName)] = def;
                typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new object[] { def });
                loaded.Add((def, node));
            }

            foreach (var (def, node) in loaded)
            {
                ReadFields(def, node);
            }

            foreach (var (def, _) in loaded)
            {
                def.ResolveReferences();
            }
        }

        public static Def FindDef(Type type, string defName)
        {
            return allDefs.TryGetValue((type, defName), out Def def) ? def : null;
        }

        public static Type ResolveType(string name)
        {
            var assemblies = new[] { typeof(Def).Assembly }.Concat(LoadedModManager.RunningMods.SelectMany(p => p.assemblies)).Distinct().ToList();
            return assemblies.Select(a => a.GetType(name)).FirstOrDefault(t => t != null) ??
                assemblies.SelectMany(a => a.GetTypes()).FirstOrDefault(t => t.Name == name);
        }

        private static void ReadFields(object target, XmlElement node)
        {
            foreach (XmlElement child in node.ChildNodes.OfType<XmlElement>())
            {
                FieldInfo field = target.GetType().GetField(child.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null)
                {
                    Log.Error("No field " + child.Name + " in " + target.GetType().Name);
                    continue;
                }

                field.SetValue(target, ReadValue(child, field.FieldType));
            }
        }

        private static object ReadValue(XmlElement node, Type type)
        {
            if (node.HasAttribute("Class"))
            {
                type = ResolveType(node.GetAttribute("Class")) ?? type;
            }

            string text = node.InnerText.Trim();
            if (type == typeof(string))
            {
                return text;
            }

            if (type == typeof(Type))
            {
                return ResolveType(text);
            }

            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }

            if (type.IsPrimitive)
            {
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }

            if (typeof(Def).IsAssignableFrom(type))
            {
                Def def = FindDef(type, text);
                if (def == null)
                {
                    Log.Error("Could not resolve a " + type.Name + " named " + text);
                }

                return def;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type itemType = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                foreach (XmlElement item in node.ChildNodes.OfType<XmlElement>())
                {
                    // Stat lists name the stat by element and hold the value as text.
                    list.Add(itemType == typeof(StatModifier)
                        ? new StatModifier { stat = (StatDef)FindDef(typeof(StatDef), item.Name), value = float.Parse(item.InnerText, CultureInfo.InvariantCulture) }
                        : ReadValue(item, itemType));
                }

                return list;
            }

            object value = Activator.CreateInstance(type, true);
            ReadFields(value, node);
            return value;
        }
    }

    /// <summary>
    /// Finds art by path in the running mods' Textures folders.
    /// </summary>
    public static class ContentFinder
    {
        public static Texture2D GetTexture(string texPath)
        {
            // Packs are searched in load order, so the Core folder and earlier mods win; the game
            // searches from the last-loaded mod back, letting later mods override art.
            foreach (ModContentPack pack in LoadedModManager.RunningMods)
            {
                string file = Path.Combine(pack.RootDir, "Textures", texPath + ".png");
                if (File.Exists(file))
                {
                    return new Texture2D(file);
                }
            }

            Log.Error("Could not load texture at " + texPath);
            return null;
        }
    }

    public static class Translator
    {
        internal static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();

        public static bool CanTranslate(this string key)
        {
            return keyed.ContainsKey(key);
        }

        /// <summary>
        /// Returns the keyed text with {0}, {1}... filled from the arguments, or the key itself
        /// when no text is loaded.
        /// </summary>
        public static string Translate(this string key, params object[] args)
        {
            if (!keyed.TryGetValue(key, out string text))
            {
                Log.Warning("Missing translation for " + key);
                return key;
            }

            return args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
        }
    }

    public static class Log
    {
        public static readonly List<string> errors = new List<string>();

        public static void Message(string text)
        {
            Console.WriteLine(text);
        }

        public static void Warning(string text)
        {
            Console.Error.WriteLine("Warning: " + text);
        }

        public static void Error(string text)
        {
            errors.Add(text);
            Console.Error.WriteLine("Error: " + text);
        }
    }
}
