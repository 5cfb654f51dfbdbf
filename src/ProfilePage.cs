/*
 * Renders the signed-in player's own profile page in two columns: the left holds identity, staff
 * marks, rank, experience, clan, shortcut buttons and the showcase, and the right holds privacy
 * and showcase settings plus the account name editor. Show asks the profile store for fresh data
 * and draws at once, and each store change redraws only while this page is the one open in the
 * shell. Refresh clears the root and rebuilds everything, so state that must survive a redraw,
 * such as copiedAt, lives in fields. Settings turns each toggle into a full save of privacy,
 * achievements and stats through the store.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;
using static Selbevan.Client.K;

namespace Selbevan.Client
{
	/// <summary>
	/// Your own profile and its display settings.
	/// </summary>
	public class ProfilePage : DeckPage
	{
		/// <summary>
		/// Supplies the name editor root that is reattached and shown at the end of every Refresh.
		/// </summary>
		readonly AccountCard account;
		readonly ProfileStore store;

		public override string Id => "profile";
		public override string Icon => "user-round";

		public ProfilePage(GameSession session, SelbevanApp app, AccountCard account) : base(session, app)
		{
			this.account = account;
			store = app.Profiles;
			// Subscribed once for the page's lifetime; the Visible check stops a hidden page from
			// rebuilding on every store update.
			store.Changed += () => { if (Visible) Refresh(); };
			PageTouch.Mark(Root);
		}

		/// <summary>
		/// True only when the shell exists, is open and currently shows the "profile" id.
		/// </summary>
		bool Visible => App.Shell != null && App.Shell.IsOpen && App.Shell.CurrentId == Id;

		public override void Show()
		{
			// The request is not awaited, so this first draw may show the loading text until
			// Changed triggers another Refresh.
			store.RequestOwn();
			Refresh();
		}

		public override void Refresh()
		{
			Root.Clear();
			Header("", Root);
			var player = Session.Player;
			// Without a player only the header stays, since everything below reads player fields.
			if (player == null) return;

			Columns(Root, out var left, out var right);

			var card = Card("mb-8").In(left);
			// Falls back from display name to username, and to an empty string when there is no
			// account.
			var name = Session.Account == null ? ""
				: string.IsNullOrEmpty(Session.Account.display_name) ? Session.Account.username : Session.Account.display_name;
			var identityRow = Row().In(card);
			new LevelEmblem(40).Set(player.Level, Theme.Accent).Cls("mr-12").In(identityRow);
			Text(name, "t-30", "t-light", "wrap").In(identityRow).style.flexShrink = 1f;
			if (Session.Identities.TryGetValue(Session.SelfId, out var identity) && StaffFrame.Is(identity))
			{
				identityRow.AddToClassList("staff-host");
				StaffFrame.Set(identityRow, true, true);
				var badgeRank = StaffRanks.Highest(identity.Badges);
				// The badge list wins; the single StaffBadge is used only when no badge yields a
				// rank, and the generic icon only when neither does and its art exists.
				if (badgeRank.Length == 0 && StaffRanks.IsStaff(identity.StaffBadge)) badgeRank = identity.StaffBadge;
				if (badgeRank.Length > 0) StaffFrame.Chip(badgeRank).Cls("ml-12").In(identityRow);
				else if (Art("badge-gm") != null) Icon("badge-gm", 24, Color.white).Cls("ml-12").In(identityRow);
			}
			if (!string.IsNullOrEmpty(player.ActiveTitleId)) Text(I18n.Def("titles", player.ActiveTitleId), "c-2", "t-16", "mt-4", "wrap").In(card);

			var runtimeRole = Session.Welcome?.StaffRole ?? "";
			if (runtimeRole.Length > 0 && runtimeRole != "none")
			{
				// The role line also states whether the staff frame is currently shown, using the
				// same identity test as the name row.
				var markVisible = Session.Identities.TryGetValue(Session.SelfId, out var ownIdentity) && StaffFrame.Is(ownIdentity);
				var roleValue = KeyValue(I18n.T("ui.profile.staffRole"), AdminBackend.RoleText(runtimeRole) + "  ·  " + I18n.T(markVisible ? "ui.profile.staffBadgeOn" : "ui.profile.staffBadgeOff")).Cls("mt-8").In(card);
				// Inserting at childCount - 1 places the chip just before the last child of the
				// key-value row.
				if (StaffRanks.IsStaff(runtimeRole)) roleValue.Insert(roleValue.childCount - 1, StaffFrame.Chip(runtimeRole).Cls("mr-8"));
			}
			Divider().Cls("mt-12", "mb-12").In(card);

			var ranks = Session.Catalogue?.Ranks;
			// Rank is 1-based: with 10 ranks, Rank 3 reads ranks[2]; Rank 0 or 11 yields an empty
			// name and the whole rank block is skipped.
			var rankName = ranks != null && player.Rank >= 1 && player.Rank <= ranks.Count ? I18n.Def("ranks", ranks[player.Rank - 1].NameKey) : "";
			if (rankName.Length > 0)
			{
				var rankPanel = KeyValue(I18n.T("account.rank"), ranks.Count > 0
					? $"{rankName}  ·  {player.Rank} / {ranks.Count}" : rankName).In(card);
				var rankKey = "rank-" + ranks[player.Rank - 1].Symbol;
				if (Art(rankKey) != null)
				{
					// The last child of the rank row is moved into a new row after the icon, so
					// the icon sits before the text.
					var valueLabel = rankPanel[rankPanel.childCount - 1];
					var rankBox = Row().In(rankPanel);
					rankBox.style.alignItems = Align.Center;
					Icon(rankKey, 18, Color.white).Cls("mr-8").In(rankBox);
					valueLabel.In(rankBox);
				}
				if (player.Prestige > 0)
				{
					// The next rank is ranks[player.Rank], the entry after the current one: Rank 3
					// of 10 shows the threshold of ranks[3], while Rank 10 shows the max text.
					Text(player.Rank < ranks.Count
						? I18n.T("nameplate.pvpRankProgress", ("prestige", I18n.Number(player.Prestige)), ("next", I18n.Number(ranks[player.Rank].Threshold)), ("name", I18n.Def("ranks", ranks[player.Rank].NameKey)))
						: I18n.T("nameplate.pvpRankMax"), "c-muted", "t-12", "mt-4").In(card);
				}
			}

			if (player.NextExperience > 0)
				KeyValue(I18n.T("ui.profile.experience"), $"{I18n.Number(player.Experience)} / {I18n.Number(player.NextExperience)}").In(card);

			var clan = Session.Clan;
			KeyValue(I18n.T("ui.nav.social.clan"), clan != null && clan.InClan ? clan.ClanName : I18n.T("ui.profile.noClan")).In(card);

			var shortcuts = Box("row", "wrap-row", "mt-12").In(card);
			Button(I18n.T("ui.nav.pilot.achievements"), () => App.Shell.Open("pilot.achievements"), Tone.Secondary, Size.S, "award").Cls("mr-8", "mb-8").In(shortcuts);
			Button(I18n.T("ui.nav.social.clan"), () => App.Shell.Open("social.clan"), Tone.Secondary, Size.S, "crown").Cls("mr-8", "mb-8").In(shortcuts);

			var own = store.Own;
			// The codex percent appears only once the own profile has loaded.
			Button(own != null ? I18n.T("ui.profile.codex") + "  ·  " + own.CodexPercent.ToString() + " %" : I18n.T("ui.profile.codex"), () => App.Shell.Open("pilot.codex"), Tone.Secondary, Size.S, "book-open").Cls("mr-8", "mb-8").In(shortcuts);

			if (own != null)
			{
				var view = Card("mb-8").In(left);
				Text(I18n.T("ui.profile.view"), "t-16", "t-medium").In(view);
				// The empty notice is added alongside the showcase and stats parts, which are
				// still called.
				if (own.Showcase.Count == 0 && own.Stats.Count == 0)
					Text(I18n.T("ui.profile.nothingShown"), "c-2", "wrap", "mt-4").In(view);
				ProfileParts.Showcase(Session, own, view);
				ProfileParts.Stats(store, own, view);
				Settings(own, right);
			}
			else Text(I18n.T("ui.profile.loading"), "c-muted", "mb-8").In(left);

			Section(I18n.T("options.displayNameLabel"), store.Own == null).In(right);
			account.NameRoot.In(right);
			account.Show();
		}

		/// <summary>
		/// Starts far in the past so the first render shows the copy label: unscaledTime minus -100
		/// is at least 100, well past the three-second window.
		/// </summary>
		float copiedAt = -100f;

		void Settings(ProfileView own, VisualElement into)
		{
			// These lists are captured by every toggle closure below, edited in place and sent
			// whole on each save; the next Refresh rebuilds them from the store.
			var chosenStats = new System.Collections.Generic.List<string>();
			foreach (var stat in own.Stats) chosenStats.Add(stat.Key);
			var chosenAchievements = new System.Collections.Generic.List<string>();
			foreach (var achievement in own.Showcase) chosenAchievements.Add(achievement.AchievementId);

			Section(I18n.T("ui.profile.privacy"), true).In(into);
			var card = Card("mb-8").In(into);
			// Tab ids are the enum's integer values as strings and are parsed back on selection;
			// the current showcase lists are sent along with the new privacy.
			var seg = new KTabs(id => store.Save((ProfilePrivacy)int.Parse(id), chosenAchievements, chosenStats), true).In(card);
			seg.Add(((int)ProfilePrivacy.Private).ToString(), I18n.T("profilePrivacy.private"));
			seg.Add(((int)ProfilePrivacy.Friends).ToString(), I18n.T("profilePrivacy.friends"));
			seg.Add(((int)ProfilePrivacy.Public).ToString(), I18n.T("profilePrivacy.public"));
			seg.Select(((int)own.Privacy).ToString(), false);
			Text(I18n.T(own.Privacy == ProfilePrivacy.Public ? "ui.profile.privacy.public"
				: own.Privacy == ProfilePrivacy.Friends ? "ui.profile.privacy.friends"
				: "ui.profile.privacy.private"), "c-2", "t-13", "wrap", "mt-8").In(card);

			// Reasons without a translation fall back to the generic unknown error text.
			if (store.SettingsReason.Length > 0)
				Notice(NoticeTone.Warning,
					I18n.Has("profileReason." + store.SettingsReason)
						? I18n.T("profileReason." + store.SettingsReason) : I18n.T("apiError.UNKNOWN_ERROR")).Cls("mt-8").In(card);

			if (own.Privacy == ProfilePrivacy.Public)
			{
				var link = store.ShareLink(own.Name);
				var copy = Box("row", "mt-12").In(card);
				copy.style.alignItems = Align.Center;
				Text(link, "c-muted", "t-12", "grow", "nowrap").In(copy).style.flexShrink = 1f;
				// The copied state lasts three seconds and is read on every refresh.
				var copied = Time.unscaledTime - copiedAt < 3f;
				Button(I18n.T(copied ? "ui.profile.copied" : "ui.profile.copyLink"), () =>
				{
					Clip.Copy(link);
					copiedAt = Time.unscaledTime;
					Refresh();
				}, Tone.Secondary, Size.S, copied ? "check" : "globe").Cls("ml-8").In(copy);
			}

			Section(I18n.T("ui.profile.chooseStats", ("count", chosenStats.Count), ("max", own.MaxShowcaseStats)), false).In(into);
			var statsCard = Card("mb-8").In(into);
			var selectable = new System.Collections.Generic.List<StatEntry>();
			foreach (var stat in own.AllStats) if (Selectable(own, stat.Key)) selectable.Add(stat);
			if (selectable.Count == 0) Text(I18n.T("ui.profile.noStats"), "c-2", "wrap").In(statsCard);
			var statsList = Scroll().In(statsCard);
			statsList.style.maxHeight = DeckPage.Narrow ? 180 : 240;
			foreach (var stat in selectable)
			{
				var key = stat.Key;
				var on = chosenStats.Contains(key);
				// allowed is on || count < max: with max 3 and 3 chosen, unchosen rows are
				// disabled while chosen ones can still be removed.
				Pick(statsList, store.StatLabel(key), ProfileStore.StatValue(stat), on, on || chosenStats.Count < own.MaxShowcaseStats, () =>
				{
					if (on) chosenStats.Remove(key);
					else chosenStats.Add(key);
					// Showcase edits pass ProfilePrivacy.Unspecified rather than the current
					// privacy.
					store.Save(ProfilePrivacy.Unspecified, chosenAchievements, chosenStats);
				});
			}

			Section(I18n.T("ui.profile.chooseAchievements", ("count", chosenAchievements.Count), ("max", own.MaxShowcaseAchievements)), false).In(into);
			var achievementsCard = Card("mb-8").In(into);
			var completed = 0;
			var achievementsList = Scroll().In(achievementsCard);
			achievementsList.style.maxHeight = DeckPage.Narrow ? 180 : 240;
			if (Session.Catalogue != null && Session.Player != null)
			{
				foreach (var definition in Session.Catalogue.Achievements)
				{
					var stage = 0;
					// There is no break, so if several progress entries match, the last one's
					// stage count wins.
					foreach (var progress in Session.Player.AchievementProgress)
						if (progress.AchievementId == definition.Id) stage = progress.StagesCompleted;
					// Only achievements with at least one completed stage are listed and counted;
					// completed drives the empty message below.
					if (stage <= 0) continue;
					completed++;
					var id = definition.Id;
					var on = chosenAchievements.Contains(id);
					// A stage fraction such as 2 / 5 is shown only for multi-stage achievements.
					Pick(achievementsList, I18n.Def("achievements", definition.NameKey), definition.Stages.Count > 1 ? stage + " / " + definition.Stages.Count : "", on, on || chosenAchievements.Count < own.MaxShowcaseAchievements, () =>
					{
						if (on) chosenAchievements.Remove(id);
						else chosenAchievements.Add(id);
						store.Save(ProfilePrivacy.Unspecified, chosenAchievements, chosenStats);
					});
				}
			}
			if (completed == 0) Text(I18n.T("ui.profile.noAchievements"), "c-2", "wrap").In(achievementsCard);
		}

		static bool Selectable(ProfileView own, string key)
		{
			// Keys the view marks as selectable pass first; any other key must match one of the
			// prefixes.
			if (own.SelectableStatKeys.Contains(key)) return true;
			// kills:/mined:/sold: keys are selectable for anyone.
			return key.StartsWith("kills:") || key.StartsWith("mined:") || key.StartsWith("sold:");
		}

		void Pick(VisualElement into, string label, string value, bool on, bool allowed, Action toggle)
		{
			// Both allowed and store.Saving are checked at click time, so no toggle runs while a
			// save is in progress.
			var row = new Button(() => { if (allowed && !store.Saving) toggle(); }).Cls("pf-pick", "k-plain");
			if (on) row.Cls("pf-pick--on");
			// Chosen rows get a green check, open rows a plus, and rows blocked by the limit a
			// muted plus.
			Icon(on ? "check" : "plus", 14, on ? Theme.Success : allowed ? Theme.TextSecondary : Theme.TextMuted).Cls("mr-8").In(row);
			Text(label, on ? "t-medium" : allowed ? "c-2" : "c-muted", "t-13", "grow", "wrap").In(row);
			if (value.Length > 0) Text(value, "c-muted", "t-12", "ml-8").In(row);
			row.SetEnabled(allowed);
			row.In(into);
		}
	}
}
