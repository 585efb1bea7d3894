/*
 * Registers the mod: the constructor publishes itself as Instance, loads the saved ModSettings,
 * and waits for the startup long events to finish before it logs the load message and calls
 * MemoryChainTogglePatch.Register. Drawing the settings window is handed to the static ModSettings
 * method.
 */
using Verse;
using UnityEngine;

namespace RimTalkMemoryChain
{
    public class MemoryChainMod : Mod
    {
        public ModSettings settings;
        public static MemoryChainMod Instance { get; private set; }

        public MemoryChainMod(ModContentPack content) : base(content)
        {
            Instance = this;
            settings = GetSettings<ModSettings>();
            LongEventHandler.ExecuteWhenFinished(() =>
            {
                MemoryChainLog.Debug(Translator.Translate("RMT_Debug_SettingsLoaded"));
                MemoryChainTogglePatch.Register();
            });
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            ModSettings.DoSettingsWindowContents(inRect);
        }

        public override string SettingsCategory() => Translator.Translate("RMT_Settings_Category");
    }
}
