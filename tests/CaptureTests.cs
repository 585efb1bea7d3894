/*
 * These tests check that dialogue captured through TalkService becomes DialogueRecord entries in
 * the world's DialogueLedger, and that MemoryRetrieval turns those records into the memory text
 * shown in prompts. Each test starts from the new game that the HostTest constructor sets up.
 * Pawns come from host commands or from Find.CurrentMap, and talks are driven either through Run
 * or by calling TalkService directly. MemoryRetrievalSettings is static, so any test that changes
 * it restores the old values in a finally block.
 */
using System.Collections.Generic;
using System.Linq;
using RimTalk;
using RimTalk.Prompt;
using RimTalkMemoryChain;
using RimWorld;
using Verse;
using Xunit;

public class CaptureTests : HostTest
{
    public CaptureTests(HostFixture f) : base(f) { }

    /// <summary>
    /// Looks up a spawned pawn by its short label. First throws when no pawn has that label, so a
    /// name must be spawned before it is used here.
    /// </summary>
    private static Pawn P(string name) => Find.CurrentMap.mapPawns.AllPawnsSpawned.First(p => p.LabelShort == name);

    [Fact]
    public void TalkWithPlayerLineAndRepliesBecomesOneRecord()
    {
        // Replaces the game that the base constructor started with one that begins in Septober,
        // which the date assertion below depends on.
        Game.InitNewGame(Quadrum.Septober);
        Run("pawn Alice Kitchen", "pawn Bob Bedroom");
        // Passes only the difference, so TicksGame lands on exactly 150000 no matter how many
        // ticks the setup frames already ran.
        Verse.Root.PassTime(150000 - Find.TickManager.TicksGame);
        // The player's prompt becomes a "Player:" line ahead of the pawns' replies, and the player
        // is counted first among the speakers.
        TalkService.StartTalk(P("Alice"), P("Bob"), new List<Pawn> { P("Alice"), P("Bob") }, "How is the harvest?");
        TalkService.Reply("Alice: The corn is almost ripe.");
        TalkService.Reply("Bob: We need more hands.");

        DialogueRecord rec = Ledger.AllRecords.Single();
        Assert.Equal("Player: How is the harvest?\nAlice: The corn is almost ripe.\nBob: We need more hands.", rec.rawText);
        Assert.Equal(new[] { "Player", "Alice", "Bob" }, rec.pawnNames);
        // The player's id comes from RimTalk's cache, because the player is not one of the spawned
        // pawns.
        Assert.Equal(new[] { RimTalk.Data.Cache.GetPlayer().thingIDNumber, P("Alice").thingIDNumber, P("Bob").thingIDNumber }, rec.pawnIDs);
        // The location is the room of the initiator, Alice, not that of Bob in the Bedroom.
        Assert.Equal("Kitchen", rec.location);
        // The date is the game's start (Septober 1) plus the ticks passed: 2.5 days.
        Assert.Equal((150000, 5500, Quadrum.Septober, 3, 12), (rec.ticksGame, rec.year, rec.quadrum, rec.dayOfQuadrum, rec.hourOfDay));

        // The empty reply adds nothing, and the next reply still joins the open talk. rec is the
        // same live object, so its rawText has grown without a new record.
        Run("reply Alice: ", "reply Bob: Let us ask the visitors.");
        Assert.Single(Ledger.AllRecords);
        Assert.EndsWith("\nBob: Let us ask the visitors.", rec.rawText);
        // With no date arguments, AddRecord stamps the current game date. No time has passed since
        // the talk, so the values match it.
        DialogueRecord plain = Ledger.AddRecord(new List<int>(), new List<string>(), "Bob: Noted.");
        Assert.Equal((5500, Quadrum.Septober, 3, 12), (plain.year, plain.quadrum, plain.dayOfQuadrum, plain.hourOfDay));
    }

    [Fact]
    public void LocationIsTheInitiatorsRoomAtRequestTime()
    {
        // "-" spawns Carl with no room, which is recorded as "Outdoors" when Carl starts a talk.
        Run("pawn Alice Kitchen", "pawn Carl -");
        Run("talk Carl Alice", "reply Carl: Nice weather.");
        // A talk with a null initiator and recipient is recorded with the location "World map".
        TalkService.StartTalk(null, null, new List<Pawn> { P("Alice") });
        TalkService.Reply("Alice: Anyone there?");
        Run("talk Alice Carl", "reply Carl: Smells good.");
        Assert.Equal(new[] { "Outdoors", "World map", "Kitchen" }, Ledger.AllRecords.Select(r => r.location));
        // A reply with an empty text from a name that is not in the talk does not create a fourth
        // record.
        Run("reply Nobody: ");
        Assert.Equal(3, Ledger.AllRecords.Count);
    }

