/*
 * Applies all Harmony patches in this assembly once, when the game runs static constructors at
 * startup.
 */
using Verse;
using HarmonyLib;

namespace DeltaTacticalBackpacks
{
    [StaticConstructorOnStartup]
    public static class DeltaTacticalBackpacksMod
    {
        static DeltaTacticalBackpacksMod()
        {
            var harmony = new Harmony("alletix.tacticalbackpack");
            harmony.PatchAll();
        }
    }
}
