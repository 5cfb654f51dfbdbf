using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Google.Protobuf.Collections;
using Priviria.V1;

namespace Selbevan.Client
{
	/// <summary>
	/// The in-game interface, on top of the whole scene at all times.
	///
	/// This reads values off a <see cref="GameSession"/>; it never talks to the server itself.
	/// </summary>
	public partial class Hud
	{
		/// <summary>The key hint shown on the ability orb.</summary>
		const string AbilityKey = "R";
		VisualElement abilityTip;
		VisualElement abilityTipAnchor;
		OrbView trayOrb;
		OrbView touchOrb;
		Label abilityTipName;
		Label abilityTipEffect;
		Label abilityTipFacts;
		Label abilityTipState;

		/// <summary>The cooldown and the boost, locally counted down between <c>PlayerState</c>s so the ring sweeps
		/// smoothly rather than stepping at 2 Hz.</summary>
		double abilityCooldownLeft, abilityEffectLeft, abilityEffectSpan;
		float abilityDeniedUntil, abilityCostUntil, abilityFiredUntil;
		bool abilityHover;

		/// <summary>The orb is held, so the mouse button is down. While held it is the thrust and nothing else.</summary>
		bool abilityHeld;
		bool   abilityWasCooling;

		/// <summary>Hooks the boss directive once, the same way the rank board hooks its catalogue.</summary>
		BossStore bossStore;
		bool bossHooked;
		VisualElement bossBox, bossFill, bossTwinRow, bossTwinFill, bossReturn;
		Label bossName, bossPhase, bossRage, bossHull, bossInfo, bossTwinLabel, bossReturnText;
		VisualElement bossPortrait;
		Texture2D bossPortraitShown;
		float bossRefreshAt;
		StructureStore structures;
		bool structuresHooked;
		VisualElement buildPanel, buildTypes, buildDetail;
		Button buildConfirm;
		bool buildWithParts;
		KInput buildName;
		Label buildVerdict;
		bool buildOpen, buildPinned, buildHover, buildAwaiting;

		/// <summary>The ground the panel opened over, so the preview plan reads the right terrain. It is not
		/// re-read on every repaint, because the panel reading a different ground under its own cursor is the
		/// one thing that would make it refuse a spot it had just accepted.</summary>
		Vector2 buildPos;
		float buildAwaitingUntil;

		VisualElement structCard, structBody;

		KBar structHull;
		Label structDistance;

		/// <summary>The shown card's structure, low-rate hull refresh.</summary>
		ulong structId,
			structSelected,
			structDismissed;
		ulong structRemoveArmed;
		float structRemoveArmedUntil;
		VisualElement territoryPill, bonusPill;
		Label territoryText;
		Button chatButton;
		Label chatCount, bubble;
		VisualElement chatPanel, chatInputRow, chatMute;
		KTabs chatTabs;
		ScrollView chatScroll;
		KInput chatInput, chatRecipient;
		Label chatNote;
		float bubbleUntil;
		bool chatHooked;
		ChatChannel lastUnreadChannel;

		bool chatMuted;
		long chatMuteUntilMs;
		VisualElement cockpit, tray, energyLine, energyFill, picker;
		Label energyCap, hullNum, shieldNum, hullCap;
		ArcGauge hullGauge, shieldGauge;
		VisualElement group1Slots, group2Slots;
		VisualElement group1Icon, group2Icon, group1Glyph, group2Glyph;

		/// <summary>The tray's ability orb; null where none was built.</summary>
		Button abilityOrb;
		RingMeter abilityRing;
		Label abilityTime;
		VisualElement abilitySep;
		bool pickerGroup2;
		const float HullLowAt = 0.25f;
		CountUp hullCount, shieldCount;
		bool shieldDown;
		float hullHitUntil, shieldHitUntil, shieldBreakUntil, shieldBackUntil;

		/// <summary>-1 not yet shown; otherwise Ship.Slots * 2 + WeaponGroups.</summary>
		int slotLayout = -1;

		/// <summary>An ItemInstance health that changes which slots are paintable at all: the catalogue loads before
		/// Welcome does, so the first pass is all-empty; and a fit while the Garage is closed must reach the cockpit too.</summary>
		long slotState = -1;
		VisualElement dock, dockContext;
		Label dockMenuBadge;
		float dockBadgesAt;
		bool structureOffered;
		public const string DroneKeyGuard = "H";
		const float WheelHoldSeconds = 0.25f;
		const float WheelRadius = 150f;
		VisualElement droneBar, wheel;
		bool wheelOpen;

