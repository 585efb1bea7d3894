/*
 * These GUI tests drive the game through UIRoot clicks and typing, then read back what was drawn
 * from UIRoot.Drawn, where each item carries a kind, a text, a rect and its window. They cover
 * listing, filtering, selecting and deleting in the memory window, the toggle button, the record
 * detail dialog, and the settings page. The settings page is checked across a restart by running a
 * second host process on the same data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RimTalkMemoryChain;
using Verse;
using Xunit;

public class GuiTests : HostTest
{
    public GuiTests(HostFixture f) : base(f) { }

    private static DrawnItem[] Drawn(string kind) => UIRoot.Drawn.Where(d => d.kind == kind).ToArray();
    private static string[] Texts(string kind) => Drawn(kind).Select(d => d.text).ToArray();
    /// <summary>
    /// Keeps only items drawn by the topmost window, which is the last one on the WindowStack.
    /// </summary>
    private static DrawnItem[] Top(string kind) => Drawn(kind).Where(d => d.window == Find.WindowStack.Windows.Last()).ToArray();

    private static void Click(DrawnItem item, bool shift = false)
    {
        // Clicks the centre of the item and runs two frames, so the result is drawn before the
        // next read.
        UIRoot.Click(item.rect.center, shift);
        Session.Frames(2);
    }

    private static void Type(DrawnItem field, string text)
    {
        Click(field);
        // The field is focused by the click first. A '\b' in the text erases one character.
        UIRoot.Type(text);
        Session.Frames(2);
    }

    /// <summary>
    /// Produces three records: Alice and Bob in the Kitchen, the visitor Carl outdoors with Alice,
    /// and Bob talking alone.
    /// </summary>
    private void ThreeRecords() => Run("pawn Alice Kitchen", "pawn Bob Kitchen", "pawn Carl - visitor",
        "talk Alice Bob", "reply Alice: Hi there.", "reply Bob: Hello.", "talk Carl Alice", "reply Carl: I am passing through.", "talk Bob", "reply Bob: Alone again.");

    [Fact]
    public void MemoryWindowListsFiltersSelectsAndDeletes()
    {
        ThreeRecords();
        Run("press");
        // The cards are listed newest first, labelled by the pawns who spoke.
        Assert.Equal(new[] { "Bob", "Carl", "Alice, Bob" }, Texts("label").Where(t => t is "Bob" or "Carl" or "Alice, Bob"));
        Assert.Contains("📍 Outdoors", Texts("label"));
        Assert.Contains("Records: 3 | Unsummarized: 3 | Fallback: 0", Texts("label"));
        // Each unsummarized card draws a strip in this colour, giving one per record.
        Assert.Equal(3, Texts("strip").Count(t => t == "0.8,0.7,0.2"));

        // Only Carl's record contains "passing".
        Type(Drawn("field")[0], "passing");
        Assert.Equal(new[] { "Waiting for a summary..." }, Texts("label").Where(t => t.StartsWith("Waiting")));
        Assert.Contains("Carl", Texts("label"));

        // Seven backspaces clear "passing", and then the filter "h" matches all three cards.
        Type(Drawn("field")[0], new string('\b', 7) + "h");
        Assert.Equal(3, Texts("label").Count(t => t.StartsWith("Waiting")));
        Run("click All pawns");
        // The pawn menu lists only colonists, so the visitor Carl is missing.
        Assert.Equal(new[] { "Everyone", "Alice", "Bob" }, Drawn("button").Where(d => d.window is FloatMenu).Select(d => d.text));
        Run("click Bob");
        Assert.Equal(new[] { "Bob", "Alice, Bob" }, Texts("label").Where(t => t is "Bob" or "Carl" or "Alice, Bob"));
        // The field now reads "hello", which matches only the record with Bob's "Hello.".
        Type(Drawn("field")[0], "ello");
        Assert.Equal(new[] { "Alice, Bob" }, Texts("label").Where(t => t is "Bob" or "Carl" or "Alice, Bob"));

        Type(Drawn("field")[0], new string('\b', 5));
        // After non-colonists are included, reopening the menu through the button showing the
        // current filter "Bob" lists Carl as well.
        Run("click Include non-colonists");
        Click(Drawn("button").First(b => b.text == "Bob"));
        Assert.Equal(new[] { "Everyone", "Alice", "Bob", "Carl" }, Top("button").Select(d => d.text));
        Run("click Everyone");

        DrawnItem[] cards = Drawn("label").Where(d => d.text.StartsWith("Waiting")).ToArray();
        Click(cards[0]);
        // A shift-click adds a single card, not the range between the two, which is why the button
        // reads "Delete (2)".
        Click(cards[2], shift: true);
        Run("click Delete (2)");
        Assert.True(Find.WindowStack.IsOpen<Dialog_MessageBox>());
        Run("click Confirm");
        // The newest card (id 3) and the oldest (id 1) are gone, leaving only id 2.
        Assert.Equal(new[] { 2 }, Ledger.AllRecords.Select(r => r.id));
        Assert.Contains("Records: 1 | Unsummarized: 1 | Fallback: 0", Texts("label"));

        Run("click Settings");
        Assert.True(Find.WindowStack.IsOpen<Dialog_ModSettings>());
    }

    [Fact]
    public void ToggleButtonOpensAndClosesTheWindowAlsoAfterClosingByX()
    {
        Run("press");
        Assert.True(Find.WindowStack.IsOpen<Window_MemoryChain>());
        Run("press");
        Assert.False(Find.WindowStack.IsOpen<Window_MemoryChain>());
        // Closing the window by its X does not stop the next press from opening it again.
        Run("press", "click X");
        Assert.False(Find.WindowStack.IsOpen<Window_MemoryChain>());
        Run("press");
        Assert.True(Find.WindowStack.IsOpen<Window_MemoryChain>());
    }

    [Fact]
    public void DetailDialogSavesDiscardsAndResummarizes()
    {
        using var server = new ChatServerProcess(false);
        // Gives the summarizer an endpoint, which Re-summarize needs later.
        RimTalkMemoryChain.ModSettings.ApiProfiles.Add(new ApiProfile("test", server.Url, "", "m"));
        Run("pawn Alice Kitchen", "pawn Bob Kitchen", "talk Alice Bob", "reply Alice: Hi there.", "press", "click Details");
        // Only Alice replied, so she is the only participant.
        Assert.Contains("Participants: Alice | Location: Kitchen", Texts("label"));
        // The first field is the summary, empty for now, and the second is the raw text.
        Assert.Equal(new[] { "", "Alice: Hi there." }, Top("field").Select(d => d.text));

        Type(Top("field")[0], "They greeted.");
        Type(Top("field")[1], " Bye.");
        // Discard throws away both edits, so the record is unchanged.
        Run("click Discard");
        Assert.False(Find.WindowStack.IsOpen<Dialog_ViewDetail>());
        DialogueRecord rec = Ledger.GetById(1);
        Assert.Equal((null, "Alice: Hi there."), (rec.summary, rec.rawText));

        Run("click Details");
        Type(Top("field")[0], "They greeted.");
        Run("click Save all");
        // Only the summary was edited this time, so the raw text keeps its old value.
        Assert.Equal(("They greeted.", "Alice: Hi there."), (rec.summary, rec.rawText));
        Assert.Equal("Changes saved.", Messages.Live.Last());
        Assert.Contains("They greeted.", Texts("label"));

        Run("click Details", "click Re-summarize");
        Assert.Equal("Re-summarize requested.", Messages.Live.Last());
        // The new summary comes from the chat server's reply and may take several frames to
        // arrive.
        Assert.True(FramesUntil(() => rec.summary.StartsWith("Alice talked"), 15), "no new summary");
    }

    private static string Restart(string data)
    {
        // Starts another host process on the same data folder and feeds it commands through
        // standard input.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        info.ArgumentList.Add(data);
        using Process p = Process.Start(info);
        // Opens settings, prints the screen, scrolls, prints it again and quits. Closing the input
        // ends the command stream.
        p.StandardInput.WriteLine("settings\nscreen\nscroll 600\nscreen\nquit");
        p.StandardInput.Close();
        // Output is read to the end before waiting, so a full output pipe cannot block the child.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    [Fact]
    public void SettingsPageEditsProfilesAndIsReadBackAfterRestart()
    {
        bool debug = RimTalkMemoryChain.ModSettings.ShowDebugLogs;
        int solo = MemoryRetrievalSettings.SoloRoundsPerPerson, multi = MemoryRetrievalSettings.MultiMinSimple;
        try
        {
            // Five extra profiles make the page long enough to need scrolling. The last label at
            // the bottom is a slider at its value of 2.
            for (int i = 0; i < 5; i++) RimTalkMemoryChain.ModSettings.ApiProfiles.Add(new ApiProfile("p" + i, "", "", ""));
            Run("settings", "scroll 5000");
            Assert.Equal("Summaries per person at least: 2", Texts("label").Last());
            Run("scroll -5000", "close");
            RimTalkMemoryChain.ModSettings.ApiProfiles.Clear();
            // Summarize older dialogues is clicked twice, first switching it off, which shows the
            // notice, and then back on.
            Run("settings", "click Show debug logs", "click Summarize older dialogues");
            Assert.Contains(Texts("label"), t => t.StartsWith("Summarizing is off"));
            Run("click Summarize older dialogues", "click Add Player2", "click Add custom API");
            Assert.Contains("Player2 needs no API key.", Texts("label"));
            DrawnItem[] fields = Drawn("field");
            // The Player2 profile shows only a name and a URL. The custom profile shows a name, a
            // URL and two more empty fields.
            Assert.Equal(new[] { "Player2", "http://127.0.0.1:4315/v1/chat/completions", "Custom API", "", "", "" }, fields.Select(f => f.text));
            // Ten backspaces erase "Custom API".
            Type(fields[2], new string('\b', 10) + "My server");
            Type(fields[3], "http://127.0.0.1:9/v1/chat/completions");
            Type(fields[4], "k1");
            Type(fields[5], "m1");
            // Toggles the only checkbox without a label. After the restart, My server shows [x]
            // and Player2 shows [ ].
            Click(Drawn("checkbox").First(c => c.text == ""));
            // ↑ moves the custom profile above Player2.
            Run("click ↑", "scroll 500");
            // The slider is addressed by its index in the drawn list, because its label carries
            // the current value.
            Run("slider #" + UIRoot.Drawn.FindIndex(d => d.text.StartsWith("Memories per person")) + " 7", "scroll 2000", "slider Summaries per person at least 4");
            Assert.Equal(new[] { "My server", "Player2" }, RimTalkMemoryChain.ModSettings.ApiProfiles.Select(p => p.name));
            Assert.Equal((7, 4), (MemoryRetrievalSettings.SoloRoundsPerPerson, MemoryRetrievalSettings.MultiMinSimple));
            Run("click Close");

            string screen = Restart(Host.Data);
            Assert.Contains("[ ] Show debug logs", screen);
            Assert.Contains("[x] Summarize older dialogues", screen);
            Assert.Matches(@"\[x\] \s+#\d+ \{My server\}[\s\S]*\{k1\}[\s\S]*\{m1\}[\s\S]*\[ \] \s+#\d+ \{Player2\}", screen);
            Assert.Contains("\"Memories per person: 7\"", screen);

            // ↓ moves the first profile back below Player2.
            Run("settings", "scroll -3000", "click ↓");
            Assert.Equal(new[] { "Player2", "My server" }, RimTalkMemoryChain.ModSettings.ApiProfiles.Select(p => p.name));
            Run("click Delete", "click Delete", "click Close");
            Assert.Empty(RimTalkMemoryChain.ModSettings.ApiProfiles);
            screen = Restart(Host.Data);
            // The restarted screen still shows a Player2 entry, but My server is gone.
            Assert.Matches(@"\[ \] \s+#\d+ \{Player2\}", screen);
            Assert.DoesNotContain("My server", screen);
            // Loading an empty settings block reads MultiDetailWindow back as 15.
            Scribe.Run(LoadSaveMode.LoadingVars, new XElement("SettingsBlock"), MemoryRetrievalSettings.ExposeData);
            Assert.Equal(15, MemoryRetrievalSettings.MultiDetailWindow);
        }
        finally
        {
            // Restores the static settings that this test changed.
            RimTalkMemoryChain.ModSettings.ShowDebugLogs = debug;
            (MemoryRetrievalSettings.SoloRoundsPerPerson, MemoryRetrievalSettings.MultiMinSimple) = (solo, multi);
        }
    }
}
