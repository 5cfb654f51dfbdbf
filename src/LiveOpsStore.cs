/*
 * Keeps one store per GameSession in a static dictionary, and For creates it on first request. The
 * store replaces its whole event list each time a LiveOpsState message arrives, then raises
 * Changed. Helpers turn an event into a short kind, a localized name, an effect line and a
 * countdown measured against the server clock.
 */
namespace Selbevan.Client
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using Priviria.V1;

	/// <summary>The server's live-ops feed - which windows are running now, and when the next ones start / end. One per session.</summary>
	public class LiveOpsStore
	{
		/// <summary>The scene's store - every live session gets its own.</summary>
		public static LiveOpsStore For(GameSession session)
		{
			if (!Stores.TryGetValue(session, out var store))
			{
				Stores[session] = store = new LiveOpsStore(session);
			}
			return store;
		}

		public readonly List<LiveOpsEvent> Events = new List<LiveOpsEvent>();

		/// <summary>Fires when the board changes.</summary>
		public event Action Changed;

		private readonly GameSession session;

		private LiveOpsStore(GameSession session)
		{
			this.session = session;

			// Each new store overwrites this static delegate, so it answers from the latest
			// store's events. A kind counts only when one of those events with that KindId is
			// active.
			Quote.LiveOpsActive = kind => this.Events.Exists(e => e.Active && e.KindId == kind);

			this.session.MessageReceived += message =>
			{
				if (message.PayloadCase != ServerMessage.PayloadOneofCase.LiveOpsState)
				{
					return;
				}
				this.Events.Clear();
				this.Events.AddRange(message.LiveOpsState.Events);
				this.Changed?.Invoke();
			};
		}

		/// <summary>Server clock - the target behind the countdowns.</summary>
		public long ServerNowMs => EventStore.For(this.session).ServerNowMs;

		public static string Short(LiveOpsEvent e)
		{
			var kind = e.KindId ?? "";
			// Strips the eight-character "liveops." prefix, so "liveops.xp" gives "xp". A null
			// KindId gives an empty string.
			return kind.StartsWith("liveops.") ? kind.Substring(8) : kind;
		}

		public static string Name(LiveOpsEvent e)
		{
			return I18n.Def("liveops", e.NameKey);
		}

		public string Effect(LiveOpsEvent e, System.Func<string, string> sectorName)
		{
			// Formats with at most two decimals, so 1.5 shows "1.5" and 2 shows "2".
			var value = e.Value.ToString("0.##", CultureInfo.CurrentCulture);
			switch (e.Effect)
			{
				case LiveOpsEffect.XpMultiplier:
					return I18n.T("liveopsNotice.effectXpMultiplier", ("value", value));
				case LiveOpsEffect.YieldMultiplier:
					return I18n.T("liveopsNotice.effectYieldMultiplier", ("value", value));
				case LiveOpsEffect.BossRespawnFactor:
					// Here Value is a fraction, so 0.75 becomes "75 %".
					return I18n.T("liveopsNotice.effectBossRespawnFactor",
						("percent", (Math.Round(e.Value * 100d) + " %")));
				case LiveOpsEffect.Discount:
					return I18n.T("liveopsNotice.effectDiscount");
				case LiveOpsEffect.WorldEvent:
					return I18n.T("liveopsNotice.effectWorldEvent",
						("sector", sectorName != null ? sectorName(e.SectorId) : e.SectorId));
			}
			// Any effect not listed above gives an empty string.
			return "";
		}

		public string When(LiveOpsEvent e)
		{
			// Counts down to the end for an active event and to the start otherwise. Integer
			// division turns milliseconds into seconds, so 90500 ms gives 90, and past times clamp
			// to 0.
			var left = Math.Max(0, (((e.Active ? e.EndsAtUnixMs : e.StartsAtUnixMs) - this.ServerNowMs) / 1000));
			return I18n.T(e.Active ? "liveopsNotice.endsIn" : "liveopsNotice.startsIn",
				("time", I18n.Duration(left)));
		}

		private static readonly Dictionary<GameSession, LiveOpsStore> Stores = new Dictionary<GameSession, LiveOpsStore>();
	}
}