		/// <summary>The wheel's last aim, so it holds where it sits when nothing is steering it.</summary>
		Vector2? aimOverride;

		public const string DroneKeyFollow = "Y";
		public const string DroneKeyAttack = "X";
		public const string DroneKeyReturn = "Z";
		const float DroneOrderInterval = 0.3f;
		const float DroneAnswerSeconds = 2f;
		VisualElement droneBox, dronePips, droneState;
		int droneFittedNow;
		bool droneWaitingNow;
		Button droneFollow, droneAttack, droneReturn;
		VisualElement droneGlyph;
		DroneTargetMark droneMark;
		bool droneWaiting;
		DroneMode droneSent;
		DroneMode droneShown;
		bool flightHooked;
		const float EnergyNoteSeconds = 2f;
		VisualElement energyTick;
		Label energyNote;
		float energyRefusedUntil;
		bool energyLive;
		const float PortalRetrySeconds = 6f;
		const int PortalMaxRetries = 12;
		const int MaxEventBanners = 3;
		EventStore eventStore;
		bool eventsHooked;
		float eventsRefreshAt;
		VisualElement evTop, evBannerBox, evCard, evInstance, evBossRow, evBossFill, evPortal, evPortalWrap, evPortalPlace;
		Label evCardTitle, evCardBody, evCardExtra;
		Label evInstanceName, evInstanceTime, evObjective, evBossName;
		Label evPortalName, evPortalWindow, evPortalLevel, evPortalSize, evPortalParty, evPortalStatus;
		float evCardUntil;
		bool evCardIsEnd;
		float retryAt;
		int retryCount;
		bool retryGaveUp;
		VisualElement hbCard, hbBody;
		HandbookStore.Card hbShowing;
		float hbCheckAt;
		const float KillCueSeconds = 1.5f;
		const float KillWaitSeconds = 0.15f;
		const float KillTargetMemory = 1.2f;
		VisualElement killCue;
		Label killName, killGain;
		float killCueUntil;
		long killPendingXp, killShownXp;
		int killPendingCount, killShownCount;
		ulong lastTargetId;
		Vector2 lastTargetCardAt;
		const float QuestMomentSeconds = 1.7f;
		VisualElement questMomentBox;
		const float RangeHintSeconds = 2f;
		const float RangeHintEvery = 6f;
		Label rangeNote;
		bool targetOut, rangeOutFiring, rangeFireWas, rangeNoteOn;
		float rangeHintUntil, rangeHintNextAt;
		Catalogue rangeCatalogue;
		string rangeAmmo1, rangeAmmo2;
		double range1, range2;
		VisualElement pTop, pNotice, pNoticeDot, pVitals, pAmmo;
		Label pNoticeText, pNoticeDetail, pNoticeTime;
		VisualElement ammoSheet, ammoSheetSlots, ammoSheetAdd, ammoSheetGlyph;
		Label ammoSheetTitle, ammoSheetHint, ammoSheetAddTitle;
		bool ammoSheetGroup2;
		VisualElement noticeToast;
		float noticeToastSince, noticeSwitchAt;
		int noticeIndex;
		string noticeShown;
		VisualElement idPill, idCard, idCargoRow, idLadder, idCargoList;
		LevelEmblem levelEmblem;
		VisualElement xpFill;
		FactionMark factionMark;
		VisualElement rankIcon;
		Label levelNum, nameLabel, rankLabel, moneyLabel, premiumLabel, idXpHint, idRank, idCargo;
		KBar idXpBar, idCargoBar;
		VisualElement holdIcon, holdFill;
		Label holdLabel;
		bool holdWasFull;
		CountUp moneyCount, premiumCount;
		long knownMoney, knownPremium;
		bool walletKnown;
		int knownLevel;
		VisualElement tracker;

		/// <summary>-1 = never rendered. The tracker only appears once the player has a signal — picker-set.</summary>
		int trackerHash = -1;
		VisualElement sectorPill;
		Label sectorPillText;
		bool sectorPillSafe;
		float sectorPillUntil;
		VisualElement topBox, eventPill, instancePill, dangerPill, safePill;
		VisualElement targetCard, targetShieldFill, targetHullFill, targetShieldBar;
		Label eventText, eventTime, instanceText, targetName, targetDistance, targetRange;
		ulong targetSeen;

		/// <summary>Vitals the card was last painted from. A target's hull moves only on a hit, but ShieldPercent creeps
		/// up continuously for as long as its regen has not touched the pool — so painting on every update rebuilt the
		/// card's inline styles 20 times a second for the whole fight, for a bar whose written width changes by
		/// &lt; 0.05 % per frame, i.e. under one device pixel. Repaint only when something changed.</summary>
		long targetSeenVitals;
		float targetHitUntil;
		VisualElement targetActions;

