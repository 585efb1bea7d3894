/*
 * The calendar part of TalkCaptureHooks: the game date of the current tick, in the order that
 * DialogueLedger.AddRecord takes it after the tick.
 */
using Verse;
using RimWorld;

namespace RimTalkMemoryChain
{
    public static partial class TalkCaptureHooks
    {
        /// <summary>
        /// Derives year, quadrum, day of quadrum and hour of day from the current absolute tick, the
        /// same way the short DialogueRecord constructor does.
        /// </summary>
        private static void GetCurrentDate(out int year, out Quadrum quadrum, out int dayOfQuadrum, out int hourOfDay)
        {
            int ticks = Find.TickManager.TicksAbs;
            year = GenDate.Year(ticks, 0);
            quadrum = GenDate.Quadrum(ticks, 0);
            dayOfQuadrum = GenDate.DayOfQuadrum(ticks, 0);
            hourOfDay = (ticks % GenDate.TicksPerDay) * GenDate.HoursPerDay / GenDate.TicksPerDay;
        }
    }
}
