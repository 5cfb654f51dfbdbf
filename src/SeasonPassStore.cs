/*
 * Keeps the latest season pass state from the server and the notice for the last claim or unlock,
 * and raises Changed when either changes. The constructor subscribes to session messages, shop
 * results and phase changes. OnMessage replaces State wholesale, while OnShopResult clears the
 * busy lock and sets a notice due to expire after 6 seconds. Claim and Unlock send their requests
 * and hold a 6-second busy window against repeats. Tick clears an expired notice when called.
 */
using System;
using UnityEngine;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>Stand des Saisonpasses und die Meldung zur letzten Anfrage.</summary>
    public class SeasonPassStore
    {
        readonly GameSession session;
        /// <summary>
        /// Unscaled time after which Tick clears the notice.
        /// </summary>
        float noticeUntil;
        float busyUntil;    // kurze Sperre gegen Doppelklicks

        public SeasonPassState State { get; private set; }

        public string Notice { get; private set; } = "";
        public bool NoticeIsError { get; private set; }
        public event Action Changed;

        public SeasonPassStore(GameSession session)
        {
            this.session = session;
            session.MessageReceived += OnMessage;
            session.ShopResultReceived += OnShopResult;
            // Entering play drops the pass state and any notice, so the panel shows nothing
            // until a new state is requested.
            session.PhaseChanged += () =>
            {
                if (session.Phase != SessionPhase.Playing) return;
                State = null;
                Notice = "";
                Changed?.Invoke();
            };
        }

        public bool Active => State != null && State.Active;
        /// <summary>
        /// busyUntil starts at 0, so the store is not busy until a claim or unlock sets it.
        /// </summary>
        public bool Busy => Time.unscaledTime < busyUntil;

        public void Request()
        {
            session.Send(new ClientMessage { RequestSeasonPass = new RequestSeasonPass() });
        }

        /// <summary>Dieser Rang hält die Side schon.</summary>
        public bool Claimed(int level, SeasonPassTrack track)
        {
            // A null state counts as nothing claimed.
            if (State != null)
                foreach (var claimed in State.Claimed)
                    if (claimed.Level == level && claimed.Track == track) return true;
            return false;
        }

        /// <summary>Hat die Side inhaltlich irgendwas zu geben?</summary>
        public static bool Has(SeasonPassReward reward) => reward != null
            && (reward.Money > 0 || reward.Xp > 0 || reward.Premium > 0
                || reward.AmmoCount > 0 || !string.IsNullOrEmpty(reward.DesignId)
                || !string.IsNullOrEmpty(reward.TitleId));

        /// <summary>
        /// Freie Sides kann jeder am Rang holen, Premium-Sides nur mit
        /// freigeschaltetem Pass. Wer seine Premium-Punkte schon ohne Pass
        /// gesammelt hat, bekommt die Sides nach dem Kauf auf der Stelle.
        /// </summary>
        public bool Claimable(SeasonPassLevel level, SeasonPassTrack track)
        {
            // A reward is never claimable without an active pass, above the player's current
            // level, or once claimed. A free reward only needs content, while a premium one also
            // needs the pass unlocked.
            if (!Active || level.Level > State.Level || Claimed(level.Level, track)) return false;
            return track == SeasonPassTrack.Free
                ? Has(level.Free)
                : State.PremiumUnlocked && Has(level.Premium);
        }

        public int ClaimableCount()
        {
            // Counts each level's free and premium reward separately, so one level adds up to 2.
            // Without an active pass the count is 0.
            int n = 0;
            if (Active)
                foreach (var level in State.Levels)
                {
                    if (Claimable(level, SeasonPassTrack.Free)) n++;
                    if (Claimable(level, SeasonPassTrack.Premium)) n++;
                }
            return n;
        }

        public void Claim(int level, SeasonPassTrack track)
        {
            if (Busy) return;
            // Blocks further claims and unlocks for 6 seconds, or until a matching shop result
            // clears the lock.
            busyUntil = Time.unscaledTime + 6f;
            session.Send(new ClientMessage
            {
                ClaimSeasonPassReward = new ClaimSeasonPassReward { Level = level, Track = track },
            });
            Changed?.Invoke();
        }

        public void Unlock()
        {
            if (Busy) return;
            busyUntil = Time.unscaledTime + 6f;
            session.Shop(new ShopAction
            {
                Kind = ShopActionKind.UnlockSeasonPass,
                Currency = PriceRules.Token(Currency.Premium),
            });
            Changed?.Invoke();
        }

        void OnMessage(ServerMessage msg)
        {
            // Only season pass state payloads are used; any other message is ignored.
            if (msg.PayloadCase != ServerMessage.PayloadOneofCase.SeasonPassState) return;
            State = msg.SeasonPassState;
            Changed?.Invoke();
        }

        void OnShopResult(ShopResult result)
        {
            if (result.Kind != ShopActionKind.ClaimSeasonPassReward
                && result.Kind != ShopActionKind.UnlockSeasonPass) return;
            busyUntil = 0f;
            // A missing reason or the literal "ok" counts as success. Any other reason is looked
            // up as a translation key under "shopResult.".
            bool ok = string.IsNullOrEmpty(result.Reason) || result.Reason == "ok";
            Notice = ok
                ? result.Kind == ShopActionKind.UnlockSeasonPass ? I18n.T("ui.pass.unlocked") : I18n.T("ui.pass.claimed")
                : I18n.T("shopResult." + result.Reason);
            NoticeIsError = !ok;
            noticeUntil = Time.unscaledTime + 6f;
            Changed?.Invoke();
        }

        /// <summary>Stand der Ansicht hat sich geändert (Kauf-Modus) – neu zeichnen.</summary>
        public void Touch() => Changed?.Invoke();

        public bool Tick()
        {
            // Returns true only when it has just cleared a notice, so the caller knows to redraw.
            // It does not raise Changed.
            if (Notice.Length == 0 || Time.unscaledTime < noticeUntil) return false;
            Notice = "";
            return true;
        }
    }
}