		/// <summary>The zone's minimap: terrain, loot, the portal and the boss.</summary>
		Radar radar;

		Label sectorLabel;

		/// <summary>The station's market, where the ship is moored at one. Sits above the dock menu.</summary>
		VisualElement contextBox, stationBar;
		Label stationName;
		Button sellButton, repairButton;

		/// <summary>One finger on the stick or a fire button, one more on the ability button or a drone order — at the same
		/// time, but never the same control twice.</summary>
		const int NoFinger = int.MinValue;
		const float TouchHoldSeconds = 0.45f;
		const float DroneFlyoutSeconds = 5f;
		VisualElement touchRoot, touchFlyout;

		/// <summary>The two sword glyphs in the split (Guns, Rockets), or the laser and carrot glyphs below it.</summary>
		VisualElement fireGlyph, rocketGlyph;
		TouchTarget touchFire, touchRockets, touchDrones;
		TouchTarget orderFollow, orderAttack, orderReturn;
		VirtualStick stick;
		bool hardwareInput;
		bool touchShown;

		/// <summary>The flyout's countdown back to closing. Its own clock, because holding the one finger that is
		/// reaching the orders means holding the stick still — the stick's idle time would close the strip under it.</summary>
		float droneFlyoutUntil;

		const float WaypointRing = 132f, WaypointArrivedPx = 170f;
		WaypointLayer waypointLayer;
		bool waypointDrawn;

		public readonly VisualElement Root;
		readonly GameSession session;
		readonly SelbevanApp app;
		EdgeGlow vignette;
		HitIndicator hits;
		Vector2 bleedOrigin;
		float bleedRight, bleedBottom;
		float hitFlash;
		VisualElement toastBox;
		bool phoneHud;
		bool motionOff, narrow;
		float lastFloatAt;
		int floatStagger;

		#region Ability

		/// <summary>
		/// The one orb: one charge on one key, a ring, and the effect draining around it while it is paying out.
		/// </summary>
		void BuildAbility()
		{
			HookFlightMessages();

			// Desktop only: the orb sits on the tray.
			trayOrb = touchOrb = null;
			abilityHover = abilityHeld = false;
			if (abilityOrb != null && !phoneHud)
			{
				trayOrb = new OrbView
				{
					Orb = abilityOrb,

					Glyph = abilityOrb.childCount > 0 ? abilityOrb[0] : null,
					Ring = abilityRing,
					Time = abilityTime,
				};

				trayOrb.Effect = new RingMeter(44f)
				{
					Color = Theme.TextPrimary,
					Thickness = 2f,
					Track = new Color(1f, 1f, 1f, 0f),
				}.Cls("h-orb__effect").In(abilityOrb);

				trayOrb.Effect.Show(false);
				// The key hint ignores picking so pointer events reach the orb under it.
				K.Text(AbilityKey, "h-orb__key", "keyhint").In(abilityOrb).pickingMode = PickingMode.Ignore;

				// The pad's west button hint, overlaid on the orb. Pointer-transparent — a click still lands on
				// the orb itself.
				PadGlyphs.Hint(PadButton.West, "h-orb__pad", false).In(abilityOrb);
				abilityOrb.RegisterCallback<PointerEnterEvent>(_ => abilityHover = true);
				abilityOrb.RegisterCallback<PointerLeaveEvent>(_ => abilityHover = false);

				// Hold to boost. Pointerdown runs before the Click matches, so one branch is enough: the click would
				// otherwise send a press-length boost, which with a 2.5x multiplier lasts nothing at all.
				abilityOrb.RegisterCallback<PointerDownEvent>(
					evt =>
					{
						// Only the primary button starts a boost, and only for an ability that is
						// held. For others the click is handled in AbilityClicked.
						if (evt.button == 0 && session.HoldAbility != null)

							session.SetBoost(true);
					},
					TrickleDown.TrickleDown);

				// Up, cancel and lost capture all end the boost. Without all three, a finger that
				// slides off or a cancelled pointer would leave the ship boosting.
				abilityOrb.RegisterCallback<PointerUpEvent>(_ => session.SetBoost(false), TrickleDown.TrickleDown);
				abilityOrb.RegisterCallback<PointerCancelEvent>(_ => session.SetBoost(false), TrickleDown.TrickleDown);
				// No TrickleDown here, because capture-out is sent to the element that held the
				// capture and not routed down from the root.
				abilityOrb.RegisterCallback<PointerCaptureOutEvent>(_ => session.SetBoost(false));
			}

			// The tip is placed far off-screen until it has a position, so its first frame cannot
			// flash at the origin.
			abilityTip = K.Box("h-abtip", "glass").In(Root).Reveals("m-rev--fade");

			abilityTip.pickingMode = PickingMode.Ignore;
			abilityTipName = K.Text("", "t-14", "t-medium").In(abilityTip);
			abilityTipEffect = K.Text("", "h-abtip__effect").In(abilityTip);
			abilityTipFacts = K.Text("", "h-abtip__facts").In(abilityTip);
			abilityTipState = K.Text("", "h-abtip__state").In(abilityTip);
			abilityTip.style.left = -2000f;

			// Ability fields arrive with the first player state. Until then a stale zero cooldown would paint "READY" over
			// the top tray.
			if (abilityCooldownLeft <= 0d && abilityEffectLeft <= 0d && session.Player != null)

				OnAbilityState(session.Player);
		}

