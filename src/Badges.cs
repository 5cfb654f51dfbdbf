using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>The client's living menu: section badges, and one dot per thing nobody noticed yet.</summary>
    /// <remarks>
    /// Deliberately computed without the server. Everything counted here is already on the session by the time
    /// the HUD exists, so the number is recomputed locally. Cost is capped at one pass per second.
    ///
    ///          A NEW dot is separate from a count: a dot asks the pilot to go and look, a number says there is
    ///          something waiting for you there regardless. Conflating them makes every dot meaningless.
    /// </remarks>
    public sealed class Badges
    {
        /// <summary>
        /// One line for the notice list. Count is 0 for NEW-dot notices, which carry no number.
        /// </summary>
        public readonly struct Notice
        {
            public readonly string NodeId;
            public readonly string Text;
            public readonly int Count;
            public Notice(string nodeId, string text, int count) { NodeId = nodeId; Text = text; Count = count; }
        }

        private readonly GameSession session;
        private readonly StationStore station;
        private readonly AuctionStore auctions;
        private readonly SeasonPassStore pass;
        private readonly Dictionary<string, int> counts = new Dictionary<string, int>();
        private readonly Dictionary<string, string> news = new Dictionary<string, string>();
        private readonly List<Notice> notices = new List<Notice>();
        /// <summary>
        /// A negative value means stale; Invalidate sets -1 so the next read recomputes at once
        /// instead of waiting out the one-second cap.
        /// </summary>
        private float computedAt = -1f;

        public Badges(GameSession session, StationStore station, AuctionStore auctions, SeasonPassStore pass)
        {
            this.session = session; this.station = station; this.auctions = auctions; this.pass = pass;
            auctions.Changed += Invalidate;
            pass.Changed += Invalidate;
            session.PlayerStateChanged += Invalidate; session.SocialChanged += Invalidate; session.CatalogueChanged += Invalidate;
            MailStore.For(session).Changed += Invalidate;
        }

        private void Invalidate() => computedAt = -1f;

        private void Ensure()
        {
            // Uses unscaled time so a paused or slowed game clock still refreshes counts.
            if (computedAt >= 0f && Time.unscaledTime - computedAt < 1f) return;
            computedAt = Time.unscaledTime;
            counts.Clear(); news.Clear(); notices.Clear();
            var player = session.Player;
            // With no player loaded, every count, dot and notice reads empty.
            if (player == null) return;

            var friends = session.Friends;
            if (friends != null) Count("social.friends", friends.IncomingRequests.Count, "ui.badge.friendRequests");
            var group = session.Group;
            // Invites count only while not already in a group; the same applies to clan invites
            // below.
            if (group != null && !group.InGroup) Count("social.group", group.PendingInvites.Count, "ui.badge.groupInvites");
            var clan = session.Clan;
            if (clan != null && !clan.InClan) Count("social.clan", clan.PendingInvites.Count, "ui.badge.clanInvites");
            Count("social.mail", MailStore.For(session).Unread, "ui.badge.mail");

            Count("station.crafting", station.ReadyJobCount(), "ui.badge.jobsReady");
            Count("trade.mailbox", auctions.Mailbox.Count, "ui.badge.mailbox");
            // The mailbox count is added to two nodes but announced once, because only the first
            // call passes a text key.
            Count("station.mailbox", auctions.Mailbox.Count);

            // Unclaimed tiers are outstanding business.
            Count("compete.season", pass.ClaimableCount(), "ui.badge.passRewards");

            if (player.TalentPointsFree > 0)
                New("pilot.talents", "points:" + player.TalentPointsFree, "ui.badge.talentPoints", player.TalentPointsFree);
            // Awarded by the server and not yet inspected on the client; one dot covers the whole record.
            if (player.UnlockedTitleIds.Count > 0)
                New("pilot.achievements", "titles:" + player.UnlockedTitleIds.Count);
            var daily = session.Daily;
            if (daily != null && daily.GoalsTotalToday > 0 && daily.GoalsCompletedToday < daily.GoalsTotalToday)
                New("missions.daily", "goals:" + System.DateTime.UtcNow.ToString("yyyyMMdd"), "ui.badge.dailyGoals", daily.GoalsTotalToday - daily.GoalsCompletedToday);
        }

        private void Count(string nodeId, int count, string textKey = null)
        {
            if (count <= 0) return;
            // Counts for the same node add together rather than overwrite.
            counts[nodeId] = (counts.TryGetValue(nodeId, out int existing) ? existing : 0) + count;
            if (textKey != null) notices.Add(new Notice(nodeId, I18n.T(textKey, ("count", count)), count));
        }

        private void New(string nodeId, string signature, string textKey = null, int count = 0)
        {
            // The dot is registered even when already seen. DotOf and MarkSeen filter by the
            // stored signature, so a new signature, such as a changed point total, lights the dot
            // again.
            news[nodeId] = signature;
            // A seen NEW node adds no notice. Counted nodes always add a notice while their count
            // is above zero.
            if (textKey != null && !Seen(nodeId, signature))
                notices.Add(new Notice(nodeId, I18n.T(textKey, ("count", count)), 0));
        }

        /// <summary>
        /// Stored per device in PlayerPrefs, not per account, so seen state is shared by every
        /// pilot on the machine.
        /// </summary>
        private static string Key(string nodeId) => "nav.seen." + nodeId;
        private static bool Seen(string nodeId, string signature) => PlayerPrefs.GetString(Key(nodeId), "") == signature;

        /// <summary>
        /// Remembers that the pilot has looked at a node, so its dot stays out until its signature changes.
        /// </summary>
        public void MarkSeen(string nodeId)
        {
            // Recomputes first so the signature stored is the current one. Nodes that are not
            // flagged, or are already seen, write nothing.
            Ensure();
            if (!news.TryGetValue(nodeId, out string sig) || Seen(nodeId, sig)) return;
            PlayerPrefs.SetString(Key(nodeId), sig);
            PlayerPrefs.Save();
            Invalidate();
        }

        /// <summary>What the tab itself should show: its own count, plus those of its children.</summary>
        public int CountOf(NavNode node)
        {
            Ensure();
            int total = counts.TryGetValue(node.Id, out int own) ? own : 0;
            // Only direct children are summed, not deeper descendants.
            foreach (var child in node.Children)
                if (counts.TryGetValue(child.Id, out int extra)) total += extra;
            return total;
        }

        public bool DotOf(NavNode node)
        {
            Ensure();
            if (news.TryGetValue(node.Id, out string sig) && !Seen(node.Id, sig)) return true;
            foreach (var child in node.Children)
                if (news.TryGetValue(child.Id, out string csig) && !Seen(child.Id, csig)) return true;
            return false;
        }

        /// <summary>The collected number on a group with no page of its own.</summary>
        public int CentreCount(NavTree tree)
        {
            // Each CountOf call may trigger Ensure, but the one-second cap means at most one
            // recompute.
            int total = 0;
            foreach (var area in tree.Areas) total += CountOf(area);
            return total;
        }

        public IReadOnlyList<Notice> Notices { get { Ensure(); return notices; } }

        /// <summary>A count as a badge reads: over nine it stops being information.</summary>
        public static string Text(int count) => count <= 0 ? "" : count > 9 ? "9+" : count.ToString();
    }
}
