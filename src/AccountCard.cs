/*
 * Builds and runs the player's account settings: a display-name card (NameRoot) and an account
 * card (Root) for email, verification, legal links and account deletion. While the session phase
 * is Playing, a name change is a priced shop purchase sent through ShopDesk, with the first press
 * only confirming the price and the answer arriving later in OnNameAnswered. Outside play, and for
 * all email actions, calls go straight to session.Api through Run, which uses the busy flag to
 * allow one request at a time. Messages are stored by Say and only drawn by Refresh, which session
 * events trigger and which ends by redrawing the name price.
 */
using System;
using System.Threading.Tasks;
using Priviria.V1;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>Der Account: Name und Mail. Im Spiel läuft die Namensänderung als Kauf über den
    ///     Shop, außerhalb über den Web-Endpunkt. Mail, Prüfung und Löschen laufen immer über
    ///     die Web-API.</summary>
    public class AccountCard
    {
        public readonly VisualElement Root;
        /// <summary>
        /// A separate card so the name controls can be placed apart from the email section in Root.
        /// </summary>
        public readonly VisualElement NameRoot;
        private readonly GameSession session;
        private readonly KInput nameInput;
        private readonly KInput emailInput;
        private readonly KInput emailPassword;
        private readonly Button saveName, saveEmail, resend, recheck;
        private readonly VisualElement badgeSlot, notice;
        private readonly VisualElement namePrice;
        private readonly Label emailState;
        /// <summary>
        /// Set only inside Run; while true, every email button is disabled and Run ignores new
        /// calls.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Id of the account whose values were last copied into the inputs; it starts at 0, so the
        /// first Refresh with an account of another id fills them.
        /// </summary>
        private long shownAccount;
        /// <summary>
        /// Kept apart from the UI because Say only records it; the notice box is rebuilt from these
        /// two fields on every Refresh.
        /// </summary>
        private string noticeText = "";
        private bool noticeIsError;
        private const string NameOwner = "account.name";
        private const string NameKey = "pilot";
        /// <summary>
        /// Length of the window in which a second press buys the rename at the confirmed price.
        /// </summary>
        private const float NameArmSeconds = 6f;
        private readonly ShopDesk desk;
        private readonly Label nameWhy;
        private readonly PriceUi.Choices nameChoices = new PriceUi.Choices();
        /// <summary>
        /// Unscaled time until which the rename counts as confirmed; writing 0 disarms it.
        /// </summary>
        private float nameArmedUntil;
        /// <summary>
        /// Signature of the last drawn price state, so RefreshNamePrice can skip rebuilding when
        /// nothing changed.
        /// </summary>
        private string namePriceShown;

        private readonly Button deleteButton;
        private VisualElement deleteDialog;

        public AccountCard(GameSession session)
        {
            this.session = session;
            Root = K.Card("mb-8");
            NameRoot = K.Card("mb-8");

            nameInput = Ui.In(K.Input(I18n.T("options.displayNameLabel"), false, 20, null).OnSubmit(() => SaveName()), NameRoot);
            // Editing the name drops a pending confirmation, so the confirmed price never silently
            // applies to a different name.
            nameInput.Field.RegisterValueChangedCallback(_ =>
            {
                if (nameArmedUntil > 0f) { nameArmedUntil = 0f; RefreshNamePrice(); }
            });

            // Der Knopf und sein Preis: steht nichts dabei, ruft der gleiche Knopf den alten Weg.
            // Im Spiel steht der Preis daneben, und der erste Knopfdruck bestätigt ihn nur.
            var nameRow = Ui.In(K.Box("wrap-row", "mt-8"), NameRoot);
            nameRow.style.alignItems = Align.Center;
            saveName = Ui.In(Ui.Cls(K.Button(I18n.T("options.saveDisplayName"), () => SaveName(), K.Tone.Secondary, K.Size.M, null), "mr-8"), nameRow);
            namePrice = Ui.In(K.Row(), nameRow);
            nameWhy = Ui.In(K.Text("", "c-danger", "t-12", "wrap", "mt-4"), NameRoot);
            // The desk may be shared with other shop users, hence the owner check in
            // OnNameAnswered.
            desk = ShopDesk.For(session);
            desk.Answered += OnNameAnswered;
            desk.Changed += RefreshNamePrice;

            // Mail, Prüfung, Konto weg: die gleichen wie im Web; das Passwort geht nur für die
            // neue Mail an den Server.
            var emailRow = Ui.In(K.Row(), Root);
            Ui.In(K.Text(I18n.T("options.emailLabel"), "t-14", "t-medium", "grow"), emailRow);
            badgeSlot = Ui.In(K.Box(), emailRow);
            emailState = Ui.In(K.Text("", "c-2", "t-13", "wrap", "mt-8"), Root);

            emailInput = Ui.In(Ui.Cls(K.Input(I18n.T("auth.email"), false, 254, null)
                .OnSubmit(() => SaveEmail()), "mt-12"), Root);
            emailPassword = Ui.In(Ui.Cls(K.Input(I18n.T("ui.account.emailPassword"), true, 256, null)
                .OnSubmit(() => SaveEmail()), "mt-8"), Root);

            var emailButtons = Ui.In(K.Box("wrap-row", "mt-8"), Root);
            saveEmail = Ui.In(Ui.Cls(K.Button(I18n.T("options.saveEmail"), () => SaveEmail(),
                K.Tone.Secondary, K.Size.M, null), "mr-8"), emailButtons);
            resend = Ui.In(Ui.Cls(K.Button(I18n.T("options.resendVerification"), () => Resend(),
                K.Tone.Secondary, K.Size.M, null), "mr-8"), emailButtons);
            recheck = Ui.In(K.Button(I18n.T("ui.net.email.recheck"), () => Recheck(),
                K.Tone.Ghost, K.Size.M, null), emailButtons);

            // Ohne Passwort heißt es zurückgewiesen, und das sagt das Formular.
            Ui.In(K.Text(I18n.T("ui.net.email.passwordHint"), "c-muted", "t-12", "wrap", "mt-12"), Root);

            notice = Ui.In(K.Box("mt-12"), Root);

            // Die vier Rechtstexte.
            Ui.In(Ui.Cls(K.Divider(), "mt-12"), Root);
            var legal = Ui.In(K.Box("wrap-row", "mt-12"), Root);
            foreach (var item in new[]
            {
                ("ui.legal.privacy", "datenschutz"), ("ui.legal.imprint", "impressum"),
                ("ui.legal.terms", "agb"), ("ui.legal.withdrawal", "widerruf"),
            })
            {
                // Each button opens the legal URL built from its own slug.
                var target = item.Item2;
                Ui.In(Ui.Cls(K.Button(I18n.T(item.Item1), () => Application.OpenURL(SelbevanApp.LegalUrl(target)),
                    K.Tone.Ghost, K.Size.M, null), "mr-8"), legal);
            }

            deleteButton = Ui.In(Ui.Cls(K.Button(I18n.T("ui.account.delete"), OpenDelete, K.Tone.Danger, K.Size.M, null), "mt-12"), Root);
            deleteButton.style.alignSelf = Align.FlexStart;

            // Account and phase changes redraw the card, and the Refresh call below draws the
            // initial state.
            session.AccountChanged += Refresh;
            session.PhaseChanged += Refresh;
            // Katalog und Spielerstand ändern den Preis.
            session.CatalogueChanged += RefreshNamePrice;
            session.PlayerStateChanged += RefreshNamePrice;
            Refresh();
        }

        /// <summary>Beim Öffnen den Stand holen, denn nur die Webseite ändert die Mail.</summary>
        public void Show()
        {
            // Not awaited; the Refresh below draws the cached account right away.
            _ = session.RefreshAccount(false);
            Refresh();
        }

        public void Refresh()
        {
            var account = session.Account;
            // Without an account the card is disabled and left as it was.
            Root.SetEnabled(account != null);
            if (account == null) return;

            // Gerade gespeicherte Eingaben bleiben offen, bis ein anderes Konto dran kommt.
            if (shownAccount != account.id)
            {
                shownAccount = account.id;
                nameInput.Value = account.display_name ?? "";
                emailInput.Value = "";
                noticeText = "";
            }

            badgeSlot.Clear();
            // Three states: no email gives a warning badge, an unverified email gives a pending
            // badge with a link hint, and a verified one gives a success badge.
            if (!account.has_email)
            {
                Ui.In(K.Badge(I18n.T("ui.net.email.none"), K.BadgeTone.Warning), badgeSlot);
                emailState.text = I18n.T("options.emailMissingWarning");
            }
            else if (!account.email_verified)
            {
                Ui.In(K.Badge(I18n.T("ui.net.email.pending"), K.BadgeTone.Warning), badgeSlot);
                emailState.text = I18n.T("options.emailUnverifiedWarning") + " " + I18n.T("ui.net.email.linkHint");
            }
            else
            {
                Ui.In(K.Badge(I18n.T("ui.net.email.verified"), K.BadgeTone.Success), badgeSlot);
                emailState.text = I18n.T("ui.net.email.verifiedText");
            }

            K.SetButtonText(saveEmail,
                I18n.T(account.has_email ? "ui.net.email.change" : "options.saveEmail"));
            // Resending and rechecking only make sense for an email that exists but is not yet
            // verified.
            Ui.Show(resend, account.has_email && !account.email_verified);
            Ui.Show(recheck, account.has_email && !account.email_verified);
            saveEmail.SetEnabled(!busy);
            resend.SetEnabled(!busy);
            recheck.SetEnabled(!busy);

            notice.Clear();
            if (noticeText.Length > 0)
            {
                Ui.In(K.Notice(noticeIsError ? K.NoticeTone.Danger : K.NoticeTone.Success, noticeText, null), notice);
            }

            RefreshNamePrice();
        }

        // ---- Der Name ----
        // Im Spiel läuft der über den Shop: der erste Druck bestätigt den Preis, der zweite kauft.
        // Außerhalb des Spiels speichert der Name wie immer über den Web-Endpunkt.

        /// <summary>Das Umbenennen im Spiel, oder nichts außerhalb des Spiels.</summary>
        private ServiceOffer NameOffer()
        {
            // Returns null when not playing, which callers treat as the web path.
            return session.Phase == SessionPhase.Playing ? PriceRules.RenamePilot(session.Player) : null;
        }

        private bool NameArmed => Time.unscaledTime <= nameArmedUntil;

        /// <summary>Der Preis und seine Marker neben dem Knopf, einmal pro Änderung.</summary>
        private void RefreshNamePrice()
        {
            // Computes the button state every time, but rebuilds the price row only when the
            // signature string changes.
            var offer = NameOffer();
            var player = session.Player;
            // The price the player picked, remembered under NameKey, from the offer's prices; with
            // no offer it stays default and is not used.
            var tag = offer == null ? default : nameChoices.Get(NameKey, offer.Prices);
            var paid = offer != null && !offer.Free;
            // No offer or a free one counts as affordable; a paid one must be usable and covered
            // by the player's funds.
            var affordable = !paid || (offer.Usable && PriceUi.Affordable(player, tag));
            var armed = paid && NameArmed;
            saveName.SetEnabled(!busy && !desk.Busy && affordable);

            // Example: a paid, armed offer whose chosen currency has enum value 2 and is
            // affordable gives "A2+", then "|2:100:True" is appended for a 100 price in that
            // currency.
            var shown = offer == null ? ""
                : (offer.Free ? "F" : "") + (offer.Unavailable ? "U" : "") + (armed ? "A" : "") + (int)tag.Currency + (affordable ? "+" : "-");
            if (offer != null) foreach (var t in offer.Prices) shown += "|" + (int)t.Currency + ":" + t.Amount + ":" + PriceUi.Affordable(player, t);
            if (shown == namePriceShown) return;
            namePriceShown = shown;

            // While armed, the button shows the confirmed price instead of the plain save text.
            K.SetButtonText(saveName, armed
                ? I18n.T("ui.prices.confirmFor", ("price", PriceRules.Amount(tag.Amount, tag.Currency)))
                : I18n.T("options.saveDisplayName"));
            namePrice.Clear();
            nameWhy.text = "";
            Ui.Show(nameWhy, false);
            // The reason line is hidden first so that each branch below only shows what applies to
            // it.
            if (offer == null) return;
            if (offer.Free)
            {
                Ui.In(K.Text(I18n.T("ui.prices.rename.free"), "c-success", "t-13"), namePrice);
                return;
            }
            if (!offer.Usable)
            {
                Ui.In(K.Text(I18n.T("ui.prices.unavailable"), "c-muted", "t-13"), namePrice);
                return;
            }
            Ui.In(K.Text(I18n.T("ui.prices.rename.costs"), "c-muted", "t-13", "mr-8"), namePrice);
            // Picking another currency stores the choice, drops any confirmation and redraws.
            Ui.In(PriceUi.ServicePrice(offer, tag, player, c =>
            {
                nameChoices.Set(NameKey, c);
                nameArmedUntil = 0f;
                RefreshNamePrice();
            }), namePrice);
            // Explains why the button is disabled when the chosen price cannot be paid.
            if (!affordable)
            {
                nameWhy.text = PriceUi.Short(player, tag);
                Ui.Show(nameWhy, true);
            }
        }

        /// <summary>Den Namen im Spiel über den Shop ändern. Der erste Druck bestätigt den
        ///     Preis, der zweite kauft. Bei Erfolg wird das Konto neu geholt.</summary>
        private void RenameInGame(string name, ServiceOffer offer)
        {
            // Only one purchase may be in flight, from this card or from the desk.
            if (busy || desk.Busy || !offer.Usable) return;
            var tag = nameChoices.Get(NameKey, offer.Prices);
            if (!offer.Free)
            {
                if (!PriceUi.Affordable(session.Player, tag)) return;
                // First press: arm for NameArmSeconds and schedule a redraw shortly after the
                // window ends, so the confirm text reverts. Example: pressed at 10 s unscaled,
                // armed until 16 s, redraw at about 16.1 s.
                if (!NameArmed)
                {
                    nameArmedUntil = Time.unscaledTime + NameArmSeconds;
                    RefreshNamePrice();
                    Root.schedule.Execute(RefreshNamePrice).StartingIn((long)(NameArmSeconds * 1000) + 100);
                    return;
                }
            }
            // Disarm before sending so a later press starts a new confirmation.
            nameArmedUntil = 0f;
            var action = new ShopAction { Kind = ShopActionKind.RenamePilot, NewName = name };
            // Only a paid rename carries a price choice.
            if (!offer.Free) PriceRules.Choose(action, tag);
            nameInput.SetError(null);
            // Clears the old notice; the result comes later through OnNameAnswered.
            Say("", false);
            if (desk.Send(action, NameOwner, name, tag.Currency, 0))
            {
                // Only when the desk accepted the send, desk.Expire is scheduled 6100 ms later.
                Root.schedule.Execute(desk.Expire).StartingIn(6100);
            }
            Refresh();
        }

        private void OnNameAnswered(ShopDesk.Ticket ticket, ShopResult result)
        {
            // Ignores answers for shop actions other than this card's rename.
            if (ticket == null || ticket.Owner != NameOwner) return;
            // A null result is reported as no answer from the shop.
            if (result == null) { Say(I18n.T("ui.shop.noAnswer"), true); }
            else if (ShopDesk.IsOk(result))
            {
                Say(PriceRules.Describe(ticket, result), false);
                // Refetches the account so the new display name shows up.
                _ = session.RefreshAccount(true);
            }
            else
            {
                var text = PriceRules.ReasonText(result.Reason, ticket.Currency);
                // A rejected name is shown at the input field; other reasons go to the notice.
                if (result.Reason == "invalid_name") nameInput.SetError(text);
                else Say(text, true);
            }
            Refresh();
        }

        // ===== Account löschen =====

        private void OpenDelete()
        {
            // Clears the reference if the dialog was removed from the tree without the close
            // callbacks, so it can be opened again.
            if (deleteDialog != null && deleteDialog.parent == null) deleteDialog = null; // schon zu
            // At most one dialog at a time, and it needs the app instance to attach to its demo
            // root.
            if (deleteDialog != null || SelbevanApp.Instance == null) return;
            deleteDialog = K.Dialog(I18n.T("ui.account.delete"), out var body, out var actions,
                () => { deleteDialog?.RemoveFromHierarchy(); deleteDialog = null; }, 420f);
            SelbevanApp.Instance.Demo.Root.Add(deleteDialog);

            Ui.In(K.Text(I18n.T("ui.account.deleteWarn"), "c-2", "wrap", "mb-12"), body);
            var password = Ui.In(K.Input(I18n.T("auth.password"), true, 256, null), body);
            var error = Ui.In(K.Text("", "t-13", "wrap", "mt-8"), body);
            error.style.color = Theme.Danger;
            Ui.Show(error, false);
            // Offers deletion on the website as an alternative to the password form.
            Ui.In(Ui.Cls(K.Button(I18n.T("ui.account.deleteWeb"), () => Application.OpenURL(session.Api.BaseUrl + "/account/delete"), K.Tone.Ghost, K.Size.M, null), "mt-8"), body);

            Ui.In(Ui.Cls(K.Button(I18n.T("feedback.cancel"), () => { deleteDialog?.RemoveFromHierarchy(); deleteDialog = null; }, K.Tone.Secondary, K.Size.M, null), "mr-8"), actions);
            // Declared before the handler so the lambda can disable and re-enable its own button.
            Button confirm = null;
            confirm = Ui.In(K.Button(I18n.T("ui.account.deleteConfirm"), async () =>
            {
                // An empty password does nothing and shows no message.
                if (password.Value.Length == 0) return;
                confirm.SetEnabled(false);
                Ui.Show(error, false);
                try
                {
                    await session.Api.DeleteAccount(password.Value);
                    await Awaiters.MainThread;
                    // On success the dialog closes before the session is told the account is gone.
                    deleteDialog?.RemoveFromHierarchy(); deleteDialog = null;
                    session.AccountDeleted();
                }
                catch (ApiException ex)
                {
                    await Awaiters.MainThread;
                    // A wrong password gets its own text, a network failure the connection-lost
                    // text, and any other code the generic API error text.
                    error.text = ex.Code == "INVALID_CREDENTIALS"
                        ? I18n.T("ui.account.deleteWrongPassword")
                        : ex.Code == "NETWORK_ERROR" ? I18n.T("hud.connectionLost") : I18n.ApiError(ex.Code);
                    Ui.Show(error, true);
                    confirm.SetEnabled(true);
                }
            }, K.Tone.Danger, K.Size.M, null), actions);
            TouchText.Guard(deleteDialog);
        }

        private void Say(string text, bool isError)
        {
            noticeText = text ?? "";
            noticeIsError = isError;
        }

        /// <summary>
        /// Runs one API call with shared handling: it sets busy, clears the field errors and the
        /// notice, and redraws so the buttons disable. It then awaits the call, shows doneKey on
        /// success and refetches the account. An ApiException becomes a message at the field or in
        /// the notice, and finally always clears busy and redraws.
        /// </summary>
        private async Task Run(Func<ApiClient, Task> call, string doneKey, KInput field)
        {
            // Ohne Konto gibt es nichts zu speichern.
            if (busy || session.Account == null) return;
            busy = true;
            nameInput.SetError(null);
            emailInput.SetError(null);
            Say("", false);
            Refresh();
            try
            {
                await call(session.Api);
                // Returns to the main thread before touching UI state after the network await.
                await Awaiters.MainThread;
                Say(I18n.T(doneKey), false);
                await session.RefreshAccount(true);
            }
            catch (ApiException ex)
            {
                await Awaiters.MainThread;
                var message = ex.Code == "NETWORK_ERROR"
                    ? I18n.T("hud.connectionLost") : I18n.ApiError(ex.Code);
                // Die Server-Texte vom Namens- und Mail-Filter stehen am Feld, statt nebenan
                // zu stehen wo niemand hinschaut.
                if (field != null
                    && (ex.Code == "INVALID_DISPLAY_NAME" || ex.Code == "INVALID_EMAIL" || ex.Code == "EMAIL_TAKEN"))
                {
                    field.SetError(message);
                }
                else
                {
                    Say(message, true);
                }
            }
            finally
            {
                await Awaiters.MainThread;
                busy = false;
                Refresh();
            }
        }

        private Task SaveName()
        {
            // An empty name or one equal to the current display name is ignored.
            var name = nameInput.Value.Trim();
            if (name.Length == 0 || (session.Account != null && name == session.Account.display_name))
            {
                return Task.CompletedTask;
            }
            // Im Spiel über den Shop, sonst der alte Weg.
            var offer = NameOffer();
            // The shop path finishes right away; its outcome is handled by OnNameAnswered.
            if (offer != null) { RenameInGame(name, offer); return Task.CompletedTask; }
            return Run(api => api.SetDisplayName(name), "options.displayNameSaved", nameInput);
        }

        private Task SaveEmail()
        {
            var address = emailInput.Value.Trim();
            if (address.Length == 0) return Task.CompletedTask;
            emailPassword.SetError(null);
            // The password is required before anything is sent; without it the field shows an
            // error and no request is made.
            if (emailPassword.Value.Length == 0)
            {
                emailPassword.SetError(I18n.T("ui.account.emailPasswordNeeded"));
                return Task.CompletedTask;
            }
            return Run(async api =>
            {
                try
                {
                    await api.SetEmail(address, emailPassword.Value);
                }
                catch (ApiException ex) when (ex.Code == "INVALID_CREDENTIALS")
                {
                    // Erst beim Senden ist das Passwort geprüft, die Zuordnung zum Feld bleibt.
                    await Awaiters.MainThread;
                    emailPassword.SetError(I18n.T("ui.account.deleteWrongPassword"));
                    throw;
                }
                await Awaiters.MainThread;
                // Nach Erfolg sind die Eingaben aus dem Spiel raus.
                emailInput.Value = "";
                emailPassword.Value = "";
            }, "ui.net.email.saved", emailInput);
        }

        private Task Resend()
        {
            // No field is passed, so any failure is shown as a notice.
            return Run(api => api.ResendEmailVerification(), "options.verificationResent", null);
        }

        /// <summary>Neu abfragen, ob der Link inzwischen bestätigt wurde.</summary>
        private async Task Recheck()
        {
            // Skipped while Run is working; it does not set busy itself.
            if (busy) return;
            await session.RefreshAccount(true);
            await Awaiters.MainThread;
            var account = session.Account;
            if (account == null) return;
            // Either outcome is shown as a non-error notice: confirmed, or still pending.
            Say(I18n.T(account.email_verified ? "options.verificationConfirmed" : "ui.net.email.stillPending"), false);
            Refresh();
        }
    }
}
