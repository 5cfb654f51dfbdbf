using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    public partial class Hud
    {
        private void BuildChat()
        {
            // Keep what was typed when the panel is rebuilt.
            string typed = chatInput?.Value ?? "";
            string typedTo = chatRecipient?.Value ?? "";

            // Subscriptions are made once per Hud; BuildChat can run again to rebuild the panel,
            // and without this flag each rebuild would add another handler and render every
            // message that many times.
            if (!chatHooked)
            {
                chatHooked = true;
                session.MessageReceived += OnChatMessage;
                session.WelcomeReceived += OnChatWelcome;
                session.CatalogueChanged += ApplyChatLimit;
                session.PhaseChanged += OnChatPhase;
                session.SocialChanged += () => { if (ChatOpen) RenderChat(); };
            }

            // Bubble text is player input shown verbatim, so rich text stays off here, unlike the
            // transcript, which escapes instead.
            bubble = HudMotion.Reveals(Ui.In(K.Text("", "h-bubble", "glass"), Root));
            bubble.enableRichText = false;

            chatButton = new Button(ToggleChat);
            chatButton.RemoveFromClassList("unity-button");
            Ui.In(Ui.Cls(chatButton, "h-chatbtn", "glass"), Root);
            Ui.In(K.Icon("message-square", 18, Theme.TextSecondary), chatButton);
            chatCount = Ui.In(K.Text("", "h-chatbtn__count"), chatButton);
            Ui.Show(chatCount, false);

            chatPanel = HudMotion.Reveals(Ui.In(K.Box("h-chat", "glass"), Root));

            // Tabs across the top. The transcript is one log per channel; an
            // unread count sits on every tab, not just the active one.
            chatTabs = Ui.Cls(new KTabs(id => SelectChannel((ChatChannel)int.Parse(id))), "h-chat__tabs");
            chatTabCounts.Clear();
            foreach (ChatChannel channel in Channels)
            {
                chatTabs.Add(((int)channel).ToString(), ChannelName(channel));
                // The count label goes into the tab just added, so the label map is keyed by
                // channel in the same order the tabs were created.
                chatTabCounts[channel] = Ui.In(K.Text("", "h-chat__unread"), chatTabs[chatTabs.childCount - 1]);
            }
            // announce: false restores the previous channel without firing the tab callback, so a
            // rebuild does not clear that channel's unread count.
            chatTabs.Select(((int)chatChannel).ToString(), notify: false);

            // Touch gets one header row — tabs plus ✕.
            if (SelbevanApp.Touch)
            {
                VisualElement head = Ui.In(K.Row("h-chat__head"), chatPanel);
                Ui.In(Ui.Cls(chatTabs, "grow"), head);
                Ui.In(Ui.Cls(K.IconButton("x", CloseChat), "t-x"), head);
            }
            else chatPanel.Add(chatTabs);

            // A phone puts the input above the log, everything else below it.
            chatInputRow = Ui.Layer("col", "mt-8");
            // The row is placed now but filled below, so on a phone it lands above the scroll
            // view; otherwise it is added after the mute box.
            if (phoneHud) Ui.In(chatInputRow, chatPanel);

            chatScroll = Ui.In(K.Scroll(), chatPanel);
            chatNote = Ui.In(K.Text("", "c-muted", "t-12", "wrap", "mt-8"), chatPanel);

            chatMute = Ui.In(K.Box("h-chat__mute"), chatPanel);
            Ui.Show(chatMute, false);

            if (!phoneHud) Ui.In(chatInputRow, chatPanel);

            chatRecipient = Ui.In(K.Input(null, maxLength: 48).Small().Placeholder(I18n.T("chat.directRecipientPlaceholder")),
                chatInputRow);
            chatRecipient.style.marginBottom = 6;
            // Restores the recipient captured before the rebuild replaced the field.
            chatRecipient.Value = typedTo;
            chatInput = K.Input(null).Small().Placeholder(I18n.T("chat.placeholder")).OnSubmit(SubmitChat);

            // Touch gets a send button beside the input.
            if (SelbevanApp.Touch)
            {
                VisualElement row = Ui.In(Ui.Layer("row"), chatInputRow);
                Ui.In(Ui.Cls(chatInput, "grow"), row);
                Button send = new Button(SubmitChat);
                send.RemoveFromClassList("unity-button");
                Ui.In(Ui.Cls(send, "h-chat__send"), row);
                Ui.In(K.Icon("arrow-up", 20, Theme.TextInverse), send);
            }
            else
                Ui.In(chatInput, chatInputRow);

            // Set after the field exists and before ApplyChatLimit, which may then shorten what
            // fits.
            chatInput.Value = typed;
            ApplyChatLimit();
            foreach (TextField field in new[] { chatInput.Field, chatRecipient.Field })
            {
                // TrickleDown catches Escape before the field handles it, so it closes the panel
                // from either field.
                field.RegisterCallback<KeyDownEvent>(evt =>
                {
                    if (evt.keyCode == KeyCode.Escape) CloseChat();
                }, TrickleDown.TrickleDown);
            }
            // Enter in the recipient field moves on to the message rather than sending.
            chatRecipient.OnSubmit(() => chatInput.Field.Focus());

            UpdateUnread();
        }

        private static string ChannelName(ChatChannel channel) => channel switch
        {
            ChatChannel.Sector => I18n.T("chat.channelSector"),
            ChatChannel.Faction => I18n.T("chat.channelFaction"),
            ChatChannel.Clan => I18n.T("chat.channelClan"),
            ChatChannel.Group => I18n.T("chat.channelGroup"),
            ChatChannel.Direct => I18n.T("chat.channelDirect"),
            _ => I18n.T("chat.channelSystem"),
        };

        /// <summary>
        /// Also runs on catalogue changes; a missing catalogue or a limit of 0 or less means no cap
        /// (-1).
        /// </summary>
        private void ApplyChatLimit()
        {
            // The catalogue event can fire before BuildChat has created the input.
            if (chatInput == null) return;
            int limit = session.Catalogue?.ChatMaxMessageLength ?? 0;
            chatInput.Field.maxLength = limit > 0 ? limit : -1;
        }

        // ---- public verbs -------------------------------------------------

        public void ToggleChat()
        {
            if (ChatOpen) { CloseChat(); return; }

            // With nothing unread here, open where the last unread line arrived.
            if (Unread(chatChannel) == 0
                && lastUnreadChannel != ChatChannel.Unspecified
                && Unread(lastUnreadChannel) > 0)
                SetChannel(lastUnreadChannel);

            OpenChat();
        }

        public void OpenChat()
        {
            MakeRoomForChat();
            HudMotion.Present(chatPanel, true);
            chatPanel.BringToFront();
            HudMotion.Present(bubble, false);
            // Opening shows this channel's log, so its count clears before the badge is refreshed.
            chatUnread.Remove(chatChannel);
            UpdateUnread();
            RenderChat();
            FocusChat(chatInput.Field);
        }

        private void FocusChat(TextField field)
        {
            // Never on touch: the OS keyboard would cover the sticks.
            if (TouchControlsActive) return;
            // Deferred by 30 ms so the focus lands after the panel has been presented.
            field.schedule.Execute(() => field.Focus()).StartingIn(30);
        }

        public void OpenChat(ChatChannel channel)
        {
            SetChannel(channel);
            OpenChat();
        }

        /// <summary>Open the chat, already addressed to a player.</summary>
        public void OpenWhisper(string name)
        {
            // Mirrors OpenChat, but focuses the recipient field when no name was given and the
            // message field otherwise.
            SetChannel(ChatChannel.Direct);
            chatRecipient.Value = (name ?? "").Trim();
            MakeRoomForChat();
            HudMotion.Present(chatPanel, true);
            chatPanel.BringToFront();
            HudMotion.Present(bubble, false);
            chatUnread.Remove(chatChannel);
            UpdateUnread();
            RenderChat();
            FocusChat(chatRecipient.Value.Length == 0 ? chatRecipient.Field : (TextField)chatInput.Field);
        }

        // One task at a time on a phone: starting to chat puts the rest of the
        // overlay away.
        private void MakeRoomForChat()
        {
            if (!phoneHud) return;
            CloseAmmoSheet();
            CloseBuild();
            // Zero clears the structure selection.
            structSelected = 0;
        }

        public void CloseChat()
        {
            HudMotion.Present(chatPanel, false);
            // Refreshes the badge, which is only shown while the panel is closed.
            UpdateUnread();
            app.BlurText();
        }

        private void SetChannel(ChatChannel channel)
        {
            chatChannel = channel;
            // announce: false keeps unread counts intact; callers that open the panel clear them
            // themselves.
            chatTabs.Select(((int)channel).ToString(), notify: false);
        }

        private void SelectChannel(ChatChannel channel)
        {
            chatChannel = channel;
            chatUnread.Remove(channel);      // an opened channel leaves nothing unread
            UpdateUnread();
            RenderChat();
        }

        private void SubmitChat()
        {
            string text = chatInput.Value.Trim();
            if (text.Length == 0) return;

            ChatChannel channel = chatChannel;
            // The system channel has no one to write to.
            if (channel == ChatChannel.Unspecified) return;

            string target = channel == ChatChannel.Direct ? chatRecipient.Value.Trim() : "";

            // "/w name message" and "/r message" whisper from any channel.
            if (text.StartsWith("/w ") || text.StartsWith("/r "))
            {
                // Both prefixes are three characters, so index 1 tells reply from whisper and the
                // rest starts at 3.
                bool reply = text[1] == 'r';
                string rest = text.Substring(3).TrimStart();
                // /r takes the last whisper's sender; /w reads the name from the text.
                string to = reply ? lastWhisperFrom : TakeName(ref rest);

                if (string.IsNullOrEmpty(to) || rest.Length == 0)
                {
                    // An empty target on /r means no one has whispered yet; every other failure is
                    // a usage error.
                    chatInput.SetError(I18n.T(reply && string.IsNullOrEmpty(to)
                        ? "ui.chat.nobodyToReply" : "ui.chat.whisperUsage"));
                    return;
                }

                channel = ChatChannel.Direct;
                target = to;
                text = rest;

                // Switch to the conversation the whisper goes to.
                SetChannel(ChatChannel.Direct);
                chatRecipient.Value = to;
                RenderChat();
            }

            if (channel == ChatChannel.Direct && target.Length == 0)
            {
                chatRecipient.SetError(I18n.T("ui.chat.recipientNeeded"));
                chatRecipient.Field.Focus();
                return;
            }

            chatInput.SetError(null);
            chatRecipient.SetError(null);
            // Results come back in send order, so each result is matched to the oldest entry; the
            // queue keeps at most 16 entries.
            chatSent.Enqueue((channel, target, text));
            while (chatSent.Count > 16) chatSent.Dequeue();
            session.SendChat(channel, text, target);
            // Cleared at once; a failed result puts the line back if the box is still empty.
            chatInput.Value = "";
            FocusChat(chatInput.Field);
        }

        // A name is one word, or is quoted when it must contain spaces.
        private static string TakeName(ref string rest)
        {
            // Quoted form: "two words" message. An unclosed quote gives an empty name, which the
            // caller reports as usage.
            if (rest.StartsWith("\""))
            {
                int close = rest.IndexOf('"', 1);
                if (close < 0) return "";
                string quoted = rest.Substring(1, close - 1).Trim();
                rest = rest.Substring(close + 1).TrimStart();
                return quoted;
            }

            int space = rest.IndexOf(' ');
            // A name with no message after it returns empty, which also yields the usage error.
            if (space < 0) return "";
            string name = rest.Substring(0, space);
            rest = rest.Substring(space + 1).TrimStart();
            return name;
        }

        // ---- wiring -------------------------------------------------------

        private void OnChatMessage(ServerMessage msg)
        {
            switch (msg.PayloadCase)
            {
                case ServerMessage.PayloadOneofCase.SendChatMessageResult:
                    OnChatResult(msg.SendChatMessageResult);
                    break;

                case ServerMessage.PayloadOneofCase.ChatMessage:
                    // Id 0 marks a line with no id; those get no timestamp.
                    if (msg.ChatMessage.MessageId != 0)
                        chatTimes[msg.ChatMessage.MessageId] = msg.ChatMessage.SentAtUnixMs;
                    break;

                case ServerMessage.PayloadOneofCase.ChatHistory:
                    foreach (ChatMessage line in msg.ChatHistory.Messages)
                    {
                        if (line.MessageId != 0)
                            chatTimes[line.MessageId] = line.SentAtUnixMs;
                    }
                    // The backlog detail lands after the historical lines, so
                    // a log shown before it was filed would stay bare.
                    if (ChatOpen && msg.ChatHistory.Channel == chatChannel) RenderChat();
                    break;
            }
        }

        private void OnChatResult(SendChatMessageResult result)
        {
            // An unmatched result still runs, but has nothing to restore or echo.
            bool pending = chatSent.Count > 0;
            (ChatChannel channel, string to, string body) = pending
                ? chatSent.Dequeue()
                : (ChatChannel.Unspecified, "", "");

            // An empty reason and "ok" both count as success.
            if (string.IsNullOrEmpty(result.Reason) || result.Reason == "ok")
            {
                // A message went through, so any mute is over.
                if (chatMuted)
                {
                    chatMuted = false;
                    if (ChatOpen) RenderChat();
                }

                // Remember who our whisper went to, for its echo.
                if (pending && channel == ChatChannel.Direct)
                    whisperEchoes.Enqueue(to);
            }
            else
            {
                // Puts the failed line back only when the box is empty, so newer typing is kept.
                if (pending && chatInput != null && chatInput.Value.Length == 0)
                    chatInput.Value = body;                    // return the line

                if (result.Reason == "chat_muted")
                {
                    chatMuted = true;
                    // Zero expiry means no known end; RenderMute then shows the reason only.
                    chatMuteReason = result.MuteReason ?? "";
                    chatMuteUntilMs = result.MuteExpiresUnixMs;
                }

                if (ChatOpen) RenderChat();
            }
        }

        private void OnChatWelcome()
        {
            Welcome w = session.Welcome;
            if (w == null) return;

            // An empty sector is the first welcome after connecting, which should not announce a
            // change.
            if (chatSector.Length > 0 && chatSector != w.SectorId)
            {
                session.Chat.Add(new GameSession.ChatLine
                {
                    Channel = ChatChannel.Sector,
                    Body = I18n.T("ui.chat.sectorChanged", ("sector", SectorName(w))),
                });
                if (ChatOpen && chatChannel == ChatChannel.Sector) RenderChat();
            }
            chatSector = w.SectorId;
        }

        private void OnChatPhase()
        {
            // Nothing is reset while playing.
            if (session.Phase == SessionPhase.Playing) return;

            // A dropped connection resolves its whispers with a transport error;
            // left behind, the next clean answer would pop a stale echo.
            chatSent.Clear();
            whisperEchoes.Clear();

            // Leaving play for any other phase only drops in-flight sends; a reconnect also wipes
            // per-connection state.
            if (session.Phase != SessionPhase.Connecting) return;

            chatUnread.Clear();
            whisperPartner.Clear();
            chatTimes.Clear();
            chatReported.Clear();
            chatMuted = false;           // the server's mute is gone with the connection
            lastWhisperFrom = "";
            chatSector = "";
            // The phase can change before BuildChat has made the badge.
            if (chatCount != null) UpdateUnread();
        }

        private bool Blocked(string name)
        {
            FriendState friends = session.Friends;
            if (friends == null || string.IsNullOrEmpty(name)) return false;
            foreach (FriendNameEntry entry in friends.Blocked)
                if (entry.DisplayName == name) return true;
            return false;
        }

        private int Unread(ChatChannel channel)
            => chatUnread.TryGetValue(channel, out int count) ? count : 0;

        private void UpdateUnread()
        {
            int total = 0;
            foreach (ChatChannel channel in Channels)
            {
                int count = Unread(channel);
                total += count;
                if (chatTabCounts.TryGetValue(channel, out Label label))
                {
                    // Counts cap at "99+" in the tab and on the button.
                    label.text = count > 99 ? "99+" : count.ToString();
                    Ui.Show(label, count > 0);
                }
            }

            chatCount.text = total > 99 ? "99+" : total.ToString();
            Ui.Show(chatCount, total > 0 && !ChatOpen);
        }

        private void OnChatLine(GameSession.ChatLine line)
        {
            // A null line is a request to redraw the open log.
            if (line == null) { if (ChatOpen) RenderChat(); return; }

            // Our own whispers take their partner from the echo queue; a
            // whisper from someone not blocked sets who /r answers.
            if (line.Channel == ChatChannel.Direct)
            {
                if (line.Own)
                {
                    if (whisperEchoes.Count > 0)
                        whisperPartner[line.MessageId] = whisperEchoes.Dequeue();
                }
                else if (!Blocked(line.Sender)) lastWhisperFrom = line.Sender;
            }

            // Lines in the open channel are read at once and never counted.
            if (ChatOpen && line.Channel == chatChannel) { RenderChat(); return; }
            // Own, system and blocked lines raise no count or bubble.
            if (line.Own || line.Channel == ChatChannel.Unspecified || Blocked(line.Sender)) return;

            chatUnread[line.Channel] = Unread(line.Channel) + 1;
            lastUnreadChannel = line.Channel;
            UpdateUnread();
            if (ChatOpen) return;

            bubble.text = ChannelName(line.Channel) + " · " + line.Sender + "   " + line.Body;
            HudMotion.Present(bubble, true);
            // The bubble stays up six seconds of unscaled time, so pause or slow motion does not
            // stretch it.
            bubbleUntil = Time.unscaledTime + 6f;
        }

        private void UpdateChat()
        {
            if (Time.unscaledTime > bubbleUntil) HudMotion.Present(bubble, false);

            // A mute ends at its expiry; no message announces that.
            if (chatMuted && chatMuteUntilMs > 0
                && System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() > chatMuteUntilMs)
            {
                chatMuted = false;
                if (ChatOpen) RenderChat();
            }
        }

        // ---- transcript rendering ------------------------------------------

        // Names, state flags and message text may all contain markup.
        private static string Escape(string text)
            => (text ?? "").Replace("<", "<\u200B");

        // Time of day for today's lines, date and time for older ones.
        private string TimeOf(GameSession.ChatLine line)
        {
            // A line with no id, or with no time received, shows no stamp.
            if (line.MessageId == 0) return "";
            if (!chatTimes.TryGetValue(line.MessageId, out long ms) || ms <= 0) return "";

            DateTime time = DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
            if (time.Date != DateTime.Now.Date)
                return time.ToString(I18n.Locale == "de" ? "dd.MM. HH:mm" : "MM/dd HH:mm");
            return time.ToString("HH:mm");
        }

        private void RenderChat()
        {
            chatScroll.Clear();

            // Each message is its own label.
            int shown = 0;
            List<GameSession.ChatLine> lines = new List<GameSession.ChatLine>();
            // Walks back from the newest line for at most 120 lines of this channel, then draws
            // them oldest first.
            for (int i = session.Chat.Count - 1; i >= 0 && lines.Count < 120; i--)
            {
                GameSession.ChatLine line = session.Chat[i];
                if (line.Channel != chatChannel) continue;
                // Own lines are kept even if our own name is on the block list.
                if (line.Own || !Blocked(line.Sender)) lines.Add(line);
            }
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                GameSession.ChatLine line = lines[i];
                shown++;
                Label row = Ui.In(K.Text("", "h-chat__line"), chatScroll);
                row.enableRichText = true;

                string body = Escape(line.Body);
                string at = TimeOf(line);

                string smallOpen = phoneHud ? "<size=12>" : "<size=10>";
                string stamp = at.Length > 0
                    ? "<color=#7C8798>" + smallOpen + at + "</size></color>  " : "";

                if (string.IsNullOrEmpty(line.Sender))
                {
                    row.text = stamp + "<color=#A9B4C6>" + body + "</color>";
                    continue;
                }

                FactionInfo faction = session.Faction(line.SenderFaction);
                // Own lines use primary text; others use their faction colour, with the shield
                // colour when the faction is unknown.
                string cardinal = "#" + ColorUtility.ToHtmlStringRGB(line.Own
                    ? Theme.TextPrimary
                    : (faction != null ? Theme.Token(faction.ColorToken) : Theme.VitalShield));

                // A whisper we sent reads as the conversation rather than our
                // own username. Lines without a known partner stay a bare arrow.
                string sender = Escape(line.Sender);
                if (line.Channel == ChatChannel.Direct && line.Own)
                    sender = whisperPartner.TryGetValue(line.MessageId, out string to) ? "→ " + Escape(to) : "→";

                // Level 1 shows no badge, and whispers never show one.
                string level = line.SenderLevel > 1 && line.Channel != ChatChannel.Direct
                    ? "<color=#F2A73B>" + smallOpen + line.SenderLevel + "</size></color> " : "";

                // Staff get a tinted rank tag; its name goes through Escape.
                string staffTag = "";
                if (StaffRanks.IsStaff(line.SenderStaff))
                    staffTag = " <mark=#" + ColorUtility.ToHtmlStringRGB(StaffRanks.Tint(line.SenderStaff)) + "CC><color=#FFFFFF>"
                        + smallOpen + " " + Escape(StaffRanks.Name(line.SenderStaff)) + " </size></color></mark>";

                string nick = "<color=" + cardinal + ">" + sender + "</color>";
                if (!string.IsNullOrEmpty(line.SenderStaff) && !line.Own) nick = StaffFrame.Rich(nick);

                row.text = stamp + level + nick + staffTag + "   " + body;

                // Reported lines say so in place.
                if (chatReported.Contains(line.MessageId) && line.MessageId != 0)
                    row.text += "  <color=#7C8798>" + smallOpen + Escape(I18n.T("chat.reported")) + "</size></color>";

                // Tap a line's player to open their menu: whisper, block, report.
                // Legacy lines carry no id and read as already reported.
                if (!line.Own)
                {
                    row.pickingMode = PickingMode.Position;
                    row.AddToClassList("h-chat__line--pick");
                    // Copied per row so each click handler keeps its own line.
                    GameSession.ChatLine picked = line;
                    row.RegisterCallback<ClickEvent>(_ =>
                    {
                        long id = picked.MessageId;
                        // A null report action leaves the menu without a report entry.
                        bool done = id == 0 || chatReported.Contains(id);
                        app.Players.Open(picked.Sender, done ? null : new Action(() =>
                        {
                            session.ReportChat(id);
                            chatReported.Add(id);
                            RenderChat();
                        }));
                    }, TrickleDown.NoTrickleDown);
                }
            }

            if (shown == 0)
                Ui.In(K.Text(EmptyText(), "c-muted", "t-12", "wrap"), chatScroll);

            // Stay pinned to the newest line. One pass is too early: the labels
            // have not been laid out yet, so the range still ends where the last
            // render ended and a new line lands below the viewport. The deferred
            // pass runs after this frame's layout and picks up what it added.
            chatScroll.schedule.Execute(() => chatScroll.scrollOffset = new Vector2(0, float.MaxValue))
                .StartingIn(30);

            // Without a clan, a group or a channel there is nobody to write to:
            // the input is hidden and the note says why.
            bool noClan = chatChannel == ChatChannel.Clan && (session.Clan == null || !session.Clan.InClan);
            bool noGroup = chatChannel == ChatChannel.Group && (session.Group == null || !session.Group.InGroup);
            bool noTarget = chatChannel == ChatChannel.Unspecified;

            // The recipient field shows only on the direct channel.
            Ui.Show(chatInputRow, !noClan && !noGroup && !noTarget);
            Ui.Show(chatRecipient, chatChannel == ChatChannel.Direct);
            chatNote.text = noClan ? I18n.T("chat.noClanChannel") : noGroup ? I18n.T("chat.noGroupChannel") : "";
            Ui.Show(chatNote, chatNote.text.Length > 0);

            RenderMute(!noClan && !noGroup && !noTarget);
        }

        private string EmptyText() => chatChannel switch
        {
            ChatChannel.Direct => I18n.T("ui.chat.emptyDirect"),
            ChatChannel.Faction => I18n.T("ui.chat.emptyFaction"),
            ChatChannel.Unspecified => I18n.T("ui.chat.emptySystem"),
            _ => I18n.T("chat.emptyHistory"),
        };

        private void RenderMute(bool writable)
        {
            chatMute.Clear();
            // The mute box is hidden on tabs where nothing can be written anyway.
            Ui.Show(chatMute, chatMuted && writable);
            if (!chatMuted || !writable) return;

            Ui.In(K.Text(I18n.T("chatResult.chat_muted"), "t-12", "t-medium", "c-warning", "wrap"), chatMute);

            // When the mute lifts and why; the reason is shown as given.
            string reason = "";
            if (chatMuteUntilMs > 0)
            {
                string until = DateTimeOffset.FromUnixTimeMilliseconds(chatMuteUntilMs)
                    .LocalDateTime.ToString("g", System.Globalization.CultureInfo.GetCultureInfo(I18n.Locale == "de" ? "de-DE" : "en-US"));
                reason = chatMuteReason.Length > 0
                    ? I18n.T("chat.mutedUntil", ("time", until), ("reason", chatMuteReason))
                    : I18n.T("ui.chat.mutedUntilOnly", ("time", until));
            }
            else if (chatMuteReason.Length > 0) reason = I18n.T("ui.chat.mutedReasonOnly", ("reason", chatMuteReason));
            if (reason.Length == 0) return;

            Label detail = Ui.In(K.Text(reason, "t-12", "c-2", "wrap"), chatMute);
            detail.enableRichText = false;     // relayed player input
        }

        // Longer numbers get a smaller size so they fit their cell.
        private static void FitNumber(Label number)
        {
            // Example: "1234" gets --4, "12345" --5, "123456" or longer --6; three or fewer clears
            // all three.
            int len = number.text.Length;
            number.EnableInClassList("h-side__num--4", len == 4);
            number.EnableInClassList("h-side__num--5", len == 5);
            number.EnableInClassList("h-side__num--6", len >= 6);
        }
    }
}
