/*
 * Hooks pawn gear generation so that some non-player humanlike pawns receive a backpack. After the
 * game finishes gear, eligibility is checked, a def is rolled from the faction's tech level, and
 * the item is made, post-processed, biocoded when it supports that, and worn. Any failed step ends
 * the attempt without a backpack.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using Verse;

namespace DeltaTacticalBackpacks
{
    [HarmonyPatch(typeof(PawnGenerator), "GenerateGearFor")]
    public static class PawnGenerator_GenerateGearFor_Patch
    {
        public static void Postfix(Pawn pawn, PawnGenerationRequest request)
        {
            BackpackNpcGenerator.TryGiveGeneratedBackpack(pawn, request);
        }
    }

    public static class BackpackNpcGenerator
    {
        /// <summary>
        /// One chance tier: its probability and the candidate defs, one of which is picked at
        /// random when the tier wins.
        /// </summary>
        private struct BackpackChance
        {
            public readonly float chance;
            public readonly string[] defNames;

            public BackpackChance(float chance, params string[] defNames)
            {
                this.chance = chance;
                this.defNames = defNames;
            }
        }

        /// <summary>
        /// Tiers within a level add up cumulatively. For Industrial, a roll up to 0.010 gives the
        /// satchel, up to 0.015 tactical or mountaineering, and up to 0.016 recon or survival;
        /// anything higher gives nothing, so 1.6% in total. Levels missing from this table never
        /// roll a backpack.
        /// </summary>
        private static readonly Dictionary<TechLevel, BackpackChance[]> ChancesByTech = new()
        {
            { TechLevel.Neolithic, new BackpackChance[] { new(0.001f, "DeltaTacticalBackpack_SimpleSatchel") } },
            { TechLevel.Medieval, new BackpackChance[] { new(0.005f, "DeltaTacticalBackpack_SimpleSatchel"), new(0.002f, "DeltaTacticalBackpack_SimpleTactical", "DeltaTacticalBackpack_LargeMountaineering") } },
            { TechLevel.Industrial, new BackpackChance[] { new(0.010f, "DeltaTacticalBackpack_SimpleSatchel"), new(0.005f, "DeltaTacticalBackpack_SimpleTactical", "DeltaTacticalBackpack_LargeMountaineering"), new(0.001f, "DeltaTacticalBackpack_ReconTactical", "DeltaTacticalBackpack_SurvivalTactical") } },
            { TechLevel.Spacer, new BackpackChance[] { new(0.010f, "DeltaTacticalBackpack_SimpleTactical", "DeltaTacticalBackpack_LargeMountaineering"), new(0.002f, "DeltaTacticalBackpack_ReconTactical", "DeltaTacticalBackpack_SurvivalTactical"), new(0.0005f, "DeltaTacticalBackpack_HeavyTactical") } },
            { TechLevel.Ultra, new BackpackChance[] { new(0.010f, "DeltaTacticalBackpack_ReconTactical", "DeltaTacticalBackpack_SurvivalTactical"), new(0.005f, "DeltaTacticalBackpack_HeavyTactical"), new(0.002f, "DeltaTacticalBackpack_HeavyTacticalMountaineering") } }
        };

        public static void TryGiveGeneratedBackpack(Pawn pawn, PawnGenerationRequest request)
        {
            if (!CanReceiveGeneratedBackpack(pawn, request))
            {
                return;
            }

            // With no faction def the enum's default value is used, and that value has no entry,
            // so no backpack is given.
            ThingDef backpackDef = RollBackpackDef((request.Faction?.def?.techLevel).GetValueOrDefault());
            // The pawn is skipped if wearing the backpack would need something already worn to be
            // dropped.
            if (backpackDef == null || !pawn.apparel.CanWearWithoutDroppingAnything(backpackDef))
            {
                return;
            }

            if (!(ThingMaker.MakeThing(backpackDef) is Apparel backpack))
            {
                return;
            }

            // The backpack gets the same gear post-processing as other generated items before it
            // is biocoded and worn.
            PawnGenerator.PostProcessGeneratedGear(backpack, pawn);
            TryBiocodeForOwner(backpack, pawn);
            pawn.apparel.Wear(backpack, false, false);
        }

        /// <summary>
        /// Only humanlike pawns with an apparel tracker qualify, from a non-player faction, without
        /// forced no-gear, and not already wearing a backpack.
        /// </summary>
        private static bool CanReceiveGeneratedBackpack(Pawn pawn, PawnGenerationRequest request)
        {
            return pawn != null &&
                pawn.RaceProps?.Humanlike == true &&
                pawn.apparel != null &&
                request.Faction != null &&
                !request.Faction.IsPlayer &&
                !request.ForceNoGear &&
                BackpackUtility.EquippedBackpack(pawn) == null;
        }

        private static ThingDef RollBackpackDef(TechLevel techLevel)
        {
            if (!ChancesByTech.TryGetValue(techLevel, out BackpackChance[] chances))
            {
                return null;
            }

            // Rand.Value is a float from 0 to 1, compared against the running sum of tier chances.
            float roll = Rand.Value;
            float cumulativeChance = 0f;
            for (int i = 0; i < chances.Length; i++)
            {
                cumulativeChance += chances[i].chance;
                if (roll <= cumulativeChance)
                {
                    // If the chosen def isn't loaded, the lookup returns null rather than
                    // throwing, and the caller gives no backpack.
                    return DefDatabase<ThingDef>.GetNamedSilentFail(chances[i].defNames.RandomElement());
                }
            }

            return null;
        }

        private static void TryBiocodeForOwner(Apparel backpack, Pawn pawn)
        {
            // Defs without CompBiocodable are left uncoded.
            backpack.TryGetComp<CompBiocodable>()?.CodeFor(pawn);
        }
    }
}
