/*
 * Summarizes older dialogue records on a background thread and writes the results back to the
 * ledger on the game's main thread. RequestSummarize, a throttled scan, fills a queue, and
 * RequestManualSummarize fills a single priority slot; the worker thread takes one job at a time,
 * posts a chat request to the first enabled API profile and parses the reply. Each result, or a
 * short excerpt once retries run out, is queued as an action that ProcessMainThreadActions later
 * runs, where ApplySummary sets the record's summary. ProcessingIds marks a record from enqueue
 * until ApplySummary so it is not queued twice, and _nextRetryTime is a shared backoff that pauses
 * the normal queue after API failures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Verse;
using RimWorld;

namespace RimTalkMemoryChain
{
    /// <summary>
    /// The attribute makes the game run the static constructor at startup, which defers Initialize
    /// until loading finishes.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class MemorySummarizer
    {
        /// <summary>
        /// Single slot for a manual request; the worker takes it before the normal queue and
        /// ignores the backoff for it. A second manual request made before pickup replaces the
        /// first and frees its id.
        /// </summary>
        private static SummarizeJob _priorityJob = null;
        /// <summary>
        /// Backoff deadline set by CallSummaryApi after a timeout (15 s), an error status (10 s) or
        /// an exception (20 s); while it lies in the future the worker leaves the normal queue
        /// alone.
        /// </summary>
        private static DateTime _nextRetryTime = DateTime.MinValue;

        /// <summary>
        /// Ids of records that are queued, being processed or awaiting ApplySummary; added on
        /// enqueue and removed only in ApplySummary or by the clear and reset methods.
        /// </summary>
        private static readonly HashSet<int> ProcessingIds = new HashSet<int>();
        /// <summary>
        /// Failure count per record id, kept across jobs; a scan seeds a new job's retryCount from
        /// it and skips ids that reached MaxRetries, and a success removes the entry.
        /// </summary>
        private static readonly ConcurrentDictionary<int, int> FailCountMap = new ConcurrentDictionary<int, int>();

        private static readonly ConcurrentQueue<SummarizeJob> PendingJobs = new ConcurrentQueue<SummarizeJob>();
        /// <summary>
        /// Closures from the worker thread that touch game state; they are drained on the main
        /// thread by ProcessMainThreadActions.
        /// </summary>
        private static readonly ConcurrentQueue<Action> MainThreadActions = new ConcurrentQueue<Action>();
        /// <summary>
        /// Queue length kept with Interlocked next to PendingJobs and exposed through PendingCount.
        /// </summary>
        private static int _pendingCount = 0;
        /// <summary>
        /// Raised by ResetEverything; ProcessWork drops a job whose call began before a reset.
        /// </summary>
        private static volatile int _resetCount = 0;

        private static Thread _workerThread;
        private static volatile bool _running = false;
        private static HttpClient _httpClient;

        private const int MaxRetries = 3;
        /// <summary>
        /// Sleep used while the backoff is active, so the worker rechecks the deadline every 2 s.
        /// </summary>
        private const int RetryDelayMs = 2000;
        private const int HttpTimeoutSec = 60;
        /// <summary>
        /// Cut length for a reply that looks like a copy of its input; see ParseApiResponse.
        /// </summary>
        private const int MaxSummaryChars = 100;
        public static int BatchSize = 1;
        /// <summary>
        /// Time of the last ledger scan; RequestSummarize scans at most once every 5 s.
        /// </summary>
        private static DateTime _lastScanTime = DateTime.MinValue;
        /// <summary>
        /// Ledger looked up on first use and then reused by the scan and by ApplySummary.
        /// </summary>
        private static DialogueLedger _cachedLedger = null;

        static MemorySummarizer()
        {
            LongEventHandler.ExecuteWhenFinished(Initialize);
        }
        /// <summary>
        /// Empties both queues and the tracking maps but keeps the priority job and the backoff
        /// deadline; ResetEverything clears those as well.
        /// </summary>
        public static void ClearQueues()
        {
            while (PendingJobs.TryDequeue(out _)) { }
            while (MainThreadActions.TryDequeue(out _)) { }
            ProcessingIds.Clear();
            FailCountMap.Clear();
            _pendingCount = 0;
            MemoryChainLog.Debug("RMT_Debug_QueueCleared".Translate());
        }


        /// <summary>
        /// The null check keeps a second call from starting another worker. The client's 60 s
        /// timeout matches the per-request token in CallSummaryApi.
        /// </summary>
        private static void Initialize()
        {
            if (_workerThread != null) return;

            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromSeconds(HttpTimeoutSec);
            _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

            _running = true;
            _workerThread = new Thread(WorkerLoop)
            {
                IsBackground = true,
                Name = "MemoryChain.Summarizer"
            };
            _workerThread.Start();
            // Batch mode applies only when it is enabled with a size above 1; otherwise BatchSize
            // is 1. The setting is read once, after the worker has started.
            BatchSize = (ModSettings.EnableBatchSummary && ModSettings.BatchSize > 1)
            ? ModSettings.BatchSize : 1;

            MemoryChainLog.Debug(string.Format("RMT_Debug_SummarizerStarted".Translate(),
            BatchSize > 1 ? $" (batch mode x{BatchSize})" : ""));
        }

        /// <summary>
        /// Puts one record into the priority slot so the worker runs it next, even during a
        /// backoff; the messages at the end only tell the player whether a backoff is active.
        /// </summary>
        public static void RequestManualSummarize(int recordId)
        {
            if (!ModSettings.EnableSummary)
            {
                Messages.Message("RMT_Msg_SummaryDisabled".Translate(), MessageTypeDefOf.RejectInput, false);
                return;
            }

            // A record already queued by a scan is refused, so it is not processed twice.
            if (ProcessingIds.Contains(recordId))
            {
                Messages.Message("RMT_Msg_RecordProcessing".Translate(), MessageTypeDefOf.RejectInput, false);
                return;
            }

            var ledger = Find.World?.GetComponent<DialogueLedger>();
            var record = ledger?.GetById(recordId);
            if (record == null || !record.HasRawText)
            {
                Messages.Message("RMT_Msg_NoValidText".Translate(), MessageTypeDefOf.RejectInput, false);
                return;
            }

            var job = new SummarizeJob
            {
                recordId = recordId,
                rawText = record.rawText,
                location = record.location,
                pawnNames = record.pawnNames != null && record.pawnNames.Count > 0
            ? string.Join("RMT_Dialogue_JoinNames".Translate(), record.pawnNames)
            : (string)"RMT_Status_UnknownName".Translate(),
                retryCount = 0,
                isManual = true
            };

            // Marking the id before the worker picks up the job keeps RequestSummarize from
            // queueing the same record meanwhile.
            ProcessingIds.Add(recordId);
            var replaced = Interlocked.Exchange(ref _priorityJob, job);
            if (replaced != null) ProcessingIds.Remove(replaced.recordId);

            if (DateTime.Now < _nextRetryTime)
            {
                Messages.Message("RMT_Msg_ManualWarning".Translate(), MessageTypeDefOf.CautionInput, false);
            }
            else
            {
                Messages.Message("RMT_Msg_ManualRequested".Translate(), MessageTypeDefOf.PositiveEvent, false);
            }
        }

        /// <summary>
        /// The scan runs at most once per 5 s and only when at least one enabled profile has a URL.
        /// The record id is not read: the scan picks the records itself.
        /// </summary>
        public static void RequestSummarize(int recordId)
        {
            if (!ModSettings.EnableSummary || !_running) return;
            if ((DateTime.Now - _lastScanTime).TotalSeconds < 5) return;
            _lastScanTime = DateTime.Now;
            if (!ModSettings.ApiProfiles.Any(p => p.isEnabled && !string.IsNullOrEmpty(p.url))) return;

            if (_cachedLedger == null)
                _cachedLedger = Find.World?.GetComponent<DialogueLedger>();

            if (_cachedLedger == null) return;

            var records = _cachedLedger.AllRecords;
            int total = records.Count;
            // The newest two records are never scanned, and at most eight older ones are. With 12
            // records, safeEnd is 9 and scanStart is 2, so indices 9 down to 2 are checked; with 3
            // records only index 0 is.
            if (total <= 2) return;

            int safeEnd = total - 3;
            int scanStart = Math.Max(0, total - 10);
            // Going newest first means the most recent records without a summary enter the queue
            // first.
            for (int i = safeEnd; i >= scanStart; i--)
            {
                var r = records[i];
                if (r.HasRawText && !r.HasSummary && !ProcessingIds.Contains(r.id))
                {
                    FailCountMap.TryGetValue(r.id, out int failCount);
                    // Records that have failed MaxRetries times are skipped until the fail map is
                    // cleared.
                    if (failCount >= MaxRetries) continue;

                    var job = new SummarizeJob
                    {
                        recordId = r.id,
                        rawText = r.rawText,
                        location = r.location,
                        pawnNames = r.pawnNames != null && r.pawnNames.Count > 0
                            ? string.Join("、", r.pawnNames)
                            : "??",
                        retryCount = failCount,
                        isManual = false
                    };
                    ProcessingIds.Add(r.id);
                    PendingJobs.Enqueue(job);
                    Interlocked.Increment(ref _pendingCount);
                }
            }
        }

        /// <summary>
        /// Each pass handles one job: the priority job first, then one queued job if no backoff is
        /// active, and a 3 s sleep when the queue is empty. An exception is logged and followed by
        /// a 5 s pause, so a repeating error does not spin the thread.
        /// </summary>
        private static void WorkerLoop()
        {
            while (_running)
            {
                try
                {
                    var job = Interlocked.Exchange(ref _priorityJob, null);
                    if (job != null)
                    {
                        ProcessWork(job);
                        continue;
                    }

                    if (DateTime.Now < _nextRetryTime)
                    {
                        Thread.Sleep(RetryDelayMs);
                        continue;
                    }

                    if (PendingJobs.TryDequeue(out var normalJob))
                    {
                        Interlocked.Decrement(ref _pendingCount);
                        ProcessWork(normalJob);
                    }
                    else
                    {
                        Thread.Sleep(3000);
                    }
                }
                catch (Exception ex)
                {
                    MemoryChainLog.Warning(string.Format("RMT_Log_ThreadException".Translate(), ex.Message));
                    Thread.Sleep(5000);
                }
            }
        }

        /// <summary>
        /// A non-empty summary clears the record's failures and is applied as a real summary.
        /// Otherwise the failure is counted; below MaxRetries the job is re-queued after a 3 s
        /// pause on the worker, and at MaxRetries it gets a fallback excerpt. Example: a fresh job
        /// that keeps failing reaches retryCount 1 and then 2, being re-queued each time, and at 3
        /// the fallback is applied. A job whose game was reset during its call or pause is dropped.
        /// </summary>
        private static void ProcessWork(SummarizeJob job)
        {
            int resetCount = _resetCount;
            string summary = CallSummaryApi(job);
            if (resetCount != _resetCount) return;

            if (!string.IsNullOrEmpty(summary))
            {
                FailCountMap.TryRemove(job.recordId, out _);
                // The lambda runs later on the main thread, since ledger records are game state.
                ScheduleMainThread(() => ApplySummary(job.recordId, summary, isFallback: false, wasManual: job.isManual));
            }
            else
            {
                job.retryCount++;
                FailCountMap[job.recordId] = job.retryCount;

                if (job.retryCount < MaxRetries)
                {
                    Thread.Sleep(3000);
                    if (resetCount != _resetCount) return;
                    PendingJobs.Enqueue(job);
                    Interlocked.Increment(ref _pendingCount);
                }
                else
                {
                    MemoryChainLog.Error(string.Format("RMT_Log_SummaryFailed".Translate(), job.recordId));
                    string fallback = GetFallbackSummary(job.rawText);
                    ScheduleMainThread(() => ApplySummary(job.recordId, fallback, isFallback: true, wasManual: job.isManual));
                }
            }
        }

        /// <summary>
        /// Returns the parsed summary or null. Every path inside the loop returns, so only the
        /// first enabled profile with a URL is contacted; any failure sets the backoff and returns
        /// null for ProcessWork to count.
        /// </summary>
        private static string CallSummaryApi(SummarizeJob job)
        {
            if (job == null || string.IsNullOrEmpty(job.rawText)) return null;

            // 获取所有启用且有地址的配置
            var enabledProfiles = ModSettings.ApiProfiles
           .Where(p => p.isEnabled && !string.IsNullOrEmpty(p.url))
           .ToList();

            foreach (var profile in enabledProfiles)
            {
                try
                {
                    // Player2端点：传空字符串让Player2自动选模型
                    string modelForThisRequest = profile.IsPlayer2 ? "" : profile.model;
                    var content = new StringContent(
                    BuildRequestBody(modelForThisRequest, job),
                    Encoding.UTF8, "application/json");

                    var requestMsg = new HttpRequestMessage(HttpMethod.Post, profile.url);

                    // IsPlayer2 profiles get no Authorization header. Other keys get the Bearer
                    // prefix unless they already start with it, so key abc becomes Bearer abc.
                    if (!profile.IsPlayer2 && !string.IsNullOrEmpty(profile.key))
                    {
                        string authHeader = profile.key.StartsWith("Bearer ") ? profile.key : "Bearer " + profile.key;
                        requestMsg.Headers.Add("Authorization", authHeader);
                    }

                    requestMsg.Content = content;

                    // The token and the client timeout both cancel at 60 s, which makes Wait throw
                    // into the catch below with its 20 s backoff; the 62 s Wait limit covers a
                    // task that has not finished by then.
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(HttpTimeoutSec)))
                    {
                        var responseTask = _httpClient.SendAsync(requestMsg, cts.Token);
                        if (!responseTask.Wait(TimeSpan.FromSeconds(HttpTimeoutSec + 2)))
                        {
                            _nextRetryTime = DateTime.Now.AddSeconds(15);
                            MemoryChainLog.Warning(string.Format("RMT_Log_ApiTimeout".Translate(), profile.name));
                            return null; // 超时直接返回，等下一次
                        }

                        var response = responseTask.Result;
                        if (!response.IsSuccessStatusCode)
                        {
                            MemoryChainLog.Warning(string.Format("RMT_Log_ApiErrorCode".Translate(), profile.name, response.StatusCode));
                            _nextRetryTime = DateTime.Now.AddSeconds(10);
                            return null;
                        }
                        // The blocking read keeps the whole call synchronous on the worker thread.
                        var jsonResp = response.Content.ReadAsStringAsync().Result;
                        return ParseApiResponse(jsonResp, job.rawText);
                    }
                }
                catch (Exception e)
                {
                    _nextRetryTime = DateTime.Now.AddSeconds(20);
                    MemoryChainLog.Warning(string.Format("RMT_Log_ApiConnectionFailed".Translate(), e.Message));
                    return null;
                }
            }

            // 没有可用的接口
            return null;
        }

        /// <summary>
        /// Takes the first content string from the reply and caps its length. If the input is over
        /// 150 chars and the reply is over 90% of that length, the reply counts as repetition, and
        /// replies over 120 chars are cut to 100 plus an ellipsis. Any other reply over 250 chars
        /// is cut to 180 plus an ellipsis. Example: input 200 and reply 190, which is above 180,
        /// gives 100 chars and the ellipsis.
        /// </summary>
        private static string ParseApiResponse(string json, string rawText)
        {
            MemoryChainLog.Debug("[MemoryChain] API Raw Response: " + json);
            try
            {
                string content = ExtractJsonString(json, "content");
                if (string.IsNullOrEmpty(content)) return null;

                if (rawText.Length > 150 && content.Length > rawText.Length * 0.9f)
                {
                    MemoryChainLog.Warning("RMT_Log_AiRepeating".Translate());
                    if (content.Length > MaxSummaryChars + 20)
                        return content.Substring(0, MaxSummaryChars) + "...";
                }

                if (content.Length > 250)
                    return content.Substring(0, 180) + "...";

                return content;
            }
            catch (Exception e)
            {
                MemoryChainLog.Warning(string.Format("RMT_Log_JsonParseError".Translate(), e.Message));
                return null;
            }
        }

        /// <summary>
        /// Builds a chat-completions style JSON body by concatenation, so every inserted value goes
        /// through EscapeJson. Placeholders are filled with Replace rather than string.Format, so
        /// braces in dialogue text cannot break formatting, and {2} is filled last so dialogue text
        /// containing {0} or {1} stays as written.
        /// </summary>
        private static string BuildRequestBody(string model, SummarizeJob job)
        {
            string sysPrompt = EscapeJson("RMT_Prompt_System".Translate());
            string cleanText = CleanTextForAI(job.rawText);
            string userPrompt = ((string)"RMT_Prompt_UserTask".Translate())
                                .Replace("{0}", job.location ?? "Unknown")
                                .Replace("{1}", job.pawnNames ?? "Unknown")
                                .Replace("{2}", cleanText);

            return "{\"model\":\"" + EscapeJson(model) + "\",\"messages\":[" +
                   "{\"role\":\"system\",\"content\":\"" + sysPrompt + "\"}," +
                   "{\"role\":\"user\",\"content\":\"" + EscapeJson(userPrompt) + "\"}" +
                   "],\"max_tokens\":512,\"temperature\":0.4}";
        }

        /// <summary>
        /// Escapes quotes, backslashes, newline, carriage return and tab, and copies every other
        /// char as is. Null or empty input gives an empty string, so an empty model is sent as an
        /// empty JSON string.
        /// </summary>
        private static string EscapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 20);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\\': sb.Append("\\\\"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the string value after the first occurrence of the quoted key anywhere in the
        /// text, without parsing the JSON, so the first content field found wins. Chars are copied
        /// up to the next unescaped quote; the n, t, r, backslash and quote escapes become their
        /// chars, and after any other backslash the next char is kept as is.
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return null;
            string searchKey = "\"" + key + "\"";
            int keyIndex = json.IndexOf(searchKey, StringComparison.Ordinal);
            if (keyIndex < 0) return null;
            int colon = json.IndexOf(':', keyIndex + searchKey.Length);
            // IndexOf gives -1 when no quote follows, which the +1 turns into 0, so the next check
            // returns null.
            int valueStart = json.IndexOf('"', colon + 1) + 1;
            if (valueStart <= 0) return null;

            var sb = new StringBuilder(512);
            bool escape = false;
            for (int i = valueStart; i < json.Length; i++)
            {
                char c = json[i];
                if (escape)
                {
                    switch (c)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case '\\': sb.Append('\\'); break;
                        case '"': sb.Append('"'); break;
                        default: sb.Append(c); break;
                    }
                    escape = false;
                }
                else if (c == '\\') escape = true;
                else if (c == '"') break;
                else sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Fallback after the API gives up: the first 60 chars plus an ellipsis, with newlines
        /// turned into spaces. A 100-char text gives 61 chars; 60 or fewer are kept whole.
        /// </summary>
        private static string GetFallbackSummary(string rawText)
        {
            if (string.IsNullOrEmpty(rawText)) return "RMT_Status_EmptyDialogue".Translate();
            string flat = rawText.Length <= 60 ? rawText : rawText.Substring(0, 60) + "…";
            return flat.Replace("\n", " ");
        }

        private static void ScheduleMainThread(Action action) => MainThreadActions.Enqueue(action);

        /// <summary>
        /// Runs queued actions within a 0.2 ms budget per call. The check comes after each action,
        /// so at least one runs whenever the queue is not empty, and the rest wait for the next
        /// call. An action that throws is logged and the loop goes on.
        /// </summary>
        public static void ProcessMainThreadActions()
        {
            if (MainThreadActions.IsEmpty) return;

            var sw = Stopwatch.StartNew();
            while (MainThreadActions.TryDequeue(out Action action))
            {
                try { action?.Invoke(); }
                catch (Exception ex) { MemoryChainLog.Error(string.Format("RMT_Log_MainThreadActionError".Translate(), ex)); }

                if (sw.Elapsed.TotalMilliseconds > 0.2) break;
            }
        }

        /// <summary>
        /// Frees the record id first, so the id is released even when the record is no longer in
        /// the ledger. Fallbacks always notify the player; real summaries notify only for manual
        /// requests.
        /// </summary>
        private static void ApplySummary(int recordId, string summary, bool isFallback, bool wasManual)
        {
            ProcessingIds.Remove(recordId);

            if (_cachedLedger == null)
                _cachedLedger = Find.World?.GetComponent<DialogueLedger>();

            var target = _cachedLedger?.GetById(recordId);

            if (target != null)
            {
                target.summary = summary;
                target.summaryIsFallback = isFallback;

                if (isFallback)
                    Messages.Message(string.Format("RMT_Msg_SummaryFallback".Translate(), recordId), MessageTypeDefOf.SilentInput, false);
                else if (wasManual)
                    Messages.Message("RMT_Msg_SummaryComplete".Translate(), MessageTypeDefOf.PositiveEvent, false);
            }
        }

        /// <summary>
        /// Clears what ClearQueues clears plus the priority slot, the backoff and the cached ledger
        /// of an earlier game, so queued work can start at once on this game's ledger; a job still
        /// running for the earlier game is dropped when it returns.
        /// </summary>
        public static void ResetEverything()
        {
            _resetCount++;
            _priorityJob = null;
            while (PendingJobs.TryDequeue(out _)) { }
            while (MainThreadActions.TryDequeue(out _)) { }
            ProcessingIds.Clear();
            FailCountMap.Clear();
            _pendingCount = 0;
            _nextRetryTime = DateTime.MinValue;
            _cachedLedger = null;
            MemoryChainLog.Debug("RMT_Debug_SummarizerReset".Translate());
        }

        public static int PendingCount => _pendingCount;
        /// <summary>
        /// Null or empty text becomes an empty string in the prompt.
        /// </summary>
        private static string CleanTextForAI(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // 开启精简模式时，去掉竖线和粗体标记
            if (ModSettings.SimplifyAIPrompt)
            {
                return text
                    .Replace("|", "")
                    .Replace("**", "");
            }
            return text;
        }
    }
}
