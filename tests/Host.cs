// Boots the stand-in host once with the repo's own mod folder and drives it as a player would.
using System.IO;
using System.Linq;
using DeltaTacticalBackpacks;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeltaTacticalBackpacks.Tests
{
    /// <summary>
    /// Each test starts with no open windows or shown messages.
    /// </summary>
    public abstract class HostTest
    {
        public static readonly string RepoRoot = FindRepoRoot();

        static HostTest()
        {
            // Harmony is already loaded by the tests, so the host reuses it, as it would another mod's.
            _ = typeof(Harmony);
            PlayDataLoader.LoadAllPlayData(RepoRoot);
        }

        private static string FindRepoRoot()
        {
            string dir = Directory.GetCurrentDirectory();
            while (!File.Exists(Path.Combine(dir, "About", "About.xml")))
            {
                dir = Path.GetDirectoryName(dir);
            }

            return dir;
        }

        protected HostTest()
        {
            Find.WindowStack.Windows.Clear();
            Messages.shown.Clear();
        }

        protected static Thing Make(string defName, int count = 1)
        {
            Thing thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(defName));
            thing.stackCount = count;
            return thing;
        }

        protected static Pawn Colonist(string backpackDefName, params Thing[] inventory)
        {
            var pawn = (Pawn)Make("Human");
            pawn.Faction = new Faction { def = DefDatabase<FactionDef>.GetNamed("PlayerColony") };
            if (backpackDefName != null)
            {
                pawn.apparel.Wear((Apparel)Make(backpackDefName));
            }

            foreach (Thing thing in inventory)
            {
                pawn.inventory.innerContainer.TryAdd(thing, false);
            }

            return pawn;
        }

        protected static CompBackpackUi Pack(Pawn pawn) => BackpackUtility.EquippedBackpack(pawn);

        /// <summary>
        /// A colonist wearing the backpack with the things stored in it, ticked by the game.
        /// </summary>
        protected static (Pawn, CompBackpackUi) WearerWith(string backpackDefName, params Thing[] stored)
        {
            Pawn pawn = Colonist(backpackDefName, stored);
            foreach (Thing thing in stored)
            {
                Pack(pawn).TryAddThing(thing, out _);
            }

            Find.TickManager.RegisterAllTickabilityFor(pawn);
            return (pawn, Pack(pawn));
        }

        /// <summary>
        /// A left press on the store button of the thing's row in the pawn's gear tab.
        /// </summary>
        protected static void ClickStore(Pawn pawn, Thing thing)
        {
            var tab = new ITab_Pawn_Gear { SelPawn = pawn };
            int row = pawn.inventory.innerContainer.ToList().IndexOf(thing);
            Event.current = new Event { type = EventType.MouseDown, button = 0, mousePosition = new Vector2(tab.size.x - 142f, row * 28f + 14f) };
            tab.FillTab();
        }

        protected static void AcceptSlider(int count)
        {
            Dialog_Slider slider = Find.WindowStack.WindowOfType<Dialog_Slider>();
            slider.curValue = count;
            slider.Accept();
        }

        /// <summary>
        /// Clicks the wearer's backpack gizmo and draws the window stack once.
        /// </summary>
        protected static Dialog_BackpackGrid OpenWindow(Pawn pawn)
        {
            pawn.GetGizmos().OfType<Command_Action>().Single().ProcessInput(new Event { type = EventType.MouseDown });
            Input(EventType.Repaint, 0, Vector2.zero);
            return Find.WindowStack.WindowOfType<Dialog_BackpackGrid>();
        }

        /// <summary>
        /// Draws the window stack under one mouse event at a window position.
        /// </summary>
        protected static void Input(EventType type, int button, Vector2 position)
        {
            Event.current = new Event { type = type, button = button, mousePosition = position };
            Find.WindowStack.WindowStackOnGUI();
        }

        /// <summary>
        /// The centre of a grid cell in the backpack window, whose grid panel is centred in a
        /// 422 x 360 view at (256, 98).
        /// </summary>
        protected static Vector2 Cell(CompBackpackUi pack, int x, int y)
        {
            float left = 256f + (422f - (pack.Columns * 48f - 2f)) / 2f;
            float top = 98f + (360f - (pack.Rows * 48f - 2f)) / 2f;
            return new Vector2(left + x * 48f + 23f, top + y * 48f + 23f);
        }

        protected static void Drag(CompBackpackUi pack, int fromX, int fromY, int toX, int toY, bool rotate = false)
        {
            Input(EventType.MouseDown, 0, Cell(pack, fromX, fromY));
            if (rotate)
            {
                Input(EventType.MouseDown, 1, Cell(pack, toX, toY));
            }

            Input(EventType.MouseUp, 0, Cell(pack, toX, toY));
        }
    }
}
