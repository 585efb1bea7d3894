/*
 * Stand-in for the RimTalk mod: the API history that records each AI conversation, the prompt
 * manager with its stored variables and last context, the context-variable registry, the player
 * pawn cache, and a plain conversation runner (TalkService) that builds a prompt and logs a talk
 * the way the mod does, without calling any AI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using RimTalk.API;
using RimTalk.Data;
using RimTalk.Prompt;
using RimWorld;
using Verse;

namespace RimTalk.Data
{
    public enum TalkType { Other, Chitchat, User }

    public enum Channel { Query, User }

    public class TalkRequest
    {
        public Pawn Initiator { get; set; }
        public Pawn Recipient { get; set; }
        public string RawPrompt { get; set; }
        public TalkType TalkType { get; set; }
        public List<Pawn> Participants { get; set; }
    }

    public class ApiLog
    {
        public Guid Id { get; set; }
        public TalkRequest TalkRequest { get; set; }
        public List<string> Responses { get; } = new List<string>();
        public int ElapsedMs { get; set; }
    }

    public static class ApiHistory
    {
        private static readonly Dictionary<Guid, ApiLog> Logs = new Dictionary<Guid, ApiLog>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ApiLog AddRequest(TalkRequest request, Channel channel)
        {
            var log = new ApiLog { Id = Guid.NewGuid(), TalkRequest = request };
            Logs[log.Id] = log;
            return log;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ApiLog AddUserHistory(Pawn initiator, Pawn recipient, string text)
        {
            var log = new ApiLog { Id = Guid.NewGuid(), TalkRequest = new TalkRequest { Initiator = initiator, Recipient = recipient, RawPrompt = text, TalkType = TalkType.User } };
            log.Responses.Add(text);
            Logs[log.Id] = log;
            return log;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ApiLog AddResponse(Guid id, string response, string name, string interactionType, object payload, int elapsedMs)
        {
            if (!Logs.TryGetValue(id, out ApiLog log)) return null;
            log.Responses.Add($"{name}: {response}");
            log.ElapsedMs = elapsedMs;
            return log;
        }

        public static ApiLog GetApiLog(Guid id) => Logs.TryGetValue(id, out ApiLog log) ? log : null;
    }

    public static class Cache
    {
        private static Pawn player;
        private static Game playerGame;

        public static Pawn GetPlayer() => playerGame == Current.Game ? player : null;

        /// <summary>The pawn the player speaks as, made when the player first types in this game.</summary>
        internal static Pawn EnsurePlayer()
        {
            if (GetPlayer() == null)
            {
                player = new Pawn { LabelShort = "Player", thingIDNumber = Current.Game.GetNextThingID(), Faction = Faction.OfPlayer };
                playerGame = Current.Game;
            }
            return player;
        }
    }
}

namespace RimTalk.Prompt
{
    public class PromptContext
    {
        public Map Map { get; set; }
        public List<Pawn> AllPawns { get; set; }
    }

    public class VariableStore
    {
        private readonly Dictionary<string, string> _variables = new Dictionary<string, string>();
        public IDictionary<string, string> Variables => _variables;
    }

    public class PromptManager
    {
        public static PromptManager Instance { get; } = new PromptManager();
        public VariableStore VariableStore = new VariableStore();
        public static PromptContext LastContext { get; set; }

        /// <summary>Fills each {{name}} from the registered variables, then the stored ones, else empty.</summary>
        public string Build(string template, PromptContext context) =>
            Regex.Replace(template, @"\{\{\s*(\w+)\s*\}\}", m =>
                ContextHookRegistry.TryResolve(m.Groups[1].Value, context, out string value) ? value
                : VariableStore.Variables.TryGetValue(m.Groups[1].Value, out string stored) ? stored : "");
    }
}

namespace RimTalk.API
{
    public static class ContextHookRegistry
    {
        private class Hook { public string Name, ModId; public Func<object, string> Getter; public int Priority; }
        private static readonly List<Hook> Hooks = new List<Hook>();

        public static void RegisterContextVariable(string name, string modId, Func<object, string> getter, string description, int priority)
        {
            Hooks.RemoveAll(h => h.Name == name && h.ModId == modId);
            Hooks.Add(new Hook { Name = name, ModId = modId, Getter = getter, Priority = priority });
        }

        public static void UnregisterMod(string modId) => Hooks.RemoveAll(h => h.ModId == modId);

        internal static bool TryResolve(string name, object context, out string value)
        {
            Hook hook = Hooks.Where(h => h.Name == name).OrderByDescending(h => h.Priority).FirstOrDefault();
            value = hook?.Getter(context);
            return hook != null;
        }
    }
}

namespace RimTalk
{
    public class RimTalkMod : Mod
    {
        public RimTalkMod(ModContentPack content) : base(content) { GetSettings<RimTalkSettings>(); }
    }

    /// <summary>RimTalk's saved settings: here only the stored prompt variables.</summary>
    public class RimTalkSettings : ModSettings
    {
        public override void ExposeData()
        {
            IDictionary<string, string> vars = PromptManager.Instance.VariableStore.Variables;
            List<string> names = vars.Keys.ToList(), texts = vars.Values.ToList();
            Scribe_Collections.Look(ref names, "variableNames", LookMode.Value);
            Scribe_Collections.Look(ref texts, "variableTexts", LookMode.Value);
            if (Scribe.mode == LoadSaveMode.LoadingVars && names != null && texts != null)
                for (int i = 0; i < names.Count && i < texts.Count; i++) vars[names[i]] = texts[i];
        }
    }

    /// <summary>Runs a conversation as RimTalk does; the replies come from the caller instead of an AI.</summary>
    public static class TalkService
    {
        public const string Template = "Speakers: {{speakers}}\nWhat they remember:\n{{memory_chain}}\nContinue their conversation.";
        private static ApiLog current;

        /// <summary>Builds the prompt for the talk and logs its request, and the player's line when one was typed.</summary>
        public static ApiLog StartTalk(Pawn initiator, Pawn recipient, List<Pawn> pawns, string playerLine = null)
        {
            var context = new PromptContext { Map = Find.CurrentMap, AllPawns = pawns };
            PromptManager.LastContext = context;
            string prompt = PromptManager.Instance.Build(Template.Replace("{{speakers}}", string.Join(", ", pawns.Select(p => p.LabelShort))), context);
            var request = new TalkRequest
            {
                Initiator = initiator,
                Recipient = recipient,
                RawPrompt = prompt,
                TalkType = playerLine != null ? TalkType.User : TalkType.Chitchat,
                Participants = pawns,
            };
            current = ApiHistory.AddRequest(request, playerLine != null ? Channel.User : Channel.Query);
            if (!string.IsNullOrEmpty(playerLine)) ApiHistory.AddUserHistory(Cache.EnsurePlayer(), initiator, playerLine);
            return current;
        }

        /// <summary>Logs one reply line, "Name: text", of the current talk.</summary>
        public static ApiLog Reply(string line)
        {
            int colon = line.IndexOf(':');
            string name = colon > 0 ? line.Substring(0, colon).Trim() : "";
            string text = colon > 0 ? line.Substring(colon + 1).Trim() : line.Trim();
            return current == null ? null : ApiHistory.AddResponse(current.Id, text, name, "Chitchat", null, 0);
        }
    }
}
