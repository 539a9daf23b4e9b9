// A stand-in for the game's def classes and def database: only the fields that the mod, its data and
// the stand-in's own data use.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;

        public string LabelCap => label.CapitalizeFirst();

        public virtual void ResolveReferences()
        {
        }
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defsList = new List<T>();
        private static readonly Dictionary<string, T> defsByName = new Dictionary<string, T>();

        public static IEnumerable<T> AllDefs => defsList;

        public static void Add(T def)
        {
            defsList.Add(def);
            defsByName[def.defName] = def;
        }

        public static T GetNamedSilentFail(string defName)
        {
            return defName != null && defsByName.TryGetValue(defName, out T def) ? def : null;
        }

        public static T GetNamed(string defName)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null)
            {
                Log.Error("Could not find a " + typeof(T).Name + " named " + defName);
            }

            return def;
        }
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public int stackLimit = 1;
        public TechLevel techLevel;
        public GraphicData graphicData;
        public List<StatModifier> statBases;
        public List<StatModifier> equippedStatOffsets;
        public List<CompProperties> comps = new List<CompProperties>();
        public ApparelProperties apparel;
        public RaceProperties race;

        public Graphic graphic;
        public Texture2D uiIcon;

        public T GetCompProperties<T>() where T : CompProperties
        {
            return comps.OfType<T>().FirstOrDefault();
        }

        public override void ResolveReferences()
        {
            Texture2D texture = graphicData?.texPath == null ? null : ContentFinder.GetTexture(graphicData.texPath);
            graphic = new Graphic { MatSingle = new Material { mainTexture = texture } };
            uiIcon = texture;
        }
    }

    public class GraphicData
    {
        public string texPath;
    }

    public class Graphic
    {
        public Material MatSingle;
    }

    public class ApparelLayerDef : Def
    {
    }

    public class RaceProperties
    {
        public bool humanlike;

        /// <summary>
        /// The game derives Humanlike from the race's intelligence being at least Humanlike; this
        /// stub reads it from a plain flag set in the def XML instead.
        /// </summary>
        public bool Humanlike => humanlike;
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class MessageTypeDef : Def
    {
    }

    public class DamageDef : Def
    {
    }

    public struct IntVec2
    {
        public int x;
        public int z;

        public IntVec2(int x, int z)
        {
            this.x = x;
            this.z = z;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute
    {
    }
}

namespace RimWorld
{
    using Verse;

    public enum TechLevel
    {
        Undefined,
        Animal,
        Neolithic,
        Medieval,
        Industrial,
        Spacer,
        Ultra,
        Archotech
    }

    public class ApparelProperties
    {
        public List<ApparelLayerDef> layers = new List<ApparelLayerDef>();
    }

    public class FactionDef : Def
    {
        public TechLevel techLevel;
        public bool isPlayer;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute
    {
    }

    public static class DefOfHelper
    {
        private static bool bound;

        /// <summary>
        /// Sets every static def field of the [DefOf] classes from the def database, by field name.
        /// </summary>
        public static void RebindAllDefOfs(IEnumerable<Type> types)
        {
            bound = true;
            foreach (Type type in types.Where(t => t.IsDefined(typeof(DefOf), false)))
            {
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
                {
                    Def def = DirectXmlLoader.FindDef(field.FieldType, field.Name);
                    if (def == null)
                    {
                        Log.Error("Failed to bind " + type.Name + "." + field.Name);
                    }

                    field.SetValue(null, def);
                }
            }
        }

        public static void EnsureInitializedInCtor(Type defOf)
        {
            if (!bound)
            {
                Log.Warning("Tried to use an unbound DefOf class " + defOf.Name);
            }
        }
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef RejectInput;
    }

    [DefOf]
    public static class DamageDefOf
    {
        public static DamageDef Rotting;
    }
}
