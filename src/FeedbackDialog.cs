/*
 * Lets the player write free-text feedback and post it to the server. The constructor builds the
 * dialog and wires backdrop clicks, keys and text changes. A small state machine (Editing,
 * Sending, Sent, Failed) drives Refresh, which rewrites every label, the counter, the Send
 * button's enabled flag and the status notice. Submit cleans the text, posts it as JSON and moves
 * to Sent or Failed. A Sent dialog closes itself after a short delay unless the state has moved
 * on, and logging out closes it and clears it.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// A dialog for sending free-text feedback. Ctrl/Cmd+Enter submits without pressing the button.
    /// </summary>
    public class FeedbackDialog
    {
        const int MaxLength = 4000;
        const float CloseAfterSentSeconds = 1.2f;

        public readonly VisualElement Root;
        public bool IsOpen { get; private set; }

        readonly GameSession session;
        readonly SelbevanApp app;
        readonly KInput input;
        readonly Label title;
        readonly Label note;
        readonly Label counter;
        readonly VisualElement status;
        readonly Button cancel;
        readonly Button send;
        State state;

        public FeedbackDialog(GameSession session, SelbevanApp app)
        {
            this.session = session;
            this.app = app;
            VisualElement box;
            VisualElement foot;
            Root = K.Dialog("", out box, out foot, Close, 480);
            Ui.Show(Root, false);
            // A click whose target is Root itself is on the backdrop and closes the dialog. A
            // click anywhere inside puts focus back in the text field, except on touch.
            Root.RegisterCallback<ClickEvent>(evt =>
            {
                if (evt.target == Root)
                {
                    Close();
                }
                else if (!SelbevanApp.Touch)
                {
                    FocusInput();
                }
            }, TrickleDown.NoTrickleDown);
            // Registered for the trickle-down phase so Escape and Ctrl/Cmd+Enter reach this
            // handler before the focused text field. StopPropagation ends their dispatch there.
            Root.RegisterCallback<KeyDownEvent>(OnKey, TrickleDown.TrickleDown);

            title = Root.Q<Label>(className: "k-dialog__title");
            input = Ui.In(K.Input(null, false, MaxLength).Multiline(), box);
            input.Field.verticalScrollerVisibility = ScrollerVisibility.Auto;
            input.Field.style.marginBottom = 0;
            // The inner input is found by Unity's text-field class name. If it isn't found, the
            // field keeps its default height.
            var area = input.Field.Q(className: "unity-base-text-field__input");
            if (area != null)
            {
                area.style.height = 150;
            }
            input.Field.RegisterValueChangedCallback(evt =>
            {
                var hasText = !string.IsNullOrEmpty(evt.newValue);
                // Any edit after a failure returns to Editing, which clears the error notice.
                // After Sent, only a non-empty value does, because Submit clears the field to ""
                // itself and that change must not undo Sent.
                if (state == State.Failed || (state == State.Sent && hasText))
                {
                    SetState(State.Editing);
                }
                else
                {
                    Refresh();
                }
            });
            var bottom = Ui.In(K.Box("row-top", "mt-8"), box);
            note = Ui.In(K.Text("", "c-muted", "t-12", "wrap", "grow"), bottom);
            counter = Ui.In(K.Text("", "c-muted", "t-12", "ml-12", "no-shrink"), bottom);
            status = Ui.In(K.Box("mt-12"), box);

            cancel = Ui.In(K.Button("", Close, K.Tone.Secondary), foot);
            send = Ui.In(K.Button("", Submit), foot);
            // Neither button can take keyboard focus, so clicking one leaves focus where it was.
            cancel.focusable = send.focusable = false;

            if (SelbevanApp.Touch)
            {
                // On touch the dialog sits at the top, and Send moves into the header.
                PageTouch.Mark(Root);
                PageTouch.SafePadding(Root, 8);
                Root.style.justifyContent = Justify.FlexStart;
                var phoneDialog = Root.Q(className: "k-dialog");
                var head = Root.Q(className: "k-dialog__head");
                if (PageTouch.Phone)
                {
                    phoneDialog.style.width = 640;
                }
                if (title != null)
                {
                    title.style.flexGrow = 1;
                }
                send.RemoveFromHierarchy();
                send.AddToClassList("mr-8");
                // Inserted before the header's last child, so Send sits just ahead of whatever
                // ends the header.
                head.Insert(head.childCount - 1, send);
                Ui.Show(foot, false);
                if (area != null && PageTouch.Phone)
                {
                    area.style.height = 96;
                }
            }

            // On logout the draft and any Sent or Failed state are dropped, so the next open
            // starts from an empty editor.
            session.PhaseChanged += () =>
            {
                if (session.Phase == SessionPhase.LoggedOut)
                {
                    Close();
                    input.Value = "";
                    state = State.Editing;
                }
            };
        }

        public void Open()
        {
            if (IsOpen)
            {
                return;
            }
            IsOpen = true;
            // Reopening while a post is pending keeps Sending, so Send stays disabled and the
            // result still lands. Otherwise an earlier Sent or Failed is reset.
            if (state != State.Sending)
            {
                state = State.Editing;
            }
            Ui.Show(Root, true);
            session.ReleaseAllFiring();
            Refresh();
            FocusInput();
        }

        public void Close()
        {
            if (!IsOpen)
            {
                return;
            }
            IsOpen = false;
            Ui.Show(Root, false);
            app.BlurText();
        }

        void FocusInput()
        {
            if (SelbevanApp.Touch)
            {
                return;
            }
            // Focus is deferred by 30 ms and skipped if the dialog has closed in the meantime.
            input.Field.schedule.Execute(() =>
            {
                if (IsOpen)
                {
                    input.Field.Focus();
                }
            }).StartingIn(30);
        }

        void OnKey(KeyDownEvent evt)
        {
            if (evt.keyCode == KeyCode.Escape)
            {
                evt.StopPropagation();
                Close();
            }
            else if ((evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter) &&
                (evt.ctrlKey || evt.commandKey))
            {
                evt.StopPropagation();
                Submit();
            }
        }

        void SetState(State next)
        {
            state = next;
            Refresh();
        }

        void Refresh()
        {
            if (title != null)
            {
                title.text = I18n.T("feedback.button");
            }
            input.Placeholder(I18n.T("feedback.placeholder"));
            note.text = I18n.T("feedback.note");
            counter.text = I18n.Number(input.Value.Length) + " / " + I18n.Number(MaxLength);
            // The counter takes the warning class once the length reaches MaxLength, for example
            // at "4,000 / 4,000".
            counter.EnableInClassList("c-warning", input.Value.Length >= MaxLength);
            K.SetButtonText(cancel, I18n.T(state == State.Sent ? "hud.close" : "feedback.cancel"));
            K.SetButtonText(send, I18n.T(state == State.Sending ? "feedback.sending" : "feedback.send"));
            // Send needs non-whitespace text and a state other than Sending or Sent. For example,
            // "   " leaves it disabled.
            send.SetEnabled(state != State.Sending && state != State.Sent && input.Value.Trim().Length > 0);
            status.Clear();
            if (state == State.Sent)
            {
                Ui.In<VisualElement>(K.Notice(K.NoticeTone.Success, I18n.T("feedback.sent")), status);
            }
            else if (state == State.Failed)
            {
                Ui.In<VisualElement>(K.Notice(K.NoticeTone.Danger, I18n.T("feedback.failed")), status);
            }
            Ui.Show(status, status.childCount > 0);
        }

        static string Clean(string text)
        {
            // For example, "a\r\nb\rc" followed by a bell character becomes "a\nb\nc". The final
            // Trim turns whitespace-only input into "", which Submit then refuses.
            var result = new System.Text.StringBuilder(text.Length);
            // Normalise line endings and drop control characters other than newline and tab.
            var source = text.Replace("\r\n", "\n").Replace('\r', '\n');
            for (var i = 0; i < source.Length; i++)
            {
                var c = source[i];
                if (c == '\n' || c == '\t' || !char.IsControl(c))
                {
                    result.Append(c);
                }
            }
            return result.ToString().Trim();
        }

        async void Submit()
        {
            // Guards against a second post from the button and the keyboard shortcut, and against
            // resending text that was already sent.
            if (state == State.Sending || state == State.Sent)
            {
                return;
            }
            var text = Clean(input.Value);
            if (text.Length == 0)
            {
                return;
            }
            SetState(State.Sending);
            var ok = await session.Api.PostJson("/api/feedback",
                "{\"text\":" + ApiClient.JsonString(text) + "}");
            // Execution returns to the main thread here, before any UI element is touched after
            // the await.
            await Awaiters.MainThread;
            if (!ok)
            {
                // The text is left in the field, so the player can retry without retyping.
                SetState(State.Failed);
                if (IsOpen)
                {
                    FocusInput();
                }
                return;
            }
            input.Value = "";
            SetState(State.Sent);
            // After 1200 ms the dialog closes, but only if it is still Sent. Typing in between
            // switches it to Editing and keeps it open.
            Root.schedule.Execute(() =>
            {
                if (state == State.Sent)
                {
                    state = State.Editing;
                    Close();
                }
            }).StartingIn(1200);
        }

        /// <summary>
        /// Sending blocks Submit and the reset on reopening. Sent blocks Send until new text is
        /// typed. Failed shows an error notice until the next edit.
        /// </summary>
        enum State
        {
            Editing,
            Sending,
            Sent,
            Failed,
        }
    }
}