    [Fact]
    public void RecordsBeyondFiftyLoseTheirOldestRawText()
    {
        Run("pawn Alice -", "pawn Bob -");
        // Each loop starts a new talk, so this produces 52 separate records.
        for (int i = 0; i < 52; i++) { TalkService.StartTalk(P("Alice"), P("Bob"), new List<Pawn> { P("Alice"), P("Bob") }); TalkService.Reply($"Bob: line {i}"); }
        Assert.Equal(52, Ledger.AllRecords.Count);
        // Only 50 records keep their raw text, so the two oldest (52 − 50) lose it and the third
        // keeps it.
        Assert.Equal(new[] { false, false, true }, Ledger.AllRecords.Take(3).Select(r => r.HasRawText));
        Assert.Equal(50, Ledger.AllRecords.Count(r => r.HasRawText));
    }

    [Fact]
    public void PromptCarriesTheSpeakersMemoryChain()
    {
        // The fixture's config file saves a memory_chain entry, yet RimTalk's variable store does
        // not hold that key here.
        Assert.False(PromptManager.Instance.VariableStore.Variables.ContainsKey("memory_chain"));
        Run("pawn Alice Kitchen", "pawn Bob Kitchen", "pawn Carl -");
        // No talk has been captured yet, so the memory section between the two markers is empty.
        string first = Run("talk Alice Bob");
        Assert.Contains("What they remember:\n\nContinue", first);
        Run("reply Alice: Did you feed the chickens?", "reply Bob: Twice.");
        int tick = Find.TickManager.TicksGame;
        string second = Run("talk Bob Alice");
        // The header names the time label, the location and the speakers, and the record's raw
        // lines follow it.
        Assert.Contains("What they remember:\nJust now | Kitchen | Alice, Bob\nAlice: Did you feed the chickens?\nBob: Twice.\nContinue", second);
        Assert.DoesNotContain("STALE", second);
        // Carl took part in no talk, so his memory chain is empty.
        Assert.Contains("What they remember:\n\nContinue", Run("talk Carl"));
        MemoryRetrievalSettings.RecordLocation = false;
        // With RecordLocation off, the location field drops out of the header. An hour later the
        // label still reads "Just now".
        try { Assert.Contains("Just now | Alice, Bob\n", Run("hours 1", "talk Alice")); }
        finally { MemoryRetrievalSettings.RecordLocation = true; }
        // Another game with the same pawn ids at the same tick remembers nothing of the earlier one.
        Game.InitNewGame();
        Run("pawn Alice Kitchen", "pawn Bob Kitchen");
        // Brings the tick back to the value of the earlier game, so only the game itself differs
        // from before.
        Verse.Root.PassTime(tick - Find.TickManager.TicksGame);
        Assert.Contains("What they remember:\n\nContinue", Run("talk Bob Alice"));
    }
}

/// <summary>The retrieval rules that the memory text rests on.</summary>
public class RetrievalTests : HostTest
{
    public RetrievalTests(HostFixture f) : base(f) { }

    /// <summary>
    /// Spawns player-faction pawns with no room.
    /// </summary>
    private static List<Pawn> Spawn(params string[] names) => names.Select(n => Find.CurrentMap.SpawnPawn(n, null, Faction.OfPlayer)).ToList();

    private static DialogueRecord Add(List<Pawn> pawns, int ticks, string raw, string summary)
    {
        // Writes a record with an explicit tick and a date computed at longitude 0. The hour is
        // ticks % 60000 * 24 / 60000, so 40000 ticks into a day gives hour 16.
        DialogueRecord r = Ledger.AddRecord(pawns.Select(p => p.thingIDNumber).ToList(), pawns.Select(p => p.LabelShort).ToList(), raw, ticks,
            GenDate.Year(ticks, 0), GenDate.Quadrum(ticks, 0), GenDate.DayOfQuadrum(ticks, 0), ticks % 60000 * 24 / 60000);
        // A null summary leaves the record unsummarized.
        if (summary != null) Ledger.SetSummary(r.id, summary);
        return r;
    }

