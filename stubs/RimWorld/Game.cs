// A stand-in for the game's loop and helpers: ticks, the current map, random numbers, text and
// collection helpers, and saving to XML through Scribe.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using UnityEngine;

namespace Verse
{
    public static class Find
    {
        public static TickManager TickManager { get; } = new TickManager();
        public static WindowStack WindowStack { get; } = new WindowStack();
        public static Map CurrentMap { get; } = new Map();
    }

    /// <summary>
    /// Counts game ticks and ticks every registered thing once per tick.
    /// </summary>
    public class TickManager
    {
        private readonly List<Thing> things = new List<Thing>();
        private int ticksGame;

        public int TicksGame => ticksGame;

        /// <summary>
        /// The thing's def plays no part here: every registered thing gets Tick on every game tick,
        /// whereas the game files things by their def's tickerType and ticks rare and long ones
        /// only every 250 or 2000 ticks.
        /// </summary>
        public void RegisterAllTickabilityFor(Thing thing)
        {
            things.Add(thing);
        }

        public void DoSingleTick()
        {
            ticksGame++;
            things.RemoveAll(t => t.Destroyed);
            foreach (Thing thing in things.ToList())
            {
                thing.Tick();
            }
        }
    }

    /// <summary>
    /// Seedable random numbers.
    /// </summary>
    public static class Rand
    {
        private static Random random = new Random();

        public static int Seed
        {
            set { random = new Random(value); }
        }

        public static float Value => (float)random.NextDouble();

        public static int RangeInclusive(int min, int max)
        {
            return random.Next(min, max + 1);
        }
    }

    public static class GenMath
    {
        /// <summary>
        /// Rounds down or up at random, up with a chance equal to the fraction.
        /// </summary>
        public static int RoundRandom(float f)
        {
            int whole = Mathf.FloorToInt(f);
            return Rand.Value < f - whole ? whole + 1 : whole;
        }
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string str)
        {
            return string.IsNullOrEmpty(str);
        }

        public static string CapitalizeFirst(this string str)
        {
            return str.NullOrEmpty() ? str : char.ToUpperInvariant(str[0]) + str.Substring(1);
        }
    }

    public static class GenCollection
    {
        public static T RandomElement<T>(this IList<T> list)
        {
            // On an empty list this asks for index 0 and throws, unlike the game, which logs a
            // warning and returns the default value.
            return list[Rand.RangeInclusive(0, list.Count - 1)];
        }
    }

    public interface IExposable
    {
        void ExposeData();
    }

    public enum LoadSaveMode
    {
        Inactive,
        Saving,
        LoadingVars,
        PostLoadInit
    }

    public enum LookMode
    {
        Undefined,
        Deep
    }

    /// <summary>
    /// Saves an object deeply to an XML string and loads it back: a first pass reads the values,
    /// then every loaded object's ExposeData runs again in PostLoadInit.
    /// </summary>
    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XmlElement curNode;
        private static readonly List<IExposable> loadedObjects = new List<IExposable>();

        public static string SaveDeep(IExposable obj, string label)
        {
            var doc = new XmlDocument();
            curNode = (XmlElement)doc.AppendChild(doc.CreateElement("savegame"));
            mode = LoadSaveMode.Saving;
            try
            {
                Scribe_Deep.Look(ref obj, label);
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
            }

            return doc.OuterXml;
        }

        public static T LoadDeep<T>(string xml, string label) where T : IExposable
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            curNode = doc.DocumentElement;
            loadedObjects.Clear();
            T obj = default;
            try
            {
                mode = LoadSaveMode.LoadingVars;
                Scribe_Deep.Look(ref obj, label);
                // The game runs a ResolvingCrossRefs pass over the loaded objects before
                // PostLoadInit; this stub goes straight from LoadingVars to PostLoadInit, so
                // ExposeData never sees that mode.
                mode = LoadSaveMode.PostLoadInit;
                foreach (IExposable loaded in loadedObjects.ToList())
                {
                    loaded.ExposeData();
                }
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
            }

            return obj;
        }

        /// <summary>
        /// Runs an object's ExposeData with the given child node as the current one.
        /// </summary>
        internal static void ExposeInNode(IExposable obj, XmlElement node)
        {
            XmlElement parent = curNode;
            curNode = node;
            try
            {
                if (mode == LoadSaveMode.LoadingVars)
                {
                    loadedObjects.Add(obj);
                }

                obj.ExposeData();
            }
            finally
            {
                curNode = parent;
            }
        }

        internal static XmlElement WriteClassNode(string label, object obj)
        {
            XmlElement node = curNode.OwnerDocument.CreateElement(label);
            node.SetAttribute("Class", obj.GetType().FullName);
            curNode.AppendChild(node);
            return node;
        }

        internal static IExposable MakeFromClassNode(XmlElement node, Type type, object[] ctorArgs)
        {
            if (node.HasAttribute("Class"))
            {
                type = DirectXmlLoader.ResolveType(node.GetAttribute("Class"));
            }

            return (IExposable)Activator.CreateInstance(type, ctorArgs);
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (!EqualityComparer<T>.Default.Equals(value, defaultValue))
                {
                    XmlElement node = Scribe.curNode.OwnerDocument.CreateElement(label);
                    node.InnerText = Convert.ToString(value, CultureInfo.InvariantCulture);
                    Scribe.curNode.AppendChild(node);
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement node = Scribe.curNode[label];
                if (node == null)
                {
                    value = defaultValue;
                }
                else
                {
                    Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                    value = (T)(type.IsEnum ? Enum.Parse(type, node.InnerText) : Convert.ChangeType(node.InnerText, type, CultureInfo.InvariantCulture));
                }
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs) where T : IExposable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // A null target writes no node here, where the game writes one marked IsNull; both
                // load back as null.
                if (target != null)
                {
                    Scribe.ExposeInNode(target, Scribe.WriteClassNode(label, target));
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement node = Scribe.curNode[label];
                target = default;
                if (node != null)
                {
                    target = (T)Scribe.MakeFromClassNode(node, typeof(T), ctorArgs);
                    Scribe.ExposeInNode(target, node);
                }
            }
        }
    }

    public static class Scribe_Collections
    {
        /// <summary>
        /// Saves each item deeply as an li element; a missing list loads as null.
        /// </summary>
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode) where T : IExposable
        {
            // lookMode is ignored: every item is saved and loaded deeply, which matches the game
            // only for LookMode.Deep, and a null list writes no node rather than the game's IsNull
            // node.
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null)
                {
                    return;
                }

                XmlElement parent = Scribe.curNode;
                Scribe.curNode = (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(label));
                try
                {
                    foreach (T item in list)
                    {
                        Scribe.ExposeInNode(item, Scribe.WriteClassNode("li", item));
                    }
                }
                finally
                {
                    Scribe.curNode = parent;
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement node = Scribe.curNode[label];
                list = node == null ? null : new List<T>();
                foreach (XmlElement li in node?.ChildNodes.OfType<XmlElement>() ?? Enumerable.Empty<XmlElement>())
                {
                    var item = (T)Scribe.MakeFromClassNode(li, typeof(T), Array.Empty<object>());
                    Scribe.ExposeInNode(item, li);
                    list.Add(item);
                }
            }
        }
    }
}
