/*
 * These tests exercise MemorySummarizer against a chat server run by ChatServerProcess. They cover
 * summaries of older records made in the background, manual requests and their messages, the
 * Player2 port rule, retries ending in a fallback, and dropping a retry that belongs to an earlier
 * game. Parsing of API replies is checked directly through reflection on ParseApiResponse. Each
 * test sets a single ApiProfile and waits with FramesUntil, because summaries arrive over several
 * frames.
 */
using System;
using System.Linq;
using HarmonyLib;
using RimTalkMemoryChain;
using Verse;
using Xunit;

public class SummarizerTests : HostTest
{
    public SummarizerTests(HostFixture f) : base(f) { }

    private static void UseProfile(string url, string key = "", string model = "") =>
        RimTalkMemoryChain.ModSettings.ApiProfiles.Add(new ApiProfile("test", url, key, model));

    private void ThreeTalks()
    {
        Run("pawn Alice Kitchen", "pawn Bob Kitchen");
        // The first record has two lines, and the first of them is long.
        Run("talk Alice Bob", "reply Alice: The wall in the north is cracked and needs repair.", "reply Bob: I will fix it tomorrow.");
        Run("talk Alice Bob", "reply Alice: Raiders were seen.");
        // The scan runs at most once every five seconds; the third talk starts it.
        FramesUntil(() => false, 5.2);
        Run("talk Bob Alice", "reply Bob: Then we build turrets.");
    }

    [Fact]
    public void OlderCapturedRecordsGetSummariesThatTheNextPromptUses()
    {
        using var server = new ChatServerProcess(false);
        UseProfile(server.Url, "", "small-model");
        ThreeTalks();
        DialogueRecord first = Ledger.GetById(1);
        Assert.True(FramesUntil(() => first.HasSummary, 20), "no summary arrived");
        Assert.Equal("Alice and Bob talked: Alice said \"The wall in the north...\"; Bob said \"I will fix it tomorrow.\".", first.summary);
        Assert.False(first.summaryIsFallback);
        // Only the oldest record is summarized. The second one stays as raw text.
        Assert.False(Ledger.GetById(2).HasSummary);
        Run("talk Alice Bob", "reply Alice: Four.");
        // The next prompt shows the summary under the record's header in place of its raw lines.
        Assert.Contains("| Kitchen | Alice, Bob\n" + first.summary, Run("talk Alice Bob"));
        Assert.Single(server.Requests());
    }

    [Fact]
    public void ManualRequestGoesFirstAndIsRefusedWithoutSummaryOrText()
    {
        using var server = new ChatServerProcess(false, "secret");
        UseProfile(server.Url, "secret", "big-model");
        // Two records: Bob's question is record 1, and his reply when alone is record 2.
        Run("pawn Alice Kitchen", "pawn Bob Kitchen", "talk Alice Bob", "reply Bob: Where is the medicine?", "talk Bob", "reply Bob: Found it.");
        // A request made before the worker picks up the last one replaces it and frees its record.
        MemorySummarizer.RequestManualSummarize(1);
        MemorySummarizer.RequestManualSummarize(2);
        MemorySummarizer.RequestManualSummarize(1);
        Assert.Equal("Re-summarize requested.", Messages.Live.Last());
        Assert.True(FramesUntil(() => Ledger.GetById(1).HasSummary, 15), "no summary arrived");
        Assert.Equal("Summary updated.", Messages.Live.Last());
        // Three requests sent exactly one call to the server, with the profile's model and its
        // key.
        Assert.Equal("request model=\"big-model\" key=sent status=200 reply=Bob talked: Bob said \"Where is the medicine?\".", server.Requests().Single());

        Ledger.GetById(1).rawText = null;
        MemorySummarizer.RequestManualSummarize(1);
        // With no raw text, the request is refused with a message.
        Assert.Equal("This record has no raw text to summarize.", Messages.Live.Last());
        RimTalkMemoryChain.ModSettings.EnableSummary = false;
        MemorySummarizer.RequestManualSummarize(1);
        Assert.Equal("Summarizing is switched off in the mod settings.", Messages.Live.Last());
    }

