/*
 * Holds the mod's global options in static fields, saves and loads them in one ExposeData pass,
 * and draws the settings page. ApiProfile stores one AI service entry. ModSettings keeps the
 * ordered profile list plus the summary, batching and debug switches, and folds
 * MemoryRetrievalSettings into the same save pass and the same scrolling page. Because every
 * option is static, the game's settings instance and all other code share the same values, so
 * edits in the UI take effect at once, before anything is written out.
 */
using System.Collections.Generic;
using Verse;
using UnityEngine;

namespace RimTalkMemoryChain
{
    /// <summary>
    /// 多 API 档案：Player2 或自定义 AI 服务
    /// </summary>
    public class ApiProfile : IExposable
    {
        /// <summary>
        /// This default only holds until loading; ExposeData replaces it with null if the saved
        /// entry has no name key.
        /// </summary>
        public string name = "自定义 API";
        public string url = "";
        public string key = "";
        public string model = "";
        public bool isEnabled = true;

        // 判断是否是 Player2 本地接口
        public bool IsPlayer2 => !string.IsNullOrEmpty(url) && url.Contains("4315");

        public ApiProfile() { }
        /// <summary>
        /// Used by the settings page to build the preset and custom entries; enabled defaults to
        /// true, but the first-run seed passes false.
        /// </summary>
        public ApiProfile(string name, string url, string key, string model, bool enabled = true)
        {
            this.name = name;
            this.url = url;
            this.key = key;
            this.model = model;
            this.isEnabled = enabled;
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref name, "name");
            Scribe_Values.Look(ref url, "url");
            Scribe_Values.Look(ref key, "key");
            Scribe_Values.Look(ref model, "model");
            Scribe_Values.Look(ref isEnabled, "isEnabled", true);
        }
    }

    public class ModSettings : Verse.ModSettings
    {
        public static bool ShowDebugLogs = true;

        /// <summary>
        /// Profiles are drawn in list order, and the up and down buttons on each card swap
        /// neighbours in this list.
        /// </summary>
        public static List<ApiProfile> ApiProfiles = new List<ApiProfile>();
        public static bool EnableBatchSummary = false;
        /// <summary>
        /// Edited only through the slider shown while EnableBatchSummary is on, which limits it to
        /// 2–10.
        /// </summary>
        public static int BatchSize = 5;

        // 回忆链总开关
        public static bool EnableSummary = true;

        // 请求压缩开关
        public static bool SimplifyAIPrompt = true;

        // 滚动条位置记录
        private static Vector2 _scrollPos;
        /// <summary>
        /// Set by IntSetter whenever a slider moves during the current draw.
        /// </summary>
        private static bool _anyChanged = false;

        // The game creates the settings without loading them when no settings file exists yet, so
        // the first run is seeded here as well.
        public ModSettings() { EnsureInitialProfiles(); }

        // ---- 持久化 ----
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref ShowDebugLogs, "showDebugLogs", true);
            // Deep mode saves each ApiProfile through its own ExposeData; a missing list can load
            // as null, which the check below repairs.
            Scribe_Collections.Look(ref ApiProfiles, "apiProfiles", LookMode.Deep);
            Scribe_Values.Look(ref EnableBatchSummary, "mcBatch", false);
            Scribe_Values.Look(ref BatchSize, "mcBatchSize", 5);
            Scribe_Values.Look(ref EnableSummary, "mcEnableSummary", true);
            Scribe_Values.Look(ref SimplifyAIPrompt, "SimplifyAIPrompt", true);

            // Retrieval values are written into the same settings node, so their keys must stay
            // distinct from the ones above.
            MemoryRetrievalSettings.ExposeData();

            // 自动初始化逻辑
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                // PostLoadInit runs after every value has been read, so the list can be repaired
                // and seeded once its saved contents are known.
                if (ApiProfiles == null)
                    ApiProfiles = new List<ApiProfile>();

                EnsureInitialProfiles();
            }
        }

        private static void EnsureInitialProfiles()
        {
            // Only an empty list is seeded, so if a user deletes every profile, the disabled
            // preset returns on the next load.
            if (ApiProfiles.Count == 0)
            {
                // 创建默认 Player2 档案（默认不启用）
                ApiProfiles.Add(new ApiProfile("Player2", "http://127.0.0.1:4315/v1/chat/completions", "", "", enabled: false));
            }
        }

        // ---- 设置界面 ----
        public static void DoSettingsWindowContents(Rect inRect)
        {
            // Reset at the start of each draw so that it reflects only the slider changes made in
            // this frame.
            _anyChanged = false;

            // 虚拟滚动高度：包含检索设置后大概1650，每张 API 卡片（160 + 间隔 12）再加 172
            Rect scrollArea = new Rect(0f, 0f, inRect.width - 32f, 1650f + ApiProfiles.Count * 172f);

            // 开启滚动视图
            Widgets.BeginScrollView(inRect, ref _scrollPos, scrollArea);

            var listing = new Listing_Standard();
            // The listing lays out inside an area 1650 px tall plus 172 px per profile card, 32 px
            // narrower than the viewport; anything past that height is cut off, so new sections
            // need a larger figure.
            listing.Begin(scrollArea);

            // 基础设置
            listing.CheckboxLabeled(Translator.Translate("RMT_Setting_ShowDebug"), ref ShowDebugLogs);

            if (listing.ButtonText(Translator.Translate("RMT_Setting_OpenWindow")))
            {
                // This check keeps a second memory window from opening, and the flag on
                // MemoryChainTogglePatch is set so its toggle state matches the window just added.
                if (!Find.WindowStack.IsOpen<Window_MemoryChain>())
                {
                    Find.WindowStack.Add(new Window_MemoryChain());
                    MemoryChainTogglePatch._open = true;
                }
            }

            listing.GapLine();

            // --- 自动回忆档案与设置 ---
            listing.Gap(10f);
            listing.CheckboxLabeled(Translator.Translate("RMT_Setting_EnableSummary"), ref EnableSummary,
                Translator.Translate("RMT_Setting_EnableSummaryTip"));
            if (!EnableSummary)
            {
                // GUI.color is global IMGUI state, so it goes back to white at once or every later
                // widget would draw tinted.
                GUI.color = Color.yellow;
                listing.Label(Translator.Translate("RMT_Setting_SummaryDisabledWarn"));
                GUI.color = Color.white;
            }

            listing.Gap(10f);
            // Font size is global too: it is switched to Medium for the heading and back to Small
            // before the cards.
            Text.Font = GameFont.Medium;
            listing.Label(Translator.Translate("RMT_Setting_ApiHeader"));
            Text.Font = GameFont.Small;
            listing.Gap(10f);

            for (int i = 0; i < ApiProfiles.Count; i++)
            {
                DrawApiCard(listing, ApiProfiles[i], i);
                listing.Gap(12f);
            }

            // One 30 px row holds two half-width buttons with a 10 px gap between them.
            Rect rect = listing.GetRect(30f);
            if (Widgets.ButtonText(new Rect(rect.x, rect.y, rect.width / 2 - 5, 30f), Translator.Translate("RMT_Api_AddPlayer2")))
            {
                // Unlike the first-run seed, a preset added by hand starts enabled, with an empty
                // key and model.
                ApiProfiles.Add(new ApiProfile("Player2", "http://127.0.0.1:4315/v1/chat/completions", "", "", enabled: true));
            }

            if (Widgets.ButtonText(new Rect(rect.x + rect.width / 2 + 5, rect.y, rect.width / 2 - 5, 30f), Translator.Translate("RMT_Api_AddCustom")))
            {
                ApiProfiles.Add(new ApiProfile(Translator.Translate("RMT_Api_CustomName"), "", "", "", enabled: true));
            }

            // --- 批量总结 ---
            listing.GapLine();
            // The slider appears only while batch summarising is on, but BatchSize keeps its value
            // either way.
            if (EnableBatchSummary)
                listing.IntSetter("批量大小 (积攒几条对话后发送一次)", ref BatchSize, ref _anyChanged, 2, 10);
            listing.CheckboxLabeled(Translator.Translate("RMT_Setting_SimplifyAIPrompt"), ref SimplifyAIPrompt,
                Translator.Translate("RMT_Setting_SimplifyAIPromptTip"));

            // --- 记忆检索三档配置 ---
            listing.GapLine();
            Text.Font = GameFont.Medium;
            listing.Label(Translator.Translate("RMT_Setting_RetrievalHeader"));
            Text.Font = GameFont.Small;
            listing.Gap(10f);
            // The shared change flag is passed on so the retrieval sliders set it too.
            MemoryRetrievalSettings.DoSettingsWindowContents(listing, ref _anyChanged);

            // The listing is closed before the scroll view that contains it, mirroring the order
            // they were opened in.
            listing.End();
            Widgets.EndScrollView(); 
        }

        /// <summary>
        /// Draws one 160 px card and edits the profile in place through p; index locates the
        /// profile in ApiProfiles for deleting and reordering.
        /// </summary>
        private static void DrawApiCard(Listing_Standard listing, ApiProfile p, int index)
        {
            Rect rect = listing.GetRect(160f);
            Widgets.DrawMenuSection(rect);
            Rect inner = rect.ContractedBy(10f);

            Rect header = new Rect(inner.x, inner.y, inner.width, 24f);
            Widgets.Checkbox(header.x, header.y, ref p.isEnabled, 24f);
            p.name = Widgets.TextField(new Rect(header.x + 30f, header.y, 160f, 24f), p.name);

            // Returning right after the removal keeps the rest of the card from reading or moving
            // the deleted entry.
            if (Widgets.ButtonText(new Rect(header.xMax - 45f, header.y, 45f, 24f), Translator.Translate("RMT_Api_Delete")))
            {
                ApiProfiles.RemoveAt(index);
                return;
            }

            // Up is hidden on the first card and down on the last, so neither swap goes outside
            // the list; the buttons sit 45, 95 and 145 px left of the header's right edge.
            if (index > 0 && Widgets.ButtonText(new Rect(header.xMax - 95f, header.y, 45f, 24f), "↑"))
            {
                var tmp = ApiProfiles[index - 1];
                ApiProfiles[index - 1] = ApiProfiles[index];
                ApiProfiles[index] = tmp;
            }
            if (index < ApiProfiles.Count - 1 && Widgets.ButtonText(new Rect(header.xMax - 145f, header.y, 45f, 24f), "↓"))
            {
                var tmp = ApiProfiles[index + 1];
                ApiProfiles[index + 1] = ApiProfiles[index];
                ApiProfiles[index] = tmp;
            }

            // Field rows begin 10 px below the header and move down 28 px each: URL, then key,
            // then model.
            float y = header.yMax + 10f;
            Widgets.Label(new Rect(inner.x, y, 50, 24f), Translator.Translate("RMT_Api_UrlLabel"));
            p.url = Widgets.TextField(new Rect(inner.x + 55, y, inner.width - 60, 24f), p.url);

            y += 28f;
            // IsPlayer2 is only a substring test on url, so any URL that contains the preset's
            // marker shows two gray notes instead of key and model fields; the stored key and
            // model are kept but cannot be edited here.
            if (p.IsPlayer2)
            {
                GUI.color = Color.gray;
                Widgets.Label(new Rect(inner.x + 55, y, inner.width - 60, 24f), Translator.Translate("RMT_Api_Player2NoKey"));
                y += 28f;
                Widgets.Label(new Rect(inner.x + 55, y, inner.width - 60, 24f), Translator.Translate("RMT_Api_Player2NoModel"));
                // The colour is reset before the early return so later widgets are not drawn gray.
                GUI.color = Color.white;
                return;
            }

            Widgets.Label(new Rect(inner.x, y, 50, 24f), Translator.Translate("RMT_Api_KeyLabel"));
            p.key = Widgets.TextField(new Rect(inner.x + 55, y, inner.width - 60, 24f), p.key);

            y += 28f;
            Widgets.Label(new Rect(inner.x, y, 50, 24f), Translator.Translate("RMT_Api_ModelLabel"));
            p.model = Widgets.TextField(new Rect(inner.x + 55, y, inner.width - 60, 24f), p.model);
        }
    }
}
