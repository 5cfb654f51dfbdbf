using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// Command dispatch for clans, groups and friends. Every mutation is fire-and-forget:
    /// the server echoes <c>clan_state</c> / <c>group_state</c> / <c>friend_list_state</c> on
    /// success and a per-namespace result message on failure, which this subscribes to so a
    /// rejected command is never silent. Also owns the shared "armed" destructive buttons and
    /// the Clan MOTD edit/report wiring.
    /// </summary>
    public class SocialActions
    {
        /// <summary>Two taps within this window count as "really".</summary>
        private const float ConfirmSeconds = 3f;

        private readonly GameSession session;

        private string lastMotd;
        private bool motdSeen;

        // The destructive button currently waiting for its confirming second tap.
        private string armedKey;
        private float armedUntil;

        public SocialActions(GameSession session)
        {
            this.session = session;
            session.MessageReceived += OnMessage;
            // Leaving the Playing phase resets the MOTD baseline, so the first clan_state after a
            // reconnect or relog sets the baseline without raising a notice.
            session.PhaseChanged += () => { if (session.Phase != SessionPhase.Playing) motdSeen = false; };
        }

        /// <summary>The local player's name - <c>display_name</c>, falling back to the
        /// username.</summary>
        public string OwnName
        {
            // The display name is preferred. The trailing ?? covers a null username, so the result
            // is never null, and it is an empty string when there is no account.
            get { var a = session.Account; return a == null ? "" : (string.IsNullOrEmpty(a.display_name) ? a.username : a.display_name) ?? ""; }
        }

        /// <summary>
        /// An empty name never counts as self, even though OwnName is empty when there is no
        /// account.
        /// </summary>
        public bool IsSelf(string displayName) { return !string.IsNullOrEmpty(displayName) && displayName == OwnName; }

        // --- Clan commands ------------------------------------------------------------------

        public void CreateClan(string name, string tag)
        {
            Clan(new ClanAction { Kind = ClanActionKind.Create, Name = name, Tag = tag });
        }

        public void InviteToClan(string targetName)
        {
            Clan(new ClanAction { Kind = ClanActionKind.Invite, TargetName = targetName });
        }

        public void AcceptClanInvite(string clanName)
        {
            Clan(new ClanAction { Kind = ClanActionKind.AcceptInvite, Name = clanName });
        }

        public void DeclineClanInvite(string clanName)
        {
            Clan(new ClanAction { Kind = ClanActionKind.DeclineInvite, Name = clanName });
        }

        public void LeaveClan()
        {
            Clan(new ClanAction { Kind = ClanActionKind.Leave });
        }

        public void KickFromClan(string targetName)
        {
            Clan(new ClanAction { Kind = ClanActionKind.Kick, TargetName = targetName });
        }

        public void SetClanRole(string targetName, ClanRole role)
        {
            Clan(new ClanAction { Kind = ClanActionKind.SetRole, TargetName = targetName, Role = role });
        }

        public void PromoteClanMember(string targetName)
        {
            SetClanRole(targetName, ClanRole.Officer);
        }

        public void DemoteClanMember(string targetName)
        {
            SetClanRole(targetName, ClanRole.Member);
        }

        public void TransferClanLeadership(string targetName)
        {
            Clan(new ClanAction { Kind = ClanActionKind.TransferLeadership, TargetName = targetName });
        }

        public void SetClanCrest(string shape, string color)
        {
            // Null parts are sent as empty strings. ClearClanCrest sends both parts empty.
            Clan(new ClanAction { Kind = ClanActionKind.SetCrest, CrestShape = shape ?? "", CrestColor = color ?? "" });
        }

        public void ClearClanCrest()
        {
            SetClanCrest("", "");
        }

        public void SetClanStorageWithdrawRole(ClanRole role)
        {
            Clan(new ClanAction { Kind = ClanActionKind.SetStorageWithdrawRole, Role = role });
        }

        public void SetClanMotd(string text)
        {
            // The MOTD is normalised before sending, so the stored text matches what the local
            // preview shows.
            Clan(new ClanAction { Kind = ClanActionKind.SetMotd, Motd = NormalizeMotd(text) });
        }

        /// <summary>CR/CRLF/tab normalise to a single space/newline and the ends are trimmed,
        /// so what is typed matches what is stored and shown.</summary>
        public static string NormalizeMotd(string text)
        {
            // CRLF is folded first, so it becomes one newline rather than two. For example
            // "a\r\nb\t" becomes "a\nb".
            return (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ').Trim();
        }

        public void ReportClanMotd()
        {
            session.Send(new ClientMessage
            {
                ReportChatMessage = new ReportChatMessage { ClanMotd = true },
            });
            // The confirmation is shown right after sending, without waiting for any server reply.
            session.Notify(I18n.T("chat.reported"));
        }

        private void Clan(ClanAction action)
        {
            session.Send(new ClientMessage { ClanAction = action });
        }

        // --- Group / party commands ---------------------------------------------------------

        public void InviteToGroup(string targetName)
        {
            Group(new GroupAction { Kind = GroupActionKind.Invite, TargetName = targetName });
        }

        public void AcceptGroupInvite(string inviterName)
        {
            Group(new GroupAction { Kind = GroupActionKind.AcceptInvite, InviterName = inviterName });
        }

        public void DeclineGroupInvite(string inviterName)
        {
            Group(new GroupAction { Kind = GroupActionKind.DeclineInvite, InviterName = inviterName });
        }

        public void LeaveGroup()
        {
            Group(new GroupAction { Kind = GroupActionKind.Leave });
        }

        public void KickFromGroup(string targetName)
        {
            Group(new GroupAction { Kind = GroupActionKind.Kick, TargetName = targetName });
        }

        public void DisbandGroup()
        {
            Group(new GroupAction { Kind = GroupActionKind.Disband });
        }

        private void Group(GroupAction action)
        {
            session.Send(new ClientMessage { GroupAction = action });
        }

        // --- Friend commands ----------------------------------------------------------------

        public void SendFriendRequest(string targetName) { Friend(FriendActionKind.SendRequest, targetName); }
        public void AcceptFriendRequest(string targetName) { Friend(FriendActionKind.AcceptRequest, targetName); }
        public void DeclineFriendRequest(string targetName) { Friend(FriendActionKind.DeclineRequest, targetName); }
        public void CancelFriendRequest(string targetName) { Friend(FriendActionKind.CancelRequest, targetName); }
        public void RemoveFriend(string targetName) { Friend(FriendActionKind.Remove, targetName); }
        public void BlockPlayer(string targetName) { Friend(FriendActionKind.Block, targetName); }
        public void UnblockPlayer(string targetName) { Friend(FriendActionKind.Unblock, targetName); }

        private void Friend(FriendActionKind kind, string targetName)
        {
            session.Send(new ClientMessage { FriendAction = new FriendAction { Kind = kind, TargetName = targetName } });
        }

        // --- Results ------------------------------------------------------------------------

        private void OnMessage(ServerMessage msg)
        {
            switch (msg.PayloadCase)
            {
                case ServerMessage.PayloadOneofCase.ClanActionResult:
                    // Report is a no-op for an empty reason, so a successful result raises no
                    // notice here.
                    Report("clanResult", msg.ClanActionResult.Reason);
                    break;
                case ServerMessage.PayloadOneofCase.GroupActionResult:
                    Report("groupResult", msg.GroupActionResult.Reason);
                    break;
                case ServerMessage.PayloadOneofCase.FriendActionResult:
                    Report("friendResult", msg.FriendActionResult.Reason);
                    break;
                case ServerMessage.PayloadOneofCase.ClanState:
                    OnClanState(msg.ClanState);
                    break;
            }

            // Only the three action-result payloads yield a non-null reason; every other payload
            // leaves reason null and touches no pending field. An empty reason is the success
            // signal, so it still resolves a field even though Report shows nothing for it.
            var reason = msg.PayloadCase == ServerMessage.PayloadOneofCase.ClanActionResult
                ? msg.ClanActionResult.Reason
                : msg.PayloadCase == ServerMessage.PayloadOneofCase.GroupActionResult
                    ? msg.GroupActionResult.Reason
                    : msg.PayloadCase == ServerMessage.PayloadOneofCase.FriendActionResult
                        ? msg.FriendActionResult.Reason
                        : null;
            if (reason != null)
            {
                ResolveField(msg.PayloadCase, string.IsNullOrEmpty(reason));
            }
        }

        private readonly List<(ServerMessage.PayloadOneofCase kind, KInput input, string value, float sentAt)> sentFields
            = new List<(ServerMessage.PayloadOneofCase kind, KInput input, string value, float sentAt)>();

        /// <summary>Clear the named field once its command is confirmed: only on success, and
        /// only if the player has not retyped into it since the send. A failed command keeps the
        /// input unchanged, so the player can correct it and retry immediately.</summary>
        public void ClearOnSuccess(KInput input, ServerMessage.PayloadOneofCase resultKind)
        {
            // Retire stale sends and remember this one for 6s, as ResolveField expects.
            sentFields.RemoveAll(f => Time.realtimeSinceStartup > f.sentAt);
            // Each entry is kept until this deadline, 6 seconds after the send; ResolveField and
            // the next ClearOnSuccess drop any entry past it. The stored value is the text at send
            // time, so a retype since then leaves the field alone.
            sentFields.Add((resultKind, input, input.Value, Time.realtimeSinceStartup + 6f));
        }

        private void ResolveField(ServerMessage.PayloadOneofCase kind, bool ok)
        {
            // A send whose result never arrives keeps Value == value, so a later result
            // of the same kind would clear the unrelated new value; retire it after 6s
            // before matching.
            sentFields.RemoveAll(f => Time.realtimeSinceStartup > f.sentAt);
            // Only the oldest pending send of this result kind is resolved. Two quick sends of the
            // same kind resolve in send order, one per result, so a failure still consumes its
            // entry and never clears a field.
            int i = sentFields.FindIndex(f => f.kind == kind);
            if (i < 0)
            {
                return;
            }
            var f = sentFields[i];
            sentFields.RemoveAt(i);
            // Success alone is not enough: if the player has typed something new since the send,
            // the new text is kept.
            if (ok && f.input.Value == f.value)
            {
                f.input.Value = "";
            }
        }

        /// <summary>Close the shell and open a whisper to <paramref name="name"/> in chat.</summary>
        public static void Whisper(SelbevanApp app, string name)
        {
            app.Shell.Close();
            app.Hud.OpenWhisper(name);
        }

        /// <summary>Close the shell and focus chat on <paramref name="channel"/>.</summary>
        public static void OpenChannel(SelbevanApp app, ChatChannel channel)
        {
            app.Shell.Close();
            app.Hud.OpenChat(channel);
        }

        private void Report(string ns, string reason)
        {
            if (string.IsNullOrEmpty(reason))
            {
                return;
            }
            var key = ns + "." + reason;
            // The notice key is namespace plus reason, for example "clanResult" and "NOT_OFFICER"
            // give "clanResult.NOT_OFFICER". A reason with no translation falls back to the
            // generic error text rather than showing the raw code.
            session.Notify(I18n.Has(key) ? I18n.T(key) : I18n.T("apiError.UNKNOWN_ERROR"), true);
        }

        private void OnClanState(ClanState clan)
        {
            // Leaving or losing the clan also resets the baseline, so the MOTD of a clan joined
            // later is not announced as a change.
            if (!clan.InClan)
            {
                motdSeen = false;
                return;
            }
            // The baseline from the join/login snapshot is never a notification.
            if (motdSeen && lastMotd != clan.Motd)
            {
                session.Notify(I18n.T("clan.motdUpdated"));
            }
            motdSeen = true;
            lastMotd = clan.Motd;
        }

        // --- Shared row controls ------------------------------------------------------------

        /// <summary>
        /// A two-tap destructive button: the first tap arms it ("really"), the second confirms.
        /// Only one button is armed at a time, so arming one clears any other that was waiting.
        /// </summary>
        public Button Confirm(string key, string label, Action action, K.Size size = K.Size.S)
        {
            // Draw and Schedule capture this variable, so it must be assigned before either of
            // them runs. The button is only built further down.
            Button button = null;

            void Draw(bool armed)
            {
                K.SetButtonText(button, armed ? I18n.T("ui.social.really") : label);
                button.EnableInClassList("k-btn--danger", armed);
                button.EnableInClassList("k-btn--ghost", !armed);
            }

            void Schedule(float seconds)
            {
                button.schedule.Execute(() =>
                {
                    // A newer arming of this same key pushed armedUntil out, so this older timer
                    // leaves the button armed and lets the later timer disarm it.
                    if (armedKey == key && Time.realtimeSinceStartup < armedUntil)
                    {
                        return;
                    }
                    // Another key may hold the armed slot by now. It is left alone, and only this
                    // button's look is reset.
                    if (armedKey == key)
                    {
                        armedKey = null;
                    }
                    Draw(false);
                }).StartingIn((long)(Mathf.Max(0f, seconds) * 1000f) + 50);
            }

            button = K.Button(label, () =>
            {
                // This is a second tap within ConfirmSeconds on the same key. The armed slot is
                // cleared before the action runs, so a rebuild triggered by the action does not
                // draw this button armed again.
                if (armedKey == key && Time.realtimeSinceStartup < armedUntil)
                {
                    armedKey = null;
                    Draw(false);
                    action.Invoke();
                    return;
                }

                // Arming this key replaces any other armed key, because only one key is stored.
                // The other button's own timer then redraws it unarmed.
                armedKey = key;
                armedUntil = Time.realtimeSinceStartup + ConfirmSeconds;
                Draw(true);
                Schedule(ConfirmSeconds);
            }, K.Tone.Ghost, size);

            // A button rebuilt while its key is still armed, for example after a list refresh,
            // comes back armed. Its timer runs only for the time that remains.
            if (armedKey == key && Time.realtimeSinceStartup < armedUntil)
            {
                Draw(true);
                Schedule(armedUntil - Time.realtimeSinceStartup);
            }

            return button;
        }

        /// <summary>Online indicator: the dot's own colour when the player is online,
        /// greyed otherwise.</summary>
        public static VisualElement Dot(bool online)
        {
            var dot = K.Box("k-dot");
            // The dot ignores picking, so taps pass through to the row underneath.
            dot.pickingMode = PickingMode.Ignore;
            if (!online)
            {
                // When online, the dot keeps the colour from its k-dot class.
                dot.style.backgroundColor = Theme.TextMuted;
            }
            return dot;
        }

        /// <summary>A member's last-seen time as a local date-time in the German or English
        /// format, following the UI locale; "never" when no time is known.</summary>
        public static string LastActive(long unixMs)
        {
            // Zero or a negative value means no last-seen time is known.
            if (unixMs <= 0)
            {
                return I18n.T("clan.neverActive");
            }
            // Only German gets its own culture. Every other locale uses the en-US format.
            var culture = System.Globalization.CultureInfo.GetCultureInfo(I18n.Locale == "de" ? "de-DE" : "en-US");
            // The time is shown in the device's local time zone.
            var local = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).LocalDateTime;
            return I18n.T("clan.lastActive", ("time", local.ToString("g", culture)));
        }

        /// <summary>
        /// Inert text that other players typed: rich text is off, so markup in it is shown
        /// as typed.
        /// </summary>
        public static Label Plain(string text, params string[] classes)
        {
            var label = K.Text(text, classes);
            label.enableRichText = false;
            return label;
        }

        /// <summary>
        /// A player's name, made to open their profile on tap. Our own name, an empty name
        /// and any name shown while no app instance exists stay plain.
        /// </summary>
        public static Label PlayerName(string name, params string[] classes)
        {
            var label = Plain(name, classes);
            var app = SelbevanApp.Instance;
            if (app == null || string.IsNullOrEmpty(name)
                || (app.Session.Account != null && app.Session.Account.display_name == name))
            {
                return label;
            }
            label.AddToClassList("k-namelink");
            label.pickingMode = PickingMode.Position;
            label.RegisterCallback<ClickEvent>(evt =>
            {
                // This stops the tap from also reaching a tappable row around the name, so only
                // the profile opens.
                evt.StopPropagation();
                app.Players.Open(name);
            });
            return label;
        }

        /// <summary>One row per person: the online dot, the name and, optionally, a status line
        /// underneath - the shape every social list here shares.</summary>
        public static VisualElement PersonRow(VisualElement into, string name, string status, bool? online = null)
        {
            var row = K.Box("d-row").In(into);
            if (online.HasValue)
            {
                row.Add(Dot(online.Value));
            }

            var text = K.Col("grow").In(row);
            PlayerName(name, "t-14", "t-medium", "nowrap").In(text).style.alignSelf = Align.FlexStart;
            if (!string.IsNullOrEmpty(status))
            {
                text.Add(K.Text(status, "t-12", "c-muted", "nowrap"));
            }
            return row;
        }

        /// <summary>A name field with its action button beside it on one row; the field's
        /// bottom margin is removed so both line up.</summary>
        public static VisualElement NameForm(KInput input, string buttonLabel, Action submit,
            K.Tone tone = K.Tone.Primary)
        {
            var row = K.Row();
            input.Cls("grow").In(row);
            // Without this the field's bottom margin would push it above the button beside it.
            input.Field.style.marginBottom = 0f;
            row.Add(K.Button(buttonLabel, submit, tone, K.Size.M).Cls("ml-8", "no-shrink"));
            return row;
        }

        /// <summary>Counts code points rather than UTF-16 units: a surrogate pair, such as an
        /// emoji, counts as one.</summary>
        public static int Runes(string text)
        {
            int count = 0;
            if (text == null)
            {
                return 0;
            }
            for (int i = 0; i < text.Length; i++)
            {
                // A high surrogate followed by a low one is counted once. A lone surrogate at
                // either end counts as one on its own. For example "a😀" gives 2, not 3.
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    i++;
                }
                count++;
            }
            return count;
        }

        /// <summary>
        /// Cuts text to at most <paramref name="max"/> code points, counted as in
        /// <see cref="Runes"/>, so a surrogate pair is never split.
        /// </summary>
        public static string ClampRunes(string text, int max)
        {
            // With max of zero or below, the text is returned whole rather than emptied. A null
            // text becomes an empty string.
            if (string.IsNullOrEmpty(text) || max <= 0)
            {
                return text ?? "";
            }
            int count = 0;
            for (int i = 0; i < text.Length; i++)
            {
                // The cut happens at the start of the next code point, so the text is never split
                // inside a pair. For example, with max 1, "😀b" gives "😀", which is two UTF-16
                // units.
                if (count == max)
                {
                    return text.Substring(0, i);
                }
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    i++;
                }
                count++;
            }
            return text;
        }

        /// <summary>
        /// Makes a whole row a tap target, for touch: there is no hover card to open on a phone.
        /// A tap that rode in on the tail of a swipe is ignored.
        /// </summary>
        public static VisualElement TapRow(VisualElement into, string name, string status, bool? online, Action onTap)
        {
            var row = PersonRow(into, name, status, online);
            if (onTap != null)
            {
                row.OnTap(() =>
                {
                    // A tap that ends a swipe gesture is dropped, so scrolling a list does not
                    // open a row.
                    if (!PageTouch.JustSwiped)
                    {
                        onTap();
                    }
                });
                row.AddToClassList("mp-tap");
            }
            return row;
        }

        /// <summary>A trailing action button for a row, sized to sit beside the name column
        /// rather than dominate it.</summary>
        public static Button RowAction(string icon, string label, Action onClick)
        {
            return K.Button(label, onClick, K.Tone.Secondary, K.Size.S, icon).Cls("ml-8", "no-shrink");
        }

        /// <summary>A muted chevron closing a tappable row, pointing at the detail it opens.</summary>
        public static void Chevron(VisualElement row)
        {
            K.Icon("chevron-right", 18f, Theme.TextMuted).Cls("ml-8").In(row);
        }

        /// <summary>The field's trimmed value, or null with the field marked as required when
        /// it is empty, so the problem is shown at the field itself.</summary>
        public static string Require(KInput input)
        {
            // The value is trimmed before the check, so a field holding only whitespace counts as
            // empty. A non-empty value clears any earlier error.
            var value = input.Value.Trim();
            input.SetError(value.Length == 0 ? I18n.T("ui.social.required") : null);
            return value.Length == 0 ? null : value;
        }
    }
}
