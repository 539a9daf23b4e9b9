// The start and the mod's data: patches applied, the stat bound, every named def and key loaded.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using RimWorld;
using Verse;
using Xunit;

namespace DeltaTacticalBackpacks.Tests
{
    public class StartTests : HostTest
    {
        [Fact]
        public void Boot_AppliesEveryPatchClass_AndBindsTheStat()
        {
            // Every type in the mod assembly that carries HarmonyPatch directly.
            var patchClasses = typeof(DeltaTacticalBackpacksMod).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false)).OrderBy(t => t.Name).ToList();
            // Collects the declaring types of all prefixes and postfixes registered under the
            // mod's Harmony id, which must match the eight attributed classes exactly.
            var patching = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes))
                .Where(patch => patch.owner == "alletix.tacticalbackpack")
                .Select(patch => patch.PatchMethod.DeclaringType).Distinct().OrderBy(t => t.Name);

            Assert.Equal(8, patchClasses.Count);
            Assert.Equal(patchClasses, patching);
            // The static field holds the same StatDef object that the database loaded.
            Assert.Same(DefDatabase<StatDef>.GetNamed("DeltaTacticalBackpack_MassCapacityOffset"), DeltaTacticalBackpackStatDefOf.DeltaTacticalBackpack_MassCapacityOffset);
        }

        [Fact]
        public void EveryDefNamedAndKeyUsedInTheCode_IsLoaded()
        {
            // Scans every src file for quoted names starting with DeltaTacticalBackpack, where a
            // following .Translate marks a translation key.
            var names = Directory.GetFiles(Path.Combine(RepoRoot, "src"), "*.cs")
                .SelectMany(file => Regex.Matches(File.ReadAllText(file), "\"(DeltaTacticalBackpack\\w*)\"(\\.Translate)?"))
                .Select(match => (name: match.Groups[1].Value, key: match.Groups[2].Success)).Distinct().ToList();

            // Distinct runs on name and flag pairs, giving 13 keys that must each translate. Every
            // other name must be a ThingDef or an ApparelLayerDef.
            Assert.Equal(13, names.Count(n => n.key));
            Assert.All(names.Where(n => n.key), n => Assert.True(n.name.CanTranslate(), n.name));
            Assert.All(names.Where(n => !n.key), n => Assert.True(
                DefDatabase<ThingDef>.GetNamedSilentFail(n.name) != null || DefDatabase<ApparelLayerDef>.GetNamedSilentFail(n.name) != null, n.name));
            var backpacks = DefDatabase<ThingDef>.AllDefs.Where(BackpackUtility.IsTacticalBackpackDef).ToList();
            // There are seven backpack defs, and each has a loaded icon.
            Assert.Equal(7, backpacks.Count);
            Assert.All(backpacks, def => Assert.NotNull(def.uiIcon));
        }

        [Fact]
        public void CaravanTraderKinds_GetTheBackpackStockGenerator()
        {
            foreach (TraderKindDef kind in DefDatabase<TraderKindDef>.AllDefs)
            {
                var generators = kind.stockGenerators.OfType<StockGenerator_TacticalBackpackCaravan>().ToList();
                // A trader kind whose defName contains Caravan has exactly one generator and any
                // other kind has none. Each generator points back to its own kind.
                Assert.Equal(kind.defName.Contains("Caravan") ? 1 : 0, generators.Count);
                Assert.All(generators, generator => Assert.Same(kind, generator.trader));
            }
        }
    }
}
