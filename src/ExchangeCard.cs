/*
 * A card that converts premium currency into credits. It reads the exchange offer from the session
 * catalogue and checks the typed amount against the offer and the player's balance. It shows the
 * rate, the yield, the limits and quick-pick chips. Typing or picking a chip sets the amount and
 * calls Refresh; Ask opens a confirmation view only when Problem finds nothing; Confirm checks
 * again and sends through the shared desk. OnAnswered, subscribed in the constructor, keeps only
 * answers tagged with Owner and shows a timed notice via Say. The confirming flag and the notice
 * fields are state that Refresh reads to pick the visible panel and notice, so each change to them
 * ends with a Refresh call.
 */
using System.Text;

using UnityEngine;
using UnityEngine.UIElements;

using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// Shop > Prices > Exchange — конвертация премиум-валюты в кредиты по курсу каталога.
    /// Запрос уходит через общий `ShopDesk`, а ответ карта обрабатывает сама — по владельцу тикета.
    ///
    /// Правила обмена: **минимум** (`Minimum` — меньше игрок запросить не может) и суточный
    /// **остаток** (`Remaining`). Оба проверяются на клиенте до того, как запрос вообще уйдёт.
    /// </summary>
    public class ExchangeCard
    {
        /// <summary>
        /// Tag passed to desk.Send and compared in OnAnswered and Refresh; answers and pending
        /// requests with any other owner are ignored by this card.
        /// </summary>
        private const string Owner = "shop.exchange";

        public readonly VisualElement Root;

        private readonly GameSession session;
        private readonly ShopDesk desk;

        private readonly KInput amount;
        private readonly VisualElement form;
        private readonly VisualElement quick;
        private readonly VisualElement question;
        private readonly VisualElement noticeSlot;
        private readonly Label rate;
        private readonly Label yield;
        private readonly Label limit;
        private readonly Label problem;
        private readonly Label questionText;
        private readonly Button start;
        private readonly Button confirm;

        /// <summary>
        /// True while the confirmation panel replaces the form; cleared on any edit, on cancel,
        /// before sending, on any answer, and by Refresh whenever the amount stops being valid.
        /// </summary>
        private bool confirming;
        /// <summary>
        /// Key "minimum:most" of the last chip build; it starts empty, so the first Refresh always
        /// builds the chips.
        /// </summary>
        private string quickKey = "";
        private string notice = "";
        private bool noticeError;
        /// <summary>
        /// Time.unscaledTime until which the notice stays visible; Ask sets it to 0 to hide an old
        /// notice once a new question opens.
        /// </summary>
        private float noticeUntil;

        /// <summary>Срабатывает, когда фокус уходит из поля ввода.</summary>
        public event System.Action Blurred;

        /// <summary>
        /// Builds the element tree once, subscribes to desk.Answered and ends with Refresh, so
        /// labels and chips are filled before first display.
        /// </summary>
        public ExchangeCard(GameSession session, ShopDesk desk)
        {
            this.session = session;
            this.desk = desk;

            // ---- корень ----
            Root = K.Card("pr-x", "mb-12");

            VisualElement head = Ui.In<VisualElement>(K.Row(), Root);
            Ui.In<VisualElement>(Ui.Cls<VisualElement>(K.CurrencyIcon(Currency.Premium, 24f), "mr-8"), head);
            VisualElement title = Ui.In<VisualElement>(K.Col("grow"), head);
            Ui.In<Label>(K.Text(I18n.T("ui.prices.exchange.title"), "t-18", "t-medium"), title);
            rate = Ui.In<Label>(K.Text("", "c-2", "t-13"), title);

            Ui.In<VisualElement>(Ui.Cls<VisualElement>(K.Notice(K.NoticeTone.Warning, I18n.T("ui.prices.exchange.oneWayTitle"), I18n.T("ui.prices.exchange.oneWay")), "mt-12"), Root);

            // ---- форма ввода ----
            form = Ui.In<VisualElement>(K.Box("mt-12"), Root);
            VisualElement entry = Ui.In<VisualElement>(K.Box("pr-x__entry"), form);

            // В поле остаются только цифры: "123abc" не должно превращаться в 123.
            amount = Ui.In<KInput>(Ui.Cls<KInput>(PageTouch.Numeric(K.Input(I18n.T("ui.prices.exchange.amount"), false, 9)), "pr-x__amount"), entry);
            amount.Field.RegisterValueChangedCallback(evt =>
            {
                string clean = Digits(evt.newValue);
                if (clean != evt.newValue)
                {
                    // Writing without notify keeps the cleaned value from firing this same
                    // callback again.
                    amount.Field.SetValueWithoutNotify(clean);
                }

                // Любая правка означает, что подтверждение для прежнего числа уже не то.
                confirming = false;
                Refresh();
            });
            amount.Field.RegisterCallback<FocusOutEvent>(_ => Blurred?.Invoke());
            // Submitting the field runs Ask, the same handler as the start button, so Ask must do
            // its own checks rather than rely on the button being disabled.
            amount.OnSubmit(Ask);

            // ---- быстрый выбор сумм: чипы «min / ×5 / ×10 / ×50 / все», пересобираются в Refresh ----
            quick = Ui.In<VisualElement>(K.Box("wrap-row", "pr-x__quick"), entry);

            VisualElement yieldRow = Ui.In<VisualElement>(K.Row("mt-4"), form);
            Ui.In<Label>(K.Text(I18n.T("ui.prices.exchange.youGet"), "c-2", "grow"), yieldRow);
            Ui.In<VisualElement>(Ui.Cls<VisualElement>(K.CurrencyIcon(Currency.Money, 20f), "mr-8"), yieldRow);
            yield = Ui.In<Label>(K.Text("", "t-30", "t-light", "c-credits"), yieldRow);

            limit = Ui.In<Label>(K.Text("", "c-muted", "t-12", "wrap", "mt-4"), form);
            problem = Ui.In<Label>(K.Text("", "c-danger", "t-12", "wrap", "mt-4"), form);

            VisualElement actions = Ui.In<VisualElement>(K.Row("mt-12"), form);
            Ui.In<VisualElement>(K.Spacer(), actions);
            // Refresh enables this button only when the amount is ready and the desk is not busy.
            start = Ui.In<Button>(K.Button(I18n.T("ui.prices.exchange.start"), Ask), actions);

            // ---- вопрос: текст с суммой и итогом ставится в Refresh ----
            question = Ui.In<VisualElement>(K.Box("mt-12"), Root);
            questionText = Ui.In<Label>(K.Text("", "t-16", "t-medium", "wrap"), question);
            Ui.In<Label>(K.Text(I18n.T("ui.prices.exchange.final"), "c-2", "wrap", "mt-4"), question);

            VisualElement questionActions = Ui.In<VisualElement>(K.Row("mt-12"), question);
            Ui.In<VisualElement>(K.Spacer(), questionActions);
            Ui.In<Button>(Ui.Cls<Button>(K.Button(I18n.T("shop.cancel"), () =>
            {
                confirming = false;
                Refresh();
            }, K.Tone.Ghost), "mr-8"), questionActions);
            // Refresh enables this only while the desk is not busy; Confirm still checks
            // everything again before sending.
            confirm = Ui.In<Button>(K.Button(I18n.T("ui.prices.exchange.confirm"), Confirm, K.Tone.Danger), questionActions);

            noticeSlot = Ui.In<VisualElement>(K.Box(), Root);

            desk.Answered += OnAnswered;

            Refresh();
        }

        /// <summary>Фокус сейчас внутри поля ввода суммы.</summary>
        public bool Editing
        {
            get
            {
                // A detached field has no panel and so no focus to ask about.
                if (amount.Field.panel == null)
                {
                    return false;
                }

                // Walks up from the focused element, so focus on any element nested inside the
                // field also counts as editing.
                for (VisualElement node = amount.Field.focusController?.focusedElement as VisualElement; node != null; node = node.parent)
                {
                    if (node == amount.Field)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>Снимает фокус с поля ввода, если он там.</summary>
        public void Release()
        {
            if (Editing)
            {
                amount.Field.Blur();
            }
        }

        /// <summary>Оставляет только цифры: вставка «1 234» не должна сломаться
        /// из-за пробела или внезапной буквы.</summary>
        private static string Digits(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();
            foreach (char c in text)
            {
                // Only ASCII '0' to '9' pass: "1 234" becomes "1234", "a-5" becomes "5"; the
                // result may still be too long for a long, and Amount then reads 0.
                if (c >= '0' && c <= '9')
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        /// <summary>Введённое число; 0, если его не разобрать.</summary>
        private long Amount => long.TryParse(amount.Value, out long value) ? value : 0;

        /// <summary>Что мешает запросу уйти прямо сейчас: выключен / нет премиум-валюты /
        /// суточный лимит исчерпан / ниже минимума / больше баланса / больше остатка.
        /// Сначала причина «вообще нельзя», потом границы для этого числа.
        /// </summary>
        private static string Problem(ExchangeOffer offer, long value, long balance)
        {
            // Checks run in order and the first hit wins. Example with Minimum 10, Remaining 50
            // and balance 30: value 5 gives the below-minimum text, 40 gives insufficient premium
            // because balance is checked before Remaining, and 0 gives "".
            if (!offer.Enabled)
            {
                return PriceRules.ReasonText("exchange_disabled", Currency.Money);
            }

            if (balance <= 0)
            {
                return I18n.T("ui.prices.exchange.noPremium");
            }

            if (offer.Remaining <= 0)
            {
                return PriceRules.ReasonText("exchange_daily_limit", Currency.Money);
            }

            // An empty field is not an error, but only after the offer-level checks, so those
            // still show with nothing typed; Ask and Confirm reject zero separately.
            if (value <= 0)
            {
                return "";
            }

            if (value < offer.Minimum)
            {
                return I18n.T("ui.prices.exchange.belowMinimum", ("min", I18n.Number(offer.Minimum)));
            }

            if (value > balance)
            {
                return PriceRules.ReasonText("insufficient_premium", Currency.Money);
            }

            if (value > offer.Remaining)
            {
                return I18n.T("ui.prices.exchange.overLimit", ("left", I18n.Number(offer.Remaining)));
            }

            return "";
        }

        /// <summary>Курс, остаток, подсказки и быстрые чипы; чипы пересобираются,
        /// только когда меняются минимум или доступный максимум.</summary>
        public void Refresh()
        {
            PlayerState player = session.Player;
            // A null offer disables the whole card and leaves every label as it was.
            ExchangeOffer offer = PriceRules.Exchange(session.Catalogue, player);
            Root.SetEnabled(offer != null);
            if (offer == null || player == null)
            {
                return;
            }

            long balance = player.PremiumCurrency;
            // Largest amount allowed right now: balance 120 and Remaining 50 give 50; a disabled
            // offer gives 0, which leaves no chips.
            long most = offer.Enabled ? System.Math.Min(balance, offer.Remaining) : 0;
            long value = Amount;
            string reason = Problem(offer, value, balance);
            // Zero is never ready, even though Problem returns "" for it.
            bool ready = value > 0 && reason.Length == 0;
            if (!ready)
            {
                confirming = false;
            }

            rate.text = I18n.T("ui.prices.exchange.rate", ("credits", I18n.Number(offer.Rate)));
            // Example: value 15 at Rate 100 shows 1500, formatted by I18n.Number.
            yield.text = value > 0 ? I18n.Number(value * offer.Rate) : "–";

            // The daily line appears only when DailyLimit is above 0, and the minimum is appended
            // only when above 1, joined by a separator if both exist.
            string rest = offer.DailyLimit > 0
                ? I18n.T("ui.prices.exchange.leftToday", ("left", I18n.Number(offer.Remaining)), ("limit", I18n.Number(offer.DailyLimit)))
                : "";
            if (offer.Minimum > 1)
            {
                rest += (rest.Length > 0 ? "  ·  " : "") + I18n.T("ui.prices.exchange.minimum", ("min", I18n.Number(offer.Minimum)));
            }

            limit.text = rest;
            Ui.Show(limit, rest.Length > 0);

            problem.text = reason;
            Ui.Show(problem, reason.Length > 0);

            // This local shadows the field of the same name; the rebuild happens only when minimum
            // or most changed.
            string quickKey = offer.Minimum + ":" + most;
            if (quickKey != this.quickKey)
            {
                this.quickKey = quickKey;
                quick.Clear();

                // Chips are step, ×5, ×10 and ×50, each kept only if strictly below most. With
                // Minimum 10 and most 120: 10, 50 and 100, then "all 120"; 500 is dropped.
                long step = System.Math.Max(1L, offer.Minimum);
                foreach (long chip in new long[] { step, step * 5, step * 10, step * 50 })
                {
                    // Each chip's lambda keeps its own copy of the amount.
                    long pick = chip;
                    if (pick < most)
                    {
                        Ui.In<Button>(Ui.Cls<Button>(K.Button(I18n.Number(pick), () => Set(pick), K.Tone.Secondary, K.Size.S), "mr-8", "mb-8"), quick);
                    }
                }

                // «всё» — весь доступный остаток, если он не меньше минимума.
                if (most >= step)
                {
                    // A multiple equal to most is skipped by the strict check above because this
                    // chip already offers it.
                    long everything = most;
                    Ui.In<Button>(Ui.Cls<Button>(K.Button(I18n.T("ui.prices.exchange.all", ("amount", I18n.Number(everything))), () => Set(everything), K.Tone.Secondary, K.Size.S), "mb-8"), quick);
                }
            }

            Ui.Show(form, !confirming);
            Ui.Show(question, confirming);
            // Any pending desk request, from this card or another, blocks a new question.
            start.SetEnabled(ready && !desk.Busy);
            if (confirming)
            {
                questionText.text = I18n.T("ui.prices.exchange.question", ("premium", I18n.Number(value)), ("credits", I18n.Number(value * offer.Rate)));
                confirm.SetEnabled(!desk.Busy);
            }

            // Активный запрос сильнее старого текста: иначе сообщение прошлого обмена
            // выглядело бы ответом на нынешний, ещё не дошедший вопрос.
            noticeSlot.Clear();
            // Only this card's own pending ticket shows the pending notice; otherwise the last
            // notice may show instead.
            if (desk.Busy && desk.Pending != null && desk.Pending.Owner == Owner)
            {
                Ui.In<VisualElement>(Ui.Cls<VisualElement>(K.Notice(K.NoticeTone.Info, I18n.T("shop.actionPending")), "mt-12"), noticeSlot);
            }
            else if (notice.Length > 0 && Time.unscaledTime < noticeUntil)
            {
                // The notice stays only until noticeUntil; Say schedules a later Refresh that
                // drops it.
                Ui.In<VisualElement>(Ui.Cls<VisualElement>(K.Notice(noticeError ? K.NoticeTone.Danger : K.NoticeTone.Success, notice), "mt-12"), noticeSlot);
            }
        }

        /// <summary>
        /// Used by the chips; ends with Refresh so yield, problem and the start button follow the
        /// new amount.
        /// </summary>
        private void Set(long value)
        {
            amount.Value = value.ToString();
            Refresh();
        }

        private void Ask()
        {
            // Re-reads the offer because this runs from submit too, where the button's disabled
            // state does not apply.
            ExchangeOffer offer = PriceRules.Exchange(session.Catalogue, session.Player);
            if (offer == null || session.Player == null || desk.Busy)
            {
                return;
            }

            long value = Amount;
            if (value <= 0 || Problem(offer, value, session.Player.PremiumCurrency).Length > 0)
            {
                return;
            }

            confirming = true;
            // Hides the previous notice so it is not read as the answer to this question.
            noticeUntil = 0;
            Refresh();
        }

        private void Confirm()
        {
            ExchangeOffer offer = PriceRules.Exchange(session.Catalogue, session.Player);
            long value = Amount;
            // Checks again because balance, offer or field may have changed while the question was
            // open.
            if (!confirming || offer == null || session.Player == null || value <= 0 || Problem(offer, value, session.Player.PremiumCurrency).Length > 0)
            {
                return;
            }

            // Cleared before sending, so the form returns whether Send succeeds or not.
            confirming = false;
            // On a failed send nothing is pending; Refresh just shows the form again.
            if (!desk.Send(PriceRules.ExchangeAction(value), Owner, "", Currency.Premium, 0))
            {
                Refresh();
                return;
            }

            // Пакет мог потеряться: проверяем протухание запроса.
            Root.schedule.Execute(desk.Expire).StartingIn(6100);
            // If the desk now holds this card's ticket, Refresh shows the pending notice in place
            // of any old one.
            Refresh();
        }

        private void OnAnswered(ShopDesk.Ticket ticket, ShopResult result)
        {
            // Answers to tickets of other owners sharing the desk are not for this card.
            if (ticket == null || ticket.Owner != Owner)
            {
                return;
            }

            confirming = false;
            if (result == null)
            {
                // Это не отказ магазина: ответ просто не пришёл.
                Say(I18n.T("ui.shop.noAnswer"), true);
                return;
            }

            if (!ShopDesk.IsOk(result))
            {
                Say(PriceRules.ReasonText(result.Reason, Currency.Money), true);
                return;
            }

            // Cleared without notify so the change callback does not run; the Refresh inside Say
            // then works from the empty amount.
            amount.Field.SetValueWithoutNotify("");
            Say(PriceRules.Describe(ticket, result), false);
        }

        // ---------- уведомление ----------

        private void Say(string text, bool isError)
        {
            // Null text becomes "", which Refresh treats as no notice.
            notice = text ?? "";
            noticeError = isError;
            // Six seconds of unscaled time, so a time scale of 0 does not freeze the notice.
            noticeUntil = Time.unscaledTime + 6f;
            Refresh();

            // Fires at 6.2 s, just past the 6 s window, so the check passes and Refresh removes
            // the notice; if a newer Say moved noticeUntil further out, this timer does nothing
            // and the newer one clears it.
            Root.schedule.Execute(() =>
            {
                if (Time.unscaledTime >= noticeUntil)
                {
                    Refresh();
                }
            }).StartingIn(6200);
        }
    }
}
