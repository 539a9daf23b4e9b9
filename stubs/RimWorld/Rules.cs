// A stand-in for the game's rules that the mod's jobs rest on: stats, mass and carrying capacity,
// trade prices, quality, biocoding, rot, temperature and trader stock.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace RimWorld
{
    public class StatDef : Def
    {
        public float defaultBaseValue;
        private StatWorker workerInt;

        public StatWorker Worker => workerInt ??= new StatWorker(this);
    }

    public class StatModifier
    {
        public StatDef stat;
        public float value;
    }

    public struct StatRequest
    {
        public Thing Thing { get; private set; }
        public Pawn Pawn => Thing as Pawn;

        public static StatRequest For(Thing thing)
        {
            return new StatRequest { Thing = thing };
        }
    }

    /// <summary>
    /// A stat's value: the thing's base from its def's statBases (or the stat's default), plus, for a
    /// pawn, the equippedStatOffsets of what it wears.
    /// </summary>
    public class StatWorker
    {
        private readonly StatDef stat;

        public StatWorker(StatDef stat)
        {
            this.stat = stat;
        }

        /// <summary>
        /// applyPostProcess is ignored, and only statBases and worn equippedStatOffsets count,
        /// unlike the game's StatWorker, which also applies stat parts and post-processing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual float GetValue(StatRequest req, bool applyPostProcess = true)
        {
            StatModifier statBase = req.Thing.def.statBases?.FirstOrDefault(m => m.stat == stat);
            float value = statBase?.value ?? stat.defaultBaseValue;
            if (req.Pawn?.apparel != null)
            {
                foreach (Apparel apparel in req.Pawn.apparel.WornApparel)
                {
                    value += apparel.def.equippedStatOffsets?.Where(m => m.stat == stat).Sum(m => m.value) ?? 0f;
                }
            }

            return value;
        }
    }

    public static class StatExtension
    {
        public static float GetStatValue(this Thing thing, StatDef stat, bool applyPostProcess = true)
        {
            return stat.Worker.GetValue(StatRequest.For(thing), applyPostProcess);
        }
    }

    [DefOf]
    public static class StatDefOf
    {
        public static StatDef Mass;
        public static StatDef MarketValue;
        public static StatDef MaxHitPoints;
        public static StatDef HuntingStealth;
    }

    public static class MassUtility
    {
        /// <summary>
        /// The stand-in's fixed base carrying capacity for any pawn.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float Capacity(Pawn p)
        {
            return 35f;
        }

        /// <summary>
        /// The mass of what the pawn carries in its inventory, per unit times stack count.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float InventoryMass(Pawn p)
        {
            return p.inventory.innerContainer.Sum(t => t.GetStatValue(StatDefOf.Mass) * t.stackCount);
        }
    }

    public static class TradeUtility
    {
        /// <summary>
        /// Buying and selling both give the plain market value here, unlike the game, which applies
        /// trade price factors so that buying costs more than selling.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetPricePlayerBuy(Thing thing)
        {
            return thing.GetStatValue(StatDefOf.MarketValue);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetPricePlayerSell(Thing thing)
        {
            return thing.GetStatValue(StatDefOf.MarketValue);
        }
    }

    public enum QualityCategory
    {
        Awful,
        Poor,
        Normal,
        Good,
        Excellent,
        Masterwork,
        Legendary
    }

    public class CompQuality : ThingComp
    {
        private QualityCategory qualityInt = QualityCategory.Normal;

        public QualityCategory Quality => qualityInt;

        public void SetQuality(QualityCategory q)
        {
            qualityInt = q;
        }

        public override void PostExposeData()
        {
            Scribe_Values.Look(ref qualityInt, "quality", QualityCategory.Normal);
        }
    }

    public class CompBiocodable : ThingComp
    {
        public Pawn CodedPawn { get; private set; }

        public bool Biocoded => CodedPawn != null;

        public void CodeFor(Pawn pawn)
        {
            CodedPawn = pawn;
        }
    }

    public enum RotStage
    {
        Fresh,
        Rotting,
        Dessicated
    }

    public class CompProperties_Rottable : CompProperties
    {
        public float daysToRotStart = 2f;
        public float daysToDessicated = 999f;
        public bool rotDestroys;
        public float rotDamagePerDay = 2f;
        public float dessicatedDamagePerDay;

        public CompProperties_Rottable()
        {
            compClass = typeof(CompRottable);
        }
    }

    /// <summary>
    /// Rot progress in ticks; the stage follows from the props' days (60000 ticks a day).
    /// </summary>
    public class CompRottable : ThingComp
    {
        private float rotProgressInt;

        public CompProperties_Rottable PropsRot => (CompProperties_Rottable)props;

        public bool Active => !parent.Destroyed;

        public float RotProgress
        {
            get => rotProgressInt;
            set => rotProgressInt = value;
        }

        public RotStage Stage
        {
            get
            {
                if (rotProgressInt >= PropsRot.daysToDessicated * 60000f)
                {
                    return RotStage.Dessicated;
                }

                return rotProgressInt >= PropsRot.daysToRotStart * 60000f ? RotStage.Rotting : RotStage.Fresh;
            }
        }

        public override void PostExposeData()
        {
            Scribe_Values.Look(ref rotProgressInt, "rotProg");
        }

        public override void PostSplitOff(Thing piece)
        {
            piece.TryGetComp<CompRottable>().rotProgressInt = rotProgressInt;
        }

        public override string CompInspectStringExtra()
        {
            return Stage + " (" + (rotProgressInt / 60000f).ToString("0.00") + " days)";
        }
    }

    /// <summary>
    /// Makes a stock: a stackable def as one stack of the count, anything else as count single things.
    /// </summary>
    public static class StockGeneratorUtility
    {
        public static IEnumerable<Thing> TryMakeForStock(ThingDef thingDef, int count, Faction faction)
        {
            if (thingDef.stackLimit > 1)
            {
                Thing stack = ThingMaker.MakeThing(thingDef);
                stack.stackCount = count;
                yield return stack;
                yield break;
            }

            for (int i = 0; i < count; i++)
            {
                yield return ThingMaker.MakeThing(thingDef);
            }
        }
    }

    public abstract class StockGenerator
    {
        public TraderKindDef trader;

        public abstract IEnumerable<Thing> GenerateThings(PlanetTile forTile, Faction faction = null);

        public virtual bool HandlesThingDef(ThingDef thingDef)
        {
            return false;
        }
    }

    public class TraderKindDef : Def
    {
        public List<StockGenerator> stockGenerators = new List<StockGenerator>();

        public override void ResolveReferences()
        {
            foreach (StockGenerator generator in stockGenerators)
            {
                generator.trader = this;
            }
        }
    }
}

namespace RimWorld.Planet
{
    public readonly struct PlanetTile
    {
        public readonly int tileId;

        public PlanetTile(int tileId)
        {
            this.tileId = tileId;
        }
    }
}

namespace Verse
{
    public static class GenTemperature
    {
        /// <summary>
        /// Nothing rots at or below freezing; above that the rate grows to full speed at 10 degrees.
        /// </summary>
        public static float RotRateAtTemperature(float temperature)
        {
            return System.Math.Clamp(temperature / 10f, 0f, 1f);
        }
    }
}
