using System;
using System.Collections.Generic;
using Google.Protobuf.Collections;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;
using static Selbevan.Client.K;
using static Selbevan.Client.PriceRules;

namespace Selbevan.Client
{
	/// Rendering of the price model for items and services.
	public static class PriceUi
	{
		// ---- display helpers -------------------------------------------------

		public static long Balance(PlayerState player, Currency currency) => player == null
			? 0
			: currency == Currency.Premium ? player.PremiumCurrency : player.Money;

		/// <summary>
		/// A null player has a balance of 0, so any positive amount is unaffordable and a zero
		/// amount still passes.
		/// </summary>
		public static bool Affordable(PlayerState player, PriceTag price) => Balance(player, price.Currency) >= price.Amount;
		/// <summary>
		/// The text depends only on the currency, never on the player or the amount.
		/// </summary>
		public static string Short(PlayerState player, PriceTag price) => ReasonText("insufficient_funds", price.Currency);
		public static Color Tint(Currency currency) => currency == Currency.Premium ? Theme.ValuePremium : Theme.ValueCredits;
		public static string Icon(Currency currency) => CurrencyIconName(currency);
		public static string Name(Currency currency) => I18n.T(currency == Currency.Premium ? "ui.prices.premium" : "ui.prices.money");

		/// the other currency a price could switch to, only when it is currently unaffordable
		public static PriceTag? Alternative(PriceTag[] prices, PriceTag chosen, Func<PriceTag, bool> affordable)
		{
			// An affordable choice is never second-guessed; the hint only appears once the chosen
			// price is out of reach.
			if (affordable(chosen)) return null;
			// The first affordable price in array order wins, so order in prices decides which
			// currency is suggested.
			foreach (var price in prices)
				if (price.Currency != chosen.Currency && affordable(price)) return price;
			return null;
		}

		/// segmented control with one segment per currency; choosing a segment
		/// reports its currency.
		public static VisualElement Toggle(PriceTag[] prices, PriceTag chosen, Func<PriceTag, bool> affordable,
			Action<Currency> onChoose, Func<PriceTag, long> shown = null)
		{
			var bar = Box("pr-toggle");
			foreach (var price in prices)
			{
				// Captures a per-iteration copy so each segment's click reports its own currency.
				var item = price;
				var seg = new Button(() => onChoose(item.Currency));
				seg.RemoveFromClassList("unity-button");
				seg.RemoveFromClassList("unity-text-element");
				seg.Cls("pr-seg").In(bar);
				var on = price.Currency == chosen.Currency;
				var ok = affordable(price);
				if (on) seg.AddToClassList("pr-seg--on");
				if (!ok) seg.AddToClassList("pr-seg--short");

				K.Icon(Icon(price.Currency), 16, ok ? Tint(price.Currency) : Theme.Danger).In(seg);
				// The shown callback only changes the figure printed; affordability and tint still
				// come from the real price.
				Text(I18n.Number(shown != null ? shown(price) : price.Amount), "pr-seg__amount", ok ? price.Premium ? "c-premium" : "c-credits" : "c-danger")
					.In(seg);
				if (on) K.Icon("check", 12, Theme.TextSecondary).Cls("ml-8").In(seg);
			}

			return bar;
		}

		/// every accepted price at once, separated by "or"
		public static VisualElement Inline(PriceTag[] prices, Func<PriceTag, bool> affordable,
			Func<PriceTag, long> shown = null)
		{
			var row = Row("no-shrink");
			for (var index = 0; index < prices.Length; index++)
			{
				var price = prices[index];
				if (index > 0) Text(I18n.T("ui.prices.or"), "c-muted", "t-12", "pr-or").In(row);
				Price(shown != null ? shown(price) : price.Amount, price.Currency, affordable(price)).In(row);
			}

			return row;
		}

		/// button that switches to an alternative currency
		public static Button SwitchHint(PriceTag alternative, Action<Currency> onChoose) =>
			Button(I18n.T("ui.prices.payableWith", ("currency", Name(alternative.Currency))), () => onChoose(alternative.Currency),
				Tone.Ghost, Size.S, Icon(alternative.Currency)).Cls("pr-hint");

		// ---- services --------------------------------------------------------

		public static VisualElement ServicePrice(ServiceOffer offer, PriceTag chosen, PlayerState player, Action<Currency> onChoose)
		{
			if (offer.Free) return Text(I18n.T("premiumService.free"), "c-success", "t-13", "nowrap");
			return offer.Prices.Length > 1
				? Toggle(offer.Prices, chosen, p => Affordable(player, p), onChoose)
				: Price(chosen.Amount, chosen.Currency, Affordable(player, chosen));
		}

