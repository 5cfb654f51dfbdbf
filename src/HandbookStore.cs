using System;
using System.Collections.Generic;
using UnityEngine;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The pilot's handbook: the catalogue's entries and tips, which of them this pilot has read,
    /// and the cards the HUD shows one at a time. A task card is an entry the server offers
    /// (HandbookOffer), a level card lists the entries a level-up unlocked, a release card is the
    /// catalogue's "new in this version" the server offers as "release:&lt;id&gt;". The server hears
    /// back through HandbookAck.
    /// </summary>
    public sealed class HandbookStore
    {
        public enum CardKind { Task, Level, Release }

        public sealed class Card
        {
            public CardKind Kind;
            /// <summary>The entry of a task card, the unlocked entries of a level card; empty for a release.</summary>
            public readonly List<HandbookEntryInfo> Entries = new List<HandbookEntryInfo>();
            public int Level;
            public ReleaseNote Release;
        }

        /// <summary>A "new in this version" card from the catalogue: its headlines, each maybe linking an entry.</summary>
        public sealed class ReleaseNote
        {
            public string CardId = "";
            public string NameKey = "";
            public readonly List<ReleaseLine> Lines = new List<ReleaseLine>();
        }

        public sealed class ReleaseLine
        {
            public string NameKey = "";
            /// <summary>Empty when the line links no entry.</summary>
            public string EntryId = "";
        }

        private const string HintsPref = "selbevan.handbook.hints";
        private const string SeenPref = "selbevan.handbook.seen.";
        private const string ReleasePrefix = "release:";
        /// <summary>Quiet time after a card before the next one may come up.</summary>
        private const float GapSeconds = 20f;

        /// <summary>Task cards and refusal tips; a mandatory entry comes up even when they are off.</summary>
        public static bool HintsOn
        {
            get => PlayerPrefs.GetInt(HintsPref, 1) == 1;
            set => PlayerPrefs.SetInt(HintsPref, value ? 1 : 0);
        }

        private readonly GameSession session;
        private readonly List<Card> queue = new List<Card>();
        private readonly HashSet<string> seen = new HashSet<string>();
        /// <summary>The account whose read entries are loaded; null before the first look.</summary>
        private string seenFor;
        /// <summary>The level the last player state had; -1 until one arrives after a Welcome.</summary>
        private int knownLevel = -1;
        private float gapUntil;

        public event Action Changed;

        public HandbookStore(GameSession session)
        {
            this.session = session;
            session.WelcomeReceived += OnWelcome;
            session.CatalogueChanged += () => Changed?.Invoke();
            session.PlayerStateChanged += OnPlayerState;
            session.MessageReceived += OnMessage;
        }

        public bool Available => session.Catalogue != null && session.Catalogue.HandbookEntries.Count > 0;

        public static string Title(HandbookEntryInfo entry) => I18n.Def("handbook", entry.NameKey);

        /// <summary>The body in the wording for this client's input: the touch text where the entry has one.</summary>
        public static string Body(HandbookEntryInfo entry) =>
            I18n.Def("handbookTexts", SelbevanApp.Touch && !string.IsNullOrEmpty(entry.BodyKeyTouch) ? entry.BodyKeyTouch : entry.BodyKey);

        public HandbookEntryInfo Entry(string id)
        {
            if (string.IsNullOrEmpty(id) || session.Catalogue == null) return null;
            foreach (HandbookEntryInfo entry in session.Catalogue.HandbookEntries)
                if (entry.Id == id) return entry;
            return null;
        }

        /// <summary>Above the pilot's level: listed, not readable.</summary>
        public bool Locked(HandbookEntryInfo entry) =>
            entry.UnlockLevel > (session.Player != null ? session.Player.Level : 0);

        public bool Seen(string id)
        {
            LoadSeen();
            return seen.Contains(id);
        }

        /// <summary>Reading an entry: marks it read here and tells the server.</summary>
        public void Open(HandbookEntryInfo entry)
        {
            if (entry == null) return;
            Ack(entry.Id, HandbookAckAction.Opened);
            MarkSeen(entry.Id);
        }

        /// <summary>The next card to show, or null while deferred, during the gap, or with none waiting.</summary>
        public Card Next(bool defer)
        {
            if (defer || Time.unscaledTime < gapUntil) return null;
            while (queue.Count > 0)
            {
                Card card = queue[0];
                queue.RemoveAt(0);
                if (card.Kind != CardKind.Task) return card;
                // A task card is checked when it comes up: hints may have been turned off since.
                HandbookEntryInfo entry = card.Entries[0];
                if (Entry(entry.Id) != null && !Locked(entry) && (HintsOn || entry.Mandatory)) return card;
            }
            return null;
        }

        public void Shown(Card card)
        {
            foreach (string id in AckIds(card)) Ack(id, HandbookAckAction.Shown);
        }

        /// <summary>The card was closed, through its link (opened) or its dismiss button.</summary>
        public void Finish(Card card, bool opened)
        {
            if (card == null) return;
            foreach (string id in AckIds(card)) Ack(id, opened ? HandbookAckAction.Opened : HandbookAckAction.Dismissed);
            // Closing a task card counts as having read it; a level card only lists its entries.
            if (card.Kind == CardKind.Task) MarkSeen(card.Entries[0].Id);
            gapUntil = Time.unscaledTime + GapSeconds;
        }

        public void DevGapOver() => gapUntil = 0f;

        /// <summary>The catalogue's tip for a refusal shown with this text; null without one or with hints off.</summary>
        public HandbookHint HintFor(string refusalText)
        {
            if (!HintsOn || string.IsNullOrEmpty(refusalText) || session.Catalogue == null) return null;
            foreach (HandbookHint hint in session.Catalogue.HandbookHints)
            {
                if (string.IsNullOrEmpty(hint.On)) continue;
                string text = I18n.T(hint.On);
                if (refusalText == text || refusalText.Contains(text)) return hint;
            }
            return null;
        }

        private void OnWelcome()
        {
            queue.Clear();
            knownLevel = -1;
            if (LoadSeen()) Changed?.Invoke();
        }

        /// <summary>Reads the current account's read entries when another account's are loaded; true when it did.</summary>
        private bool LoadSeen()
        {
            string account = session.Account != null ? session.Account.id.ToString() : "";
            if (account == seenFor) return false;
            seenFor = account;
            seen.Clear();
            foreach (string id in PlayerPrefs.GetString(SeenPref + account, "").Split(','))
                if (id.Length > 0) seen.Add(id);
            return true;
        }

        private void OnPlayerState()
        {
            PlayerState player = session.Player;
            if (player == null) return;
            int level = player.Level;
            // The first state after a Welcome only sets where the pilot stands.
            if (knownLevel >= 0 && level > knownLevel && session.Catalogue != null)
            {
                var card = new Card { Kind = CardKind.Level, Level = level };
                foreach (HandbookEntryInfo entry in session.Catalogue.HandbookEntries)
                    if (entry.UnlockLevel > knownLevel && entry.UnlockLevel <= level && !Seen(entry.Id))
                        card.Entries.Add(entry);
                card.Entries.Sort((a, b) => a.Sort.CompareTo(b.Sort));
                if (card.Entries.Count > 0) queue.Add(card);
            }
            knownLevel = level;
        }

        private void OnMessage(ServerMessage msg)
        {
            if (msg.PayloadCase != ServerMessage.PayloadOneofCase.HandbookOffer) return;
            string id = msg.HandbookOffer.EntryId ?? "";
            if (id.StartsWith(ReleasePrefix, StringComparison.Ordinal))
            {
                ReleaseNote release = Release(id.Substring(ReleasePrefix.Length));
                if (release != null) queue.Add(new Card { Kind = CardKind.Release, Release = release });
                return;
            }
            HandbookEntryInfo entry = Entry(id);
            if (entry == null) return;
            // The same entry offered again while it still waits is one card.
            foreach (Card waiting in queue)
                if (waiting.Kind == CardKind.Task && waiting.Entries[0].Id == id) return;
            var card = new Card { Kind = CardKind.Task };
            card.Entries.Add(entry);
            queue.Add(card);
        }

        private ReleaseNote Release(string cardId)
        {
            if (session.Catalogue == null) return null;
            foreach (var release in session.Catalogue.HandbookReleases)
            {
                if (release.CardId != cardId) continue;
                var note = new ReleaseNote { CardId = release.CardId, NameKey = release.NameKey };
                foreach (var line in release.Lines)
                    note.Lines.Add(new ReleaseLine { NameKey = line.NameKey, EntryId = line.EntryId });
                return note;
            }
            return null;
        }

        private static IEnumerable<string> AckIds(Card card)
        {
            if (card.Kind == CardKind.Release)
            {
                yield return ReleasePrefix + card.Release.CardId;
                yield break;
            }
            foreach (HandbookEntryInfo entry in card.Entries) yield return entry.Id;
        }

        private void Ack(string entryId, HandbookAckAction action)
        {
            session.Send(new ClientMessage { HandbookAck = new HandbookAck { EntryId = entryId, Action = action } });
        }

        private void MarkSeen(string id)
        {
            LoadSeen();
            if (!seen.Add(id)) return;
            PlayerPrefs.SetString(SeenPref + seenFor, string.Join(",", seen));
            Changed?.Invoke();
        }
    }
}
