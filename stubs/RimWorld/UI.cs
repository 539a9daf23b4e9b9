// A stand-in for the game's windows and widgets: drawing is a no-op, while buttons, mouse-over,
// sliders, float menus and messages answer the current Event as the caller set it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;

namespace Verse
{
    public enum GameFont
    {
        Tiny,
        Small,
        Medium
    }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;

        public static float CalcHeight(string text, float width)
        {
            return 22f * Math.Max(1, (text ?? "").Split('\n').Length);
        }
    }

    public static class Mouse
    {
        public static bool IsOver(Rect rect)
        {
            return Event.current != null && rect.Contains(Event.current.mousePosition);
        }
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect rect, float margin)
        {
            return new Rect(rect.x + margin, rect.y + margin, rect.width - margin * 2f, rect.height - margin * 2f);
        }
    }

    public static class TooltipHandler
    {
        public static void TipRegion(Rect rect, string tip)
        {
        }
    }

    public static class Widgets
    {
        /// <summary>
        /// The labels drawn since the window stack last drew, so a caller can read what is shown.
        /// </summary>
        public static readonly List<string> labelsDrawn = new List<string>();

        public static void DrawBoxSolid(Rect rect, Color color)
        {
        }

        public static void DrawBox(Rect rect, int thickness = 1)
        {
        }

        public static void Label(Rect rect, string label)
        {
            labelsDrawn.Add(label);
        }

        public static bool ButtonText(Rect rect, string label)
        {
            labelsDrawn.Add(label);
            return Clicked(rect);
        }

        public static bool ButtonImage(Rect butRect, Texture2D tex)
        {
            return Clicked(butRect);
        }

        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect)
        {
        }

        public static void EndScrollView()
        {
        }

        /// <summary>
        /// A left press inside the rect clicks it and uses the event.
        /// </summary>
        private static bool Clicked(Rect rect)
        {
            Event ev = Event.current;
            if (ev == null || ev.type != EventType.MouseDown || ev.button != 0 || !rect.Contains(ev.mousePosition))
            {
                return false;
            }

            ev.Use();
            return true;
        }
    }

    public abstract class Window
    {
        public const float Margin = 18f;

        public bool forcePause;
        public bool doCloseX;
        public bool absorbInputAroundWindow;
        public bool closeOnClickedOutside;
        public bool draggable;

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);

        public abstract void DoWindowContents(Rect inRect);

        public void Close()
        {
            Find.WindowStack.Windows.Remove(this);
        }
    }

    public class WindowStack
    {
        public List<Window> Windows { get; } = new List<Window>();

        public void Add(Window window)
        {
            Windows.Add(window);
        }

        public T WindowOfType<T>() where T : Window
        {
            return Windows.OfType<T>().LastOrDefault();
        }

        /// <summary>
        /// Draws every open window's contents in its inner rect under the current event; mouse
        /// positions are in the window's own coordinates.
        /// </summary>
        public void WindowStackOnGUI()
        {
            Widgets.labelsDrawn.Clear();
            foreach (Window window in Windows.ToList())
            {
                Vector2 size = window.InitialSize;
                window.DoWindowContents(new Rect(0f, 0f, size.x - Window.Margin * 2f, size.y - Window.Margin * 2f));
            }
        }
    }

    /// <summary>
    /// A window holding a count between two values; accepting it calls the action with the count.
    /// </summary>
    public class Dialog_Slider : Window
    {
        public string text;
        public int from;
        public int to;
        public int curValue;
        private readonly Action<int> confirmAction;

        public Dialog_Slider(string text, int from, int to, Action<int> confirmAction, int startingValue = int.MinValue)
        {
            this.text = text;
            this.from = from;
            this.to = to;
            this.confirmAction = confirmAction;
            curValue = startingValue == int.MinValue ? from : startingValue;
        }

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(inRect, text);
        }

        public void Accept()
        {
            Close();
            confirmAction(Mathf.Clamp(curValue, from, to));
        }
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;

        public FloatMenuOption(string label, Action action)
        {
            Label = label;
            this.action = action;
        }
    }

    public class FloatMenu : Window
    {
        public List<FloatMenuOption> options;

        public FloatMenu(List<FloatMenuOption> options)
        {
            this.options = options;
        }

        public override void DoWindowContents(Rect inRect)
        {
            foreach (FloatMenuOption option in options)
            {
                Widgets.Label(inRect, option.Label);
            }
        }

        /// <summary>
        /// Choosing an option closes the menu and runs the option's action.
        /// </summary>
        public void Choose(int index)
        {
            Close();
            options[index].action();
        }
    }
}

namespace RimWorld
{
    public static class Messages
    {
        /// <summary>
        /// Every message shown, oldest first, so a caller can read it.
        /// </summary>
        public static readonly List<string> shown = new List<string>();

        public static void Message(string text, MessageTypeDef def, bool historical = true)
        {
            shown.Add(text);
            Console.WriteLine("Message: " + text);
        }
    }

    /// <summary>
    /// The pawn gear tab: one 28 px row per inventory thing.
    /// </summary>
    public class ITab_Pawn_Gear
    {
        public Vector2 size = new Vector2(432f, 480f);

        public Pawn SelPawn { get; set; }

        public void FillTab()
        {
            float y = 0f;
            foreach (Thing thing in SelPawn.inventory.innerContainer.ToList())
            {
                DrawThingRow(ref y, size.x, thing, true);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DrawThingRow(ref float y, float width, Thing thing, bool inventory)
        {
            Widgets.Label(new Rect(36f, y, width - 36f, 28f), thing.LabelCap + " x" + thing.stackCount);
            y += 28f;
        }
    }
}