		void OnAbilityState(PlayerState player)
		{
			abilityCooldownLeft = player.AbilityCooldownRemaining;
			// The effect span only grows while an effect is still running, so a later snapshot
			// with less time left keeps the fraction draining instead of snapping back to full.
			// Example: span 6, a snapshot with 4 left keeps 6, so the ring shows 4/6; a fresh
			// effect after the old one ended starts a new span.
			abilityEffectSpan = player.AbilityEffectRemaining <= 0 ? 0 : abilityEffectLeft > 0 ? System.Math.Max(abilityEffectSpan, player.AbilityEffectRemaining) : player.AbilityEffectRemaining;
			abilityEffectLeft = player.AbilityEffectRemaining;
		}

		void AbilityClicked()

		{
			// A held orb spends its click on the button-up, sent as SetBoost. Sending both would charge for the boost.
			if (session.HoldAbility == null)

				session.ActivateAbility();
		}

		void OnAbilityResult(string reason)
		{
			float t = Time.unscaledTime;

			if (string.IsNullOrEmpty(reason))
			{
				// An empty reason means the activation went through.
				abilityFiredUntil = t + 0.35f;
				return;
			}

			// Any non-empty reason counts as a denial. Only the energy reason also flags the cost,
			// and it flags it for longer so the price can be read.
			abilityDeniedUntil = t + 0.45f;

			if (reason == "ability_insufficient_energy")

				abilityCostUntil = t + 1.6f;
		}

		/// <summary>The equipped ability's catalogue entry, or null while none is fitted (or they have not loaded yet).</summary>
		AbilityInfo EquippedAbility(PlayerState player)
		{
			// Null while the catalogue is not loaded or nothing is fitted. Callers paint the empty
			// orb from this.
			if (session.Catalogue == null || string.IsNullOrEmpty(player.EquippedAbilityId))

				return null;

			// A linear search by id. It returns the first match, so a repeated id resolves to the
			// earlier entry.
			for (int i = 0; i < session.Catalogue.Abilities.Count; i++)

				if (session.Catalogue.Abilities[i].Id == player.EquippedAbilityId)

					return session.Catalogue.Abilities[i];

			return null;
		}

		void UpdateAbilityState(PlayerState player, float dt)
		{
			// No player state yet means no snapshot to count down from, so the orb keeps its last
			// paint.
			if (player == null)
				return;

			// Ticked between snapshots, so the ring sweeps at the client's own frame rate rather than stepping twice a second.
			abilityCooldownLeft = System.Math.Max(0, abilityCooldownLeft - dt);
			abilityEffectLeft = System.Math.Max(0, abilityEffectLeft - dt);

			bool equipped = !string.IsNullOrEmpty(player.EquippedAbilityId);
			AbilityInfo info = EquippedAbility(player);
			// The 0.05 s margin keeps the last fractions of a frame from holding the orb in the
			// cooling or running state after the ring has visually closed.
			bool cooling = abilityCooldownLeft > 0.05d;
			bool running = abilityEffectLeft > 0.05d;

			// Ready now, though it was not a frame ago and is fitted: the cooldown from the last fight has run out.
			if (abilityWasCooling && equipped && !cooling)
			{
				GlintOrb(trayOrb);
				GlintOrb(touchOrb);
			}

			// Stays false when unequipped, so fitting an ability with no cooldown does not glint.
			abilityWasCooling = equipped && cooling;

			// The tray orb is re-shown and re-enabled every frame it exists, so anything else
			// hiding it only lasts until the next update.
			if (trayOrb != null)
			{
				abilityOrb.Show(true);

				abilitySep.Show(true);

				abilityOrb.SetEnabled(true);

				PaintOrb(trayOrb, info, equipped, cooling, running);
			}

			if (touchOrb != null)

				PaintOrb(touchOrb, info, equipped, cooling, running);

			UpdateAbilityTip(player, info, equipped, cooling, running);
		}