    [Fact]
    public void Player2ProfileSendsNoKeyAndAnEmptyModel()
    {
        // This port contains 4315, so the profile is handled as Player2.
        using var server = new ChatServerProcess(true);
        UseProfile(server.Url, "unused-key", "unused-model");
        Run("pawn Alice -", "talk Alice", "reply Alice: Hello.");
        MemorySummarizer.RequestManualSummarize(1);
        Assert.True(FramesUntil(() => Ledger.GetById(1).HasSummary, 15), "no summary arrived");
        // The model and key from the profile are not sent.
        Assert.StartsWith("request model=\"\" key=none status=200", server.Requests().Single());
    }

    [Fact]
    public void FailingServerGivesTheFallbackAfterRetriesWithBackoff()
    {
        // The server fails its first 99 requests, so every attempt here fails.
        using var server = new ChatServerProcess(false, "--fail", "99");
        UseProfile(server.Url);
        string longLine = "Alice: " + new string('a', 70);
        Run("pawn Alice -", "talk Alice", "reply " + longLine + "\nsecond");
        MemorySummarizer.RequestManualSummarize(1);
        DialogueRecord rec = Ledger.GetById(1);
        Assert.True(FramesUntil(() => rec.HasSummary, 45), "no fallback arrived");
        Assert.True(rec.summaryIsFallback);
        // The fallback is the first 60 characters of the raw text plus an ellipsis.
        Assert.Equal(rec.rawText.Substring(0, 60) + "…", rec.summary);
        Assert.Equal("Record #1 could not be summarized; an excerpt is used instead.", Messages.Live.Last());
        // Three attempts in total were made before the fallback was used.
        Assert.Equal(3, server.RequestTimes.Count);
        // An error status holds back the queued retry for ten seconds.
        Assert.True(server.RequestTimes[1] - server.RequestTimes[0] > TimeSpan.FromSeconds(9));
    }

    [Fact]
    public void RetryFromAnEarlierGameIsDroppedWhenAnotherGameStarts()
    {
        // Only the first request fails.
        using var server = new ChatServerProcess(false, "--fail", "1");
        UseProfile(server.Url);
        Run("pawn Alice -", "talk Alice", "reply Alice: The old world.");
        MemorySummarizer.RequestManualSummarize(1);
        Assert.True(FramesUntil(() => server.Requests().Length == 1, 10), "no request arrived");
        // The failed job waits 3 s before it is queued again; a new game starts meanwhile.
        FramesUntil(() => false, 1);
        Game.InitNewGame();
        Run("pawn Bob -", "talk Bob", "reply Bob: The new world.");
        // Five seconds covers the 3-second retry delay. Record 1 now belongs to the new game and
        // stays without a summary.
        FramesUntil(() => false, 5);
        Assert.False(Ledger.GetById(1).HasSummary);
        Assert.Single(server.Requests());
    }

    [Fact]
    public void ApiRepliesAreCutToTheirLengthLimits()
    {
        var parse = AccessTools.Method(typeof(MemorySummarizer), "ParseApiResponse");
        // Wraps the content in a chat-completions JSON reply and passes a raw text of the given
        // length.
        string Parse(string content, int rawLength) =>
            (string)parse.Invoke(null, new object[] { "{\"choices\":[{\"message\":{\"content\":\"" + content + "\"}}]}", new string('r', rawLength) });
        Assert.Equal("short", Parse("short", 200));
        // For raw length 200, a 190-character reply is cut to 100 characters plus "...", while for
        // raw length 130 a 120-character reply is kept whole.
        Assert.Equal(new string('c', 100) + "...", Parse(new string('c', 190), 200));
        Assert.Equal(new string('c', 120), Parse(new string('c', 120), 130));
        // For raw length 100, 251 characters are cut to 180 plus "...", while 250 characters are
        // kept. An empty reply gives null.
        Assert.Equal(new string('c', 180) + "...", Parse(new string('c', 251), 100));
        Assert.Equal(new string('c', 250), Parse(new string('c', 250), 100));
        Assert.Null(Parse("", 10));
    }
}