		public static VisualElement ServiceBuy(ServiceOffer offer, PlayerState player, Choices choices, Arming arming,
			string key, string label, bool enabled, Action changed, Action<PriceTag> send,
			Size size = Size.S, string icon = null, Func<bool> ready = null)
		{
			var area = Col();
			// With no prices this yields a zero Money price, so the confirm text stays formatted
			// and the button stays disabled.
			var chosen = choices.Get(key, offer.Prices);
			// Free offers are always payable; a non-free offer with no prices is never payable.
			var payable = offer.Free || (offer.Prices.Length > 0 && Affordable(player, chosen));
			var armed = arming.Is(key);

			var row = Row().In(area);
			// A terminal denial is already the status line; showing the price
			// next to it just repeats the same number.
			if (offer.Usable) ServicePrice(offer, chosen, player, c => { choices.Set(key, c); arming.Clear(); changed(); }).Cls("mr-8").In(row);
			Spacer().In(row);
			var action = Button(armed ? I18n.T("ui.prices.confirmFor", ("price", Amount(chosen.Amount, chosen.Currency))) : label, () =>
			{
				// A ready check that fails leaves the arm state untouched, so a pending
				// confirmation survives it.
				if (ready != null && !ready()) return;
				// First click on a paid offer only arms and re-renders; the send happens on a
				// second click while the key is still armed.
				if (!offer.Free && !arming.Is(key))
				{
					arming.Arm(key);
					changed();
					return;
				}
				// Disarm before sending, so a second callback during send cannot pay twice through
				// the same arm.
				arming.Clear();
				send(chosen);
			}, armed ? Tone.Primary : Tone.Secondary, size, icon).Cls("no-shrink").In(row);
			// Enabled only when the caller allows it, the offer is usable and it can be paid.
			action.SetEnabled(enabled && offer.Usable && payable);

			// The arm window closing lives outside every render pipeline, so
			// without this a confirmation could still be live once it is over.
			if (armed) area.schedule.Execute(() => { if (!arming.Is(key)) changed(); })
				.StartingIn(arming.RemainingMs + 100);

			// Three distinct situations get three lines: a balance that fell
			// short (a currency hint offers a switch), a terminal denial, and
			// "service not available" for offers that cannot be used.
			if (offer.Unavailable) Text(ReasonText("service_cap_reached", Currency.Money), "c-muted", "t-12", "wrap", "mt-4").In(area);
			else if (!offer.Usable) Text(I18n.T("ui.prices.unavailable"), "c-muted", "t-12", "wrap", "mt-4").In(area);
			else if (!payable && offer.Prices.Length > 0)
			{
				var alternative = Alternative(offer.Prices, chosen, p => Affordable(player, p));
				if (alternative != null) SwitchHint(alternative.Value, c => { choices.Set(key, c); arming.Clear(); changed(); }).Cls("mt-4").In(area);
				else Text(Short(player, chosen), "c-danger", "t-12", "wrap", "mt-4").In(area);
			}

			return area;
		}

		/// remembers the chosen currency per key
		public sealed class Choices
		{
			readonly Dictionary<string, Currency> picked = new();

			public PriceTag Get(string key, PriceTag[] prices)
			{
				// Callers get a zero Money price rather than an exception when nothing is for
				// sale.
				if (prices.Length == 0) return new PriceTag(Currency.Money, 0);
				// A remembered currency that this offer does not accept falls through to the first
				// price.
				if (picked.TryGetValue(key, out var chosen))
					foreach (var price in prices) if (price.Currency == chosen) return price;

				return prices[0];
			}

			/// <summary>
			/// One Choices instance is shared by key, so two offers with the same key share their
			/// currency pick.
			/// </summary>
			public void Set(string key, Currency currency) => picked[key] = currency;
			public void Clear() => picked.Clear();
		}

		/// Two-step confirmation: the first click arms a key for a few seconds,
		/// a second click within that time pays.
		public sealed class Arming
		{
			/// <summary>
			/// Only one key can be armed at a time; arming another replaces it.
			/// </summary>
			string key = "";
			float until;

			/// <summary>
			/// Uses unscaled time so pausing or slowing the game does not stretch the confirmation
			/// window.
			/// </summary>
			public bool Is(string k) => key == k && Time.unscaledTime <= until;

			public void Arm(string k, float seconds = 5f)
			{
				key = k;
				until = Time.unscaledTime + seconds;
			}

			public void Clear()
			{
				key = "";
				until = 0f;
			}

			/// <summary>
			/// Clamped at 0 so an expired window reports 0 rather than a negative delay.
			/// </summary>
			public long RemainingMs => (long)(Mathf.Max(0f, until - Time.unscaledTime) * 1000f);
		}
	}
}
