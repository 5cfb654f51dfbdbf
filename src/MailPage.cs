/*
 * Builds the mail page of the client as one of three screens (inbox, one open letter, or the
 * compose form), chosen anew on every Refresh from the writing flag and store.Open. The page reads
 * everything it shows from MailStore and sends every action (read, close, collect, delete, send)
 * back to it; the store's Changed event and a half-second timer bring the page back to Refresh
 * while it is showing. Refresh tears down and rebuilds the whole tree, so while composing, the
 * typed values must be copied into the draft fields by Keep before any Refresh, or they are lost
 * with the old inputs. Attachable goods come from the player's cargo, ammo and loose modules, and
 * the postage preview is recomputed from the store as the money amount is typed.
 */
using System.Collections.Generic;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{

    /// <summary>
    /// Mail — your own mail service.
    ///
    /// The fee is the postage, paid by the sender when the letter is sent.
    ///
    /// Two views of it. The inbox: everything addressed to you, unread markers,
    /// and a "write" button that is disabled rather than hidden while your
    /// level is still under the minimum level to send mail. And one
    /// letter, read: sender, age, body, and — if it carries something — the
    /// contents with a button to take it, which is there only while you are
    /// docked at a station.
    /// </summary>
    public class MailPage : DeckPage
    {
        public override string Id { get { return "mail"; } }
        public override string Icon { get { return "mail"; } }

        /// <summary>
        /// One thing that can be posted: a kind (resource, ammo or module) and an id,
        /// with how much of it the player holds.
        /// </summary>
        private readonly struct Good
        {
            public readonly AuctionItemKind Kind;
            public readonly string Id;
            public readonly long Held;
            public Good(AuctionItemKind kind, string id, long held) { Kind = kind; Id = id; Held = held; }
            /// <summary>
            /// Joins the kind's integer value and the id with a colon, so the same id under two
            /// kinds gives two different keys; draft lines, the picker selection and removal all
            /// compare goods by this key.
            /// </summary>
            public string Key { get { return ((int)Kind) + ":" + Id; } }
        }

        private readonly MailStore store;
        /// <summary>
        /// True while the compose form is the screen to show; Refresh checks it before the open
        /// letter and the inbox.
        /// </summary>
        private bool writing;

        // Draft — what has been typed, held here and not in the store, so that
        // reading a letter and coming back does not mean typing it all over again.
        private string recipient = "";
        private string subject = "";
        private string body = "";
        private string money = "";
        /// <summary>
        /// Goods already put on the draft, each with the quantity chosen for it.
        /// </summary>
        private readonly List<(Good, long)> attached = new List<(Good, long)>();
        /// <summary>
        /// Key of the good selected in the attach picker; Write resets it to the first good on
        /// offer when it matches none.
        /// </summary>
        private string goodKey = "";

        // The fields, kept, so the draft's error text has somewhere to go.
        private KInput recipientInput;
        private KInput subjectInput;
        private KInput bodyInput;
        private KInput moneyInput;
        private KInput quantityInput;
        /// <summary>
        /// Last store.SentStamp this page has handled; a change in the stamp is what tells Refresh
        /// that a send has finished.
        /// </summary>
        private long sentSeen;

        public MailPage(GameSession session, SelbevanApp app, MailStore store) : base(session, app)
        {
            this.store = store;
            // Store changes only redraw while this page is the one on screen.
            store.Changed += () => { if (Showing) Refresh(); };
            // A letter can expire while it is being read.
            Root.schedule.Execute(() => { if (Showing && store.Tick()) Refresh(); }).Every(500);
        }

        public override bool Available { get { return store.Available; } }

        /// <summary>
        /// True only when the shell exists, is open and has this page's id as its current page.
        /// </summary>
        private bool Showing { get { return App.Shell != null && App.Shell.IsOpen && App.Shell.CurrentId == Id; } }

        public override void Show()
        {
            // Asks the store for fresh mail, then draws what it holds now; the answer arrives
            // later through the Changed event.
            store.Query();
            Refresh();
        }

        /// <summary>Writing a letter is not a reason to lose it: back from there saves the draft first.</summary>
        public override bool Back()
        {
            // Order matters: leaving the compose form wins over closing a letter, and false is
            // returned only when neither applies, so the caller handles it.
            if (writing) { Keep(); writing = false; Refresh(); return true; }
            if (store.Open != null) { store.Close(); return true; }
            return false;
        }

        public override void Refresh()
        {
            // Everything is rebuilt from scratch here, including the compose inputs, which is why
            // callers run Keep first.
            Root.Clear();
            Header("", Root);

            var p = Session.Player;
            if (p == null) return;

            var col = Ui.In<ScrollView>(K.Scroll("grow"), Root).contentContainer;

            // A refused or failed send leaves the draft intact and says why;
            // a delivered one clears it.
            if (store.SentStamp != sentSeen)
            {
                sentSeen = store.SentStamp;
                if (writing)
                {
                    writing = false;
                    recipient = subject = body = money = "";
                    attached.Clear();
                }
            }

            if (store.Notice.Length > 0)
                Ui.In<VisualElement>(Ui.Cls(K.Notice(store.NoticeIsError ? K.NoticeTone.Danger : K.NoticeTone.Info,
                                             store.Notice), "mb-12"), col);

            // The first matching screen draws and returns, so exactly one of the three appears
            // under the notice.
            if (writing) { Write(col, p); return; }
            if (store.Open != null && store.Open.Mail != null) { Read(col, p, store.Open); return; }
            Inbox(col, p);
        }

        // ----- the inbox

        private void Inbox(VisualElement col, PlayerState player)
        {
            var rules = store.Rules;

            var top = Ui.In<VisualElement>(K.Row("mb-12"), col);
            top.style.alignItems = Align.Center;
            // Without rules from the store the capacity shown is the current total.
            Ui.In<Label>(K.Text(I18n.T("ui.mail.count",
                ("unread", store.Unread), ("total", store.Total), ("capacity", rules != null ? rules.InboxCapacity : store.Total)), "c-2", "grow"), top);

            // With no rules yet, writing is allowed; so when can is false, rules is known to be
            // non-null for the level message below.
            bool can = rules == null || player.Level >= rules.MinLevelToSend;
            Ui.In<Button>(K.Button(I18n.T("ui.mail.write"), () => { writing = true; Refresh(); }, K.Tone.Primary, K.Size.M, "plus"), top)
                .SetEnabled(can);

            if (!can)
                Ui.In<Label>(K.Text(I18n.T("ui.mail.levelNeeded", ("level", rules.MinLevelToSend)), "c-muted", "t-12", "mb-8"), col);

            if (store.Mails.Count == 0)
            {
                Ui.In<Label>(K.Empty(I18n.T("mail.empty")), col);
                return;
            }

            foreach (var m in store.Mails)
            {
                long id = m.Id;
                bool system = m.Kind == MailKind.System;

                var row = Ui.In<VisualElement>(K.Box("d-row", "mb-8"), col);
                row.AddToClassList("d-row--click");
                row.EnableInClassList("mail-row--unread", !m.Read);
                // The closure holds the copied id, and tapping asks the store to open that letter.
                Ui.OnTap(row, () => store.Read(id));

                Ui.In<VisualElement>(Ui.Cls(K.Icon(system ? "mail-seal" : "mail", 32f,
                    m.Read ? Theme.TextSecondary : Theme.TextPrimary), "mr-12"), row);

                var txt = Ui.In<VisualElement>(K.Col("grow"), row);
                txt.style.flexShrink = 1f;
                txt.style.flexBasis = 0f;
                Ui.In<Label>(K.Text(MailStore.Subject(m), "t-14", "wrap"), txt)
                    .EnableInClassList("t-medium", !m.Read);
                Ui.In<Label>(K.Text(MailStore.Sender(m) + "  ·  " + I18n.T("ui.mail.expires",
                    ("time", Left(store.SecondsLeft(m)))), "c-muted", "t-12", "wrap"), txt);

                // What it carries, as the same icons it carries them as.
                var art = Ui.In<VisualElement>(K.Row(), row);
                art.style.alignItems = Align.Center;
                int shown = 0;
                foreach (var a in m.Attachments)
                {
                    // Shows at most three icons: shown reaches 3 only on the fourth attachment,
                    // which breaks the loop.
                    if (shown++ == 3) break;
                    Ui.In<VisualElement>(Ui.Cls(AttachmentIcon(a, 22f), "ml-4"), art);
                }

                // The dot marks unread letters at the row's end, alongside the bold subject and
                // brighter icon.
                if (!m.Read)
                    Ui.In<VisualElement>(K.Box("mail-dot", "ml-8"), row);
            }
        }

        // ----- one letter

        private void Read(VisualElement col, PlayerState player, MailView view)
        {
            var m = view.Mail;
            bool system = m.Kind == MailKind.System;
            // Decides below whether the attachments can be collected here or the player is sent to
            // the station.
            bool docked = player.AtStation;

            Ui.In<Button>(Ui.Cls(K.Button(I18n.T("ui.mail.back"), () => store.Close(),
                K.Tone.Ghost, K.Size.S, "chevron-left"), "mb-12"), col)
                .style.alignSelf = Align.FlexStart;

            var card = Ui.In<VisualElement>(K.Card("mb-12"), col);
            var head = Ui.In<VisualElement>(K.Row("mb-12"), card);
            head.style.alignItems = Align.Center;
            Ui.In<VisualElement>(Ui.Cls(K.Icon(system ? "mail-seal" : "mail", system ? 48 : 32,
                                          Theme.TextPrimary), "mr-12"), head);
            var txt = Ui.In<VisualElement>(K.Col("grow"), head);
            txt.style.flexShrink = 1f;
            txt.style.flexBasis = 0f;
            Ui.In<Label>(K.Text(MailStore.Subject(m), "t-16", "t-medium", "wrap"), txt);
            Ui.In<Label>(K.Text(I18n.T("ui.mail.from", ("name", MailStore.Sender(m))) + "  ·  " +
                I18n.T("ui.mail.expires", ("time", Left(store.SecondsLeft(m)))), "c-muted", "t-12", "wrap"), txt);

            // A letter with an empty body shows no body label at all.
            string text = MailStore.Body(view);
            if (text.Length > 0)
                Ui.In<Label>(K.Text(text, "c-1", "t-14", "wrap"), card).style.whiteSpace = WhiteSpace.Normal;

            // What it carries, and the way to take it.
            if (m.Attachments.Count > 0)
            {
                Ui.In<Label>(K.Section(I18n.T("ui.mail.attachments")), col);
                foreach (var a in m.Attachments)
                {
                    var row = Ui.In<VisualElement>(K.Box("d-row", "mb-8"), col);
                    Ui.In<VisualElement>(Ui.Cls(AttachmentIcon(a, 32f), "mr-12"), row);
                    Ui.In<Label>(K.Text(AttachmentText(a), "t-14", "t-medium", "wrap", "grow"), row);
                }

                var take = Ui.In<VisualElement>(K.Row("mb-12"), col);
                take.style.alignItems = Align.Center;
                // Away from a station the collect button is replaced by a shortcut that opens the
                // station page.
                if (!docked)
                {
                    var hold = Ui.In<Label>(K.Text(I18n.T("ui.mail.collectAtStation"), "c-2", "wrap", "grow"), take);
                    hold.style.flexShrink = 1f;
                    hold.style.flexBasis = 0f;
                    Ui.In<Button>(Ui.Cls(K.Button(I18n.T("ui.nav.station"),
                        () => App.Shell.Open("station"), K.Tone.Secondary, K.Size.M, "anchor"), "ml-12"), take);
                }
                else
                {
                    long id = m.Id;
                    // Collecting is left to the store; the button is disabled while store.Busy is
                    // set.
                    Ui.In<Button>(K.Button(I18n.T("ui.mail.collect"),
                        () => store.Collect(id), K.Tone.Primary, K.Size.M, "inbox"), take)
                        .SetEnabled(!store.Busy);
                }
            }
            // Already taken: say so.
            else if (m.HadAttachment)
                Ui.In<Label>(K.Text(I18n.T("mail.attachmentTaken"), "c-muted", "t-12", "mb-12"), col);

            var acts = Ui.In<VisualElement>(K.Row(), col);

            // Reply — a player message is always answerable.
            if (!system && !string.IsNullOrEmpty(m.SenderName))
            {
                string to = m.SenderName;
                string re = MailStore.Subject(m);
                Ui.In<Button>(Ui.Cls(K.Button(I18n.T("ui.mail.reply"), () =>
                {
                    recipient = to;
                    // Avoids stacking prefixes: "Hi" becomes "Re: Hi", while "Re: Hi" stays as it
                    // is.
                    subject = re.StartsWith("Re: ") ? re : "Re: " + re;
                    body = money = "";
                    attached.Clear();
                    // Closing the letter first means Back from the reply lands on the inbox, not
                    // on this letter.
                    store.Close();
                    writing = true;
                    Refresh();
                }, K.Tone.Secondary, K.Size.M, "mail"), "mr-8"), acts);
            }

            long mailId = m.Id;
            if (!system)
            {
                // Reports are remembered in the session under "mail:" plus the id, so a reported
                // letter shows a label instead of the button.
                if (!Session.Reported.Contains("mail:" + mailId))
                    Ui.In<Button>(Ui.Cls(K.Button(I18n.T("ui.report.mail"), () =>
                    {
                        Session.ReportMail(mailId);
                        Session.Reported.Add("mail:" + mailId);
                        App.Hud.ShowNotice(I18n.T("ui.report.sent"), false);
                        Refresh();
                    }, K.Tone.Secondary, K.Size.M, "flag"), "mr-8"), acts);
                else
                    Ui.In<Label>(K.Text(I18n.T("chat.reported"), "c-muted", "t-12", "mr-12"), acts);
            }

            // Delete, like collect, waits for the store: disabled while store.Busy is set.
            Ui.In<Button>(K.Button(I18n.T("ui.mail.delete"), () => store.Delete(mailId),
                K.Tone.Danger, K.Size.M, "trash-2"), acts)
                .SetEnabled(!store.Busy);

            // Say plainly what deleting a letter with attachments means.
            if (m.Attachments.Count > 0)
                Ui.In<Label>(K.Text(I18n.T("ui.mail.deleteKeeps"), "c-muted", "t-12", "wrap", "mt-8"), col);
        }

        private VisualElement AttachmentIcon(MailAttachmentInfo a, float size)
        {
            // Money and premium show as currency icons; any other kind is drawn as an item by its
            // id.
            switch (a.Kind)
            {
                case MailboxEntryKind.Money: return K.CurrencyIcon(Currency.Money, size, true);
                case MailboxEntryKind.Premium: return K.CurrencyIcon(Currency.Premium, size, true);
                default: return ItemArt.Icon(Session, a.ItemId, size);
            }
        }

        private string AttachmentText(MailAttachmentInfo a)
        {
            // Mirrors AttachmentIcon's cases: money uses its own phrase, premium and items show
            // "quantity × name".
            switch (a.Kind)
            {
                case MailboxEntryKind.Money: return I18n.T("ui.mailbox.money", ("amount", I18n.Number(a.Quantity)));
                case MailboxEntryKind.Premium: return I18n.Number(a.Quantity) + " × " + PriceUi.Name(Currency.Premium);
                default: return I18n.Number(a.Quantity) + " × " + Session.NameOf(a.ItemId);
            }
        }

        // ----- writing

        /// <summary>Carry the typed values back into the draft.</summary>
        private void Keep()
        {
            // Each input is null until Write has built it once, so a field with no input keeps its
            // draft value.
            if (recipientInput != null) recipient = recipientInput.Value;
            if (subjectInput != null) subject = subjectInput.Value;
            if (bodyInput != null) body = bodyInput.Value;
            if (moneyInput != null) money = moneyInput.Value;
        }

        private void Write(VisualElement col, PlayerState player)
        {
            // Missing rules become a default rules object; below, any limit that is not positive
            // falls back to a fixed value.
            var rules = store.Rules ?? new MailRulesInfo();
            bool docked = player.AtStation;

            Ui.In<Button>(Ui.Cls(K.Button(I18n.T("ui.mail.back"), () =>
            {
                Keep();
                writing = false;
                Refresh();
            }, K.Tone.Ghost, K.Size.S, "chevron-left"), "mb-12"), col)
                .style.alignSelf = Align.FlexStart;

            var card = Ui.In<VisualElement>(K.Card("mb-12"), col);
            recipientInput = Ui.In<KInput>(K.Input(I18n.T("ui.mail.recipient"), maxLength: 32), card);
            recipientInput.Value = recipient;
            subjectInput = Ui.In<KInput>(Ui.Cls(K.Input(I18n.T("ui.mail.subject"),
                maxLength: rules.SubjectMaxChars > 0 ? rules.SubjectMaxChars : 80), "mt-8"), card);
            subjectInput.Value = subject;
            bodyInput = Ui.In<KInput>(Ui.Cls(K.Input(I18n.T("ui.mail.body"),
                maxLength: rules.BodyMaxChars > 0 ? rules.BodyMaxChars : 1000).Multiline(), "mt-8"), card);
            bodyInput.Value = body;

            Ui.In<Label>(K.Section(I18n.T("ui.mail.attachments")), col);
            if (!docked)
                Ui.In<Label>(K.Text(I18n.T("mailResult.mail_not_at_station"), "c-muted", "t-12", "wrap", "mb-12"), col);

            var att = Ui.In<VisualElement>(K.Card("mb-12"), col);

            moneyInput = Ui.In<KInput>(K.Input(I18n.T("ui.mail.money",
                ("max", I18n.Number(rules.MaxAttachedMoney > 0 ? System.Math.Min(rules.MaxAttachedMoney, player.Money) : player.Money))), maxLength: 12), att);
            moneyInput.Value = money;
            // Money can be typed but not edited away from a station; the send handler also drops
            // it to zero there.
            moneyInput.SetEnabled(docked);

            // What is already on it, each removable.
            foreach (var (g, q) in attached.ToArray())
            {
                var line = Ui.In<VisualElement>(K.Box("d-row", "mt-8"), att);
                Ui.In<VisualElement>(Ui.Cls(ItemArt.Icon(Session, g.Id, 28f), "mr-12"), line);
                Ui.In<Label>(K.Text(I18n.Number(q) + " × " + Session.NameOf(g.Id), "t-14", "grow", "wrap"), line);
                string key = g.Key;
                Ui.In<Button>(K.Button("", () =>
                {
                    Keep();
                    // Keeps typed text first, then removes every line whose good has this key.
                    attached.RemoveAll(x => x.Item1.Key == key);
                    Refresh();
                }, K.Tone.Ghost, K.Size.S, "x"), line);
            }

            // The money counts as one attachment line; with a limit of 3, two goods plus 500 money
            // make 3 lines and the picker is hidden.
            int maxLines = rules.MaxAttachmentLines > 0 ? rules.MaxAttachmentLines : 1;
            // Reads the kept draft value, not the live field, since the form was just rebuilt from
            // it.
            long moneyNow = Parse(money);
            int lines = attached.Count + (moneyNow > 0 ? 1 : 0);

            var goods = Goods(player);
            // A good already on the letter is not offered again.
            goods.RemoveAll(g => attached.Exists(x => x.Item1.Key == g.Key));
            if (docked && goods.Count > 0 && lines < maxLines)
            {
                var chosen = goods[0];
                // Falls back to the first good when the stored key is gone, for example after that
                // good was attached.
                foreach (var g in goods) if (g.Key == goodKey) chosen = g;
                goodKey = chosen.Key;

                Ui.In<Label>(K.Text(I18n.T("ui.mail.attach"), "c-2", "t-13", "mt-12", "mb-4"), att);
                var pick = Ui.In<VisualElement>(K.Box("row", "wrap-row"), att);
                foreach (var g in goods)
                {
                    string key = g.Key;
                    var btn = Ui.In<Button>(Ui.Cls(K.Button(Session.NameOf(g.Id) + "  ·  " + I18n.Number(g.Held),
                        () => { Keep(); goodKey = key; Refresh(); },
                        key == goodKey ? K.Tone.Primary : K.Tone.Secondary, K.Size.S), "mr-8", "mb-8"), pick);
                    btn.Insert(0, Ui.Cls(ItemArt.Icon(Session, g.Id, 22f), "mr-8"));
                }
                var add = Ui.In<VisualElement>(K.Row("mt-4"), att);
                add.style.alignItems = Align.FlexEnd;
                quantityInput = Ui.In<KInput>(Ui.Cls(K.Input(I18n.T("ui.mail.quantity",
                    ("max", I18n.Number(chosen.Held))), maxLength: 9), "grow", "mr-8"), add);
                // The quantity starts at the full amount held.
                quantityInput.Value = chosen.Held.ToString();
                Ui.In<Button>(K.Button(I18n.T("ui.mail.add"), () =>
                {
                    long q = Parse(quantityInput.Value);
                    // Non-numbers parse to 0, so they fail here along with amounts above what is
                    // held.
                    if (q <= 0 || q > chosen.Held)
                    {
                        quantityInput.SetError(I18n.T("mailResult.mail_invalid_amount"));
                        return;
                    }
                    Keep();
                    attached.Add((chosen, q));
                    Refresh();
                }, K.Tone.Secondary, K.Size.M, "plus"), add);
            }

            Ui.In<Label>(K.Text(I18n.T("ui.mail.limits", ("lines", maxLines)), "c-muted", "t-12", "wrap", "mt-8"), att);
            var preview = Ui.In<VisualElement>(K.Box("mb-12"), col);
            // Shows the postage for what is on the letter now; the callback below keeps it current
            // while money is typed.
            RefreshPreview(preview, player);

            // The fee tracks everything that is on the letter, including the
            // amount being typed right now — otherwise the player sees a
            // different number on the button than the one they are then asked for.
            moneyInput.Field.RegisterValueChangedCallback(_ => RefreshPreview(preview, player));

            Ui.In<Button>(K.Button(I18n.T("ui.mail.send"), () =>
            {
                Keep();
                // Checks run in order and stop at the first failure, marking only that field; the
                // draft stays as kept.
                if (recipient.Trim().Length == 0)
                {
                    recipientInput.SetError(I18n.T("mailResult.mail_recipient_not_found"));
                    return;
                }
                if (subject.Trim().Length == 0)
                {
                    subjectInput.SetError(I18n.T("mailResult.mail_subject_empty"));
                    return;
                }
                long amount = Parse(money);
                // Parse can return a negative number for input such as "-5", which is refused here
                // just like an amount above the player's money.
                if (amount < 0 || amount > player.Money)
                {
                    moneyInput.SetError(I18n.T("mailResult.mail_invalid_amount"));
                    return;
                }

                var attachmentLines = new List<MailAttachmentLine>();
                // Goods are only sent from a station; away from one the list stays empty.
                if (docked)
                    foreach (var (g, q) in attached)
                        attachmentLines.Add(new MailAttachmentLine { ItemKind = g.Kind, ItemId = g.Id, Quantity = q });

                // Let go of the keyboard before sending.
                App.BlurText();
                // The outcome returns through the store: a new SentStamp reaches Refresh, which
                // clears the draft, and the notice says what happened.
                store.Send(recipient.Trim(), subject.Trim(), body, docked ? amount : 0, attachmentLines);
            }, K.Tone.Primary, K.Size.L, "mail"), col)
                .SetEnabled(!store.Busy);
        }

        /// <summary>
        /// Opens the compose form filled with the given values, closing any open letter; a
        /// non-positive amount leaves the money field blank.
        /// </summary>
        public void DevWrite(string to, string subjectText, string bodyText, long moneyAmount)
        {
            store.Close();
            recipient = to;
            subject = subjectText;
            body = bodyText;
            money = moneyAmount > 0 ? moneyAmount.ToString() : "";
            attached.Clear();
            writing = true;
            Refresh();
        }

        /// <summary>
        /// Same report path as the button in Read, without the HUD notice.
        /// </summary>
        public void DevReport(long mailId)
        {
            Session.ReportMail(mailId);
            Session.Reported.Add("mail:" + mailId);
            Refresh();
        }

        /// <summary>
        /// Sends the kept draft directly with no attachment lines and none of the form's checks;
        /// money goes only when docked.
        /// </summary>
        public void DevSend()
        {
            Keep();
            var p = Session.Player;
            bool docked = p != null && p.AtStation;
            store.Send(recipient.Trim(), subject.Trim(), body, docked ? Parse(money) : 0, null);
        }

        /// <summary>
        /// What everything on the letter amounts to, from the same price it is
        /// charged at — so the figure is not one the player has to guess.
        /// </summary>
        private void RefreshPreview(VisualElement preview, PlayerState player)
        {
            preview.Clear();

            // Uses the live field text so the figure follows typing; before the form exists the
            // money counts as zero.
            long moneyNow = moneyInput != null ? Parse(moneyInput.Value) : 0;
            long fee = store.Postage(attached.Count, moneyNow);
            Ui.In<VisualElement>(K.KeyValue(I18n.T("ui.mail.postage"),
                I18n.Number(fee), player.Money < fee + moneyNow ? "c-danger" : null), preview);
        }

        private System.Collections.Generic.List<Good> Goods(PlayerState player)
        {
            var list = new System.Collections.Generic.List<Good>();
            foreach (var c in player.Cargo)
            {
                var r = Session.Resource(c.ResourceId);
                // Resources are offered only when held, known to the session and given a positive
                // sell price.
                if (c.Count > 0 && r != null && r.SellPricePerUnit > 0)
                    list.Add(new Good(AuctionItemKind.Resource, c.ResourceId, c.Count));
            }
            foreach (var a in player.Ammo)
            {
                var ammo = Session.Ammo(a.ItemId);
                // Ammo is offered only when finite, held and priced above zero in money.
                if (a.Count > 0 && ammo != null && !ammo.Infinite && ammo.Price > 0 &&
                    ammo.Currency == Currency.Money)
                    list.Add(new Good(AuctionItemKind.Ammo, a.ItemId, a.Count));
            }
            // Modules carried loose: owned and not fitted — a fitted one is how the
            // ship works, and posting it away would strip it.
            foreach (var om in player.OwnedModules)
            {
                long fitted = 0;
                foreach (var fm in player.FittedModules)
                    if (fm.ModuleId == om.ModuleId) fitted += fm.Count;
                // Owning 3 of a module with 2 fitted leaves 1 loose to offer; nothing is offered
                // when all are fitted.
                long loose = om.Count - fitted;
                if (loose <= 0) continue;
                // Modules must be in the catalogue and sold for money to be offered.
                foreach (var info in Session.Catalogue.Modules)
                    if (info.Id == om.ModuleId && info.Price > 0 && info.Currency == Currency.Money)
                        list.Add(new Good(AuctionItemKind.Module, info.Id, loose));
            }
            return list;
        }

        /// <summary>Left, as a duration or, from two days on, as days.</summary>
        private static string Left(long seconds)
        {
            // Below 172800 seconds the duration formatter is used; from there on, whole days by
            // integer division, so 200000 seconds reads as 2 days.
            if (seconds < 2 * 86400) return I18n.Duration(seconds);
            return I18n.T("ui.mail.days", ("count", seconds / 86400));
        }

        private static long Parse(string text)
        {
            // Null, blank, non-numeric and out-of-range text all give 0.
            return long.TryParse((text ?? "").Trim(), out long v) ? v : 0;
        }
    }
}