		static void GlintOrb(OrbView view)
		{
			if (view == null)

				return;

			view.Ring.Burst();
			HudMotion.Pulse(view.Orb, "h-orb--ready", 180);
		}

		/// <summary>One orb, on the tray or in the thumb arc, whichever is up: the charge ring, where it stops, the effect
		/// running down and the countdown.</summary>
		void PaintOrb(OrbView view, AbilityInfo info, bool equipped, bool cooling, bool running)
		{
			float now = Time.unscaledTime;

			view.Ring.Tick(Time.unscaledDeltaTime);
			view.Orb.EnableInClassList("h-orb--empty", !equipped);
			view.Orb.EnableInClassList("h-orb--cooling", equipped && cooling);
			view.Orb.EnableInClassList("h-orb--active", running);
			view.Orb.EnableInClassList("h-orb--denied", now < abilityDeniedUntil);
			view.Orb.EnableInClassList("h-orb--fired", now < abilityFiredUntil);

			// Held, like the gun and the rockets: the green in them is the one thing here that means somebody is firing.
			bool held = info != null && info == session.HoldAbility;
			bool boosting = held && session.Boosting;

			view.Orb.EnableInClassList("e-orb--hold", held);
			view.Orb.EnableInClassList("e-orb--boost", boosting);

			string cardId = K.DefIcon(info?.Id, info?.ArtKey, string.IsNullOrEmpty(info?.Icon) ? "zap" : info.Icon);

			// The texture is looked up only when the icon id changes, not on every frame.
			if (view.Glyph != null && cardId != view.Icon)
			{
				var tex = K.Art(cardId);

				// A pack without the cut still shows the SVG rather than a transparent hole behind the orb.
				if (tex != null)

					view.Glyph.style.backgroundImage = new StyleBackground(tex);

				view.Icon = cardId;
			}

			// The art is a full-colour card; tint it so only its shape sets the colour the orb
			// already uses — grey empty, muted cooling, energy colour ready.
			if (view.Glyph != null)

				view.Glyph.SetIconTint(!equipped ? Theme.TextMuted : cooling ? Theme.TextSecondary : Theme.VitalEnergy);

			double duration = info != null ? EffectiveCooldown(info) : 0d;
			bool boostReady = held && !cooling;
			// While a boost is ready, low energy turns the ring to the accent colour to warn that
			// the hold will run short.
			Color ringColor = boostReady && session.Energy.Low ? Theme.Accent : Theme.VitalEnergy;

			// Repaint is requested only on a colour change, so a steady ring does not redraw its
			// mesh each frame.
			if (view.Ring.Color != ringColor)
			{
				view.Ring.Color = ringColor;
				view.Ring.MarkDirtyRepaint();
			}

			// The ring fills by time served, not time left. Example: a 20 s cooldown with 5 s left
			// paints 1 - 5/20 = 0.75. A held ability that is ready shows the energy pool instead.
			// Where no cooldown length is known, it reads empty while cooling and full otherwise.
			view.Ring.Set(!equipped ? 0f
				: boostReady ? session.Energy.Fraction
				: duration > 0d ? 1f - (float)(abilityCooldownLeft / duration)
				: cooling ? 0f : 1f);

			view.Effect.Show(running);

			if (running)
				view.Effect.Set(abilityEffectSpan > 0d ? (float)(abilityEffectLeft / abilityEffectSpan) : 1f);

			// The cost flash is suppressed for held abilities, whose price is the draining energy
			// already shown on the ring.
			bool noMana = now < abilityCostUntil && info != null && !held;

			// One number at a time, in priority: the unpaid cost, then whole seconds of cooldown
			// rounded up (so 0.3 s shows 1), then the energy left while boosting.
			view.Time.text = noMana ? WorldView.Num(Mathf.CeilToInt((float)EffectiveCost(info)))
				: equipped && cooling ? WorldView.Num(Mathf.CeilToInt((float)abilityCooldownLeft))
				: boosting ? WorldView.Num(Mathf.CeilToInt((float)session.Energy.Current))
				: "";

			// A null keyword hands the colour back to the stylesheet once the warning ends.
			view.Time.style.color = noMana ? Theme.Danger : new StyleColor(StyleKeyword.Null);
		}
		#endregion
	}
}
