/*
 * Keeps retrieval limits for three conversation sizes (one-to-one, one-to-many and many-to-many)
 * in static fields, saves them under keys starting with "mr", and draws them as groups of sliders.
 * ModSettings.ExposeData calls the save method inside its own pass, and the settings page calls
 * the draw method with its shared change flag. Each group is drawn by a DrawSection overload,
 * which writes a header and then one IntSetter slider per value; only the one-to-one group lacks a
 * per-person limit, so that row is left out of its section.
 */
using Verse;

namespace RimTalkMemoryChain
{
    public static class MemoryRetrievalSettings
    {
        // 三档所有可调参数的默认值
        // 一对一
        public static int SoloRoundsPerPerson = 4;
        /// <summary>
        /// These initial values hold until settings are loaded; after that, any key missing from
        /// the save takes the default passed in ExposeData instead.
        /// </summary>
        public static int SoloMaxDetailed = 2;
        public static int SoloDetailWindow = 10;
        public static int SoloTimeWindowHours = 24; // 小时
        public static int SoloMinSimple = 1;

        // 一对多
        public static int DuoRoundsPerPerson = 4;
        public static int DuoMaxDetailed = 3;       // 总上限
        public static int DuoPerPersonMaxDetailed = 2;  // 每人详情上限
        public static int DuoDetailWindow = 10;
        public static int DuoTimeWindowHours = 24;
        public static int DuoMinSimple = 1;

        // 多对多：同上结构
        public static int MultiRoundsPerPerson = 4;
        public static int MultiMaxDetailed = 4;
        public static int MultiPerPersonMaxDetailed = 2;
        public static int MultiDetailWindow = 15;
        public static int MultiTimeWindowHours = 24;
        public static int MultiMinSimple = 2;

        /// <summary>
        /// 记录对话发生地点到微型档案。
        /// </summary>
        public static bool RecordLocation = true;

        /// <summary>
        /// Each Look call pairs a field with its save key and with the value used when that key is
        /// absent; renaming a key drops the saved value for that setting.
        /// </summary>
        public static void ExposeData()
        {
            Scribe_Values.Look(ref RecordLocation, "mrRecordLoc", true);

            Scribe_Values.Look(ref SoloRoundsPerPerson, "mrSoloRounds", 4);
            Scribe_Values.Look(ref SoloMaxDetailed, "mrSoloDetail", 2);
            Scribe_Values.Look(ref SoloDetailWindow, "mrSoloWin", 10);
            Scribe_Values.Look(ref SoloTimeWindowHours, "mrSoloTime", 24);
            Scribe_Values.Look(ref SoloMinSimple, "mrSoloMinS", 1);

            Scribe_Values.Look(ref DuoRoundsPerPerson, "mrDuoRounds", 4);
            Scribe_Values.Look(ref DuoMaxDetailed, "mrDuoDetail", 3);
            Scribe_Values.Look(ref DuoPerPersonMaxDetailed, "mrDuoPerDetail", 2);
            Scribe_Values.Look(ref DuoDetailWindow, "mrDuoWin", 10);
            Scribe_Values.Look(ref DuoTimeWindowHours, "mrDuoTime", 24);
            Scribe_Values.Look(ref DuoMinSimple, "mrDuoMinS", 1);

            Scribe_Values.Look(ref MultiRoundsPerPerson, "mrMultiRounds", 4);
            Scribe_Values.Look(ref MultiMaxDetailed, "mrMultiDetail", 4);
            Scribe_Values.Look(ref MultiPerPersonMaxDetailed, "mrMultiPerDetail", 2);
            Scribe_Values.Look(ref MultiDetailWindow, "mrMultiWin", 15);
            Scribe_Values.Look(ref MultiTimeWindowHours, "mrMultiTime", 24);
            Scribe_Values.Look(ref MultiMinSimple, "mrMultiMinS", 2);
        }

