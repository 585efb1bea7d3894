/*
 * These tests check that loading the mod and starting a game create the ledger, link it to the
 * toggle patch, start the summarizer and draw its icon. They also check that a saved ledger loads
 * back with its records, summaries and numbering.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using RimTalkMemoryChain;
using RimWorld;
using Verse;
using Xunit;

public class HostTests : HostTest
{
    public HostTests(HostFixture f) : base(f) { }

    [Fact]
    public void LoadingTheModAndStartingAGameWiresTheLedgerTogglePatchAndSummarizer()
    {
        Assert.NotNull(Ledger);
        Assert.Same(Ledger, MemoryChainTogglePatch.TargetLedger);
        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(PlaySettings), "DoPlaySettingsGlobalControls"));
        Assert.Contains(patches.Postfixes, p => p.owner == "RimTalk.MemoryChain.Toggle");
        // Reads the summarizer's private static _running flag through reflection.
        Assert.True((bool)AccessTools.Field(typeof(MemorySummarizer), "_running").GetValue(null));
        Assert.Equal("Memory chain", UIRoot.Drawn.Single(d => d.kind == "icon").text);
    }

    [Fact]
    public void SavedLedgerLoadsBackWithItsRecordsAndGoesOnNumbering()
    {
        Run("pawn Alice Kitchen", "pawn Bob -");
        for (int i = 1; i <= 3; i++) Run("talk Alice Bob", $"reply Alice: line {i}", $"reply Bob: answer {i}");
        Ledger.SetSummary(2, "They talked twice.");
        Ledger.DeleteRecord(3);
        // The ledger saved here has ids 1 and 2, with a summary on 2.
        Run("save");
        Game.LoadGame(Host.SavePath);
        // Deletes the save file so that the next test does not find it.
        File.Delete(Host.SavePath);

        Assert.Equal(new[] { 1, 2 }, Ledger.AllRecords.Select(r => r.id));
        DialogueRecord two = Ledger.GetById(2);
        Assert.Equal("Alice: line 2\nBob: answer 2", two.rawText);
        Assert.Equal("They talked twice.", two.summary);
        Assert.Equal(new[] { "Alice", "Bob" }, two.pawnNames);
        Assert.Equal("Kitchen", two.location);
        Assert.Same(Ledger, MemoryChainTogglePatch.TargetLedger);
        Run("talk Alice Bob", "reply Alice: after loading");
        // The deleted id 3 is not reused, so numbering goes on at 4.
        Assert.Equal(4, Ledger.AllRecords.Last().id);
        Assert.Equal(Find.CurrentMap.mapPawns.AllPawnsSpawned.First().thingIDNumber, Ledger.AllRecords.Last().pawnIDs[0]);
    }
}
