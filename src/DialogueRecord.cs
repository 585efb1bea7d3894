/*
 * Models one captured conversation: who took part, as parallel lists of IDs and names; the raw
 * text; an AI summary or fallback; the location; and the time, both as a game tick and as year,
 * quadrum, day and hour. The short constructor derives the calendar fields from the tick, while
 * the long one takes them from the caller. Display properties turn the stored hour and quadrum
 * into localized period and date strings, and ExposeData saves every field, with defaults for
 * missing keys.
 */
using System.Collections.Generic;
using Verse;
using RimWorld;

namespace RimTalkMemoryChain
{
    public class DialogueRecord : IExposable
    {
        // ---- 持久化字段 ----
        public int id;
        /// <summary>
        /// Both constructors swap a null participant list for an empty one, so these lists are
        /// non-null after construction.
        /// </summary>
        public List<int> pawnIDs = new List<int>();
        public List<string> pawnNames = new List<string>();
        public string rawText;           // 原始对白
        public string summary;           // 回忆摘要（AI 生成）
        public bool summaryIsFallback;   // 是否为降级截断

        // ---- 多维时间戳 ----
        public int ticksGame;
        public int year;
        public Quadrum quadrum;
        public int dayOfQuadrum;  // 季内天 (1~15)
        public int hourOfDay;     // 小时 (0~23)

        public string location;

        // ---- 便捷判定 ----
        public bool HasRawText => !string.IsNullOrEmpty(rawText);
        public bool HasSummary => !string.IsNullOrEmpty(summary);
        public bool HasValidSummary => HasSummary && !summaryIsFallback;

        /// <summary>
        /// 季节显示名，按翻译键 "RMT_" + 季节名取本地化文本.
        /// </summary>
        private static string QuadrumName(Quadrum q) =>
            Translator.Translate("RMT_" + q);

        /// <summary>
        /// 自动计算的时段标签 —— 黎明 / 早晨 / 上午 / 中午 / 午后 / 黄昏 / 夜晚.
        /// </summary>
        public string TimePeriod
        {
            get
            {
                int h = hourOfDay;
                // Hours map to periods by inclusive ranges: 0–5, 6–8, 9–11, 12–13, 14–17 and
                // 18–20; anything else, including 21–23, falls through to night. For example, hour
                // 13 gives the noon key and hour 22 the night key.
                if (h >= 0 && h <= 5) return Translator.Translate("RMT_Time_Dawn");
                if (h >= 6 && h <= 8) return Translator.Translate("RMT_Time_Morning");
                if (h >= 9 && h <= 11) return Translator.Translate("RMT_Time_Forenoon");
                if (h >= 12 && h <= 13) return Translator.Translate("RMT_Time_Noon");
                if (h >= 14 && h <= 17) return Translator.Translate("RMT_Time_Afternoon");
                if (h >= 18 && h <= 20) return Translator.Translate("RMT_Time_Dusk");
                return Translator.Translate("RMT_Time_Night");
            }
        }


        /// <summary>
        /// 完整时间展示（供 ToString、面板列表等调用）.
        /// </summary>
        public string TimeDisplay => string.Format(Translator.Translate("RMT_Time_DateDisplay"), year, QuadrumName(quadrum), dayOfQuadrum, TimePeriod, hourOfDay);

        /// <summary>
        /// 12 时制小时转换：0→0, 1~12→原样, 13~23→减12.
        /// </summary>
        private static int Hour12(int h24) => h24 == 0 ? 0 : (h24 <= 12 ? h24 : h24 - 12);

        /// <summary>
        /// 12 小时制时间显示.
        /// </summary>
        public string TimeDisplay12H => string.Format(Translator.Translate("RMT_Time_DateDisplay12H"), year, QuadrumName(quadrum), dayOfQuadrum, TimePeriod, Hour12(hourOfDay));