        /// <summary>
        /// Draws the three groups in a fixed order; every slider writes straight into its static
        /// field through ref, so a change takes effect before anything is saved.
        /// </summary>
        public static void DoSettingsWindowContents(Listing_Standard listing, ref bool changed)
        {
            listing.Gap(10f);

            // 一对一
            DrawSection(listing,
                Translator.Translate("RMT_Setting_SoloHeader"),
                ref SoloRoundsPerPerson, ref SoloMaxDetailed,
                ref SoloDetailWindow, ref SoloTimeWindowHours, ref SoloMinSimple,
                ref changed);

            // 一对多
            DrawSection(listing,
                Translator.Translate("RMT_Setting_DuoHeader"),
                ref DuoRoundsPerPerson, ref DuoMaxDetailed,
                ref DuoDetailWindow, ref DuoTimeWindowHours, ref DuoMinSimple,
                ref changed,
                ref DuoPerPersonMaxDetailed);

            // 多对多
            DrawSection(listing,
                Translator.Translate("RMT_Setting_MultiHeader"),
                ref MultiRoundsPerPerson, ref MultiMaxDetailed,
                ref MultiDetailWindow, ref MultiTimeWindowHours, ref MultiMinSimple,
                ref changed,
                ref MultiPerPersonMaxDetailed);
        }

        /// <summary>
        /// Overload used by the one-to-one group: its call passes no per-person argument, so
        /// perPersonMax is 0 and the per-person row is skipped. The Duo and Multi calls pass that
        /// argument by ref, so they bind to the overload below.
        /// </summary>
        private static void DrawSection(Listing_Standard listing, string header,
            ref int rounds, ref int maxDetail, ref int win, ref int time, ref int minSimple,
            ref bool changed, int perPersonMax = 0)
        {
            listing.Label($"<color=orange>{header}</color>");
            // Slider ranges are: rounds 1–15, max detailed 0–10, detail window 1–50, time window
            // 0–168 hours and minimum simple 0–5.
            listing.IntSetter(Translator.Translate("RMT_Setting_RoundsPerPerson"), ref rounds, ref changed, 1, 15);
            listing.IntSetter(Translator.Translate("RMT_Setting_MaxDetailed"), ref maxDetail, ref changed, 0, 10);
            if (perPersonMax > 0)
                listing.IntSetter(Translator.Translate("RMT_Setting_PerPersonMaxDetailed"), ref perPersonMax, ref changed, 1, 5);
            listing.IntSetter(Translator.Translate("RMT_Setting_DetailWindow"), ref win, ref changed, 1, 50);
            listing.IntSetter(Translator.Translate("RMT_Setting_TimeWindow"), ref time, ref changed, 0, 168);
            listing.IntSetter(Translator.Translate("RMT_Setting_MinSimple"), ref minSimple, ref changed, 0, 5);
            listing.Gap(15f);
        }

        /// <summary>
        /// Same layout, but the per-person row (range 1–5) is always shown and writes back to the
        /// caller's field through ref.
        /// </summary>
        private static void DrawSection(Listing_Standard listing, string header,
            ref int rounds, ref int maxDetail, ref int win, ref int time, ref int minSimple,
            ref bool changed, ref int perPersonMax)
        {
            listing.Label($"<color=orange>{header}</color>");
            listing.IntSetter(Translator.Translate("RMT_Setting_RoundsPerPerson"), ref rounds, ref changed, 1, 15);
            listing.IntSetter(Translator.Translate("RMT_Setting_MaxDetailed"), ref maxDetail, ref changed, 0, 10);
            listing.IntSetter(Translator.Translate("RMT_Setting_PerPersonMaxDetailed"), ref perPersonMax, ref changed, 1, 5);
            listing.IntSetter(Translator.Translate("RMT_Setting_DetailWindow"), ref win, ref changed, 1, 50);
            listing.IntSetter(Translator.Translate("RMT_Setting_TimeWindow"), ref time, ref changed, 0, 168);
            listing.IntSetter(Translator.Translate("RMT_Setting_MinSimple"), ref minSimple, ref changed, 0, 5);
            listing.Gap(15f);
        }
    }

    public static class ListingExtensions
    {
        /// <summary>
        /// Shows the label with the current value, then a slider from min to max. The slider's
        /// float is cast to int, which truncates toward zero, so 3.8 becomes 3. The value and the
        /// changed flag are written only when the whole number differs, so an untouched slider
        /// leaves changed as it was.
        /// </summary>
        public static void IntSetter(this Listing_Standard listing, string label, ref int val, ref bool changed, int min, int max)
        {
            listing.Label($"{label}: {val}");
            int newVal = (int)listing.Slider(val, min, max);
            if (newVal != val)
            {
                val = newVal;
                changed = true;
            }
        }
    }
}
