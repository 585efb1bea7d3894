/*
 * Builds the memory text for the current speakers from the dialogue ledger. BuildMemoryContext
 * picks limits by speaker count, takes recent raw dialogues involving a speaker as full text, then
 * walks back adding summaries until each speaker has enough entries. The entries are printed in
 * ascending id order with a time label, an optional location and the names. Results are cached per
 * speaker set for the current tick, and the latest one is kept in LastMemoryChain.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Verse;
using RimWorld;

namespace RimTalkMemoryChain
{
    /// <summary>
    /// One chosen record: full text when isDetailed, otherwise its summary, with record kept for
    /// building the header.
    /// </summary>
    internal class MemoryResult
    {
        public int recordId;
        public string text;
        public string timeDisplay;
        public string pawnLabel;
        public bool isDetailed;
        public DialogueRecord record;
    }
    /// <summary>
    /// Limits for one build, taken from the solo, duo or multi settings.
    /// </summary>
    internal class RetrievalParams
    {
        /// <summary>
        /// Entries of either kind each speaker should reach before summaries stop being added.
        /// </summary>
        public int roundsPerPerson;
        /// <summary>
        /// Cap on full-text entries across all speakers.
        /// </summary>
        public int maxDetailed;
        /// <summary>
        /// Number of newest records that Pass 1 examines.
        /// </summary>
        public int detailWindow;
        /// <summary>
        /// Age limit for Pass 2 in ticks; 0 turns it off.
        /// </summary>
        public int timeWindowTicks;
        /// <summary>
        /// Summaries each speaker should get even after the rounds are filled.
        /// </summary>
        public int minSimple;
        /// <summary>
        /// Per-speaker cap on full-text entries.
        /// </summary>
        public int perPersonMaxDetailed;
    }
    [StaticConstructorOnStartup]
    public static class MemoryRetrieval
    {
        public static string LastMemoryChain { get => _lastChain; set => _lastChain = value; }

        /// <summary>
        /// Built text per speaker hash, reused only within the tick it was built in.
        /// </summary>
        private struct CacheEntry { public int tick; public string chain; }
        private static Dictionary<int, CacheEntry> _cache = new Dictionary<int, CacheEntry>();
        private static string _lastChain = "";

        /// <summary>
        /// Drops the texts built in an earlier game, whose pawn ids and ticks a new game can repeat.
        /// </summary>
        public static void ClearCache() => _cache.Clear();

        /// <summary>
        /// Returns an empty string for no speakers, an empty ledger or any exception, which is
        /// logged. A cached chain is reused only in the same tick and only when it is not empty.
        /// </summary>
        public static string BuildMemoryContext(List<Pawn> speakers)
        {
            if (speakers == null || speakers.Count == 0) return "";
            try
            {
                // Without a tick manager the time is 0, so elapsed times clamp to 0 and the age
                // limit never applies.
                int nowTicks = Find.TickManager?.TicksGame ?? 0;
                int spHash = ComputeSpeakerHash(speakers);

                if (_cache.TryGetValue(spHash, out var cached) && cached.tick == nowTicks && !string.IsNullOrEmpty(cached.chain))
                {
                    _lastChain = cached.chain;
                    return cached.chain;
                }

                var ledger = Find.World?.GetComponent<DialogueLedger>();
                if (ledger == null || ledger.AllRecords.Count == 0) return "";
                var all = ledger.AllRecords;
                int count = all.Count;
                var p = ComputeParams(speakers.Count);

                // Null speakers are skipped, and both counters are keyed by speaker ids only, so
                // other pawns in a record are never counted.
                var spIds = new HashSet<int>();
                for (int s = 0; s < speakers.Count; s++)
                    if (speakers[s] != null) spIds.Add(speakers[s].thingIDNumber);

                var takenIds = new HashSet<int>();
                var results = new List<MemoryResult>();
                // personEntryCount counts every entry a speaker is in, full or summary, and
                // personDetailedCount counts the full ones, so their difference is that speaker's
                // summary count.
                var personEntryCount = new Dictionary<int, int>();
                var personDetailedCount = new Dictionary<int, int>();
                foreach (int pid in spIds) { personEntryCount[pid] = 0; personDetailedCount[pid] = 0; }

                // === Pass 1: 逐条检查是否有人名需要详细版 ===
                int detailStart = Math.Max(0, count - p.detailWindow);
                int dCount = 0;

                // Pass 1 walks newest first over the last detailWindow records and takes a record
                // with raw text as full text when any speaker in it is still under
                // perPersonMaxDetailed, stopping once maxDetailed are taken. Each record taken
                // counts toward every speaker in it.
                for (int i = count - 1; i >= detailStart; i--)
                {
                    if (dCount >= p.maxDetailed) break;
                    var rec = all[i];
                    if (!rec.HasRawText) continue;
                    bool needDetail = false;
                    for (int pi = 0; pi < rec.pawnIDs.Count; pi++)
                    {
                        int pid = rec.pawnIDs[pi];
                        if (spIds.Contains(pid) && personDetailedCount[pid] < p.perPersonMaxDetailed)
                        { needDetail = true; break; }
                    }
                    if (needDetail)
                    {
                        results.Add(MakeResult(rec, true));
                        takenIds.Add(rec.id);
                        dCount++;
                        for (int pi = 0; pi < rec.pawnIDs.Count; pi++)
                        {
                            int pid = rec.pawnIDs[pi];
                            if (personEntryCount.ContainsKey(pid))
                            { personEntryCount[pid]++; personDetailedCount[pid]++; }
                        }
                    }
                }

                // === Pass 2：回看摘要，填充每位人物 roundsPerPerson 的摘要配额 ===
                for (int i = count - 1; i >= 0; i--)
                {
                    var rec = all[i];
                    if (takenIds.Contains(rec.id)) continue;
                    // Going from the end, the scan stops at the first record older than the
                    // window; with 24 hours the window is 60000 ticks.
                    if (p.timeWindowTicks > 0 && nowTicks - rec.ticksGame > p.timeWindowTicks) break;

                    if (!string.IsNullOrEmpty(rec.summary))
                    {
                        bool needSimple = false;
                        // 只要有人名配额没满，这条摘要就有机会被收录
                        for (int pi = 0; pi < rec.pawnIDs.Count; pi++)
                        {
                            int pid = rec.pawnIDs[pi];
                            if (spIds.Contains(pid))
                            {
                                int d = personEntryCount[pid];
                                int s = d - personDetailedCount[pid];
                                // Example: with roundsPerPerson 3 and minSimple 1, a speaker in
                                // three full entries has d 3 and s 0, so one summary is still
                                // taken; after it d is 4 and s is 1, and that speaker is done.
                                if (d < p.roundsPerPerson || s < p.minSimple) { needSimple = true; break; }
                            }
                        }
                        if (needSimple)
                        {
                            results.Add(MakeResult(rec, false));
                            // Adding the id to takenIds keeps the same record from being taken
                            // twice.
                            takenIds.Add(rec.id);
                            for (int pi = 0; pi < rec.pawnIDs.Count; pi++)
                            {
                                int pid = rec.pawnIDs[pi];
                                if (personEntryCount.ContainsKey(pid)) personEntryCount[pid]++;
                            }
                            // 提前退出：所有人轮数和最低摘要都已满足
                            bool allReady = true;
                            foreach (int pid in spIds)
                            {
                                int d = personEntryCount[pid];
                                int s = d - personDetailedCount[pid];
                                if (d < p.roundsPerPerson || s < p.minSimple) { allReady = false; break; }
                            }
                            if (allReady) break;
                        }
                    }
                }

                // === 输出：按 recordId 升序排列（conversation 顺序） ===
                results.Sort((a, b) => a.recordId.CompareTo(b.recordId));

                // 格式化输出
                var sb = new StringBuilder();
                foreach (var mr in results)
                {
                    string timeStr = GetRelativeTime(nowTicks, mr.record);
                    string locStr = !string.IsNullOrEmpty(mr.record.location) ? mr.record.location : (string)"RMT_Location_Unknown".Translate();
                    // Location shows only when RecordLocation is on, and an empty location then
                    // prints the unknown label.
                    string locPart = MemoryRetrievalSettings.RecordLocation ? $" | {locStr}" : "";

                    string pawnsStr = mr.record.pawnNames != null
                        ? string.Join("RMT_Dialogue_JoinNames".Translate(), mr.record.pawnNames)
                        : (string)"RMT_Status_UnknownName".Translate();

                    // 记录头部在前，正文在后
                    sb.AppendLine($"{timeStr}{locPart} | {pawnsStr}");
                    sb.AppendLine(mr.text ?? "");
                    sb.AppendLine();
                }

                // Strips the newlines after the last entry so the text ends with that entry's
                // body.
                while (sb.Length > 0 && (sb[sb.Length - 1] == '\n' || sb[sb.Length - 1] == '\r'))
                    sb.Length--;
                string result = sb.ToString();
                _cache[spHash] = new CacheEntry { tick = nowTicks, chain = result };
                _lastChain = result;
                return result;
            }
            catch (Exception ex)
            {
                MemoryChainLog.Error(string.Format("RMT_Log_BuildCrash".Translate(), ex));
                return "";
            }
        }
        /// <summary>
        /// Order-insensitive key for a speaker set: the ids are sorted, then folded with 17 and 31
        /// in unchecked arithmetic. Ids 5 and 3 give 17*31+3 = 530, then 530*31+5 = 16435. A list
        /// holding only nulls gives 0.
        /// </summary>
        private static int ComputeSpeakerHash(List<Pawn> speakers)
        {
            var ids = new List<int>();
            for (int i = 0; i < speakers.Count; i++)
                if (speakers[i] != null) ids.Add(speakers[i].thingIDNumber);
            if (ids.Count == 0) return 0;
            ids.Sort();
            int h = 17;
            for (int i = 0; i < ids.Count; i++) h = h * 31 + ids[i];
            return h;
        }

        /// <summary>
        /// Chooses the solo, duo or multi settings by count, and that count includes null entries.
        /// Hours become ticks at 2500 per in-game hour. Solo has no per-speaker cap, so only
        /// maxDetailed limits it.
        /// </summary>
        private static RetrievalParams ComputeParams(int pawnCount)
        {
            var p = new RetrievalParams();
            if (pawnCount == 1)
            {
                p.roundsPerPerson = MemoryRetrievalSettings.SoloRoundsPerPerson;
                p.maxDetailed = MemoryRetrievalSettings.SoloMaxDetailed;
                p.detailWindow = MemoryRetrievalSettings.SoloDetailWindow;
                p.timeWindowTicks = MemoryRetrievalSettings.SoloTimeWindowHours * GenDate.TicksPerHour;
                p.minSimple = MemoryRetrievalSettings.SoloMinSimple;
                p.perPersonMaxDetailed = int.MaxValue;
            }
            else if (pawnCount == 2)
            {
                p.roundsPerPerson = MemoryRetrievalSettings.DuoRoundsPerPerson;
                p.maxDetailed = MemoryRetrievalSettings.DuoMaxDetailed;
                p.detailWindow = MemoryRetrievalSettings.DuoDetailWindow;
                p.timeWindowTicks = MemoryRetrievalSettings.DuoTimeWindowHours * GenDate.TicksPerHour;
                p.minSimple = MemoryRetrievalSettings.DuoMinSimple;
                p.perPersonMaxDetailed = MemoryRetrievalSettings.DuoPerPersonMaxDetailed;
            }
            else
            {
                p.roundsPerPerson = MemoryRetrievalSettings.MultiRoundsPerPerson;
                p.maxDetailed = MemoryRetrievalSettings.MultiMaxDetailed;
                p.detailWindow = MemoryRetrievalSettings.MultiDetailWindow;
                p.timeWindowTicks = MemoryRetrievalSettings.MultiTimeWindowHours * GenDate.TicksPerHour;
                p.minSimple = MemoryRetrievalSettings.MultiMinSimple;
                p.perPersonMaxDetailed = MemoryRetrievalSettings.MultiPerPersonMaxDetailed;
            }
            return p;
        }

        /// <summary>
        /// Labels first by elapsed ticks: under 5000 is just now, under 15000 recently and under
        /// 35000 half a day ago, and a record from the future counts as 0. Older records use the
        /// difference in day numbers: same day, yesterday, under 7 days, under 12, under 25, then a
        /// full date. Example: recorded at tick 100000 with now at 160000, elapsed is 60000 and the
        /// days are 1 and 2, so the label is yesterday.
        /// </summary>
        private static string GetRelativeTime(int nowTicks, DialogueRecord rec)
        {
            if (rec == null) return "";
            int elapsedTicks = nowTicks - rec.ticksGame;
            if (elapsedTicks < 0) elapsedTicks = 0;

            if (elapsedTicks < 5000) return "RMT_Time_JustNow".Translate();
            if (elapsedTicks < 15000) return "RMT_Time_Recently".Translate();
            if (elapsedTicks < 35000) return "RMT_Time_HalfDayAgo".Translate();

            int nowDay = GenDate.DaysPassedAt(nowTicks);
            int recDay = GenDate.DaysPassedAt(rec.ticksGame);
            int daysDiff = nowDay - recDay;

            if (daysDiff == 0) return string.Format("RMT_Time_Today".Translate(), rec.TimePeriod);
            if (daysDiff == 1) return string.Format("RMT_Time_Yesterday".Translate(), rec.TimePeriod);
            if (daysDiff < 7) return string.Format("RMT_Time_DaysAgo".Translate(), daysDiff, rec.TimePeriod);
            if (daysDiff < 12) return string.Format("RMT_Time_AboutAWeekAgo".Translate(), rec.TimePeriod);
            if (daysDiff < 25) return string.Format("RMT_Time_AboutWeeksAgo".Translate(), rec.TimePeriod);

            // 稍早之前
            return string.Format("RMT_Time_DateDisplay".Translate(),
                rec.year, QuadrumName(rec.quadrum), rec.dayOfQuadrum, rec.TimePeriod, rec.hourOfDay);
        }

        /// <summary>
        /// The quadrum's enum name prefixed with RMT_ is used as the translation key.
        /// </summary>
        private static string QuadrumName(Quadrum q) => ("RMT_" + q.ToString()).Translate();

        /// <summary>
        /// Full entries carry the raw text and summary entries the summary; the header is built
        /// later from record.
        /// </summary>
        private static MemoryResult MakeResult(DialogueRecord rec, bool detailed)
        {
            return new MemoryResult
            {
                recordId = rec.id,
                text = detailed ? rec.rawText : rec.summary,
                isDetailed = detailed,
                record = rec
            };
        }
    }
}
