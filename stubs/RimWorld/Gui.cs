/*
 * Stand-in for the game's immediate-mode GUI (Verse widgets and windows). Nothing reaches a real
 * screen: each frame UIRoot records what was drawn and where (screen rectangles after window
 * position, groups and scroll offsets, clipped to scroll views), and the input given to UIRoot
 * (a click, shift held, typed text, a scroll) is handed to the widgets of the next frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Verse
{
    /// <summary>
    /// Unity and the game draw pixels, measure text with real fonts and fire buttons when the mouse
    /// is released. Here nothing is drawn, and text size comes from fixed line heights and
    /// character widths per font size. Buttons fire in the mouse-down frame, and tooltips, frames
    /// and highlights leave no trace.
    /// </summary>
    public class DrawnItem
    {
        public string kind, text;
        public Rect rect, full;
        public float value, min, max;
        public bool on, focused;
        public Window window;
    }

    public static class UIRoot
    {
        public static readonly Vector2 ScreenSize = new Vector2(1920f, 1080f);
        public static readonly WindowStack windows = new WindowStack();
        /// <summary>What the last finished frame drew, in drawing order.</summary>
        public static List<DrawnItem> Drawn = new List<DrawnItem>();
        private static List<DrawnItem> drawing = new List<DrawnItem>();
        private static readonly object RootLayer = new object(), Blocked = new object();
        private static object target;
        internal static Window curWindow;
        private static Vector2 origin;
        private static Rect clip;
        private static readonly Stack<(Vector2, Rect)> groups = new Stack<(Vector2, Rect)>();
        private static Vector2? pendingClick;
        private static bool pendingShift;
        private static string typed;
        private static float pendingScroll;
        private static (Window, int)? focus;
        private static int fieldCounter;

        public static void Click(Vector2 pos, bool shift = false) { pendingClick = pos; pendingShift = shift; }
        /// <summary>Typed into the focused field in the next frame; each '\b' erases one character.</summary>
        public static void Type(string text) => typed = (typed ?? "") + text;
        public static void Scroll(float dy) => pendingScroll += dy;

        internal static void OnGUI()
        {
            drawing = new List<DrawnItem>();
            Event ev = Event.current;
            ev.type = EventType.Repaint;
            if (pendingClick.HasValue)
            {
                ev.type = EventType.MouseDown;
                ev.mousePosition = pendingClick.Value;
                ev.shift = pendingShift;
                target = HitLayer(pendingClick.Value);
                focus = null;
                pendingClick = null;
            }
            curWindow = null;
            origin = new Vector2(0f, 0f);
            clip = new Rect(0f, 0f, ScreenSize.x, ScreenSize.y);
            if (Current.ProgramState == ProgramState.Playing && Find.PlaySettings != null)
                Find.PlaySettings.DoPlaySettingsGlobalControls(new WidgetRow(ScreenSize.x - 10f, ScreenSize.y - 10f, UIDirection.LeftThenUp), false);
            foreach (Window w in windows.Windows.ToList())
                if (windows.Windows.Contains(w)) DrawWindow(w);
            curWindow = null;
            ev.type = EventType.Repaint;
            ev.shift = false;
            typed = null;
            pendingScroll = 0f;
            Drawn = drawing;
        }

        private static object HitLayer(Vector2 p)
        {
            for (int i = windows.Windows.Count - 1; i >= 0; i--)
            {
                Window w = windows.Windows[i];
                if (w.windowRect.Contains(p)) return w;
                if (w is FloatMenu) { w.Close(); continue; }
                if (w.absorbInputAroundWindow) return Blocked;
            }
            return RootLayer;
        }

        private static void DrawWindow(Window w)
        {
            curWindow = w;
            fieldCounter = 0;
            origin = new Vector2(w.windowRect.x, w.windowRect.y);
            clip = w.windowRect;
            drawing.Add(new DrawnItem { kind = "window", text = w.GetType().Name, rect = w.windowRect, full = w.windowRect, window = w });
            float m = Window.Margin;
            var inRect = new Rect(0f, 0f, w.windowRect.width - 2 * m, w.windowRect.height - 2 * m - (w.doCloseButton ? 55f : 0f));
            BeginGroup(new Rect(m, m, inRect.width, inRect.height));
            w.DoWindowContents(inRect);
            EndGroup();
            if (w.doCloseButton && Widgets.ButtonText(new Rect(w.windowRect.width / 2f - 60f, w.windowRect.height - m - 40f, 120f, 40f), "Close")) w.Close();
            if (w.doCloseX && Widgets.ButtonText(new Rect(w.windowRect.width - 30f, 4f, 26f, 26f), "X")) w.Close();
        }

        internal static void BeginGroup(Rect r)
        {
            groups.Push((origin, clip));
            Rect s = ToScreen(r);
            clip = Intersect(clip, s);
            origin = new Vector2(s.x, s.y);
        }

        internal static void EndGroup() => (origin, clip) = groups.Pop();

        internal static void BeginScroll(Rect outRect, ref Vector2 scrollPosition, Rect viewRect)
        {
            // A scroll goes to the topmost window's first scroll view drawn, wherever the mouse
            // is; in the game the wheel scrolls the view under the mouse.
            if (pendingScroll != 0f && curWindow != null && curWindow == windows.Windows.LastOrDefault())
            {
                scrollPosition.y = Math.Max(0f, Math.Min(scrollPosition.y + pendingScroll, viewRect.height - outRect.height));
                pendingScroll = 0f;
            }
            groups.Push((origin, clip));
            Rect s = ToScreen(outRect);
            clip = Intersect(clip, s);
            origin = new Vector2(s.x - scrollPosition.x, s.y - scrollPosition.y);
        }

        private static Rect ToScreen(Rect r) => new Rect(r.x + origin.x, r.y + origin.y, r.width, r.height);

        private static Rect Intersect(Rect a, Rect b)
        {
            float x = Math.Max(a.x, b.x), y = Math.Max(a.y, b.y);
            return new Rect(x, y, Math.Max(0f, Math.Min(a.xMax, b.xMax) - x), Math.Max(0f, Math.Min(a.yMax, b.yMax) - y));
        }

        /// <summary>Records a widget; one that is wholly clipped away is not seen and gets null.</summary>
        internal static DrawnItem Record(string kind, Rect local, string text)
        {
            Rect full = ToScreen(local);
            Rect visible = Intersect(full, clip);
            if (visible.width <= 0f || visible.height <= 0f) return null;
            var item = new DrawnItem { kind = kind, text = text ?? "", rect = visible, full = full, window = curWindow };
            drawing.Add(item);
            return item;
        }

        /// <summary>True once, for the first widget of the clicked layer that lies under the click.</summary>
        internal static bool Hit(DrawnItem item)
        {
            Event ev = Event.current;
            if (item == null || ev.type != EventType.MouseDown || target != (curWindow ?? RootLayer)) return false;
            if (!item.rect.Contains(ev.mousePosition)) return false;
            ev.Use();
            return true;
        }

        internal static bool IsOver(Rect local)
        {
            Rect s = Intersect(ToScreen(local), clip);
            return target == (curWindow ?? RootLayer) && s.Contains(Event.current.mousePosition);
        }

        internal static string EditField(DrawnItem item, string text)
        {
            var key = (curWindow, fieldCounter++);
            if (Hit(item)) focus = key;
            if (item != null && focus.HasValue && focus.Value == key)
            {
                item.focused = true;
                if (typed != null)
                {
                    var sb = new StringBuilder(text ?? "");
                    foreach (char c in typed)
                        if (c == '\b') { if (sb.Length > 0) sb.Length--; }
                        else sb.Append(c);
                    text = sb.ToString();
                    typed = null;
                }
            }
            if (item != null) item.text = text ?? "";
            return text;
        }

        /// <summary>A widget's text without rich-text tags.</summary>
        private static string Plain(DrawnItem d) => Regex.Replace(d.text, "<[^>]+>", "");

        /// <summary>The screen as text: each layer with the widgets it drew, numbered for clicking.</summary>
        public static string Print()
        {
            var sb = new StringBuilder();
            sb.AppendLine("== screen ==");
            for (int i = 0; i < Drawn.Count; i++)
            {
                DrawnItem d = Drawn[i];
                string t = Plain(d).Replace("\n", " / ");
                string line = d.kind switch
                {
                    "window" => $"== {t} ==",
                    "label" => $"\"{t}\"",
                    "button" => $"[{t}]",
                    "field" => $"{{{t}}}" + (d.focused ? " (focused)" : ""),
                    "checkbox" => (d.on ? "[x] " : "[ ] ") + t,
                    "slider" => $"<slider {d.value:0.##} in {d.min:0.##}..{d.max:0.##}>",
                    "icon" => $"(icon: {t})",
                    "strip" => $"|strip {t}|",
                    _ => null,
                };
                if (line != null) sb.AppendLine(d.kind == "window" ? line : $"  #{i} {line}");
            }
            return sb.ToString();
        }

        /// <summary>Finds a drawn widget by "#index", else by its text (exact first, then contained), topmost first.</summary>
        public static DrawnItem FindDrawn(string what)
        {
            if (what.StartsWith("#") && int.TryParse(what.Substring(1), out int i) && i >= 0 && i < Drawn.Count) return Drawn[i];
            var shown = Drawn.Where(d => d.kind != "window" && d.kind != "area").Reverse().ToList();
            return shown.FirstOrDefault(d => Plain(d) == what) ?? shown.FirstOrDefault(d => Plain(d).Contains(what));
        }
    }

    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
        internal static float LineHeight => Font == GameFont.Tiny ? 18f : Font == GameFont.Small ? 22f : 30f;
        internal static float CharWidth => Font == GameFont.Tiny ? 6f : Font == GameFont.Small ? 7f : 10f;

        /// <summary>
        /// Uses a fixed width per character and wraps at that count. E.g. 70 characters at width
        /// 140 in Small font (7 each, 20 a line) make 4 lines, or 88 pixels, where the game
        /// measures with the font.
        /// </summary>
        public static float CalcHeight(string text, float width)
        {
            int perLine = Math.Max(1, (int)(width / CharWidth));
            int lines = (text ?? "").Split('\n').Sum(l => Math.Max(1, (l.Length + perLine - 1) / perLine));
            return lines * LineHeight;
        }
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect r, float margin) =>
            new Rect(r.x + margin, r.y + margin, r.width - 2 * margin, r.height - 2 * margin);
    }

    public static class GenTextUI
    {
        /// <summary>
        /// Cuts by character count, not measured width; e.g. width 70 in Small font allows 10
        /// characters, so a longer string keeps 7 and gets "...".
        /// </summary>
        public static string Truncate(this string str, float width, Dictionary<string, string> cache = null)
        {
            int max = (int)(width / Text.CharWidth);
            return str == null || str.Length <= max ? str : str.Substring(0, Math.Max(0, max - 3)) + "...";
        }

        public static string TruncateHeight(this string str, float width, float height, Dictionary<string, string> cache = null)
        {
            if (str == null || Text.CalcHeight(str, width) <= height) return str;
            int max = (int)(height / Text.LineHeight) * (int)(width / Text.CharWidth);
            return str.Substring(0, Math.Max(0, Math.Min(str.Length, max) - 3)) + "...";
        }
    }

    public static class Mouse
    {
        /// <summary>
        /// The mouse moves only by clicks here, so this is true only where the last click fell and
        /// only for the layer it hit.
        /// </summary>
        public static bool IsOver(Rect rect) => UIRoot.IsOver(rect);
    }

    public static class TooltipHandler
    {
        /// <summary>
        /// Empty here: no tooltip is recorded, whereas the game shows it on hover.
        /// </summary>
        public static void TipRegion(Rect rect, string tip) { }
    }

    public static class Widgets
    {
        public static void Label(Rect rect, string label) => UIRoot.Record("label", rect, label);

        /// <summary>
        /// Fires in the mouse-down frame, whereas Unity's button fires on release.
        /// </summary>
        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true) =>
            UIRoot.Hit(UIRoot.Record("button", rect, label));

        public static bool ButtonInvisible(Rect butRect, bool doMouseoverSound = true) =>
            UIRoot.Hit(UIRoot.Record("area", butRect, ""));

        public static string TextField(Rect rect, string text) => UIRoot.EditField(UIRoot.Record("field", rect, text), text);

        public static string TextArea(Rect rect, string text, bool readOnly = false) => UIRoot.EditField(UIRoot.Record("field", rect, text), text);

        public static void Checkbox(float x, float y, ref bool checkOn, float size = 24f, bool disabled = false) =>
            CheckboxLabeled(new Rect(x, y, size, size), "", ref checkOn, disabled);

        public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn, bool disabled = false)
        {
            DrawnItem item = UIRoot.Record("checkbox", rect, label);
            if (!disabled && UIRoot.Hit(item)) checkOn = !checkOn;
            if (item != null) item.on = checkOn;
        }

        public static float HorizontalSlider(Rect rect, float value, float min, float max)
        {
            DrawnItem item = UIRoot.Record("slider", rect, "");
            if (UIRoot.Hit(item))
                value = min + Math.Max(0f, Math.Min(1f, (Event.current.mousePosition.x - item.full.x) / item.full.width)) * (max - min);
            if (item != null) { item.value = value; item.min = min; item.max = max; }
            return value;
        }

        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true) =>
            UIRoot.BeginScroll(outRect, ref scrollPosition, viewRect);

        public static void EndScrollView() => UIRoot.EndGroup();

        /// <summary>Only narrow boxes (status strips) are kept in the record; fills and frames are not.</summary>
        public static void DrawBoxSolid(Rect rect, Color color)
        {
            if (rect.width <= 8f) UIRoot.Record("strip", rect, $"{color.r:0.0},{color.g:0.0},{color.b:0.0}");
        }

        public static void DrawBox(Rect rect, int thickness = 1) { }
        public static void DrawMenuSection(Rect rect) { }
        /// <summary>
        /// Empty here; the game lightens the rect while the mouse is over it.
        /// </summary>
        public static void DrawHighlightIfMouseover(Rect rect) { }
    }

    public class Listing_Standard
    {
        private float curY;
        public float ColumnWidth;

        public void Begin(Rect rect) { curY = 0f; ColumnWidth = rect.width; UIRoot.BeginGroup(rect); }
        public void End() => UIRoot.EndGroup();

        public Rect GetRect(float height)
        {
            var r = new Rect(0f, curY, ColumnWidth, height);
            curY += height;
            return r;
        }

        public void Gap(float gapHeight = 12f) => curY += gapHeight;
        /// <summary>
        /// Same as Gap here; the game also draws a horizontal line in the middle of the gap.
        /// </summary>
        public void GapLine(float gapHeight = 12f) => curY += gapHeight;

        public void Label(string label, float maxHeight = -1f, string tooltip = null)
        {
            // The tooltip argument is ignored here; the game puts it as a tip over the label.
            Widgets.Label(GetRect(Text.CalcHeight(label, ColumnWidth)), label);
            Gap(2f);
        }

        public bool ButtonText(string label, string highlightTag = null)
        {
            bool clicked = Widgets.ButtonText(GetRect(30f), label);
            Gap(2f);
            return clicked;
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            Widgets.CheckboxLabeled(GetRect(Text.CalcHeight(label, ColumnWidth)), label, ref checkOn);
            Gap(2f);
        }

        public float Slider(float val, float min, float max)
        {
            float result = Widgets.HorizontalSlider(GetRect(22f), val, min, max);
            Gap(2f);
            return result;
        }
    }

    public enum UIDirection { RightThenUp, LeftThenUp }

    public class WidgetRow
    {
        private float curX, curY;
        private readonly UIDirection dir;

        public WidgetRow(float x, float y, UIDirection growDirection = UIDirection.RightThenUp) { curX = x; curY = y; dir = growDirection; }

        public bool ButtonIcon(Texture2D tex, string tooltip = null, Color? mouseoverColor = null)
        {
            float x = dir == UIDirection.LeftThenUp ? curX - 24f : curX;
            curX = dir == UIDirection.LeftThenUp ? curX - 28f : curX + 28f;
            return UIRoot.Hit(UIRoot.Record("icon", new Rect(x, curY - 24f, 24f, 24f), tooltip ?? tex?.name));
        }
    }

    public enum WindowLayer { GameUI, Dialog, Super }

    public abstract class Window
    {
        public const float Margin = 18f;
        public Rect windowRect;
        public WindowLayer layer;
        public bool doCloseButton, doCloseX, absorbInputAroundWindow, preventCameraMotion = true;
        public bool draggable, resizeable, closeOnAccept = true, closeOnCancel = true;

        protected Window(WindowLayer? layer = null) { this.layer = layer ?? WindowLayer.Dialog; }

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        public abstract void DoWindowContents(Rect inRect);
        public virtual void PostClose() { }
        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this, doCloseSound);
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();

        public void Add(Window window)
        {
            // Windows of one type pile up here, whereas the game first removes an open window of
            // the same type when the window allows only one, as it does by default. Layer is
            // ignored too, so windows stack purely in adding order.
            Vector2 size = window.InitialSize;
            Vector2 at = window is FloatMenu ? Event.current.mousePosition : new Vector2((UIRoot.ScreenSize.x - size.x) / 2f, (UIRoot.ScreenSize.y - size.y) / 2f);
            window.windowRect = new Rect(at.x, at.y, size.x, size.y);
            Windows.Add(window);
        }

        public bool TryRemove(Window window, bool doCloseSound = true)
        {
            if (!Windows.Remove(window)) return false;
            window.PostClose();
            return true;
        }

        public bool TryRemove(Type windowType, bool doCloseSound = true)
        {
            Window w = Windows.FirstOrDefault(x => x.GetType() == windowType);
            return w != null && TryRemove(w, doCloseSound);
        }

        public bool IsOpen<T>() => Windows.Any(w => w is T);
        public T WindowOfType<T>() where T : Window => Windows.OfType<T>().FirstOrDefault();
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        public FloatMenuOption(string label, Action action) { Label = label; this.action = action; }
    }

    public class FloatMenu : Window
    {
        private readonly List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options) { this.options = options; }
        public override Vector2 InitialSize => new Vector2(240f, options.Count * 30f + 2 * Margin);

        public override void DoWindowContents(Rect inRect)
        {
            for (int i = 0; i < options.Count; i++)
                if (Widgets.ButtonText(new Rect(0f, i * 30f, inRect.width, 28f), options[i].Label))
                {
                    Close();
                    options[i].action?.Invoke();
                }
        }
    }

    public class Dialog_MessageBox : Window
    {
        private readonly string text;
        private readonly Action confirmedAct;

        public Dialog_MessageBox(string text, Action confirmedAct) : base(null)
        {
            this.text = text;
            this.confirmedAct = confirmedAct;
            absorbInputAroundWindow = true;
        }

        public override Vector2 InitialSize => new Vector2(640f, 260f);

        public static Dialog_MessageBox CreateConfirmation(string text, Action confirmedAct, bool destructive = false, string title = null, WindowLayer layer = WindowLayer.Dialog) =>
            new Dialog_MessageBox(text, confirmedAct);

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(new Rect(0f, 0f, inRect.width, inRect.height - 50f), text);
            if (Widgets.ButtonText(new Rect(0f, inRect.height - 40f, 200f, 40f), "Confirm"))
            {
                Close();
                confirmedAct?.Invoke();
            }
            if (Widgets.ButtonText(new Rect(inRect.width - 200f, inRect.height - 40f, 200f, 40f), "Go back")) Close();
        }
    }

    public class Dialog_ModSettings : Window
    {
        private readonly Mod mod;

        public Dialog_ModSettings(Mod mod) : base(null)
        {
            this.mod = mod;
            doCloseButton = true;
            absorbInputAroundWindow = true;
        }

        public override Vector2 InitialSize => new Vector2(900f, 700f);

        public override void DoWindowContents(Rect inRect)
        {
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(0f, 0f, inRect.width, 35f), mod.SettingsCategory());
            Text.Font = GameFont.Small;
            mod.DoSettingsWindowContents(new Rect(0f, 40f, inRect.width, inRect.height - 40f));
        }

        public override void PostClose() => mod.WriteSettings();
    }
}
