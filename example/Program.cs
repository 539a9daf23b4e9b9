/*
 * The start: plays the host's part with the stand-in. It boots the stand-in with the repo's mod
 * folder, dresses a colonist in the named backpack, stores its inventory through the gear tab's
 * buttons, opens the backpack window from the gizmo, draws it and prints what the backpack holds.
 * With --npcs it generates pawns for each faction instead and lists the backpacks they wear.
 */
using System;
using System.IO;
using System.Linq;
using DeltaTacticalBackpacks;
using RimWorld;
using UnityEngine;
using Verse;

string modRoot = AppContext.BaseDirectory;
while (modRoot != null && !File.Exists(Path.Combine(modRoot, "About", "About.xml")))
{
    modRoot = Path.GetDirectoryName(modRoot.TrimEnd(Path.DirectorySeparatorChar));
}

PlayDataLoader.LoadAllPlayData(modRoot);
return Run(args);

// The mod's types are used only after the boot has loaded its assembly from the mod folder.
static int Run(string[] args)
{
    if (args.FirstOrDefault() == "--npcs")
    {
        Rand.Seed = 1;
        foreach (FactionDef factionDef in DefDatabase<FactionDef>.AllDefs)
        {
            var faction = new Faction { def = factionDef };
            var worn = Enumerable.Range(0, 2000)
                .Select(_ => BackpackUtility.EquippedBackpack(PawnGenerator.GeneratePawn(new PawnGenerationRequest(faction)))?.parent.def.defName)
                .Where(name => name != null).ToList();
            Console.WriteLine(factionDef.defName + " (" + factionDef.techLevel + "): " + worn.Count + " of 2000 wear a backpack: "
                + string.Join(", ", worn.GroupBy(name => name).Select(g => g.Key + " x" + g.Count())));
        }

        return 0;
    }

    string defName = args.FirstOrDefault() ?? "DeltaTacticalBackpack_SimpleSatchel";
    ThingDef backpackDef = DefDatabase<ThingDef>.GetNamedSilentFail(defName);
    if (backpackDef?.GetCompProperties<CompProperties_BackpackUi>() == null)
    {
        Console.Error.WriteLine("Error: no backpack def named " + defName);
        return 1;
    }

    var pawn = (Pawn)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Human"));
    pawn.Faction = new Faction { def = DefDatabase<FactionDef>.GetNamed("PlayerColony") };
    pawn.apparel.Wear((Apparel)ThingMaker.MakeThing(backpackDef));
    Find.TickManager.RegisterAllTickabilityFor(pawn);
    foreach (var (itemDef, count) in new[] { ("Steel", 30), ("MealSimple", 1), ("Gun_Revolver", 1) })
    {
        Thing item = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(itemDef));
        item.stackCount = count;
        pawn.inventory.innerContainer.TryAdd(item);
    }

    // Clicks the store button on each inventory row; a stack's slider stores half of it.
    var tab = new ITab_Pawn_Gear { SelPawn = pawn };
    foreach (Thing item in pawn.inventory.innerContainer.ToList())
    {
        int row = pawn.inventory.innerContainer.ToList().IndexOf(item);
        Event.current = new Event { type = EventType.MouseDown, button = 0, mousePosition = new Vector2(tab.size.x - 142f, row * 28f + 14f) };
        tab.FillTab();
        Dialog_Slider slider = Find.WindowStack.WindowOfType<Dialog_Slider>();
        if (slider != null)
        {
            slider.curValue = slider.to / 2;
            slider.Accept();
        }
    }

    Event.current = new Event { type = EventType.MouseDown, button = 0 };
    pawn.GetGizmos().OfType<Command_Action>().First().ProcessInput(Event.current);
    Event.current = new Event { type = EventType.Repaint };
    Find.WindowStack.WindowStackOnGUI();
    Console.WriteLine("Windows open: " + string.Join(", ", Find.WindowStack.Windows.Select(w => w.GetType().Name)));

    CompBackpackUi backpack = BackpackUtility.EquippedBackpack(pawn);
    Console.WriteLine(defName + " (" + backpack.Columns + "x" + backpack.Rows + "):");
    foreach (BackpackEntry entry in backpack.Entries)
    {
        Console.WriteLine("  " + entry.thing.def.defName + " x" + entry.thing.stackCount + " at " + entry.x + "," + entry.y + " size " + entry.width + "x" + entry.height);
    }

    Console.WriteLine("Left in inventory: " + string.Join(", ", pawn.inventory.innerContainer.Select(t => t.def.defName + " x" + t.stackCount)));
    Console.WriteLine("Inventory mass: " + MassUtility.InventoryMass(pawn) + ", carrying capacity: " + MassUtility.Capacity(pawn));
    Console.WriteLine("Messages shown: " + Messages.shown.Count);

    // A day passes; stored food ages at the wearer's temperature.
    for (int i = 0; i < 60000; i++)
    {
        Find.TickManager.DoSingleTick();
    }

    foreach (BackpackEntry entry in backpack.Entries.Where(e => e.thing.TryGetComp<CompRottable>() != null))
    {
        Console.WriteLine("After one day at " + pawn.AmbientTemperature + " C: " + entry.thing.def.defName + " rot progress " + entry.thing.TryGetComp<CompRottable>().RotProgress);
    }

    return 0;
}
