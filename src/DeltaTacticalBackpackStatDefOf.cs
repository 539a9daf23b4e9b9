/*
 * Binds the mass capacity offset StatDef by field name once defs load, for the capacity patch to
 * read.
 */
using RimWorld;
using Verse;

namespace DeltaTacticalBackpacks;

[DefOf]
public static class DeltaTacticalBackpackStatDefOf
{
public static StatDef DeltaTacticalBackpack_MassCapacityOffset;

static DeltaTacticalBackpackStatDefOf()
{
    DefOfHelper.EnsureInitializedInCtor(typeof(DeltaTacticalBackpackStatDefOf));
}
}
