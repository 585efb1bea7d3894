/*
 * Stores every captured conversation for the current world as a save-game component. Records get
 * rising IDs from _nextId and live in an ordered list plus an ID dictionary for lookup. Each add
 * and each summary write re-runs trimming, which clears the raw text of the oldest records once
 * more than MaxRawRetention of them hold it, while keeping their summaries and metadata. On load,
 * the dictionary is rebuilt from the saved list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
using RimWorld;
using RimWorld.Planet;

namespace RimTalkMemoryChain
{
    /// <summary>
    /// 世界组件 —— 对话账本仓库
    /// 存储所有拦截到的对话记录，管理 ID 分配、裁剪旧记录等
    /// </summary>
    public class DialogueLedger : WorldComponent
    {
        // ---- 常量 ----
        /// <summary>rawText 最多保留多少条，超出自动裁剪旧原文</summary>
        public const int MaxRawRetention = 50;

        // ---- 数据 ----
        private List<DialogueRecord> _allRecords = new List<DialogueRecord>();
        /// <summary>
        /// Not saved; it is rebuilt from _allRecords on load, so every add and delete has to update
        /// both.
        /// </summary>
        private Dictionary<int, DialogueRecord> _idIndex = new Dictionary<int, DialogueRecord>();
        /// <summary>
        /// Saved with the records, so IDs keep rising across loads and are not reused after
        /// DeleteRecord.
        /// </summary>
        private int _nextId = 1;

        /// <summary>
        /// Ordered oldest first, because new records are appended to the end.
        /// </summary>
        public IReadOnlyList<DialogueRecord> AllRecords => _allRecords;

        // ---- 构造 ----
        public DialogueLedger(World world) : base(world)
        {
            // Runs when the component is created for a world, and also makes this ledger the
            // target of MemoryChainTogglePatch.
            TalkCaptureHooks.ClearCache();
            TalkCaptureHooks.RefreshGlobalNameCache();
            MemoryChainLog.Debug(Translator.Translate("RMT_Debug_LedgerInit"));
            MemoryChainTogglePatch.TargetLedger = this;
        }

        // ---- 写入 ----
        /// <summary>
        /// 添加一条对话记录，使用调用方提供的多维时间戳
        /// </summary>
        public DialogueRecord AddRecord(List<int> pawnIDs, List<string> pawnNames,
            string rawText, int ticksGame, int year, Quadrum quadrum,
            int dayOfQuadrum, int hourOfDay)
        {
            // Creating, adding, indexing and trimming all happen under a lock on the record list.
            lock (_allRecords)
            {
                var record = new DialogueRecord(_nextId++, pawnIDs, pawnNames, rawText,
                    ticksGame, year, quadrum, dayOfQuadrum, hourOfDay);
                _allRecords.Add(record);
                _idIndex[record.id] = record;

                TrimOldRecords();
                return record;
            }
        }

        /// <summary>
        /// 兼容旧调用签名：不传时间戳时自动取当前 TicksGame，
        /// 多维时间戳字段由构造函数内部计算，允许不传。
        /// </summary>
        public DialogueRecord AddRecord(List<int> pawnIDs, List<string> pawnNames, string rawText)
        {
            // Falls back to tick 0 when there is no TickManager; the short DialogueRecord
            // constructor then derives year, quadrum, day and hour from that tick.
            int ticks = Find.TickManager?.TicksGame ?? 0;
            var record = new DialogueRecord(_nextId++, pawnIDs, pawnNames, rawText, ticks);
            _allRecords.Add(record);
            _idIndex[record.id] = record;

            TrimOldRecords();
            return record;
        }


        // ---- 查询 ----
        public DialogueRecord GetById(int id)
        {
            _idIndex.TryGetValue(id, out var r);
            return r;
        }

        /// <summary>
        /// 根据记录 ID 彻底清理一条对话，从总账本列表与字典映射中进行双向移除。
        /// </summary>
        public void DeleteRecord(int recordId)
        {
            var r =GetById(recordId);
            // An unknown ID is ignored.
            if (r == null) return;

            _allRecords.Remove(r);
            _idIndex.Remove(recordId);
        }

        // ---- 摘要回写 ----
        public void SetSummary(int recordId, string summary, bool isFallback = false)
        {
            var r = GetById(recordId);
            if (r == null) return;
            r.summary = summary;
            r.summaryIsFallback = isFallback;
            // Trimming runs again after the write, with the same effect as after an add.
            TrimOldRecords();
        }

        // ---- 裁剪逻辑 ----
        /// <summary>
        /// 超出 MaxRawRetention 时，从最老的记录开始清空 rawText
        /// </summary>
        private void TrimOldRecords()
        {
            // This check counts all records, but the loop below counts only those that still hold
            // raw text. For example, with 53 records that all have text, walking down from index
            // 52 clears the 51st, 52nd and 53rd seen (indices 2, 1 and 0), leaving the 50 newest
            // intact. Records that have no text are skipped and do not count toward the 50.
            if (_allRecords.Count <= MaxRawRetention) return;

            int keptRawCount = 0;
            // 从后往前遍历（最新的先）：保留最新的 N 条的原文
            for (int i = _allRecords.Count - 1; i >= 0; i--)
            {
                if (_allRecords[i].HasRawText)
                {
                    keptRawCount++;
                    if (keptRawCount > MaxRawRetention)
                    {
                        _allRecords[i].rawText = null;
                    }
                }
            }
        }

        // ---- 持久化 ----
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref _nextId, "nextId", 1);
            Scribe_Collections.Look(ref _allRecords, "allRecords", LookMode.Deep);

            // 读档时重建索引
            if (Scribe.mode == LoadSaveMode.LoadingVars && _allRecords != null)
            {
                // The dictionary is rebuilt right after the list is read; null entries are
                // skipped, and a repeated ID keeps the later record.
                _idIndex.Clear();
                foreach (var r in _allRecords)
                    if (r != null) _idIndex[r.id] = r;
            }
        }

        // ---- 调试 ----

        public void DebugLogStatus()
        {
            // Goes through MemoryChainLog.Debug, so it prints only while debug logs are on.
            int withRaw = _allRecords.Count(r => r.HasRawText);
            MemoryChainLog.Debug(string.Format(Translator.Translate("RMT_Debug_LedgerStatus"), _allRecords.Count, withRaw, MaxRawRetention, _nextId));
        }
    }
}
