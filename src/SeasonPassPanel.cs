/*
 * Renders the season pass into a given element from the store's current state and the session's
 * player, and draws nothing when either is missing or the pass is inactive. Build stacks its parts
 * in this order: the store's notice, optional banner art, a level card with a progress bar, the
 * premium offer or an unlocked badge, and one row per level. Each row gets two cells from Track,
 * which shows the reward's blocks, a text line from Describe and the claim state. Presses go back
 * to the store through Claim, Unlock and Touch, and each of these raises the store's Changed
 * event.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;
using static Selbevan.Client.K;

namespace Selbevan.Client
{
    /// <summary>Sides freier Ränge und Premium-Ränge aller Sichten.</summary>
    public class SeasonPassPanel
    {
        readonly GameSession session;
        readonly SelbevanApp app;
        readonly SeasonPassStore store;
        /// <summary>Der erste Druck fragt nach, der zweite kauft die Premium-Sides.</summary>
        bool armed;
        /// <summary>
        /// Unscaled time of the arming press. The confirm state only counts for 5 seconds after it.
        /// </summary>
        float armedAt;

        public SeasonPassPanel(GameSession session, SelbevanApp app, SeasonPassStore store)
        {
            this.session = session;
            this.app = app;
            this.store = store;
        }

        public void Build(VisualElement into, bool narrow)
        {
            var pass = store.State;
            var player = session.Player;
            if (pass == null || !pass.Active || player == null) return;

            // Shown only while the store holds a non-empty notice, and its tone follows whether
            // the last result failed.
            if (store.Notice.Length > 0)
                Ui.In(Ui.Cls(Notice(store.NoticeIsError ? NoticeTone.Danger : NoticeTone.Success,
                    store.Notice), "mb-12"), into);

            // The banner is optional: without the texture no art box is added, and the film
            // backdrop is skipped on phones.
            var title = Resources.Load<Texture2D>("Banners/pass-title");
            if (title != null)
            {
                var art = Ui.In(Box("map-place", "pass-title"), into);
                art.style.backgroundImage = new StyleBackground(title);
                if (SelbevanApp.Device != DeviceClass.Phone) FilmBackdrop.Show(art, "pass-title.mp4", 1280, 480);
            }

            var progress = Ui.In(Card("mb-8"), into);
            var top = Ui.In(Row(), progress);
            Ui.In(Text(I18n.T("ui.pass.level", ("level", pass.Level)),
                "t-20", "t-medium", "grow"), top);
            var claimable = store.ClaimableCount();
            if (claimable > 0)
                Ui.In(Badge(I18n.T("ui.pass.waiting", ("count", claimable)), BadgeTone.Success), top);

            // Holds the points threshold of the level the player is on, found by scanning the
            // level list. It stays 0 if no entry matches.
            long currentPoints = 0;
            foreach (var lvl in pass.Levels)
                if (lvl.Level == pass.Level) currentPoints = lvl.Points;
            var bar = Ui.In(Box("st-bar", "mt-12"), progress);
            var fill = Ui.In(Box("st-bar__fill"), bar);
            // The bar fills from the current threshold to the next one. With the current level at
            // 200, 260 points and the next level at 400, (260 − 200) / (400 − 200) gives 0.3, a 30
            // % fill. A next threshold of zero or less means the top level and is drawn full. A
            // next threshold not above the current one yields an empty bar instead of dividing by
            // zero or going negative.
            bool done = pass.NextLevelPoints <= 0;
            float ratio = done ? 1f
                : pass.NextLevelPoints > currentPoints
                    ? Mathf.Clamp01((float)(pass.Points - currentPoints) / (pass.NextLevelPoints - currentPoints))
                    : 0f;
            fill.style.width = Length.Percent(ratio * 100f);
            Ui.In(Text(done ? I18n.T("ui.pass.top", ("points", I18n.Number(pass.Points)))
                : I18n.T("ui.pass.progress", ("points", I18n.Number(pass.Points)),
                    ("next", I18n.Number(pass.NextLevelPoints))),
                "c-2", "t-12", "mt-8"), progress);

            // The offer appears only while premium is locked and at least one price exists. Only
            // the first price is shown and compared with the player's premium balance.
            if (!pass.PremiumUnlocked && pass.PremiumPrices.Count > 0)
            {
                var price = pass.PremiumPrices[0].Amount;
                bool enough = player.PremiumCurrency >= price;
                var offer = Ui.In(Card("mb-8"), into);
                Ui.In(Text(I18n.T("ui.pass.premiumTitle"), "t-16", "t-medium"), offer);
                Ui.In(Text(I18n.T("ui.pass.premiumText"), "c-2", "wrap", "mt-4"), offer);
                var stake = Ui.In(Box("row", "wrap-row", "mt-12"), offer);
                stake.style.alignItems = Align.Center;
                Ui.In(Ui.Cls(Price(price, Currency.Premium, enough), "mr-8"), stake);
                // Without enough currency the button opens the premium shop instead of unlocking.
                if (!enough)
                    Ui.In(Button(I18n.T("ui.pass.getPremium"),
                        () => app.Shell.Open("trade.premium"), Tone.Secondary, Size.M,
                        CurrencyIconName(Currency.Premium)), stake);
                else
                    Ui.In(Button(
                        I18n.T(armed && Time.unscaledTime - armedAt < 5f
                            ? "ui.pass.unlockConfirm" : "ui.pass.unlock"),
                        () =>
                        {
                            // Two presses within 5 seconds unlock the pass. The first press arms
                            // and calls Touch so listeners can rebuild with the confirm label; the
                            // second disarms and calls Unlock. A press after the 5 seconds have
                            // passed arms again instead of buying.
                            if (armed && Time.unscaledTime - armedAt < 5f)
                            {
                                armed = false;
                                store.Unlock();
                            }
                            else
                            {
                                armed = true;
                                armedAt = Time.unscaledTime;
                                store.Touch();
                            }
                        }, Tone.Primary, Size.M, CurrencyIconName(Currency.Premium)), stake).SetEnabled(!store.Busy);
            }
            else if (pass.PremiumUnlocked)
                Ui.In(Ui.Cls(Badge(I18n.T("ui.pass.premiumOpen"), BadgeTone.Premium), "mb-8"), into).style.alignSelf = Align.FlexStart;

            foreach (var level in pass.Levels)
            {
                bool reached = level.Level <= pass.Level;
                var row = Ui.In(Box("d-row", "mb-8"), into);
                if (narrow)
                {
                    row.style.flexDirection = FlexDirection.Column;
                    row.style.alignItems = Align.Stretch;
                }
                // A row is highlighted when its level is reached and at least one of its two
                // rewards can still be claimed.
                row.EnableInClassList("d-row--on",
                    reached && (store.Claimable(level, SeasonPassTrack.Free)
                        || store.Claimable(level, SeasonPassTrack.Premium)));
                var head = Ui.In(Col("no-shrink"), row);
                // The level column has a fixed width of 110 when the row is side by side, and
                // sizes to its content when the row is stacked.
                head.style.width = narrow ? StyleKeyword.Auto : 110f;
                Ui.In(Text(I18n.T("ui.pass.levelShort", ("level", level.Level)),
                    "t-16", reached ? "t-medium" : "c-muted"), head);
                Ui.In(Text(I18n.T("ui.pass.points", ("points", I18n.Number(level.Points))),
                    "c-muted", "t-12"), head);
                Track(row, level, SeasonPassTrack.Free, level.Free, narrow);
                Track(row, level, SeasonPassTrack.Premium, level.Premium, narrow);
            }
        }

        /// <summary>
        /// Adds one reward cell for a level and track: a track icon, then either a dash for an
        /// empty reward or the reward's blocks and text, then its state. State is checked in order:
        /// a claimed reward shows a check and a claimable one shows a claim button. Otherwise a
        /// lock appears only on premium cells while premium is locked, so a free cell of an
        /// unreached level shows no marker.
        /// </summary>
        void Track(VisualElement row, SeasonPassLevel level, SeasonPassTrack track,
            SeasonPassReward reward, bool narrow)
        {
            var cell = Ui.In(Box("row", "grow"), row);
            cell.style.alignItems = Align.Center;
            // A zero flex basis makes the cell's share of the row come from growth rather than
            // from the size of its content.
            cell.style.flexBasis = 0;
            // Stacked rows space the cells vertically. Side by side, only the free cell gets a
            // right margin, which separates it from the premium cell.
            if (narrow) cell.style.marginTop = 6;
            else if (track == SeasonPassTrack.Free) cell.style.marginRight = 16;
            bool premium = track == SeasonPassTrack.Premium;
            Ui.In(Ui.Cls(Icon(premium ? "star" : "gift", 16f, premium ? Theme.Accent : Theme.TextSecondary),
                "mr-8"), cell);
            // An empty reward gets a dash and returns early, so it never shows a claim button,
            // check or lock.
            if (!SeasonPassStore.Has(reward))
            {
                Ui.In(Text("–", "c-muted", "grow"), cell);
                return;
            }
            var content = Ui.In(Box("row", "wrap-row", "grow"), cell);
            content.style.alignItems = Align.Center;
            content.style.flexShrink = 1;
            content.style.flexBasis = 0;
            if (reward.Money > 0)
                Ui.In(Ui.Cls(Price(reward.Money, Currency.Money, true), "mr-12"), content);
            if (reward.Premium > 0)
                Ui.In(Ui.Cls(Price(reward.Premium, Currency.Premium, true), "mr-12"), content);
            if (reward.AmmoCount > 0 && !string.IsNullOrEmpty(reward.AmmoId))
                Ui.In(Ui.Cls(ItemArt.Icon(session, reward.AmmoId, 22f), "mr-4"), content);
            if (!string.IsNullOrEmpty(reward.DesignId))
                Ui.In(Ui.Cls(ItemArt.Icon(session, reward.DesignId, 26f), "mr-4"), content);
            // Currencies are left out of the text because the price blocks above already show
            // them. An empty result adds no label.
            var detail = Describe(reward, false);
            if (detail.Length > 0)
            {
                var label = Ui.In(Text(detail, "t-13", "wrap"), content);
                label.style.flexShrink = 1;
            }

            // Copied into a local so the claim callback captures the level number.
            int number = level.Level;
            if (store.Claimed(number, track))
            {
                Ui.In(Ui.Cls(Icon("check", 16f, Theme.Success), "ml-8"), cell);
                return;
            }
            if (store.Claimable(level, track))
            {
                Ui.In(Ui.Cls(Button(I18n.T("ui.pass.claim"), () => store.Claim(number, track),
                    Tone.Primary, Size.S), "ml-8"), cell).SetEnabled(!store.Busy);
                return;
            }
            if (premium && !store.State.PremiumUnlocked)
                Ui.In(Ui.Cls(Icon("lock", 14f, Theme.TextMuted), "ml-8"), cell);
        }

        /// <summary>Ohne Währungen: die Währungsblöcke stehen schon in der Spalte.</summary>
        string Describe(SeasonPassReward reward, bool currencies = true)
        {
            // Adds one part per non-empty field in a fixed order (money, XP, premium, ammo,
            // design, title) and joins them with a spaced middle dot. A reward with none of these
            // returns an empty string. Ammo appears as its count, a × sign and the item name from
            // the session.
            var parts = new List<string>();
            if (currencies && reward.Money > 0) parts.Add(I18n.T("ui.pass.money", ("count", I18n.Number(reward.Money))));
            if (reward.Xp > 0) parts.Add(I18n.T("ui.pass.xp", ("count", I18n.Number(reward.Xp))));
            if (currencies && reward.Premium > 0) parts.Add(I18n.T("ui.pass.premium", ("count", I18n.Number(reward.Premium))));
            if (reward.AmmoCount > 0 && !string.IsNullOrEmpty(reward.AmmoId))
                parts.Add(I18n.Number(reward.AmmoCount) + " × " + session.NameOf(reward.AmmoId));
            if (!string.IsNullOrEmpty(reward.DesignId))
                parts.Add(I18n.T("ui.pass.design", ("name", DesignName(reward.DesignId))));
            if (!string.IsNullOrEmpty(reward.TitleId))
                parts.Add(I18n.T("ui.pass.title",
                    ("name", I18n.Has("titles." + reward.TitleId)
                        ? I18n.Def("titles", reward.TitleId) : I18n.T("season.rewardTitle"))));
            return string.Join("  ·  ", parts);
        }

        string DesignName(string id)
        {
            // Searches the catalogue's designs linearly by id. A missing catalogue or no match
            // falls back to a generic design label.
            if (session.Catalogue != null)
                foreach (var design in session.Catalogue.Designs)
                    if (design.Id == id) return I18n.Def("designs", design.NameKey);
            return I18n.T("season.rewardDesign");
        }
    }
}
