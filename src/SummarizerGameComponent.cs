/*
 * Game component that runs the summarizer's main-thread queue from frame updates and resets
 * summarizer state and the memory text cache when a game finishes loading.
 */
using Verse;
namespace RimTalkMemoryChain
{
    public class SummarizerGameComponent : GameComponent
    {
        private int _frameCounter = 0;

        public SummarizerGameComponent(Game game) { }

        // 每帧计数，每60帧（约1秒）处理一次主线程队列
        public override void GameComponentUpdate()
        {
            _frameCounter++;
            if (_frameCounter >= 60)
            {
                _frameCounter = 0;
                MemorySummarizer.ProcessMainThreadActions();
            }
        }

        public override void FinalizeInit()
        {
            base.FinalizeInit();
            // Drops jobs, pending ledger writes, the backoff and the memory texts left from an
            // earlier session before this game starts.
            MemorySummarizer.ResetEverything();
            MemoryRetrieval.ClearCache();

            // 建立 Hook 引用
            if (Find.World != null)
            {
                MemoryChainTogglePatch.TargetLedger = Find.World.GetComponent<DialogueLedger>();
            }
        }
    }
}
