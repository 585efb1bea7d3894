/*
 * Plain holder for one summarisation job: record id, text, location, participant names, retry
 * count and manual flag.
 */
using Verse;
using RimWorld;
using UnityEngine;

namespace RimTalkMemoryChain
{
    internal class SummarizeJob
    {
        public int recordId;
        public string rawText;
        public string location;
        public string pawnNames;
        public int retryCount = 0;
        public bool isManual = false;
    }
}