    [Fact]
    public void SoloDuoAndMultiLimitsAreChosenBySpeakerCount()
    {
        var pawns = Spawn("Ann", "Ben", "Cid");
        // Saves the four limits so that the finally block can restore them.
        int[] old = { MemoryRetrievalSettings.SoloMaxDetailed, MemoryRetrievalSettings.DuoMaxDetailed, MemoryRetrievalSettings.MultiMaxDetailed, MemoryRetrievalSettings.MultiPerPersonMaxDetailed };
        (MemoryRetrievalSettings.SoloMaxDetailed, MemoryRetrievalSettings.DuoMaxDetailed, MemoryRetrievalSettings.MultiMaxDetailed, MemoryRetrievalSettings.MultiPerPersonMaxDetailed) = (1, 2, 4, 3);
        try
        {
            // Five records at tick 0 that all share every pawn, with raw text and no summary.
            for (int i = 0; i < 5; i++) Add(pawns, 0, $"Ann: full {i}", null);
            // Full(n) counts the detailed lines in the memory text built for the first n pawns.
            int Full(int n) => MemoryRetrieval.BuildMemoryContext(pawns.Take(n).ToList()).Split('\n').Count(l => l.StartsWith("Ann: full"));
            // Multi is capped by its per-person limit (3) before its total (4).
            Assert.Equal(new[] { 1, 2, 3 }, new[] { Full(1), Full(2), Full(3) });
        }
        finally { (MemoryRetrievalSettings.SoloMaxDetailed, MemoryRetrievalSettings.DuoMaxDetailed, MemoryRetrievalSettings.MultiMaxDetailed, MemoryRetrievalSettings.MultiPerPersonMaxDetailed) = (old[0], old[1], old[2], old[3]); }
    }

    [Fact]
    public void SummaryPassStopsAtTheAgeWindow()
    {
        var pawns = Spawn("Ann");
        // The records are at hour 0 and hour 10, and then 30 hours pass (2500 ticks per hour).
        // That makes them 30 and 20 hours old against a 24-hour window.
        Add(pawns, 0, null, "old summary");
        Add(pawns, 10 * 2500, null, "recent summary");
        Verse.Root.PassTime(30 * 2500);
        int old = MemoryRetrievalSettings.SoloTimeWindowHours;
        MemoryRetrievalSettings.SoloTimeWindowHours = 24;
        try
        {
            string chain = MemoryRetrieval.BuildMemoryContext(pawns);
            Assert.Contains("recent summary", chain);
            Assert.DoesNotContain("old summary", chain);
            // A window of 0 puts no age limit on summaries, so the 30-hour-old summary comes back.
            MemoryRetrievalSettings.SoloTimeWindowHours = 0;
            Verse.Root.Frame();
            Assert.Contains("old summary", MemoryRetrieval.BuildMemoryContext(pawns));
        }
        finally { MemoryRetrievalSettings.SoloTimeWindowHours = old; }
    }

    [Fact]
    public void RelativeTimeLabelsChangeAtTheirBoundaries()
    {
        var pawns = Spawn("Ann");
        // Day 40 plus 40000 ticks, which is hour 16 of that day.
        int now = 40 * 60000 + 40000;
        // Each age sits on or next to a label boundary, for example 4999 and 5000.
        int[] ages = { 4999, 5000, 15000, 35000, 60000, 2 * 60000, 7 * 60000, 12 * 60000, 25 * 60000 };
        // Oldest first, so the ledger stays in time order.
        foreach (int age in ages.Reverse()) Add(pawns, now - age, null, "age " + age);
        Verse.Root.PassTime(now - Find.TickManager.TicksGame);
        (int rounds, int window) = (MemoryRetrievalSettings.SoloRoundsPerPerson, MemoryRetrievalSettings.SoloTimeWindowHours);
        (MemoryRetrievalSettings.SoloRoundsPerPerson, MemoryRetrievalSettings.SoloTimeWindowHours) = (20, 0);
        try
        {
            string[] lines = MemoryRetrieval.BuildMemoryContext(pawns).Split('\n');
            // Each summary line is preceded by its header, and the first field of the header is
            // the time label.
            string Header(int age) => lines[System.Array.IndexOf(lines, "age " + age) - 1].Split(" | ")[0];
            Assert.Equal("Just now", Header(4999));
            Assert.Equal("A few hours ago", Header(5000));
            Assert.Equal("Half a day ago", Header(15000));
            // 35000 ticks before hour 16 is tick 5000 of the same day, which is hour 2, labelled
            // dawn.
            Assert.Equal("Today, dawn", Header(35000));
            Assert.Equal("Yesterday, afternoon", Header(60000));
            Assert.Equal("2 days ago, afternoon", Header(2 * 60000));
            Assert.Equal("About a week ago, afternoon", Header(7 * 60000));
            Assert.Equal("A few weeks ago, afternoon", Header(12 * 60000));
            // At 25 days the label becomes an absolute date with the hour. The same time of day
            // (16h) shows up again.
            Assert.Equal("1 Jugust, 5500, afternoon (16h)", Header(25 * 60000));
        }
        finally { (MemoryRetrievalSettings.SoloRoundsPerPerson, MemoryRetrievalSettings.SoloTimeWindowHours) = (rounds, window); }
    }
}
