/*
 * Wraps the game's Log so the mod's messages go through one place; the debug flag is read on every
 * Debug call, so switching ShowDebugLogs on the settings page takes effect at once without a
 * restart.
 */
using Verse;

namespace RimTalkMemoryChain
{
    /// <summary>
    /// RMT 专用日志接口。
    /// ShowDebugLogs 为 true 时 Debug 输出为普通日志，
    /// 为 false 时 Debug 完全静默。
    /// Info/Warning/Error 始终输出。
    /// </summary>
    public static class MemoryChainLog
    {
        public static void Debug(string msg)
        {
            if (ModSettings.ShowDebugLogs)
                Log.Message(msg);
        }

        public static void Info(string msg)
        {
            Log.Message(msg);
        }

        public static void Warning(string msg)
        {
            Log.Warning(msg);
        }

        public static void Error(string msg)
        {
            Log.Error(msg);
        }
    }
}
