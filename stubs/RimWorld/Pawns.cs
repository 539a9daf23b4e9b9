// A stand-in for the game's pawns: worn apparel, inventory, factions and pawn generation.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse;

namespace Verse
{
    public class Pawn : ThingWithComps
    {
        public Faction Faction;
        public Pawn_ApparelTracker apparel;
        public Pawn_InventoryTracker inventory;

        public RaceProperties RaceProps => def.race;

        public override void PostMake()
        {
            base.PostMake();
            apparel = new Pawn_ApparelTracker(this);
            inventory = new Pawn_InventoryTracker(this);
        }

        /// <summary>
        /// The gizmos the game offers for a selected pawn: here, those of its worn apparel.
        /// </summary>
        public IEnumerable<Gizmo> GetGizmos()
        {
            return apparel.WornApparel.SelectMany(a => a.GetWornGizmos());
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref apparel, "apparel", this);
            Scribe_Deep.Look(ref inventory, "inventory", this);
        }

        public override void Tick()
        {
            base.Tick();
            if (Find.TickManager.TicksGame % 250 == 0)
            {
                apparel.ApparelTrackerTickRare();
            }
        }
    }

    public struct PawnGenerationRequest
    {
        public Faction Faction { get; }
        public bool ForceNoGear { get; }

        public PawnGenerationRequest(Faction faction, bool forceNoGear = false)
        {
            Faction = faction;
            ForceNoGear = forceNoGear;
        }
    }
}

namespace RimWorld
{
    public class Faction
    {
        public FactionDef def;

        public bool IsPlayer => def.isPlayer;
    }

    public class Apparel : ThingWithComps
    {
        public Pawn Wearer => (holdingOwner?.Owner as Pawn_ApparelTracker)?.pawn;

        public IEnumerable<Gizmo> GetWornGizmos()
        {
            return AllComps.SelectMany(c => c.CompGetWornGizmosExtra());
        }
    }

    public class Pawn_ApparelTracker : IThingHolder, IExposable
    {
        public Pawn pawn;
        private ThingOwner wornApparel;

        public Pawn_ApparelTracker(Pawn pawn)
        {
            this.pawn = pawn;
            wornApparel = new ThingOwner(this);
        }

        public List<Apparel> WornApparel => wornApparel.Cast<Apparel>().ToList();

        public void ExposeData()
        {
            Scribe_Deep.Look(ref wornApparel, "wornApparel", this);
        }

        /// <summary>
        /// True when no worn apparel shares a layer with the def.
        /// </summary>
        public bool CanWearWithoutDroppingAnything(ThingDef apDef)
        {
            return !wornApparel.Any(a => a.def.apparel.layers.Intersect(apDef.apparel.layers).Any());
        }

        /// <summary>
        /// Takes off whatever shares a layer with the new apparel, then wears it.
        /// </summary>
        public void Wear(Apparel newApparel, bool dropReplacedApparel = true, bool locked = false)
        {
            foreach (Thing worn in wornApparel.Where(a => a.def.apparel.layers.Intersect(newApparel.def.apparel.layers).Any()).ToList())
            {
                wornApparel.Remove(worn);
            }

            newApparel.holdingOwner?.Remove(newApparel);
            wornApparel.TryAdd(newApparel, false);
        }

        /// <summary>
        /// Called every 250 ticks; the stand-in's apparel has nothing of its own to do here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApparelTrackerTickRare()
        {
        }
    }

    public class Pawn_InventoryTracker : IThingHolder, IExposable
    {
        public Pawn pawn;
        public ThingOwner innerContainer;

        public Pawn_InventoryTracker(Pawn pawn)
        {
            this.pawn = pawn;
            innerContainer = new ThingOwner(this);
        }

        public void ExposeData()
        {
            Scribe_Deep.Look(ref innerContainer, "innerContainer", this);
        }
    }

    public static class PawnGenerator
    {
        /// <summary>
        /// Makes a human of the request's faction and gives it gear.
        /// </summary>
        public static Pawn GeneratePawn(PawnGenerationRequest request)
        {
            var pawn = (Pawn)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Human"));
            pawn.Faction = request.Faction;
            GenerateGearFor(pawn, request);
            return pawn;
        }

        /// <summary>
        /// The stand-in has no pawn kinds, so it gives no vanilla gear of its own.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void GenerateGearFor(Pawn pawn, PawnGenerationRequest request)
        {
        }

        /// <summary>
        /// Generated gear with a quality gets a random one.
        /// </summary>
        public static void PostProcessGeneratedGear(Thing gear, Pawn pawn)
        {
            gear.TryGetComp<CompQuality>()?.SetQuality((QualityCategory)Rand.RangeInclusive(0, 6));
        }
    }
}
