/*
 * Registers a memory context variable with the host talk system through reflection, and provides
 * the in-game window for browsing and editing dialogue memory records. At startup, once loading
 * finishes, it removes stored "memory_chain" variables from the prompt manager's variable store.
 * It then drops any earlier hooks for this namespace and registers a getter that reads the prompt
 * context's AllPawns and passes them to MemoryRetrieval. A postfix on the play-settings controls
 * draws a button that toggles the list window, and the window resets the shared open flag when it
 * closes. The window reads the world's DialogueLedger and keeps a filtered, reversed copy of its
 * records until an edit, search or filter change marks it dirty. Each card opens a detail dialog,
 * where buffered edits are saved into the record or the record is queued for re-summarizing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI;
using HarmonyLib;
using UnityEngine;

namespace RimTalkMemoryChain
{
    /// <summary>
    /// The static constructor runs at startup, but the work is passed to ExecuteWhenFinished so it
    /// runs after the current long loading event, when other mods' types can be found by name.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class MemoryChainInjection
    {
        private static Harmony _harmony;
        /// <summary>
        /// Serves as both the Harmony id and the owner key passed to the registry when
        /// unregistering and registering.
        /// </summary>
        public const string ModNamespace = "BraleZo.rimtalk.memory";
        static MemoryChainInjection()
        {
            LongEventHandler.ExecuteWhenFinished(Register);
        }
        private static void Register()
        {
            try
            {
                _harmony = new Harmony(ModNamespace);
                // Runs before registration, so old "memory_chain" entries are removed from the
                // prompt variable store before the hook is added again.
                RemoveStoredMemoryChainVariables();
                // TypeByName returns null when the host assembly is not loaded, and then
                // registration is skipped and only the ready message is logged.
                var registryType = AccessTools.TypeByName("RimTalk.API.ContextHookRegistry");
                if (registryType != null)
                {
                        // Removes whatever was registered under this namespace before. The
                        // null-conditional call skips this step when the method does not exist.
                        AccessTools.Method(registryType, "UnregisterMod")?.Invoke(null, new object[] { ModNamespace });
                        var registerVar = AccessTools.Method(registryType, "RegisterContextVariable");
                        if (registerVar != null)
                        {
                        // The getter receives the context untyped and reads AllPawns by
                        // reflection. A missing property, a value that is not a List<Pawn>, an
                        // empty list or an exception all give an empty string, so prompt building
                        // still goes on.
                        Func<object, string> getter = ctxObj =>
                        {
                            try
                            {
                                if (ctxObj == null) return "";
                                var allPawnsProp = ctxObj.GetType().GetProperty("AllPawns");
                                if (allPawnsProp == null) return "";
                                var pawns = allPawnsProp.GetValue(ctxObj) as List<Pawn>;
                                if (pawns == null || pawns.Count == 0) return "";
                                return MemoryRetrieval.BuildMemoryContext(pawns) ?? "";
                            }
                            catch (Exception ex)
                            {
                                // The exception message is put into the translated template, and
                                // the empty return keeps one failed lookup from breaking the
                                // prompt.
                                MemoryChainLog.Warning(string.Format("RMT_Log_ScribanError".Translate(), ex.Message));
                                return "";
                            }
                        };
                        // The arguments are positional: variable name, owner namespace, getter,
                        // translated description and 100. If the method's signature differs,
                        // Invoke throws and the outer catch logs it.
                        registerVar.Invoke(null, new object[] { "memory_chain", ModNamespace, getter, "RMT_Scriban_MemoryChainDesc".Translate().ToString(), 100 });
                        }
                }
                MemoryChainLog.Debug("RMT_Debug_InjectionReady".Translate());
            }
            catch (Exception e) 
            { 
                // Any reflection failure is logged with the full exception, and startup continues
                // without the hook.
                MemoryChainLog.Error(string.Format("RMT_Log_RegistryFailed".Translate(), e)); 
            }
        }
        /// <summary>
        /// Walks PromptManager.Instance, then VariableStore, then _variables by reflection and
        /// checks each step for null. A missing type or member leaves the store untouched, and the
        /// empty catch discards any exception.
        /// </summary>
        private static void RemoveStoredMemoryChainVariables()
        {
            try
            {
                var pmType = AccessTools.TypeByName("RimTalk.Prompt.PromptManager");
                var varStoreField = AccessTools.Field(pmType, "VariableStore");
                var instanceProp = AccessTools.Property(pmType, "Instance");
                var pmInstance = instanceProp?.GetValue(null);
                var store = pmInstance != null && varStoreField != null ? varStoreField.GetValue(pmInstance) : null;
                if (store != null)
                {
                    var variablesField = AccessTools.Field(store.GetType(), "_variables");
                    var dict = variablesField?.GetValue(store) as System.Collections.IDictionary;
                    if (dict != null)
                    {
                        // Both spellings are removed because the dictionary lookup may be
                        // case-sensitive. The Contains check means only keys that exist are
                        // removed.
                        if (dict.Contains("memory_chain")) dict.Remove("memory_chain");
                        if (dict.Contains("MEMORY_CHAIN")) dict.Remove("MEMORY_CHAIN");
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Draws the window toggle button by patching the global play-settings row once Register has
    /// run.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class MemoryChainTogglePatch
    {
        /// <summary>
        /// Passing false suppresses the missing-texture error, and the ?? falls back to the
        /// bad-texture placeholder.
        /// </summary>
        private static readonly Texture2D Icon = ContentFinder<Texture2D>.Get("UI/Buttons/DevRoot", false) ?? BaseContent.BadTex;
        /// <summary>
        /// Shared with Window_MemoryChain. Postfix flips it, and PostClose sets it back to false,
        /// so the first click after the window is closed by its X reopens it instead of doing
        /// nothing.
        /// </summary>
        internal static bool _open = false;
        /// <summary>
        /// The button is drawn only while this is non-null.
        /// </summary>
        public static DialogueLedger TargetLedger;
        /// <summary>
        /// Re-translated on every read rather than stored.
        /// </summary>
        private static string Tooltip => "RMT_UI_ToggleTooltip".Translate();
        internal static void Register()
        {
            // Uses a Harmony id separate from the injection's namespace.
            var harmony = new Harmony("RimTalk.MemoryChain.Toggle");
            // If the method is not found, no patch is applied and the button never appears.
            var mDoPlaySettings = AccessTools.Method(typeof(PlaySettings), "DoPlaySettingsGlobalControls");
            if (mDoPlaySettings != null)
            {
                harmony.Patch(mDoPlaySettings, postfix: new HarmonyMethod(typeof(MemoryChainTogglePatch), nameof(Postfix)));
            }
        }
        /// <summary>
        /// Harmony binds row and worldView by name to the patched method's parameters.
        /// </summary>
        public static void Postfix(WidgetRow row, bool worldView)
        {
            // Draws only in the colony map view during play, not in the world view or menus.
            if (worldView || row == null || Current.ProgramState != ProgramState.Playing) return;
            if (TargetLedger == null) return;
            if (row.ButtonIcon(Icon, Tooltip))
            {
                _open = !_open;
                if (_open)
                {
                    // The IsOpen check keeps a second window from being stacked when the flag and
                    // the stack disagree.
                    if (!Find.WindowStack.IsOpen<Window_MemoryChain>())
                    {
                        Find.WindowStack.Add(new Window_MemoryChain());
                    }
                }
                else
                {
                    Find.WindowStack.TryRemove(typeof(Window_MemoryChain), doCloseSound: false);
                }
            }
        }
    }

    /// <summary>
    /// Non-modal list of dialogue records with search, pawn filter, multi-select delete and counts
    /// in the footer.
    /// </summary>
    public class Window_MemoryChain : Window
    {
        public override Vector2 InitialSize => new Vector2(920f, 660f);
        private Vector2 _scroll;
        private string _search = "";
        /// <summary>
        /// -1 means no pawn filter; otherwise it holds a pawn's thingIDNumber.
        /// </summary>
        private int _filterPawn = -1;
        /// <summary>
        /// Rebuilt from the ledger only when _dirty is set, so search and filter are not re-run
        /// every frame.
        /// </summary>
        private List<DialogueRecord> _cachedFiltered = new List<DialogueRecord>();
        private bool _showAllFactions = false;
        private int _totalCountCache = 0;
        private int _unsummarizedCountCache = 0;
        private int _fallbackCountCache = 0;
        private bool _dirty = true;
        /// <summary>
        /// Holds record ids, not list indexes, so the selection survives rebuilding and reordering
        /// of the list.
        /// </summary>
        private HashSet<int> _selected = new HashSet<int>();
        private int _lastClickedIndex = -1;
        /// <summary>
        /// Filled by the filter menu so the filter button can show the chosen pawn's name after the
        /// menu is closed.
        /// </summary>
        private Dictionary<int, string> _pawnNameCache = new Dictionary<int, string>();
        /// <summary>
        /// Each row takes CardH + Gap = 123 pixels. Both the scroll content height and the
        /// visible-range calculation rely on this fixed pitch.
        /// </summary>
        private const float CardH = 115f;
        private const float Gap = 8f;
        public Window_MemoryChain() : base(null)
        {
            doCloseButton = false;
            doCloseX = true;
            // The window lets input and camera movement through, so the game can be played while
            // it is open.
            absorbInputAroundWindow = false;
            preventCameraMotion = false;
            draggable = true;
            resizeable = true;
            _dirty = true;
        }
        public override void PostClose()
        {
            base.PostClose();
            MemoryChainTogglePatch._open = false;
        }
        internal void SetDirty() => _dirty = true;
        public override void DoWindowContents(Rect inRect)
        {
            // The ledger is looked up on the world every frame instead of using TargetLedger, and
            // nothing is drawn when no world or component exists.
            DialogueLedger ledger = Find.World?.GetComponent<DialogueLedger>();
            if (ledger == null) return;
            // One pass over AllRecords per count happens only on a rebuild. The footer then shows
            // these cached numbers until the next SetDirty.
            if (_dirty)
            {
                _cachedFiltered = GetFilteredRecords(ledger);
                _totalCountCache = ledger.AllRecords.Count;
                _unsummarizedCountCache = ledger.AllRecords.Count(r => !r.HasSummary);
                _fallbackCountCache = ledger.AllRecords.Count(r => r.summaryIsFallback);
                _dirty = false;
            }

            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(inRect.x, inRect.y, 200f, 32f), "RMT_Window_Title".Translate());
            Text.Font = GameFont.Small;

            if (_selected.Count > 0)
            {
                Rect btnDel = new Rect(inRect.xMax - 260, inRect.y, 140f, 30f);
                GUI.color = new Color(0.9f, 0.3f, 0.3f);
                if (Widgets.ButtonText(btnDel, string.Format("RMT_Button_Delete".Translate(), _selected.Count)))
                {
                    // Deletion runs inside the confirmation callback, in a later frame, using the
                    // ledger captured here. Clearing the selection and setting dirty makes the
                    // next frame rebuild without the deleted ids.
                    Find.WindowStack.Add(Dialog_MessageBox.CreateConfirmation(string.Format("RMT_Confirm_Delete".Translate(), _selected.Count), delegate {
                        foreach (int id in _selected) ledger.DeleteRecord(id);
                        _selected.Clear();
                        SetDirty();
                    }, false, null, WindowLayer.Dialog));
                }
                GUI.color = Color.white;
            }

            Rect searchArea = new Rect(inRect.x, inRect.y + 40f, inRect.width, 30f);
            string newSearch = Widgets.TextField(new Rect(searchArea.x, searchArea.y, 200, 26), _search);
            // Each keystroke changes the text and triggers a full refilter on the next rebuild.
            if (newSearch != _search) { _search = newSearch; SetDirty(); }
            // A faint placeholder is drawn over the field only while the search text is empty.
            if (string.IsNullOrEmpty(_search))
            {
                GUI.color = new Color(1f, 1f, 1f, 0.4f);
                Widgets.Label(new Rect(searchArea.x + 5f, searchArea.y + 3f, 200, 22), "RMT_Search_Placeholder".Translate());
                GUI.color = Color.white;
            }

            Rect filterBar = new Rect(searchArea.x + 210 , searchArea.y, 140, 26);
            // Shows "all" for -1, the cached name when the menu recorded one, and otherwise a
            // generic selected-pawn label.
            string filterText = _filterPawn == -1 ? "RMT_Filter_All".Translate() : (_pawnNameCache.TryGetValue(_filterPawn, out string cached) ? (TaggedString)cached : "RMT_Filter_SelectedPawn".Translate());
            if (Widgets.ButtonText(filterBar, filterText))
            {
                OpenPawnFilterMenu(ledger);
            }
            Rect allPawnsToggle = new Rect(filterBar.xMax + 10, searchArea.y, 160, 26);
            bool oldShowAll = _showAllFactions;
            Widgets.CheckboxLabeled(allPawnsToggle, "RMT_Filter_AllPawns".Translate(), ref _showAllFactions, false);
            // CheckboxLabeled changes the flag through ref, so the old value is compared to detect
            // a toggle.
            if (oldShowAll != _showAllFactions) SetDirty();
            TooltipHandler.TipRegion(allPawnsToggle, "RMT_Filter_AllPawnsTip".Translate());

            if (Widgets.ButtonText(new Rect(inRect.xMax - 100, inRect.y, 100, 30), "RMT_Button_Settings".Translate()))
                Find.WindowStack.Add(new Dialog_ModSettings(MemoryChainMod.Instance));

            // The list takes the space below the search row and leaves room at the bottom for the
            // footer label.
            Rect listRect = new Rect(inRect.x, searchArea.yMax + 10f, inRect.width, inRect.height - searchArea.yMax - 70f);
            Widgets.DrawMenuSection(listRect);
            // 18 pixels are kept free for the vertical scrollbar.
            float cardW = listRect.width - 18f;
            float totalH = _cachedFiltered.Count * (CardH + Gap);
            Rect viewRect = new Rect(0f, 0f, cardW, totalH);
            Widgets.BeginScrollView(listRect, ref _scroll, viewRect);
            // Only the visible cards are drawn. With a 123-pixel pitch and _scroll.y = 500, start
            // = 4. With a 500-pixel list, end = 4 + 4 + 1 = 9, limited by the last index.
            int start = Mathf.Max(0, (int)(_scroll.y / (CardH + Gap)));
            // An empty list gives end = -1, so the loop does not run.
            int end = Mathf.Min(_cachedFiltered.Count - 1, start + (int)(listRect.height / (CardH + Gap)) + 1);
            for (int i = start; i <= end; i++)
                DrawCard(new Rect(0f, i * (CardH + Gap), cardW, CardH), _cachedFiltered[i]);
            Widgets.EndScrollView();

            Rect bottomBar = new Rect(inRect.x, inRect.yMax - 30f, inRect.width, 30f);
            GUI.color = Color.gray;
            string stats = string.Format("RMT_Footer_Stats".Translate(), _totalCountCache, _unsummarizedCountCache, _fallbackCountCache);
            Widgets.Label(bottomBar, stats);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Builds the filter menu: all free colonists on every map sorted by name first, then, when
        /// all factions are shown, non-player humanlike pawns on the current map, then any
        /// remaining pawn id found in records. addedPids keeps the same pawn from appearing twice
        /// across these sources.
        /// </summary>
        private void OpenPawnFilterMenu(DialogueLedger ledger)
        {
            var options = new List<FloatMenuOption>();
            var addedPids = new HashSet<int>();
            options.Add(new FloatMenuOption("RMT_Filter_MenuAll".Translate(), () => { _filterPawn = -1; SetDirty(); }));
            foreach (var p in PawnsFinder.AllMaps_FreeColonists.OrderBy(x => x.LabelShort).ToList())
            {
                addedPids.Add(p.thingIDNumber);
                _pawnNameCache[p.thingIDNumber] = p.LabelShort;
                // Each lambda captures its own loop variable, so each option sets its own pawn's
                // id.
                options.Add(new FloatMenuOption(p.LabelShort, () => { _filterPawn = p.thingIDNumber; SetDirty(); }));
            }
            if (_showAllFactions)
            {
                if (Find.CurrentMap != null)
                {
                    foreach (var p in Find.CurrentMap.mapPawns.AllPawnsSpawned.Where(p => p.RaceProps.Humanlike && p.Faction != Faction.OfPlayer && !addedPids.Contains(p.thingIDNumber)).OrderBy(p => p.LabelShort))
                    {
                        addedPids.Add(p.thingIDNumber);
                        _pawnNameCache[p.thingIDNumber] = p.LabelShort;
                        options.Add(new FloatMenuOption(p.LabelShort, () => { _filterPawn = p.thingIDNumber; SetDirty(); }));
                    }
                }
                // Non-positive ids are skipped, and Distinct lists each id once even if it appears
                // in many records.
                var allRecordPawnIds = ledger.AllRecords.SelectMany(r => r.pawnIDs).Distinct().Where(id => id > 0 && !addedPids.Contains(id));
                foreach (int pid in allRecordPawnIds)
                {
                    // Each id is a linear search over world pawns. A pawn not found there is
                    // listed with the unknown label formatted with its id.
                    Pawn p = Find.WorldPawns.AllPawnsAliveOrDead.FirstOrDefault(x => x.thingIDNumber == pid);
                    string label = p != null ? p.LabelShort : string.Format("RMT_Status_UnknownPawn".Translate(), pid);
                    _pawnNameCache[pid] = label;
                    options.Add(new FloatMenuOption(label, () => { _filterPawn = pid; SetDirty(); }));
                }
            }
            Find.WindowStack.Add(new FloatMenu(options));
        }

        private void DrawCard(Rect r, DialogueRecord rec)
        {
            bool isSelected = _selected.Contains(rec.id);
            Widgets.DrawHighlightIfMouseover(r);
            // The selected tint replaces the faint default fill, drawn on top of the mouseover
            // highlight.
            if (isSelected) Widgets.DrawBoxSolid(r, new Color(0.2f, 0.3f, 0.45f, 0.4f));
            else Widgets.DrawBoxSolid(r, new Color(1, 1, 1, 0.03f));

            // Left status strip: yellow for no summary, orange for a fallback summary, faint green
            // otherwise.
            if (!rec.HasSummary) Widgets.DrawBoxSolid(new Rect(r.x, r.y, 4, r.height), new Color(0.8f, 0.7f, 0.2f, 0.8f));
            else if (rec.summaryIsFallback) Widgets.DrawBoxSolid(new Rect(r.x, r.y, 4, r.height), new Color(0.8f, 0.4f, 0.2f, 0.6f));
            else Widgets.DrawBoxSolid(new Rect(r.x, r.y, 4, r.height), new Color(0.2f, 0.6f, 0.2f, 0.3f));
            Widgets.DrawBox(r, 1);

            Rect btnDetail = new Rect(r.xMax - 85f, r.yMax - 38f, 75f, 28f);
            if (Widgets.ButtonText(btnDetail, "RMT_Button_DetailEdit".Translate()))
                Find.WindowStack.Add(new Dialog_ViewDetail(rec));

            // Clicks on the detail button are excluded so opening the dialog does not also change
            // the selection. A shift-click toggles this card, and a plain click selects only this
            // card.
            if (!Mouse.IsOver(btnDetail) && Widgets.ButtonInvisible(r))
            {
                if (Event.current.shift) { if (isSelected) _selected.Remove(rec.id); else _selected.Add(rec.id); }
                else { _selected.Clear(); _selected.Add(rec.id); }
            }

            Rect inner = r.ContractedBy(10f);
            Rect header = new Rect(inner.x, inner.y - 2f, inner.width, 26f);
            Text.Font = GameFont.Tiny;
            GUI.color = Color.white;
            string nameJoined = string.Join("RMT_Dialogue_JoinNames".Translate(), rec.pawnNames);
            Rect namesRect = new Rect(header.x, header.y, 240f, 28f);
            // Names are cut to the 240-pixel label width, and the tooltip shows the full list.
            Widgets.Label(namesRect, nameJoined.Truncate(namesRect.width));
            TooltipHandler.TipRegion(namesRect, nameJoined);
            GUI.color = new Color(0.85f, 0.85f, 0.85f);
            Text.Anchor = TextAnchor.UpperCenter;
            Rect timeRect = new Rect(header.x + header.width / 2f - 150 , header.y, 330f, 28f);
            Widgets.Label(timeRect, rec.TimeDisplay12H);

            GUI.color = Color.gray;
            Text.Anchor = TextAnchor.UpperRight;
            string locText = string.IsNullOrEmpty(rec.location) ? "RMT_Location_Unknown".Translate().ToString() : "📍 " + rec.location;
            Widgets.Label(new Rect(header.xMax - 200f, header.y, 200f, 28f), locText);
            // Text.Anchor and Font are global IMGUI state, so they are reset here to keep later
            // labels from being drawn right-aligned or tiny.
            Text.Anchor = TextAnchor.UpperLeft;
            Text.Font = GameFont.Small;
            GUI.color = Color.white;
            // Leaves 85 pixels on the right so the summary does not run under the detail button.
            Rect summaryRect = new Rect(inner.x + 5f, inner.y + 35f, inner.width - 85f, 45f);
            if (rec.HasSummary)
            {
                if (rec.summaryIsFallback)
                {
                    GUI.color = new Color(0.8f, 0.5f, 0.4f);
                    Widgets.Label(summaryRect, rec.summary.TruncateHeight(summaryRect.width, summaryRect.height));
                    // Paints the strip again in a stronger red, on top of the strip drawn earlier.
                    Widgets.DrawBoxSolid(new Rect(r.x, r.y, 4, r.height), new Color(0.9f, 0.3f, 0.2f, 0.5f));
                }
                else
                {
                    GUI.color = new Color(0.9f, 0.9f, 0.9f);
                    Widgets.Label(summaryRect, rec.summary.TruncateHeight(summaryRect.width, summaryRect.height));
                }
            }
            else
            {
                GUI.color = Color.gray;
                Widgets.Label(summaryRect, "RMT_Status_Summarizing".Translate());
                // Cards without a summary get their strip painted again in solid yellow.
                Widgets.DrawBoxSolid(new Rect(r.x, r.y, 4, r.height), Color.yellow);
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// Reverses the ledger order, so the last record in AllRecords is listed first. Then it
        /// applies the pawn filter and a case-insensitive search over names, summary, raw text and
        /// location, skipping null fields. For example, " Ann " becomes "ann" and matches a pawn
        /// named "Anna".
        /// </summary>
        private List<DialogueRecord> GetFilteredRecords(DialogueLedger ledger)
        {
            IEnumerable<DialogueRecord> query = ledger.AllRecords.AsEnumerable().Reverse();
            if (_filterPawn != -1) query = query.Where(r => r.pawnIDs != null && r.pawnIDs.Contains(_filterPawn));
            if (!string.IsNullOrEmpty(_search))
            {
                string s = _search.ToLower().Trim();
                query = query.Where(r => (r.pawnNames != null && r.pawnNames.Any(n => n != null && n.ToLower().Contains(s))) ||
                                          (r.summary != null && r.summary.ToLower().Contains(s)) ||
                                          (r.rawText != null && r.rawText.ToLower().Contains(s)) ||
                                          (r.location != null && r.location.ToLower().Contains(s)));
            }
            return query.ToList();
        }
    }

    /// <summary>
    /// Edits buffered copies: the summary and raw text are copied
    /// into buffers, and the record changes only when Save All is pressed. Discard, Escape or the X
    /// drop the buffers.
    /// </summary>
    public class Dialog_ViewDetail : Window
    {
        private DialogueRecord _rec;
        private string _sumBuf, _rawBuf;
        private Vector2 _scrollSum, _scrollRaw;
        public override Vector2 InitialSize => new Vector2(750f, 550f);
        public Dialog_ViewDetail(DialogueRecord rec) : base(null)
        {
            _rec = rec;
            // Null fields start as empty strings so the text areas always get a non-null value.
            _sumBuf = rec.summary ?? "";
            _rawBuf = rec.rawText ?? "";
            doCloseX = true;
            // Modal. closeOnAccept is false so pressing Enter while typing in a text area does not
            // close the dialog.
            absorbInputAroundWindow = true;
            closeOnAccept = false;
            closeOnCancel = true;
        }
        public override void DoWindowContents(Rect inRect)
        {
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(inRect.x, inRect.y, 400f, 32f), "RMT_Window_DetailTitle".Translate());
            Text.Font = GameFont.Small;
            Rect headerInfo = new Rect(inRect.x, inRect.y + 40f, inRect.width, 26f);
            GUI.color = Color.gray;
            string headerText = string.Format("RMT_Detail_Header".Translate(), string.Join("RMT_Dialogue_JoinNames".Translate(), _rec.pawnNames), _rec.location ?? (string)"RMT_Location_Unknown".Translate());
            Widgets.Label(headerInfo, headerText);
            GUI.color = Color.white;
            float curY = headerInfo.yMax + 10f;
            Widgets.Label(new Rect(inRect.x, curY, 200f, 24f), "RMT_Detail_SummaryLabel".Translate());
            Rect sumBox = new Rect(inRect.x, curY + 26f, inRect.width, 100f);
            Widgets.DrawMenuSection(sumBox);
            _sumBuf = DrawScrollableTextArea(sumBox.ContractedBy(2f), _sumBuf, ref _scrollSum);
            curY = sumBox.yMax + 15f;
            Widgets.Label(new Rect(inRect.x, curY, 200f, 24f), "RMT_Detail_RawLabel".Translate());
            // The raw box takes the remaining height minus 60 pixels kept for the button row.
            Rect rawBox = new Rect(inRect.x, curY + 26f, inRect.width, inRect.height - curY - 26f - 60f);
            Widgets.DrawMenuSection(rawBox);
            _rawBuf = DrawScrollableTextArea(rawBox.ContractedBy(2f), _rawBuf, ref _scrollRaw);
            float btnY = inRect.yMax - 35f;
            if (Widgets.ButtonText(new Rect(inRect.x, btnY, 140f, 32f), "RMT_Button_SaveAll".Translate()))
            {
                // Writes into the same record object that the list window draws, so its card shows
                // the new text, and marks that window dirty so its filter and counts are rebuilt.
                _rec.summary = _sumBuf;
                _rec.rawText = _rawBuf;
                Find.WindowStack.WindowOfType<Window_MemoryChain>()?.SetDirty();
                Messages.Message("RMT_Msg_ChangesSaved".Translate(), MessageTypeDefOf.TaskCompletion, false);
                Close();
            }
            if (Widgets.ButtonText(new Rect(inRect.x + 160f, btnY, 140f, 32f), "RMT_Button_ReSummarize".Translate()))
            {
                // Only the record id is sent, and unsaved edits in the buffers are dropped when
                // the dialog closes.
                MemorySummarizer.RequestManualSummarize(_rec.id);
                Close();
            }
            if (Widgets.ButtonText(new Rect(inRect.xMax - 100f, btnY, 100f, 32f), "RMT_Button_Discard".Translate()))
            {
                Close();
            }
        }
        private string DrawScrollableTextArea(Rect rect, string text, ref Vector2 scrollPos)
        {
            // The content height is at least the box height, otherwise the measured text height
            // plus 20. For example, text measuring 300 in a 100-pixel box gives a 320-pixel view
            // that scrolls. 16 pixels are kept for the scrollbar.
            float contentHeight = Math.Max(rect.height, Text.CalcHeight(text, rect.width - 16f) + 20f);
            Rect viewRect = new Rect(0f, 0f, rect.width - 16f, contentHeight);
            Widgets.BeginScrollView(rect, ref scrollPos, viewRect);
            string result = Widgets.TextArea(viewRect, text);
            Widgets.EndScrollView();
            return result;
        }
    }
}