        /// <summary>
        /// Needed by the save loader, which creates an empty record and then fills it through
        /// ExposeData.
        /// </summary>
        public DialogueRecord() { }

        public DialogueRecord(int id, List<int> pawnIDs, List<string> pawnNames,
            string rawText, int ticksGame)
        {
            this.id = id;
            this.pawnIDs = pawnIDs ?? new List<int>();
            this.pawnNames = pawnNames ?? new List<string>();
            this.rawText = rawText;
            this.summary = null;
            this.ticksGame = ticksGame;
            // Year, quadrum and day of quadrum all come from GenDate for this same tick, which
            // GenDate takes as an absolute tick: the game's start tick is added.
            int absTicks = ticksGame + (Find.TickManager?.gameStartAbsTick ?? 0);
            this.year = GenDate.Year(absTicks, 0);
            this.quadrum = GenDate.Quadrum(absTicks, 0);
            this.dayOfQuadrum = GenDate.DayOfQuadrum(absTicks, 0);
            // One game day is 60000 ticks, so the position within the day is scaled to 0–23. For
            // ticks 150000: 150000 % 60000 = 30000, and 30000 * 24 / 60000 = 12. Multiplying
            // before dividing keeps the fraction, and 59999 * 24 still fits in an int.
            this.hourOfDay = (absTicks % GenDate.TicksPerDay) * GenDate.HoursPerDay / GenDate.TicksPerDay;
        }

        /// <summary>
        /// The calendar fields are stored as given and are not checked against ticksGame.
        /// </summary>
        public DialogueRecord(int id, List<int> pawnIDs, List<string> pawnNames,
            string rawText, int ticksGame, int year, Quadrum quadrum, int dayOfQuadrum, int hourOfDay)
        {
            this.id = id;
            this.pawnIDs = pawnIDs ?? new List<int>();
            this.pawnNames = pawnNames ?? new List<string>();
            this.rawText = rawText;
            this.summary = null;
            this.ticksGame = ticksGame;
            this.year = year;
            this.quadrum = quadrum;
            this.dayOfQuadrum = dayOfQuadrum;
            this.hourOfDay = hourOfDay;
        }

        public void ExposeData()
        {
            // A key missing from a save loads the default given here, such as dayOfQuadrum 1 and
            // quadrum Aprimay; rawText, summary and location come back null.
            Scribe_Values.Look(ref id, "id");
            Scribe_Collections.Look(ref pawnIDs, "pawnIDs", LookMode.Value);
            Scribe_Collections.Look(ref pawnNames, "pawnNames", LookMode.Value);
            Scribe_Values.Look(ref rawText, "rawText");
            Scribe_Values.Look(ref summary, "summary");
            Scribe_Values.Look(ref summaryIsFallback, "summaryIsFallback", false);
            Scribe_Values.Look(ref location, "location");
            Scribe_Values.Look(ref ticksGame, "ticksGame", 0);
            Scribe_Values.Look(ref year, "year", 0);
            Scribe_Values.Look(ref quadrum, "quadrum", Quadrum.Aprimay);
            Scribe_Values.Look(ref dayOfQuadrum, "dayOfQuadrum", 1);
            Scribe_Values.Look(ref hourOfDay, "hourOfDay", 0);
        }

        public override string ToString()
        {
            // Uses the localized unknown-name text when there are no names; the status shows the
            // raw text length, or the trimmed label once the ledger has cleared rawText.
            string names = (pawnNames != null && pawnNames.Count > 0)
                ? string.Join(Translator.Translate("RMT_Dialogue_JoinNames"), pawnNames) : Translator.Translate("RMT_Status_UnknownName");
            string status = HasRawText ? string.Format(Translator.Translate("RMT_Status_Chars"), rawText.Length) : Translator.Translate("RMT_Status_Trimmed");
            return string.Format(Translator.Translate("RMT_Record_ToString"), id, TimeDisplay, names, status);
        }
    }
}
