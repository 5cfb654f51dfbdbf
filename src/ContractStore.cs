/*
 * Caches the contract board and every contract seen, one store per session held in a static
 * dictionary, so all callers share it. Board messages replace Board, clear Waiting, remember each
 * offer by quest id and raise Changed. Player state updates remember the active contracts. Lookups
 * prefer the player's active contracts over remembered ones. The formatting helpers build a title,
 * a goal, a description and the seconds left, rounded up from the server clock. Logging out drops
 * the board and the remembered contracts.
 */
using System;
using System.Collections.Generic;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The contract board, decoded. One per connection, shared by everything
    /// that shows contracts.
    /// </summary>
    public class ContractStore
    {
        /// <summary>
        /// Entries are added by For and never removed.
        /// </summary>
        private static readonly Dictionary<GameSession, ContractStore> stores =
            new Dictionary<GameSession, ContractStore>();

        public static ContractStore For(GameSession session)
        {
            if (!stores.TryGetValue(session, out var store))
                stores[session] = store = new ContractStore(session);
            return store;
        }

        private readonly GameSession session;
        /// <summary>
        /// Quest id to the last ContractInfo seen, from either an offer or an active contract. A
        /// later sighting overwrites an earlier one.
        /// </summary>
        private readonly Dictionary<string, ContractInfo> known = new Dictionary<string, ContractInfo>();

        /// <summary>
        /// Server sector id → the sector's own name; by default the id itself.
        /// </summary>
        public Func<string, string> SectorName = id => id;

        public ContractBoard Board { get; private set; }
        /// <summary>
        /// Set by Request and cleared by any incoming board, requested or not.
        /// </summary>
        public bool Waiting { get; private set; }
        public event Action Changed;

        private ContractStore(GameSession session)
        {
            this.session = session;
            session.MessageReceived += msg =>
            {
                if (msg.PayloadCase != ServerMessage.PayloadOneofCase.ContractBoard) return;
                Board = msg.ContractBoard;
                Waiting = false;
                foreach (var offer in Board.Offers)
                    if (offer.Quest != null) known[offer.Quest.Id] = offer;
                Changed?.Invoke();
            };
            // Accepted contracts arrive with the player state.
            session.PlayerStateChanged += () =>
            {
                if (session.Player == null) return;
                // Remembered contracts are not removed when they leave the active list, so
                // Contract can still resolve them afterwards.
                foreach (var contract in session.Player.ActiveContracts)
                    if (contract.Quest != null) known[contract.Quest.Id] = contract;
            };
            session.PhaseChanged += () =>
            {
                // Returning to the start screen forgets the board and every remembered
                // contract.
                if (session.Phase != SessionPhase.LoggedOut) return;
                Board = null;
                known.Clear();
            };
        }

        /// <summary>Contract quests carry this id prefix.</summary>
        public static bool IsContract(string questId) =>
            questId != null && questId.StartsWith("contract.");

        /// <summary>
        /// Null or empty ids give null. Active contracts are searched before the remembered map, so
        /// the player's own copy wins.
        /// </summary>
        public ContractInfo Contract(string questId)
        {
            if (string.IsNullOrEmpty(questId)) return null;
            if (session.Player != null)
                foreach (var contract in session.Player.ActiveContracts)
                    if (contract.Quest != null && contract.Quest.Id == questId)
                        return contract;
            return known.TryGetValue(questId, out var offer) ? offer : null;
        }

        public QuestInfo Quest(string questId) => Contract(questId)?.Quest;

        /// <summary>Ask for the board; Waiting holds until it arrives.</summary>
        public void Request()
        {
            // Set before sending, so a board that arrives quickly still clears it.
            Waiting = true;
            session.Send(new ClientMessage { RequestContractBoard = new RequestContractBoard() });
        }

        /// <summary>
        /// The title plus the goal, e.g. "Title  ·  18 × Mesh Drone".
        /// </summary>
        public string Name(ContractInfo contract)
        {
            if (contract?.Quest == null) return "";
            var title = I18n.Def("contractKinds", contract.Quest.NameKey);
            var goal = Goal(contract);
            // Without a goal, the name is the title alone.
            return goal.Length > 0 ? title + "  ·  " + goal : title;
        }

        /// <summary>The goal line alone: `18 × Mesh Drone`.</summary>
        public string Goal(ContractInfo contract)
        {
            var quest = contract?.Quest;
            if (quest == null) return "";
            // A null target is treated as empty, so every case can format it.
            var target = quest.ConditionTarget ?? "";
            switch (quest.ConditionKind)
            {
                case QuestConditionKind.DestroyNpcs:
                case QuestConditionKind.CollectResource:
                    return I18n.Number(quest.ConditionCount) + " × " + session.NameOf(target);
                case QuestConditionKind.DeliverToStation:
                {
                    // Only the last '/'-separated segment is named. Example: "a/b/ore" looks up
                    // NameOf("ore").
                    var parts = target.Split('/');
                    var thing = parts.Length > 0 ? session.NameOf(parts[parts.Length - 1]) : target;
                    return I18n.Number(quest.ConditionCount) + " × " + thing;
                }
                case QuestConditionKind.ReachSector:
                    return SectorName(target);
                default:
                    // For other kinds the count is shown only when it is above 1; otherwise the
                    // goal is empty.
                    return quest.ConditionCount > 1 ? I18n.Number(quest.ConditionCount) : "";
            }
        }

        /// <summary>
        /// Returns empty when there is no quest.
        /// </summary>
        public string Description(ContractInfo contract) =>
            contract?.Quest != null
                ? I18n.Def("contractKindDescriptions", contract.Quest.DescriptionKey)
                : "";

        /// <summary>Seconds until the contract expires, read off the server clock.</summary>
        public long SecondsLeft(ContractInfo contract) =>
            contract != null
                ? Math.Max(0, (contract.ExpiresAtUnixMs - session.ServerNowUnixMs + 999) / 1000)
                : 0;
    }
}
