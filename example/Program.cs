/*
 * The start: does the host's part and no more. It loads the RimTalk stand-in and the mod from
 * their folders, starts a new game (in an optional starting quadrum) or loads the one saved in the
 * data folder, and then reads host commands from standard input, one a line (see Session.Help).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RimTalk;
using RimWorld;
using UnityEngine;
using Verse;

public class Session
{
    public const string Help = "commands: pawn NAME [ROOM|-] [visitor] | player TEXT | talk A B [C..] | reply NAME: TEXT | hours N | wait SECONDS | press | "
        + "click TARGET | shiftclick TARGET | clickat X Y | type TEXT | scroll DY | slider TARGET VALUE | screen | settings | close | save | quit   (TARGET: drawn text or #index)";
    public readonly string Root, Data, SavePath;
    private string playerLine;

    /// <summary>
    /// Climbs from the executable's folder toward the filesystem root until a folder holds
    /// About/About.xml; GetDirectoryName gives null past the root, which ends the loop and throws.
    /// </summary>
    public static string FindRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (dir != null && !File.Exists(Path.Combine(dir, "About", "About.xml"))) dir = Path.GetDirectoryName(dir);
        return dir ?? throw new DirectoryNotFoundException("mod folder with About/About.xml not found");
    }

    /// <summary>Loads the mods (once a process, as the game does) and starts or loads the game.</summary>
    public Session(string data, Quadrum startingQuadrum = Quadrum.Aprimay)
    {
        Root = FindRoot();
        Data = Path.GetFullPath(data);
        SavePath = Path.Combine(Data, "Saves", "world.xml");
        // Set ahead of LoadMods, since mod constructors such as RimTalkMod's already ask for their
        // settings.
        LoadedModManager.ConfigFolder = Path.Combine(Data, "Config");
        if (LoadedModManager.RunningMods.Count == 0)
            LoadedModManager.LoadMods(Path.Combine(Root, "stubs", "RimTalk"), Root);
        // An existing save wins, so the starting quadrum only matters for a new game.
        if (File.Exists(SavePath)) Game.LoadGame(SavePath); else Game.InitNewGame(startingQuadrum);
        // Two frames, as after each command, so the game has ticked and UIRoot.Drawn holds a
        // finished drawing before the first command.
        Frames(2);
    }

    public static void Frames(int n) { for (int i = 0; i < n; i++) Verse.Root.Frame(); }

    /// <summary>
    /// Exact match on the short label; with two pawns of one name the first spawned wins, and an
    /// unknown name throws ArgumentException, which Main reports.
    /// </summary>
    private static Pawn Named(string name) =>
        Find.CurrentMap.mapPawns.AllPawnsSpawned.FirstOrDefault(p => p.LabelShort == name) ?? throw new ArgumentException("no pawn named " + name);

    private static void ClickOn(string target, bool shift)
    {
        DrawnItem item = UIRoot.FindDrawn(target) ?? throw new ArgumentException("nothing drawn matches " + target);
        UIRoot.Click(item.rect.center, shift);
    }

    /// <summary>Runs one command and returns what it prints.</summary>
    public string Execute(string line)
    {
        // Words are split on single spaces with empties dropped, while rest keeps everything after
        // the command word with its inner spacing, e.g. "type a  b" gives rest "a  b".
        string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return "";
        string rest = line.Trim().Substring(w[0].Length).Trim();
        string output = "";
        switch (w[0])
        {
            case "pawn":
                // The third word is the room, with "-" or nothing meaning outdoors; a fourth word
                // "visitor" selects the Visitors faction; a missing name throws
                // IndexOutOfRangeException, reported as an error.
                Pawn p = Find.CurrentMap.SpawnPawn(w[1], w.Length > 2 && w[2] != "-" ? w[2] : null, w.Length > 3 && w[3] == "visitor" ? Faction.Visitors : Faction.OfPlayer);
                output = $"{p.LabelShort} (#{p.thingIDNumber})";
                break;
            case "player": playerLine = rest; break;
            case "talk":
                // The first name is the initiator, the second the recipient (null for a lone
                // pawn), and all of them take part; with no names pawns[0] throws
                // ArgumentOutOfRangeException, an ArgumentException that Main reports.
                List<Pawn> pawns = w.Skip(1).Select(Named).ToList();
                var log = TalkService.StartTalk(pawns[0], pawns.Count > 1 ? pawns[1] : null, pawns, playerLine);
                playerLine = null;
                output = "--- prompt ---\n" + log.TalkRequest.RawPrompt + "\n--------------";
                break;
            case "reply": TalkService.Reply(rest); break;
            // E.g. "hours 1.5" gives 1.5 × 2500 = 3750 ticks, which PassTime spends in two frames:
            // 2499 + 1, then 1249 + 1.
            case "hours": Verse.Root.PassTime((int)(float.Parse(rest) * GenDate.TicksPerHour)); break;
            case "wait":
                var until = DateTime.Now.AddSeconds(double.Parse(rest));
                while (DateTime.Now < until) { Verse.Root.Frame(); Thread.Sleep(16); }
                break;
            case "press":
                DrawnItem icon = UIRoot.Drawn.FirstOrDefault(d => d.kind == "icon" && d.text == "RMT_UI_ToggleTooltip".Translate())
                    ?? throw new ArgumentException("no memory button in the play-settings row");
                UIRoot.Click(icon.rect.center);
                break;
            case "click": ClickOn(rest, false); break;
            case "shiftclick": ClickOn(rest, true); break;
            case "clickat": UIRoot.Click(new Vector2(float.Parse(w[1]), float.Parse(w[2]))); break;
            case "type": UIRoot.Type(rest.Replace("\\b", "\b")); break;
            case "scroll": UIRoot.Scroll(float.Parse(rest)); break;
            case "slider":
                // The value is the last word and the target everything before it; input without a
                // space makes Substring throw ArgumentOutOfRangeException.
                int split = rest.LastIndexOf(' ');
                float value = float.Parse(rest.Substring(split + 1));
                DrawnItem at = UIRoot.FindDrawn(rest.Substring(0, split)) ?? throw new ArgumentException("nothing drawn matches " + rest.Substring(0, split));
                DrawnItem slider = at.kind == "slider" ? at : UIRoot.Drawn.Skip(UIRoot.Drawn.IndexOf(at)).FirstOrDefault(d => d.kind == "slider")
                    ?? throw new ArgumentException("no slider after " + at.text);
                // The fraction runs along the slider's full, unclipped width, as HorizontalSlider
                // measures it; e.g. min 0, max 10, value 4 gives (4 + 0.01) / 10 = 0.401, which
                // the slider maps back to 4.01.
                float frac = Math.Clamp((value - slider.min + 0.01f) / (slider.max - slider.min), 0f, 1f);
                UIRoot.Click(new Vector2(slider.full.x + frac * slider.full.width, slider.rect.center.y));
                break;
            // One frame only, so the printout shows the current state, and the two closing frames
            // are skipped.
            case "screen": Frames(1); return UIRoot.Print();
            case "settings": Find.WindowStack.Add(new Dialog_ModSettings(LoadedModManager.ModHandles.First(m => m.Content.RootDir == Root))); break;
            case "close": Find.WindowStack.Windows.LastOrDefault()?.Close(); break;
            case "save": Current.Game.SaveGame(SavePath); output = "saved to " + SavePath; break;
            default: return Help;
        }
        // The first frame handles the queued input, and the second draws what it changed, such as
        // a window opened by a click.
        Frames(2);
        return output;
    }

    public static void Main(string[] args)
    {
        var session = new Session(args.Length > 0 ? args[0] : "data", args.Length > 1 ? Enum.Parse<Quadrum>(args[1]) : Quadrum.Aprimay);
        Console.WriteLine(Help);
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            try
            {
                string output = session.Execute(line);
                if (output.Length > 0) Console.WriteLine(output);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
            {
                Console.WriteLine("error: " + e.Message);
            }
        }
    }
}
