/*
 * Builds the donation card: one button per preset and a free-amount field, both leading to Start.
 * Start asks the API for a checkout URL and opens it in the system browser. A busy flag blocks
 * overlapping requests, and the note label reports progress or errors. Presets are sent by key
 * with zero cents, while the free amount is parsed into cents and checked against the offer's
 * bounds first.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using UIButton = UnityEngine.UIElements.Button;

namespace Selbevan.Client
{
    // """PLAY FREE""" — the donation card: fixed presets and a free amount, each
    // one opening the platform's own hosted checkout in the system browser. No
    // payment data ever touches the game (§§93, 94); whether a card was charged is
    // the webhook's word (E-029), so no balance or claim can come from here.
    public class SupportCard
    {
        public readonly VisualElement Root;

        private readonly ApiClient api;
        private readonly KInput amount;
        private readonly Label note;
        private bool busy;
        private readonly SupportOffer offer;

        public SupportCard(ApiClient api, SupportOffer offer)
        {
            this.api = api;
            this.offer = offer;

            Root = K.Card("mb-8");
            Ui.In(K.Text(I18n.T("ui.support.title"), "t-16", "t-medium"), Root);
            Ui.In(K.Text(I18n.T("ui.support.text"), "c-2", "t-13", "wrap", "mt-4", "mb-12"), Root);

            VisualElement presets = Ui.In(K.Box("wrap-row"), Root);
            // A null preset list just yields no preset buttons.
            foreach (SupportOffer.Preset preset in offer.presets ?? Array.Empty<SupportOffer.Preset>())
            {
                string key = preset.key;
                string label = (I18n.Has("ui.support." + key)
                    ? I18n.T("ui.support." + key) + "  ·  " : "") + Money(preset.amount_cents);
                // A preset sends its key and zero cents; the returned task is not awaited.
                Ui.In(Ui.Cls(K.Button(label, () => Start(key, 0), K.Tone.Secondary), "mr-8", "mb-8"), presets);
            }

            VisualElement custom = Ui.In(K.Box("row", "mt-4"), Root);
            custom.style.alignItems = Align.FlexEnd;
            amount = Ui.In(K.Input(I18n.T("ui.support.amount", ("currency", Symbol())), false)
                .Small().OnSubmit(StartFree), custom);
            amount.style.width = 180;
            Ui.In(Ui.Cls(K.Button(I18n.T("ui.support.give"), StartFree, K.Tone.Primary), "ml-8"), custom);

            note = Ui.In(K.Text("", "t-13", "wrap", "mt-8"), Root);
            Ui.Show(note, false);
        }

        /// <summary>
        /// "EUR" or an empty currency shows "€"; any other code is shown as is.
        /// </summary>
        private string Symbol() { return offer.currency == "EUR" || string.IsNullOrEmpty(offer.currency) ? "€" : offer.currency; }

        private string Money(long cents)
        {
            // Whole amounts drop decimals: 500 gives "5", 250 gives "2.50", which becomes "2,50"
            // under the de locale.
            string s = (cents % 100 == 0 ? (cents / 100).ToString(CultureInfo.InvariantCulture)
                : (cents / 100d).ToString("0.00", CultureInfo.InvariantCulture));
            if (I18n.Locale == "de") s = s.Replace('.', ',');
            return s + " " + Symbol();
        }

        private void StartFree()
        {
            // Accepts input such as "12,50 €", turning it into "12.50" before parsing.
            string s = amount.Value.Trim().Replace(',', '.').Replace("€", "").Trim();
            // Unparseable input becomes -1; "3.999" gives 399.9, which rounds to 400 cents.
            long cents = double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                ? (long)Math.Round(value * 100) : -1;
            // A bound of zero or less means no limit on that side.
            if (cents < 0 || (offer.min_cents > 0 && cents < offer.min_cents)
                || (offer.max_cents > 0 && cents > offer.max_cents))
            {
                Say(I18n.T("ui.support.range", ("min", Money(offer.min_cents)), ("max", Money(offer.max_cents))), true);
                return;
            }
            Start("", cents);
        }

        private async Task Start(string preset, long amountCents)
        {
            // A second click while a checkout request is pending is ignored.
            if (busy) return;
            busy = true;
            Say("", false);
            try
            {
                string url = await api.StartSupportCheckout(preset, amountCents);
                // Returns to the main thread before touching the label or opening the browser.
                await Awaiters.MainThread;
                if (string.IsNullOrEmpty(url)) { Say(I18n.ApiError("SERVER_ERROR"), true); return; }
                Application.OpenURL(url);
                Say(I18n.T("ui.support.opened"), false);
            }
            catch (ApiException e)
            {
                await Awaiters.MainThread;
                Say(e.Code == "NETWORK_ERROR" ? I18n.T("hud.connectionLost")
                    : e.Code == "INVALID_AMOUNT" ? I18n.T("ui.support.range", ("min", Money(offer.min_cents)), ("max", Money(offer.max_cents)))
                    : I18n.ApiError(e.Code), true);
            }
            finally
            {
                // The finally block also returns to the main thread, so busy is reset there
                // whatever the outcome, and the buttons work again.
                await Awaiters.MainThread;
                busy = false;
            }
        }

        private void Say(string text, bool isError)
        {
            note.text = text;
            note.style.color = isError ? Theme.Danger : Theme.TextSecondary;
            // The note is hidden whenever the text is empty, which is how Start clears an old
            // message.
            Ui.Show(note, text.Length > 0);
        }
    }
}
