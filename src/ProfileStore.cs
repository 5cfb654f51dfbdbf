/*
 * Holds two profile slots fed by server messages: Own for the viewer's account and Other for the
 * pilot card last asked for, plus the settings save state and the codex. Request methods send
 * messages and record the asked name in `asked`; the MessageReceived handler uses that name to
 * route an incoming ProfileView when the server leaves the name empty. Every handled message
 * raises Changed once the state is updated, so listeners re-read the properties. When the session
 * phase changes to Playing, all cached views are cleared, and the UI must request them again.
 */
using System;
using System.Collections.Generic;
using V1 = Priviria.V1;

namespace Selbevan.Client
{
    // """THE CARD AND ME""" — your own account page and whichever pilot card is
    // open. Two slots on purpose: your own page must not vanish because you
    // opened someone's, and switching back costs nothing.
    public class ProfileStore
    {
        private readonly GameSession session;

        public V1.ProfileView Own { get; private set; }
        public V1.ProfileView Other { get; private set; }
        public string OtherName { get; private set; } = "";
        public bool Saving { get; private set; }
        public string SettingsReason { get; private set; } = "";
        public V1.CodexState Codex { get; private set; }

        public event Action Changed;

        public ProfileStore(GameSession session)
        {
            this.session = session;
            session.MessageReceived += msg =>
            {
                switch (msg.PayloadCase)
                {
                    case V1.ServerMessage.PayloadOneofCase.ProfileView:
                        V1.ProfileView view = msg.ProfileView;
                        // Routing rule: a view is the viewer's own when flagged IsSelf, or when it
                        // has no name and no other pilot is pending. After RequestOwn, `asked` is
                        // empty, so an unnamed reply goes to Own; after Request("Vex"), the same
                        // unnamed reply goes to Other.
                        if (view.IsSelf || (string.IsNullOrEmpty(view.Name) && asked.Length == 0))
                        {
                            // A self view carrying a reason does not replace Own, so the last good
                            // page stays, but Changed still fires below.
                            if (string.IsNullOrEmpty(view.Reason)) Own = view;
                        }
                        else
                        {
                            Other = view;
                            // An unnamed reply keeps the name that was asked for, so the card
                            // still has a title.
                            OtherName = string.IsNullOrEmpty(view.Name) ? asked : view.Name;
                        }
                        Changed?.Invoke();
                        break;
                    case V1.ServerMessage.PayloadOneofCase.ProfileSettingsResult:
                        Saving = false;
                        // A null reason becomes an empty string, and an empty string means the
                        // save carried no reason.
                        SettingsReason = msg.ProfileSettingsResult.Reason ?? "";
                        Changed?.Invoke();
                        break;
                    case V1.ServerMessage.PayloadOneofCase.CodexState:
                        Codex = msg.CodexState;
                        Changed?.Invoke();
                        break;
                }
            };
            session.PhaseChanged += () =>
            {
                if (session.Phase != SessionPhase.Playing) return;
                // Entering Playing drops views cached from before, so nothing from an earlier
                // session is shown until a new request answers.
                Own = null; Other = null; Codex = null;
            };
        }

        /// <summary>
        /// Last name passed to Request, or empty after RequestOwn and Save; it is read only by the
        /// message handler above.
        /// </summary>
        private string asked = "";

        // Empty name = your own account.
        public void RequestOwn()
        {
            asked = "";
            session.Send(new V1.ClientMessage { RequestProfile = new V1.RequestProfile { Name = "" } });
        }

        public void Request(string name)
        {
            asked = name ?? "";
            // Clearing Other while setting OtherName right away lets the card show the asked name
            // without the previous pilot's data until the reply arrives.
            Other = null;
            OtherName = asked;
            session.Send(new V1.ClientMessage { RequestProfile = new V1.RequestProfile { Name = asked } });
        }

        public void RequestCodex()
        {
            session.Send(new V1.ClientMessage { RequestCodex = new V1.RequestCodex() });
        }

        public void Save(V1.ProfilePrivacy privacy, IEnumerable<string> achievements,
            IEnumerable<string> stats)
        {
            var message = new V1.UpdateProfileSettings { Privacy = privacy };
            message.ShowcaseAchievementIds.AddRange(achievements);
            message.ShowcaseStatKeys.AddRange(stats);
            Saving = true;
            SettingsReason = "";
            asked = "";                  // the next view is the own page again
            session.Send(new V1.ClientMessage { UpdateProfileSettings = message });
        }

        // The key arrives either as "kind" (bare, account wide) or "kind:target";
        // the target is the id the catalogue already translates.
        public string StatLabel(string key)
        {
            // A key with no colon, or with a colon in first place, is looked up whole. For
            // example, "kills:drone_x" splits at 5 into kind "kills" and target "drone_x", giving
            // "<category text>: <drone name>".
            int colon = (key ?? "").IndexOf(':');
            if (colon <= 0) return I18n.Has("statName." + key) ? I18n.T("statName." + key) : key ?? "";
            string kind = key.Substring(0, colon);
            string target = key.Substring(colon + 1);
            string category = I18n.Has("statCategory." + kind) ? I18n.T("statCategory." + kind) : kind;
            return category + ": " + session.NameOf(target);
        }

        public static string StatValue(V1.StatEntry stat)
        {
            return I18n.Number(stat.Value);
        }

        public string ShareLink(string name)
        {
            // Empty when there is no API client; the name is URL-escaped, so "A B" becomes
            // "A%20B".
            return session.Api == null ? "" : session.Api.BaseUrl + "/p/" + Uri.EscapeDataString(name ?? "");
        }
    }
}
