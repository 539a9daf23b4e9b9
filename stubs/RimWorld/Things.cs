// A stand-in for the game's things: stacks, holders, comps, hit points, destruction and saving.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse
{
    public enum DestroyMode
    {
        Vanish,
        KillFinalize
    }

    public class Map
    {
        public float temperature = 21f;
    }

    public struct DamageInfo
    {
        public DamageDef Def;
        public float Amount;

        public DamageInfo(DamageDef def, float amount)
        {
            Def = def;
            Amount = amount;
        }
    }

    public interface IThingHolder
    {
    }

    public class Thing : IExposable
    {
        public ThingDef def;
        public int stackCount = 1;
        public int HitPoints;
        public ThingOwner holdingOwner;
        private bool destroyed;

        public bool Destroyed => destroyed;
        public string LabelCap => def.LabelCap;
        public string DescriptionDetailed => def.description;
        public Graphic Graphic => def.graphic;
        /// <summary>
        /// One temperature holds for the whole current map here, unlike the game, where it depends
        /// on the thing's position or holder.
        /// </summary>
        public float AmbientTemperature => Find.CurrentMap.temperature;

        public virtual void PostMake()
        {
            HitPoints = UnityEngine.Mathf.RoundToInt(this.GetStatValue(StatDefOf.MaxHitPoints));
        }

        public virtual string GetInspectString()
        {
            return "";
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            // A second Destroy returns quietly here, unlike the game, which logs an error.
            if (destroyed)
            {
                return;
            }

            destroyed = true;
            holdingOwner?.Remove(this);
        }

        public void TakeDamage(DamageInfo dinfo)
        {
            // No armor or damage worker applies here, unlike the game: the rounded amount comes
            // straight off HitPoints, so 7.5 damage on 10 hit points rounds to 8 and leaves 2.
            HitPoints -= UnityEngine.Mathf.RoundToInt(dinfo.Amount);
            if (HitPoints <= 0)
            {
                Destroy(DestroyMode.KillFinalize);
            }
        }

        public virtual bool CanStackWith(Thing other)
        {
            return other != null && !Destroyed && !other.Destroyed && def == other.def && def.stackLimit > 1;
        }

        /// <summary>
        /// Takes count off this stack as a new thing; the whole stack leaves its holder instead.
        /// </summary>
        public virtual Thing SplitOff(int count)
        {
            if (count >= stackCount)
            {
                holdingOwner?.Remove(this);
                return this;
            }

            Thing piece = ThingMaker.MakeThing(def);
            piece.stackCount = count;
            piece.HitPoints = HitPoints;
            stackCount -= count;
            return piece;
        }

        /// <summary>
        /// Moves units of other into this stack; returns true when other was used up and destroyed.
        /// </summary>
        public bool TryAbsorbStack(Thing other, bool respectStackLimit)
        {
            if (!CanStackWith(other))
            {
                return false;
            }

            int count = respectStackLimit ? Math.Min(other.stackCount, def.stackLimit - stackCount) : other.stackCount;
            stackCount += count;
            other.stackCount -= count;
            if (other.stackCount > 0)
            {
                return false;
            }

            other.Destroy();
            return true;
        }

        public virtual void Tick()
        {
        }

        public virtual void ExposeData()
        {
            string defName = def?.defName;
            Scribe_Values.Look(ref defName, "def");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                def = DefDatabase<ThingDef>.GetNamed(defName);
            }

            Scribe_Values.Look(ref stackCount, "stackCount", 1);
            Scribe_Values.Look(ref HitPoints, "health");
        }
    }

    public class ThingWithComps : Thing
    {
        private List<ThingComp> comps = new List<ThingComp>();

        public IEnumerable<ThingComp> AllComps => comps;

        public T GetComp<T>() where T : ThingComp
        {
            return comps.OfType<T>().FirstOrDefault();
        }

        public void InitializeComps()
        {
            comps = new List<ThingComp>();
            foreach (CompProperties props in def.comps)
            {
                var comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
            }
        }

        public override void PostMake()
        {
            InitializeComps();
            base.PostMake();
        }

        public override string GetInspectString()
        {
            return string.Join("\n", comps.Select(c => c.CompInspectStringExtra()).Where(s => !s.NullOrEmpty()));
        }

        public override Thing SplitOff(int count)
        {
            Thing piece = base.SplitOff(count);
            if (piece != this)
            {
                foreach (ThingComp comp in comps)
                {
                    comp.PostSplitOff(piece);
                }
            }

            return piece;
        }

        public override void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (Destroyed)
            {
                return;
            }

            base.Destroy(mode);
            foreach (ThingComp comp in comps)
            {
                comp.PostDestroy(mode, Find.CurrentMap);
            }
        }

        public override void Tick()
        {
            foreach (ThingComp comp in comps.ToList())
            {
                comp.CompTick();
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                InitializeComps();
            }

            foreach (ThingComp comp in comps)
            {
                comp.PostExposeData();
            }
        }
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void PostExposeData()
        {
        }

        public virtual IEnumerable<Gizmo> CompGetWornGizmosExtra()
        {
            yield break;
        }

        public virtual void CompTick()
        {
        }

        public virtual void PostDestroy(DestroyMode mode, Map previousMap)
        {
        }

        public virtual void PostSplitOff(Thing piece)
        {
        }

        public virtual string CompInspectStringExtra()
        {
            return null;
        }
    }

    public static class ThingCompUtility
    {
        public static T TryGetComp<T>(this Thing thing) where T : ThingComp
        {
            return (thing as ThingWithComps)?.GetComp<T>();
        }
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.PostMake();
            return thing;
        }
    }

    /// <summary>
    /// A list of things that belong to one holder; adding merges into stacks already held.
    /// </summary>
    public class ThingOwner : IEnumerable<Thing>, IExposable
    {
        private List<Thing> innerList = new List<Thing>();

        public IThingHolder Owner { get; }

        public ThingOwner(IThingHolder owner)
        {
            Owner = owner;
        }

        public int Count => innerList.Count;

        public Thing this[int index] => innerList[index];

        public bool TryAdd(Thing item, bool canMergeWithExistingStacks = true)
        {
            if (item == null || item.Destroyed || item.holdingOwner != null)
            {
                return false;
            }

            if (canMergeWithExistingStacks)
            {
                foreach (Thing existing in innerList.ToList())
                {
                    if (existing.TryAbsorbStack(item, true))
                    {
                        return true;
                    }
                }
            }

            innerList.Add(item);
            item.holdingOwner = this;
            return true;
        }

        public bool Remove(Thing item)
        {
            if (!innerList.Remove(item))
            {
                return false;
            }

            item.holdingOwner = null;
            return true;
        }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref innerList, "innerList", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                foreach (Thing thing in innerList)
                {
                    thing.holdingOwner = this;
                }
            }
        }

        public IEnumerator<Thing> GetEnumerator() => innerList.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => innerList.GetEnumerator();
    }

    public abstract class Gizmo
    {
    }

    public class Command_Action : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public UnityEngine.Texture2D icon;
        public Action action;

        /// <summary>
        /// A click on the gizmo runs its action.
        /// </summary>
        public void ProcessInput(UnityEngine.Event ev)
        {
            action();
        }
    }
}
