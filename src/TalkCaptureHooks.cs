/*
 * Records each AI conversation by patching three methods of the conversation mod's history type,
 * which are found by name through reflection once loading finishes. A request postfix stores the
 * participants and the initiator's room in a pending entry keyed by the log Guid. A user-history
 * postfix buffers the player's typed line. A response postfix then either creates a ledger record
 * from the buffered line plus the reply, or appends to the record already mapped to that Guid.
 * Speaker names are parsed back out of the record text and resolved to thing IDs through a name
 * cache that is rebuilt from spawned pawns on a miss.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Verse;
using RimWorld;
using HarmonyLib;

namespace RimTalkMemoryChain
{
    [StaticConstructorOnStartup]
    public static partial class TalkCaptureHooks
    {
        /// <summary>
        /// Maps a short label to its thingIDNumber and also serves as its own lock object. When two
        /// pawns share a label, the last one enumerated wins.
        /// </summary>
        private static readonly Dictionary<string, int> _globalNameCache = new Dictionary<string, int>();
        /// <summary>
        /// These hold the player pawn, when the conversation mod reports one. The ID -2 marks it as
        /// unset, which keeps it apart from the -1 that GetIdByName returns for unknown names.
        /// </summary>
        private static string _playerPawnName = null;
        private static int _playerPawnId = -2;

        /// <summary>
        /// Rebuilds the map from every spawned pawn on the current map, then adds the player pawn
        /// so it resolves even when it is not spawned there. With no current map, only the player
        /// entry can appear. GetIdByName calls this on a cache miss.
        /// </summary>
        public static void RefreshGlobalNameCache()
        {
            lock (_globalNameCache)
            {
                _globalNameCache.Clear();
                Map map = Find.CurrentMap;
                if (map != null)
                {
                    foreach (Pawn p in map.mapPawns.AllPawnsSpawned)
                    {
                        if (p != null && !string.IsNullOrEmpty(p.LabelShort))
                        {
                            _globalNameCache[p.LabelShort] = p.thingIDNumber;
                        }
                    }
                }
                // The player lookup uses reflection on a type that may not exist. Any failure is
                // swallowed, which leaves the previous player name and ID in place.
                try
                {
                    Pawn playerPawn = AccessTools.Method(AccessTools.TypeByName("RimTalk.Data.Cache"), "GetPlayer")?.Invoke(null, null) as Pawn;
                    if (playerPawn != null)
                    {
                        _playerPawnName = playerPawn.LabelShort;
                        _playerPawnId = playerPawn.thingIDNumber;
                        // The player entry is written last, so it overrides a spawned pawn with
                        // the same label.
                        _globalNameCache[_playerPawnName] = _playerPawnId;
                    }
                }
                catch { }
            }
        }

        static TalkCaptureHooks()
        {
            MemoryChainLog.Debug("RMT_Debug_ModuleInit".Translate());
            // Patching is deferred until the long loading events finish, so the other mod's types
            // can be resolved by name at that point.
            LongEventHandler.ExecuteWhenFinished(ApplyPatches);
        }

        /// <summary>
        /// 清空所有模块内部缓存
        /// </summary>
        public static void ClearCache()
        {
            // Each shared collection is cleared under its own lock. The buffer and player fields
            // are plain statics and are reset without a lock.
            lock (PendingConvs) { PendingConvs.Clear(); }
            lock (ActiveRecords) { ActiveRecords.Clear(); }
            lock (_globalNameCache) { _globalNameCache.Clear(); }
            _bufUserText = null;
            _bufUserSpeaker = null;
            _bufUserId = -1;
            _playerPawnName = null;
            _playerPawnId = -2;
            MemoryChainLog.Debug("RMT_Debug_CacheCleared".Translate());
        }

        private static Harmony _harmony;

        // 反射缓存
        private static PropertyInfo _talkReqProp, _initProp, _recipProp;
        /// <summary>
        /// Members are looked up as both a property and a field wherever the target shape may use
        /// either. The readers try the property first.
        /// </summary>
        private static FieldInfo _talkReqField;
        private static PropertyInfo _rawPromptProp, _talkTypeProp, _participantsProp;
        private static FieldInfo _participantsField;
        private static PropertyInfo _apiLogIdProp;
        private static FieldInfo _apiLogIdField;
        private static PropertyInfo _lastContextProp, _allPawnsProp, _mapProp;
        private static MethodInfo _getLocationStrMethod;
        private static MethodInfo _tryGetPawnVarMethod;

        /// <summary>
        /// Resolves the reflection members and installs the three postfixes. If the history type is
        /// missing, it returns before any patch is applied, so no hook is active. If one method is
        /// missing, only that hook is skipped, with a warning. An exception is logged and stops all
        /// remaining steps.
        /// </summary>
        private static void ApplyPatches()
        {
            try
            {
                _getLocationStrMethod = AccessTools.Method(
                    AccessTools.TypeByName("RimTalk.Prompt.PromptContextProvider"),
                    "GetLocationString",
                    new Type[] { typeof(Pawn) }
                );
                _tryGetPawnVarMethod = AccessTools.Method(
                    AccessTools.TypeByName("RimTalk.Prompt.ContextHookRegistry"),
                    "TryGetPawnVariable",
                    new Type[] { typeof(Pawn), typeof(string), typeof(string).MakeByRefType() }
                );

                Type promptManagerType = AccessTools.TypeByName("RimTalk.Prompt.PromptManager");
                MemoryChainLog.Debug("RMT_Debug_PatchesStart".Translate());

                _harmony = new Harmony("RimTalk.MemoryChain.Capture");

                // 拓扑补丁：ApiHistory 数据源
                Type apiHistoryType = AccessTools.TypeByName("RimTalk.Data.ApiHistory");
                if (apiHistoryType == null)
                {
                    MemoryChainLog.Warning(string.Format("RMT_Log_TypeNotFound".Translate(), "ApiHistory"));
                    return;
                }
                // The postfixes receive the API log only as object, so its type is taken from
                // GetApiLog's return type. TalkRequest and Id are then looked up on that type.
                Type apiLogType = AccessTools.Method(apiHistoryType, "GetApiLog")?.ReturnType;
                MemoryChainLog.Debug(string.Format("RMT_Debug_ApiLogType".Translate(), apiLogType?.FullName ?? "NULL"));

                if (apiLogType != null)
                {
                    _talkReqProp = AccessTools.Property(apiLogType, "TalkRequest");
                    _talkReqField = AccessTools.Field(apiLogType, "TalkRequest");
                    _apiLogIdProp = AccessTools.Property(apiLogType, "Id");
                    _apiLogIdField = AccessTools.Field(apiLogType, "Id");

                    // Talk-request members are resolved only when TalkRequest exists as a property
                    // or a field. Otherwise _initProp stays null, and the fallback in
                    // Postfix_AddRequest records no initiator.
                    Type talkReqType = _talkReqProp?.PropertyType ?? _talkReqField?.FieldType;
                    if (talkReqType != null)
                    {
                        _initProp = AccessTools.Property(talkReqType, "Initiator");
                        _recipProp = AccessTools.Property(talkReqType, "Recipient");
                        _rawPromptProp = AccessTools.Property(talkReqType, "RawPrompt");
                        _talkTypeProp = AccessTools.Property(talkReqType, "TalkType");
                        _participantsProp = AccessTools.Property(talkReqType, "Participants");
                        _participantsField = AccessTools.Field(talkReqType, "Participants");
                    }
                }
                MemoryChainLog.Debug(string.Format("RMT_Debug_ReflectionInfo".Translate(),
                    _talkReqProp != null || _talkReqField != null,
                    _apiLogIdProp != null || _apiLogIdField != null,
                    _participantsProp != null || _participantsField != null));

                // 拓扑补丁：PromptManager 数据源
                if (promptManagerType != null)
                {
                    // TryGetAllPawns reads LastContext as a static property. AllPawns is looked up
                    // on LastContext's declared type.
                    _lastContextProp = AccessTools.Property(promptManagerType, "LastContext");
                    if (_lastContextProp != null)
                    {
                        _mapProp = AccessTools.Property(_lastContextProp.PropertyType, "Map");
                        _allPawnsProp = AccessTools.Property(_lastContextProp.PropertyType, "AllPawns");
                    }
                }
                else { MemoryChainLog.Debug("RMT_Debug_PromptManagerNotFound".Translate()); }

                // ApiHistory.AddRequest → 快照
                MethodInfo mAddReq = AccessTools.Method(apiHistoryType, "AddRequest");
                if (mAddReq != null)
                {
                    // Harmony binds postfix parameters by name, so the postfix signatures must
                    // match the patched method's parameter names, plus __result.
                    _harmony.Patch(mAddReq, postfix: new HarmonyMethod(typeof(TalkCaptureHooks), nameof(Postfix_AddRequest)));
                    MemoryChainLog.Debug(string.Format("RMT_Debug_HookApplied".Translate(), "AddRequest"));
                }
                else { MemoryChainLog.Warning(string.Format("RMT_Log_MethodNotFound".Translate(), "AddRequest")); }

                // ApiHistory.AddResponse → 创建结案对话记录
                MethodInfo mAddRes = AccessTools.Method(apiHistoryType, "AddResponse");
                if (mAddRes != null)
                {
                    _harmony.Patch(mAddRes, postfix: new HarmonyMethod(typeof(TalkCaptureHooks), nameof(Postfix_AddResponse)));
                    MemoryChainLog.Debug(string.Format("RMT_Debug_HookApplied".Translate(), "AddResponse"));
                }
                else { MemoryChainLog.Warning(string.Format("RMT_Log_MethodNotFound".Translate(), "AddResponse")); }

                // ApiHistory.AddUserHistory → 缓冲玩家指令，等 AddResponse 时合并写入
                MethodInfo mAddUserHistory = AccessTools.Method(apiHistoryType, "AddUserHistory");
                if (mAddUserHistory != null)
                {
                    _harmony.Patch(mAddUserHistory, postfix: new HarmonyMethod(typeof(TalkCaptureHooks), nameof(Postfix_AddUserHistory)));
                    MemoryChainLog.Debug(string.Format("RMT_Debug_HookApplied".Translate(), "AddUserHistory"));
                }
                else { MemoryChainLog.Warning(string.Format("RMT_Log_MethodNotFound".Translate(), "AddUserHistory")); }
            }
            catch (Exception ex) { MemoryChainLog.Error(string.Format("RMT_Log_HookPatchFailed".Translate(), ex)); }
        }

        /// <summary>
        /// Unboxes the Id as a Guid. When neither member was found, this returns Guid.Empty, so
        /// every log maps to the same key in PendingConvs and ActiveRecords.
        /// </summary>
        private static Guid GetApiLogId(object apiLog)
        {
            if (_apiLogIdProp != null) return (Guid)_apiLogIdProp.GetValue(apiLog);
            if (_apiLogIdField != null) return (Guid)_apiLogIdField.GetValue(apiLog);
            return Guid.Empty;
        }

        private static object GetTalkReq(object apiLog)
        {
            if (apiLog == null) return null;
            // Tries the property first and then the field, matching whichever one ApplyPatches
            // resolved.
            return _talkReqProp?.GetValue(apiLog) ?? _talkReqField?.GetValue(apiLog);
        }

        /// <summary>从 PromptManager.LastContext 获取全部参与者（含闲聊旁观者）</summary>
        private static bool TryGetAllPawns(out List<Pawn> parts, out string source)
        {
            // Non-Pawn items are skipped. An empty result counts as failure, so the caller falls
            // back to the initiator. On any failure, including a swallowed exception, source stays
            // "None".
            parts = new List<Pawn>();
            source = "None";
            try
            {
                if (_lastContextProp == null || _allPawnsProp == null)
                {
                    return false;
                }
                // The argument is null because LastContext is read as a static property.
                object ctx = _lastContextProp.GetValue(null);
                if (ctx == null) return false;
                if (_allPawnsProp.GetValue(ctx) is IEnumerable all)
                {
                    foreach (object item in all)
                    {
                        if (item is Pawn p) parts.Add(p);
                    }
                    if (parts.Count > 0)
                    {
                        source = "LastContext";
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Holds the state captured at request time until the first successful response for the
        /// same log Guid consumes it.
        /// </summary>
        private class PendingConv
        {
            /// <summary>
            /// Keyed by short label, so when two pawns share a label, only the later one is kept.
            /// </summary>
            public Dictionary<string, Pawn> NameToPawn = new Dictionary<string, Pawn>();
            public string Source;
            public string CapturedLocation;
        }

        /// <summary>
        /// PendingConvs maps a log Guid to its request-time snapshot, and the entry is removed once
        /// a record is created. ActiveRecords maps a log Guid to a ledger record id, so later
        /// responses with that Guid append to the record instead of creating a new one.
        /// </summary>
        private static readonly Dictionary<Guid, PendingConv> PendingConvs = new Dictionary<Guid, PendingConv>();
        private static readonly Dictionary<Guid, int> ActiveRecords = new Dictionary<Guid, int>();

        // 对话缓冲器：暂存玩家发起的指令文本 + 发言者名字，等 AddResponse 时合并写入同一记录
        private static string _bufUserText;
        /// <summary>
        /// Only one player line is held at a time. A second AddUserHistory call before a response
        /// overwrites the first line.
        /// </summary>
        private static string _bufUserSpeaker;
        private static int _bufUserId = -1;

        // ===== 数据源 1：AddRequest → 快照参与者 + 地理位置 =====
        public static void Postfix_AddRequest(object request, object channel, object __result)
        {
            // __result is the new API log. Without it there is no Guid to key the snapshot on.
            if (__result == null) return;
            Guid logId = GetApiLogId(__result);
            PendingConv conv = new PendingConv();

            // 优先从 LastContext._allPawns 快照（含闲聊旁观者）
            if (TryGetAllPawns(out List<Pawn> allPawns, out string src))
            {
                conv.Source = src;
                foreach (Pawn p in allPawns)
                    conv.NameToPawn[p.LabelShort] = p;
            }
            else
            {
                // Fallback：只记录发起人
                conv.Source = "Fallback";
                // The initiator is read through _initProp, so if TalkRequest could not be
                // resolved, the fallback leaves NameToPawn empty.
                Pawn initiator = _initProp?.GetValue(request) as Pawn;
                if (initiator != null)
                {
                    conv.NameToPawn[initiator.LabelShort] = initiator;
                }
            }

            // 快照发起人地理位置（不能等 AddResponse 读，E 已死/移动了）
            try
            {
                Pawn initiatorSnapshot = _initProp?.GetValue(request) as Pawn;
                conv.CapturedLocation = SnapshotLocation(initiatorSnapshot);
            }
            catch { conv.CapturedLocation = "RMT_Location_Unknown".Translate(); }

            // A repeated Guid replaces the earlier snapshot.
            lock (PendingConvs) { PendingConvs[logId] = conv; }
        }

        // 快照 Pawn 所在房间名
        private static string SnapshotLocation(Pawn p)
        {
            // Picks the first name available in this order: a room-panel label in parentheses, the
            // room role label, or a generic indoors label. For example, a panel labelled "panel
            // (Kitchen)" gives start 6 and end 14, so Substring(7, 7) returns "Kitchen". With no
            // pawn, the world-map label is returned.
            if (p == null) return "RMT_Location_WorldMap".Translate();
            Room room = RegionAndRoomQuery.GetRoom(p, RegionType.Set_All);
            // Both a null room and a room flagged as psychologically outdoors count as outdoors.
            if (room == null || room.PsychologicallyOutdoors) return "RMT_Location_Outdoors".Translate();

            string roomName = null;
            foreach (Thing thing in room.ContainedAndAdjacentThings)
            {
                if (thing.def.defName == "CustomRoomNames_RoomPanel" ||
                    thing.def.defName == "CustomRoomNames_WallRoomPanel")
                {
                    string label = thing.Label;
                    int start = label.IndexOf('(');
                    int end = label.LastIndexOf(')');
                    if (start != -1 && end > start)
                    {
                        roomName = label.Substring(start + 1, end - start - 1).Trim();
                        break;
                    }
                }
            }
            if (string.IsNullOrEmpty(roomName))
                roomName = room.Role.LabelCap.ToString();

            string uncategorized = "RMT_Location_Uncategorized".Translate();
            // A role label of "None", the translated uncategorized label, or an empty name all
            // collapse to the generic indoors label.
            if (roomName == "None" || roomName == uncategorized || string.IsNullOrEmpty(roomName))
                roomName = "RMT_Location_Indoors".Translate();

            return roomName;
        }

        // ===== ApiHistory.AddUserHistory 补丁 → 缓冲玩家指令 =====
        // 玩家指令在 AddResponse 之前由此方法记录，我们借此拿到文本+名字
        public static void Postfix_AddUserHistory(Pawn initiator, Pawn recipient, string text, object __result)
        {
            try
            {
                // Empty text returns early and leaves any existing buffer untouched.
                if (string.IsNullOrEmpty(text)) return;
                string name = initiator?.LabelShort ?? "RMT_Status_UnknownName".Translate();
                // The line is stored already formatted as name, separator and text. This is the
                // same shape CreateRecordNow writes for replies, so SyncParticipantsFromText
                // parses both the same way.
                _bufUserText = $"{name}{"RMT_Dialogue_Separator".Translate()}{text}";
                _bufUserSpeaker = name;
                _bufUserId = initiator?.thingIDNumber ?? -1;
                MemoryChainLog.Debug(string.Format("RMT_Debug_UserTextBuffered".Translate(), name, _bufUserId));
            }
            catch (Exception ex)
            {
                MemoryChainLog.Debug(string.Format("RMT_Debug_AddUserHistoryError".Translate(), ex.Message));
            }
        }

        // ===== ApiHistory.AddResponse 补丁 → 写入对话记录 + 合并缓冲玩家指令 =====
        // AddResponse = AI 回复闭记号，玩家指令由 AddUserHistory(缓冲) 在此合并写入
        public static void Postfix_AddResponse(Guid id, string response, string name, string interactionType,
                                                object payload, int elapsedMs, object __result)
        {
            try
            {
                // An empty response is dropped entirely, so it neither creates nor extends a
                // record.
                if (__result == null || string.IsNullOrEmpty(response)) return;

                // The ActiveRecords lock is held across the whole check and create, so two
                // responses for one Guid cannot both create records. PendingConvs is locked
                // separately inside it.
                lock (ActiveRecords)
                {
                    if (ActiveRecords.TryGetValue(id, out int existing))
                        AppendToRecord(id, existing, name, response);
                    else
                    {
                        PendingConv conv = null;
                        lock (PendingConvs) { PendingConvs.TryGetValue(id, out conv); }
                        int rid = CreateRecordNow(id, conv, name, response);
                        // A negative id means there is no ledger. In that case the pending
                        // snapshot is kept, so a later response with the same Guid can still use
                        // it.
                        if (rid >= 0)
                        {
                            ActiveRecords[id] = rid;
                            lock (PendingConvs) { PendingConvs.Remove(id); }
                        }
                    }
                }
            }
            catch (Exception ex) { MemoryChainLog.Debug(string.Format("RMT_Debug_AddResponseError".Translate(), ex.Message)); }
        }

        /// <summary>
        /// Builds the merged text and stores it in the world's DialogueLedger along with the
        /// game-time fields. It then fills in the participants from the text, passes the matching
        /// snapshot pawns to memory retrieval, and queues a summary of the previous record. Returns
        /// the new record id, or -1 when the world has no ledger.
        /// </summary>
        private static int CreateRecordNow(Guid logId, PendingConv conv, string speakerName, string text)
        {
            DialogueLedger ledger = Find.World?.GetComponent<DialogueLedger>();
            if (ledger == null) return -1;

            // 构建合并文本：先玩家缓冲的指令，再 AI 回复
            var sb = new StringBuilder();
            // The buffered player line is attached to whichever record is created next, whatever
            // its Guid, and is then cleared so it is used only once.
            if (!string.IsNullOrEmpty(_bufUserText))
            {
                sb.AppendLine(_bufUserText);
                _bufUserText = null;
                _bufUserSpeaker = null;
            }
            sb.Append($"{speakerName}{"RMT_Dialogue_Separator".Translate()}{text}");

            GetCurrentDate(out int year, out Quadrum quadrum, out int day, out int hour);

            // The location comes from the request-time snapshot. When no snapshot exists for this
            // Guid, the unknown-location text is used.
            string pawnLoc = (conv != null && !GenText.NullOrEmpty(conv.CapturedLocation))
                               ? conv.CapturedLocation : "RMT_Location_Unknown".Translate();

            // The participant lists start empty and are replaced below by names parsed from the
            // merged text.
            DialogueRecord rec = ledger.AddRecord(new List<int>(), new List<string>(),
                                                  sb.ToString(), Find.TickManager.TicksGame,
                                                  year, quadrum, day, hour);
            rec.location = pawnLoc;

            // 从文本解析参与者名字
            SyncParticipantsFromText(rec);

            // Only snapshot pawns whose labels appear as speakers in the text are passed on.
            // Without a snapshot, the list is empty.
            var rawParts = new List<Pawn>();
            if (conv != null)
            {
                foreach (string name in rec.pawnNames)
                    if (conv.NameToPawn.TryGetValue(name, out Pawn p)) rawParts.Add(p);
            }
            MemoryRetrieval.BuildMemoryContext(rawParts);

            // Record ids are treated as sequential, so creating record 5 queues a summary of
            // record 4. A record with id 1 or lower queues nothing.
            if (rec.id > 1) MemorySummarizer.RequestSummarize(rec.id - 1);
            return rec.id;
        }

        /// <summary>从 rawText 解析参与者名字和 ID，同步到 DialogueRecord.pawnNames/pawnIDs</summary>
        private static void SyncParticipantsFromText(DialogueRecord rec)
        {
            // Splits lines on '\n' and searches for a full-width colon first, then an ASCII colon.
            // Lines with no colon, or with a colon at position 0, are skipped. For example,
            // "Alice：hi\nBob: ok\nAlice: again" yields names Alice and Bob, with IDs from
            // GetIdByName; the seen set drops the repeated Alice. The record's lists are replaced,
            // not merged.
            if (rec == null || string.IsNullOrEmpty(rec.rawText)) return;
            var seen = new HashSet<string>();
            var namesOut = new List<string>();
            var idsOut = new List<int>();
            foreach (string line in rec.rawText.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf('：');
                if (colon < 0) colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string name = line.Substring(0, colon).Trim();
                if (string.IsNullOrEmpty(name) || !seen.Add(name)) continue;
                int id = GetIdByName(name);
                idsOut.Add(id);
                namesOut.Add(name);
            }
            rec.pawnIDs = idsOut;
            rec.pawnNames = namesOut;
        }

        // 区间大对话：同一 LogId 多次 AddResponse，追加到已记录
        private static void AppendToRecord(Guid id, int recordId, string speakerName, string text)
        {
            // Adds one more reply line to an existing record. A new speaker is added to both
            // participant lists, which keeps them index-aligned. Unlike CreateRecordNow, this
            // requests no summary and rebuilds no memory context.
            DialogueRecord rec = Find.World?.GetComponent<DialogueLedger>()?.GetById(recordId);
            if (rec == null) return;
            rec.rawText += $"\n{speakerName}{"RMT_Dialogue_Separator".Translate()}{text}";
            if (!rec.pawnNames.Contains(speakerName))
            {
                int pawnId = GetIdByName(speakerName);
                rec.pawnNames.Add(speakerName);
                rec.pawnIDs.Add(pawnId);
            }
        }

        /// <summary>
        /// Checks the player name first, then the cached map, then rebuilds the cache once and
        /// looks up again. Returns -1 for an empty or unknown name. Every miss triggers a full
        /// rebuild.
        /// </summary>
        public static int GetIdByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            if (name == _playerPawnName) return _playerPawnId;
            lock (_globalNameCache)
            {
                if (_globalNameCache.TryGetValue(name, out int fastId)) return fastId;
            }
            // Called outside the lock because RefreshGlobalNameCache takes the same lock itself.
            RefreshGlobalNameCache();
            lock (_globalNameCache)
            {
                return _globalNameCache.TryGetValue(name, out int id) ? id : -1;
            }
        }
    }
}
