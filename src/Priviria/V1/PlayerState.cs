/*
 * Keeps one player's state as a protobuf message and converts it to and from the protobuf binary
 * wire format. Data comes in through Parser or MergeFrom(CodedInputStream), whose tag switch in
 * InternalMergeFrom does three things: it assigns scalars, appends to repeated lists and fills
 * nested messages. Data goes out through WriteTo, whose InternalWriteTo writes every non-default
 * field in ascending field-number order and then any unknown fields it kept. CalculateSize has to
 * predict exactly the bytes InternalWriteTo writes. Equals, GetHashCode and MergeFrom(PlayerState)
 * follow the same rule of treating default scalars as unset. The copy constructor behind Clone
 * gives the copy its own lists and nested messages.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;

namespace Priviria.V1 {

  /// <summary>
  /// Holds one player's whole state as a single message. Scalar fields left at zero, false or ""
  /// (DroneMode at DRONE_MODE_UNSPECIFIED) are never written and cannot be told apart from absent ones.
  /// Repeated fields are never null. WaypointOverride, Onboarding and DroneBay stay null until set
  /// or read.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class PlayerState : pb::IMessage<PlayerState>, pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser whose factory calls the empty constructor, so each parse starts from a fresh
    /// instance with all defaults, and only the fields present in the input change it.
    /// </summary>
    private static readonly pb::MessageParser<PlayerState> _parser = new pb::MessageParser<PlayerState>(() => new PlayerState());
    /// <summary>
    /// Holds fields read from input whose tags have no case in InternalMergeFrom. It stays null
    /// until the first such field arrives. InternalWriteTo writes it back after the known fields,
    /// so those bytes are not lost on a read and write round trip.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Use Parser.ParseFrom to get a new instance. Calling MergeFrom on an existing instance
    /// instead would append to its repeated fields and keep its other values.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public static global::Google.Protobuf.MessageParser<PlayerState> Parser { get { return _parser; } }

    /// <summary>
    /// Finds the descriptor by position 15 in the message type list of SnapshotReflection's file
    /// descriptor. The result therefore depends on the order in which message types appear in that
    /// descriptor.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor {
      get { return global::Priviria.V1.SnapshotReflection.Descriptor.MessageTypes[15]; }
    }

    /// <summary>
    /// Explicit IMessage implementation that returns the same static descriptor, so reflection
    /// through the interface and through the type itself agree.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    global::Google.Protobuf.Reflection.MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    /// <summary>
    /// The Cargo list is created here, and its codec is declared further down beside
    /// CargoFieldNumber. Because the field is readonly and initialized at construction, Cargo is
    /// never null and changes only through the list's own methods.
    /// </summary>
    private readonly pbc::RepeatedField<global::Priviria.V1.CargoHolding> cargo_ = new pbc::RepeatedField<global::Priviria.V1.CargoHolding>();

    /// <summary>
    /// Leaves every scalar at its default (0, false, "", DroneMode.Unspecified), every list empty
    /// and the three nested messages null. This is the same state that parsing an empty input
    /// produces.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public PlayerState() {
    }

    /// <summary>
    /// The this() call runs the field initializers first. The readonly lists created there are then
    /// replaced by clones of other's lists, which a constructor is allowed to do with readonly
    /// fields.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public PlayerState(PlayerState other) : this() {
      // Value-type fields and strings are copied directly. Strings are immutable, so sharing one
      // with other cannot let a change on one side show up on the other.
      money_ = other.money_;
      // Each RepeatedField is cloned, so adding to or removing from the copy's list leaves other's
      // list as it was.
      cargo_ = other.cargo_.Clone();
      cargoCapacity_ = other.cargoCapacity_;
      activeShipId_ = other.activeShipId_;
      ownedShipIds_ = other.ownedShipIds_.Clone();
      ownedModules_ = other.ownedModules_.Clone();
      fittedModules_ = other.fittedModules_.Clone();
      atStation_ = other.atStation_;
      ammo_ = other.ammo_.Clone();
      ammoSlots1_ = other.ammoSlots1_.Clone();
      activeAmmoSlot_ = other.activeAmmoSlot_;
      ammoSlots2_ = other.ammoSlots2_.Clone();
      activeAmmoSlot2_ = other.activeAmmoSlot2_;
      experience_ = other.experience_;
      level_ = other.level_;
      levelExperience_ = other.levelExperience_;
      nextExperience_ = other.nextExperience_;
      levelMax_ = other.levelMax_;
      inDangerZone_ = other.inDangerZone_;
      rank_ = other.rank_;
      inProtectionZone_ = other.inProtectionZone_;
      premiumCurrency_ = other.premiumCurrency_;
      repairActive_ = other.repairActive_;
      energy_ = other.energy_;
      maxEnergy_ = other.maxEnergy_;
      combatDisplayOverride_ = other.combatDisplayOverride_;
      ownedDrones_ = other.ownedDrones_.Clone();
      fittedDrones_ = other.fittedDrones_.Clone();
      ownedDesignIds_ = other.ownedDesignIds_.Clone();
      selectedDesigns_ = other.selectedDesigns_.Clone();
      activeQuests_ = other.activeQuests_.Clone();
      // A nested message is cloned only when it is set. A null stays null, so the copy writes and
      // compares the same way as other.
      waypointOverride_ = other.waypointOverride_ != null ? other.waypointOverride_.Clone() : null;
      achievementProgress_ = other.achievementProgress_.Clone();
      unlockedTitleIds_ = other.unlockedTitleIds_.Clone();
      activeTitleId_ = other.activeTitleId_;
      shipRefits_ = other.shipRefits_.Clone();
      ownedAbilityIds_ = other.ownedAbilityIds_.Clone();
      equippedAbilityId_ = other.equippedAbilityId_;
      abilityCooldownRemaining_ = other.abilityCooldownRemaining_;
      abilityEffectRemaining_ = other.abilityEffectRemaining_;
      refineJobs_ = other.refineJobs_.Clone();
      nearestStationId_ = other.nearestStationId_;
      talents_ = other.talents_.Clone();
      talentPointsFree_ = other.talentPointsFree_;
      talentPointsTotal_ = other.talentPointsTotal_;
      damageMultiplier_ = other.damageMultiplier_;
      energyRegenPerSecond_ = other.energyRegenPerSecond_;
      collectRadius_ = other.collectRadius_;
      repairPerSecond_ = other.repairPerSecond_;
      talentRespecCost_ = other.talentRespecCost_;
      sellBonusActive_ = other.sellBonusActive_;
      sellEstimate_ = other.sellEstimate_;
      droneMode_ = other.droneMode_;
      droneTargetEntityId_ = other.droneTargetEntityId_;
      energyRegenDelayRemaining_ = other.energyRegenDelayRemaining_;
      boostActive_ = other.boostActive_;
      premiumExchangeEnabled_ = other.premiumExchangeEnabled_;
      premiumExchangedToday_ = other.premiumExchangedToday_;
      premiumLocked_ = other.premiumLocked_;
      serviceQuotes_ = other.serviceQuotes_.Clone();
      mapMarkerLimit_ = other.mapMarkerLimit_;
      refineJobLimit_ = other.refineJobLimit_;
      logoutRemainingMs_ = other.logoutRemainingMs_;
      onboarding_ = other.onboarding_ != null ? other.onboarding_.Clone() : null;
      abilityCooldownReduction_ = other.abilityCooldownReduction_;
      abilityEnergyCostReduction_ = other.abilityEnergyCostReduction_;
      talentSellBonus_ = other.talentSellBonus_;
      premiumPurchasesBlocked_ = other.premiumPurchasesBlocked_;
      premiumDebt_ = other.premiumDebt_;
      prestige_ = other.prestige_;
      activeContracts_ = other.activeContracts_.Clone();
      droneTypeOrders_ = other.droneTypeOrders_.Clone();
      droneFormationId_ = other.droneFormationId_;
      droneFormationActiveId_ = other.droneFormationActiveId_;
      droneBay_ = other.droneBay_ != null ? other.droneBay_.Clone() : null;
      nameChoicePending_ = other.nameChoicePending_;
      // Unknown fields are carried over as well, so a clone writes the same extra bytes as other.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    /// <summary>
    /// Returns a new instance built by the copy constructor. Afterwards, assigning a field or
    /// adding to or removing from a list on either message does not show up in the other.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public PlayerState Clone() {
      return new PlayerState(this);
    }

    /// <summary>Field number for the "money" field.</summary>
    public const int MoneyFieldNumber = 1;
    /// <summary>
    /// Stored as a signed 64-bit value and written as a plain varint with WriteInt64. Small
    /// positive amounts take one or two bytes, but a negative amount takes ten.
    /// </summary>
    private long money_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public long Money {
      get { return money_; }
      set {
        money_ = value;
      }
    }

    /// <summary>Field number for the "cargo" field.</summary>
    public const int CargoFieldNumber = 22;
    /// <summary>
    /// Wire tag 178 is field 22 shifted left three bits (176) plus wire type 2 for a
    /// length-delimited message. The same tag selects the Cargo case in InternalMergeFrom, and
    /// because 178 exceeds 127 the tag takes two bytes on the wire.
    /// </summary>
    private static readonly pb::FieldCodec<global::Priviria.V1.CargoHolding> _repeated_cargo_codec
        = pb::FieldCodec.ForMessage(178, global::Priviria.V1.CargoHolding.Parser);
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<global::Priviria.V1.CargoHolding> Cargo {
      get { return cargo_; }
    }

    /// <summary>Field number for the "cargo_capacity" field.</summary>
    public const int CargoCapacityFieldNumber = 3;
    /// <summary>
    /// Zero here is both the default and the unsent value. InternalWriteTo skips it, and
    /// MergeFrom(PlayerState) never copies a zero over a nonzero capacity.
    /// </summary>
    private long cargoCapacity_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public long CargoCapacity {
      get { return cargoCapacity_; }
      set {
        cargoCapacity_ = value;
      }
    }

    /// <summary>Field number for the "active_ship_id" field.</summary>
    public const int ActiveShipIdFieldNumber = 4;
    /// <summary>
    /// Starts as the empty string, not null. The setter's CheckNotNull throws ArgumentNullException
    /// on null, which is why the code below can read ActiveShipId.Length without a null check.
    /// </summary>
    private string activeShipId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public string ActiveShipId {
      get { return activeShipId_; }
      set {
        activeShipId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "owned_ship_ids" field.</summary>
    public const int OwnedShipIdsFieldNumber = 5;
    /// <summary>
    /// Tag 42 is field 5 &lt;&lt; 3 | 2. Each id is written as its own tagged, length-prefixed
    /// string, one tag per entry.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_ownedShipIds_codec
        = pb::FieldCodec.ForString(42);
    /// <summary>
    /// Repeated fields have no setter. To replace the contents, call Clear and Add on the list the
    /// property returns.
    /// </summary>
    private readonly pbc::RepeatedField<string> ownedShipIds_ = new pbc::RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<string> OwnedShipIds {
      get { return ownedShipIds_; }
    }

    /// <summary>Field number for the "owned_modules" field.</summary>
    public const int OwnedModulesFieldNumber = 6;
    /// <summary>
    /// Tag 50 is field 6 &lt;&lt; 3 | 2. Each entry is written as a nested message under this tag
    /// and read back with OwnedModule.Parser.
    /// </summary>
    private static readonly pb::FieldCodec<global::Priviria.V1.OwnedModule> _repeated_ownedModules_codec
        = pb::FieldCodec.ForMessage(50, global::Priviria.V1.OwnedModule.Parser);
    private readonly pbc::RepeatedField<global::Priviria.V1.OwnedModule> ownedModules_ = new pbc::RepeatedField<global::Priviria.V1.OwnedModule>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<global::Priviria.V1.OwnedModule> OwnedModules {
      get { return ownedModules_; }
    }

    /// <summary>Field number for the "fitted_modules" field.</summary>
    public const int FittedModulesFieldNumber = 7;
    /// <summary>
    /// Tag 58 is field 7 &lt;&lt; 3 | 2. FittedModules and OwnedModules are separate lists, and no
    /// code in this type links entries of one to the other.
    /// </summary>
    private static readonly pb::FieldCodec<global::Priviria.V1.FittedModule> _repeated_fittedModules_codec
        = pb::FieldCodec.ForMessage(58, global::Priviria.V1.FittedModule.Parser);
    private readonly pbc::RepeatedField<global::Priviria.V1.FittedModule> fittedModules_ = new pbc::RepeatedField<global::Priviria.V1.FittedModule>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<global::Priviria.V1.FittedModule> FittedModules {
      get { return fittedModules_; }
    }

    /// <summary>Field number for the "at_station" field.</summary>
    public const int AtStationFieldNumber = 8;
    /// <summary>
    /// Tag 64 is field 8 &lt;&lt; 3 | 0. CalculateSize counts 1 + 1 for a true value: a one-byte
    /// tag plus the one-byte varint 1.
    /// </summary>
    private bool atStation_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool AtStation {
      get { return atStation_; }
      set {
        atStation_ = value;
      }
    }

    /// <summary>Field number for the "ammo" field.</summary>
    public const int AmmoFieldNumber = 9;
    /// <summary>
    /// Tag 74 is field 9 &lt;&lt; 3 | 2, a length-delimited nested AmmoHolding message.
    /// </summary>
    private static readonly pb::FieldCodec<global::Priviria.V1.AmmoHolding> _repeated_ammo_codec
        = pb::FieldCodec.ForMessage(74, global::Priviria.V1.AmmoHolding.Parser);
    private readonly pbc::RepeatedField<global::Priviria.V1.AmmoHolding> ammo_ = new pbc::RepeatedField<global::Priviria.V1.AmmoHolding>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<global::Priviria.V1.AmmoHolding> Ammo {
      get { return ammo_; }
    }

    /// <summary>Field number for the "ammo_slots_1" field.</summary>
    public const int AmmoSlots1FieldNumber = 10;
    /// <summary>
    /// Tag 82 is field 10 &lt;&lt; 3 | 2. Entries keep the order in which they were added, through
    /// the wire, Clone and Equals alike.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_ammoSlots1_codec
        = pb::FieldCodec.ForString(82);
    private readonly pbc::RepeatedField<string> ammoSlots1_ = new pbc::RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<string> AmmoSlots1 {
      get { return ammoSlots1_; }
    }

    /// <summary>Field number for the "active_ammo_slot" field.</summary>
    public const int ActiveAmmoSlotFieldNumber = 11;
    /// <summary>
    /// Plain int32 with no range check. No code here ties it to the length of AmmoSlots1, and 0 is
    /// never written.
    /// </summary>
    private int activeAmmoSlot_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int ActiveAmmoSlot {
      get { return activeAmmoSlot_; }
      set {
        activeAmmoSlot_ = value;
      }
    }

    /// <summary>Field number for the "ammo_slots_2" field.</summary>
    public const int AmmoSlots2FieldNumber = 18;
    /// <summary>
    /// Tag 146 is field 18 &lt;&lt; 3 | 2. From field 16 upward the tag needs two varint bytes, so
    /// CalculateSize adds 2 for such tags rather than 1.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_ammoSlots2_codec
        = pb::FieldCodec.ForString(146);
    private readonly pbc::RepeatedField<string> ammoSlots2_ = new pbc::RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<string> AmmoSlots2 {
      get { return ammoSlots2_; }
    }

    /// <summary>Field number for the "active_ammo_slot_2" field.</summary>
    public const int ActiveAmmoSlot2FieldNumber = 19;
    /// <summary>
    /// Field 19 with wire type 0 gives tag 152, sent as bytes 152, 1. The low seven bits are 24,
    /// and setting the high bit gives 152; then 152 &gt;&gt; 7 is 1.
    /// </summary>
    private int activeAmmoSlot2_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int ActiveAmmoSlot2 {
      get { return activeAmmoSlot2_; }
      set {
        activeAmmoSlot2_ = value;
      }
    }

    /// <summary>Field number for the "experience" field.</summary>
    public const int ExperienceFieldNumber = 12;
    /// <summary>
    /// Experience, LevelExperience and NextExperience are three independent int64 values. No code
    /// here keeps one within the range of another.
    /// </summary>
    private long experience_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public long Experience {
      get { return experience_; }
      set {
        experience_ = value;
      }
    }

    /// <summary>Field number for the "level" field.</summary>
    public const int LevelFieldNumber = 13;
    /// <summary>
    /// Written with WriteInt32, so a negative value would be sign-extended and take ten bytes on
    /// the wire.
    /// </summary>
    private int level_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int Level {
      get { return level_; }
      set {
        level_ = value;
      }
    }

    /// <summary>Field number for the "level_experience" field.</summary>
    public const int LevelExperienceFieldNumber = 14;
    private long levelExperience_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public long LevelExperience {
      get { return levelExperience_; }
      set {
        levelExperience_ = value;
      }
    }

    /// <summary>Field number for the "next_experience" field.</summary>
    public const int NextExperienceFieldNumber = 15;
    private long nextExperience_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public long NextExperience {
      get { return nextExperience_; }
      set {
        nextExperience_ = value;
      }
    }

    /// <summary>Field number for the "level_max" field.</summary>
    public const int LevelMaxFieldNumber = 16;
    /// <summary>
    /// Field 16 is the first field with a two-byte tag: 16 &lt;&lt; 3 is 128, sent as 128, 1.
    /// </summary>
    private bool levelMax_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool LevelMax {
      get { return levelMax_; }
      set {
        levelMax_ = value;
      }
    }

    /// <summary>Field number for the "in_danger_zone" field.</summary>
    public const int InDangerZoneFieldNumber = 17;
    private bool inDangerZone_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool InDangerZone {
      get { return inDangerZone_; }
      set {
        inDangerZone_ = value;
      }
    }

    /// <summary>Field number for the "rank" field.</summary>
    public const int RankFieldNumber = 20;
    /// <summary>
    /// Int32 varint under tag 160 (field 20 &lt;&lt; 3 | 0), which needs two tag bytes.
    /// </summary>
    private int rank_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int Rank {
      get { return rank_; }
      set {
        rank_ = value;
      }
    }

    /// <summary>Field number for the "in_protection_zone" field.</summary>
    public const int InProtectionZoneFieldNumber = 21;
    private bool inProtectionZone_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool InProtectionZone {
      get { return inProtectionZone_; }
      set {
        inProtectionZone_ = value;
      }
    }

    /// <summary>Field number for the "premium_currency" field.</summary>
    public const int PremiumCurrencyFieldNumber = 23;
    /// <summary>
    /// Int64 like Money, with no bound or sign check in the setter.
    /// </summary>
    private long premiumCurrency_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public long PremiumCurrency {
      get { return premiumCurrency_; }
      set {
        premiumCurrency_ = value;
      }
    }

    /// <summary>Field number for the "repair_active" field.</summary>
    public const int RepairActiveFieldNumber = 24;
    private bool repairActive_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool RepairActive {
      get { return repairActive_; }
      set {
        repairActive_ = value;
      }
    }

    /// <summary>Field number for the "energy" field.</summary>
    public const int EnergyFieldNumber = 25;
    /// <summary>
    /// Doubles use wire type 1, a fixed 64-bit value, so a nonzero Energy always costs 2 tag bytes
    /// plus 8 value bytes. Its tag 201 is 25 &lt;&lt; 3 | 1.
    /// </summary>
    private double energy_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public double Energy {
      get { return energy_; }
      set {
        energy_ = value;
      }
    }

    /// <summary>Field number for the "max_energy" field.</summary>
    public const int MaxEnergyFieldNumber = 26;
    /// <summary>
    /// Energy and MaxEnergy are stored independently, and neither setter clamps Energy to
    /// MaxEnergy.
    /// </summary>
    private double maxEnergy_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public double MaxEnergy {
      get { return maxEnergy_; }
      set {
        maxEnergy_ = value;
      }
    }

    /// <summary>Field number for the "combat_display_override" field.</summary>
    public const int CombatDisplayOverrideFieldNumber = 27;
    /// <summary>
    /// Plain int32. Zero is the default, and it is neither written nor merged.
    /// </summary>
    private int combatDisplayOverride_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int CombatDisplayOverride {
      get { return combatDisplayOverride_; }
      set {
        combatDisplayOverride_ = value;
      }
    }

    /// <summary>Field number for the "owned_drones" field.</summary>
    public const int OwnedDronesFieldNumber = 28;
    /// <summary>
    /// Tag 226 is field 28 &lt;&lt; 3 | 2.
    /// </summary>
    private static readonly pb::FieldCodec<global::Priviria.V1.OwnedDrone> _repeated_ownedDrones_codec
        = pb::FieldCodec.ForMessage(226, global::Priviria.V1.OwnedDrone.Parser);
    private readonly pbc::RepeatedField<global::Priviria.V1.OwnedDrone> ownedDrones_ = new pbc::RepeatedField<global::Priviria.V1.OwnedDrone>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<global::Priviria.V1.OwnedDrone> OwnedDrones {
      get { return ownedDrones_; }
    }

    /// <summary>Field number for the "fitted_drones" field.</summary>
    public const int FittedDronesFieldNumber = 29;
    /// <summary>
    /// Tag 234 is field 29 &lt;&lt; 3 | 2.
    /// </summary>
    private static readonly pb::FieldCodec<global::Priviria.V1.FittedDrone> _repeated_fittedDrones_codec
        = pb::FieldCodec.ForMessage(234, global::Priviria.V1.FittedDrone.Parser);
    private readonly pbc::RepeatedField<global::Priviria.V1.FittedDrone> fittedDrones_ = new pbc::RepeatedField<global::Priviria.V1.FittedDrone>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<global::Priviria.V1.FittedDrone> FittedDrones {
      get { return fittedDrones_; }
    }

    /// <summary>Field number for the "owned_design_ids" field.</summary>
    public const int OwnedDesignIdsFieldNumber = 30;
    /// <summary>
    /// Tag 242 is field 30 &lt;&lt; 3 | 2, with one tagged string per id.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_ownedDesignIds_codec
        = pb::FieldCodec.ForString(242);
    private readonly pbc::RepeatedField<string> ownedDesignIds_ = new pbc::RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<string> OwnedDesignIds {
      get { return ownedDesignIds_; }
    }

    /// <summary>Field number for the "selected_designs" field.</summary>
    public const int SelectedDesignsFieldNumber = 31;
    /// <summary>
    /// Tag 250 is field 31 &lt;&lt; 3 | 2.
    /// </summary>
    private static readonly pb::FieldCodec<global::Priviria.V1.SelectedDesign> _repeated_selectedDesigns_codec
        = pb::FieldCodec.ForMessage(250, global::Priviria.V1.SelectedDesign.Parser);
    private readonly pbc::RepeatedField<global::Priviria.V1.SelectedDesign> selectedDesigns_ = new pbc::RepeatedField<global::Priviria.V1.SelectedDesign>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<global::Priviria.V1.SelectedDesign> SelectedDesigns {
      get { return selectedDesigns_; }
    }

    /// <summary>Field number for the "active_quests" field.</summary>
    public const int ActiveQuestsFieldNumber = 32;
    /// <summary>
    /// Tag 258 is field 32 &lt;&lt; 3 | 2. It needs two varint bytes, 130 and 2, because its low
    /// seven bits are 2 with the high bit set, and 258 &gt;&gt; 7 is 2.
    /// </summary>
    private static readonly pb::FieldCodec<global::Priviria.V1.ActiveQuest> _repeated_activeQuests_codec
        = pb::FieldCodec.ForMessage(258, global::Priviria.V1.ActiveQuest.Parser);
    private readonly pbc::RepeatedField<global::Priviria.V1.ActiveQuest> activeQuests_ = new pbc::RepeatedField<global::Priviria.V1.ActiveQuest>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<global::Priviria.V1.ActiveQuest> ActiveQuests {
      get { return activeQuests_; }
    }

    /// <summary>Field number for the "waypoint_override" field.</summary>
    public const int WaypointOverrideFieldNumber = 33;
    /// <summary>
    /// Null means the field is not set. A set but empty WaypointOverride is still written, as tag
    /// 266 (33 &lt;&lt; 3 | 2) followed by a zero length, and it differs from null in Equals.
    /// </summary>
    private global::Priviria.V1.WaypointOverride waypointOverride_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public global::Priviria.V1.WaypointOverride WaypointOverride {
      get { return waypointOverride_; }
      set {
        waypointOverride_ = value;
      }
    }

    /// <summary>Field number for the "achievement_progress" field.</summary>
    public const int AchievementProgressFieldNumber = 34;
    /// <summary>
    /// Tag 274 is field 34 &lt;&lt; 3 | 2.
    /// </summary>
    private static readonly pb::FieldCodec<global::Priviria.V1.AchievementProgressInfo> _repeated_achievementProgress_codec
        = pb::FieldCodec.ForMessage(274, global::Priviria.V1.AchievementProgressInfo.Parser);
    private readonly pbc::RepeatedField<global::Priviria.V1.AchievementProgressInfo> achievementProgress_ = new pbc::RepeatedField<global::Priviria.V1.AchievementProgressInfo>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<global::Priviria.V1.AchievementProgressInfo> AchievementProgress {
      get { return achievementProgress_; }
    }

    /// <summary>Field number for the "unlocked_title_ids" field.</summary>
    public const int UnlockedTitleIdsFieldNumber = 35;
    /// <summary>
    /// Tag 282 is field 35 &lt;&lt; 3 | 2.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_unlockedTitleIds_codec
        = pb::FieldCodec.ForString(282);
    private readonly pbc::RepeatedField<string> unlockedTitleIds_ = new pbc::RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<string> UnlockedTitleIds {
      get { return unlockedTitleIds_; }
    }

    /// <summary>Field number for the "active_title_id" field.</summary>
    public const int ActiveTitleIdFieldNumber = 36;
    /// <summary>
    /// Non-null like the other string fields. No code here checks that it names an entry of
    /// UnlockedTitleIds.
    /// </summary>
    private string activeTitleId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public string ActiveTitleId {
      get { return activeTitleId_; }
      set {
        activeTitleId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "ship_refits" field.</summary>
    public const int ShipRefitsFieldNumber = 37;
    /// <summary>
    /// Tag 298 is field 37 &lt;&lt; 3 | 2.
    /// </summary>
    private static readonly pb::FieldCodec<global::Priviria.V1.ShipRefitInfo> _repeated_shipRefits_codec
        = pb::FieldCodec.ForMessage(298, global::Priviria.V1.ShipRefitInfo.Parser);
    private readonly pbc::RepeatedField<global::Priviria.V1.ShipRefitInfo> shipRefits_ = new pbc::RepeatedField<global::Priviria.V1.ShipRefitInfo>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<global::Priviria.V1.ShipRefitInfo> ShipRefits {
      get { return shipRefits_; }
    }

    /// <summary>Field number for the "owned_ability_ids" field.</summary>
    public const int OwnedAbilityIdsFieldNumber = 38;
    /// <summary>
    /// Tag 306 is field 38 &lt;&lt; 3 | 2.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_ownedAbilityIds_codec
        = pb::FieldCodec.ForString(306);
    private readonly pbc::RepeatedField<string> ownedAbilityIds_ = new pbc::RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<string> OwnedAbilityIds {
      get { return ownedAbilityIds_; }
    }

    /// <summary>Field number for the "equipped_ability_id" field.</summary>
    public const int EquippedAbilityIdFieldNumber = 39;
    /// <summary>
    /// The empty string is the unset value. Merging a message with a nonempty EquippedAbilityId
    /// replaces this one, but merging one with an empty id never clears an id that is already set.
    /// </summary>
    private string equippedAbilityId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public string EquippedAbilityId {
      get { return equippedAbilityId_; }
      set {
        equippedAbilityId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "ability_cooldown_remaining" field.</summary>
    public const int AbilityCooldownRemainingFieldNumber = 40;
    /// <summary>
    /// Tag 321 is field 40 &lt;&lt; 3 | 1, a fixed 64-bit double.
    /// </summary>
    private double abilityCooldownRemaining_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public double AbilityCooldownRemaining {
      get { return abilityCooldownRemaining_; }
      set {
        abilityCooldownRemaining_ = value;
      }
    }

    /// <summary>Field number for the "ability_effect_remaining" field.</summary>
    public const int AbilityEffectRemainingFieldNumber = 41;
    private double abilityEffectRemaining_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public double AbilityEffectRemaining {
      get { return abilityEffectRemaining_; }
      set {
        abilityEffectRemaining_ = value;
      }
    }

    /// <summary>Field number for the "refine_jobs" field.</summary>
    public const int RefineJobsFieldNumber = 42;
    /// <summary>
    /// Tag 338 is field 42 &lt;&lt; 3 | 2.
    /// </summary>
    private static readonly pb::FieldCodec<global::Priviria.V1.RefineJobInfo> _repeated_refineJobs_codec
        = pb::FieldCodec.ForMessage(338, global::Priviria.V1.RefineJobInfo.Parser);
    private readonly pbc::RepeatedField<global::Priviria.V1.RefineJobInfo> refineJobs_ = new pbc::RepeatedField<global::Priviria.V1.RefineJobInfo>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<global::Priviria.V1.RefineJobInfo> RefineJobs {
      get { return refineJobs_; }
    }

    /// <summary>Field number for the "nearest_station_id" field.</summary>
    public const int NearestStationIdFieldNumber = 43;
    /// <summary>
    /// Tag 346 is field 43 &lt;&lt; 3 | 2. Like the other strings, it is written only when
    /// nonempty.
    /// </summary>
    private string nearestStationId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public string NearestStationId {
      get { return nearestStationId_; }
      set {
        nearestStationId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "talents" field.</summary>
    public const int TalentsFieldNumber = 44;
    /// <summary>
    /// Tag 354 is field 44 &lt;&lt; 3 | 2.
    /// </summary>
    private static readonly pb::FieldCodec<global::Priviria.V1.TalentRank> _repeated_talents_codec
        = pb::FieldCodec.ForMessage(354, global::Priviria.V1.TalentRank.Parser);
    private readonly pbc::RepeatedField<global::Priviria.V1.TalentRank> talents_ = new pbc::RepeatedField<global::Priviria.V1.TalentRank>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<global::Priviria.V1.TalentRank> Talents {
      get { return talents_; }
    }

    /// <summary>Field number for the "talent_points_free" field.</summary>
    public const int TalentPointsFreeFieldNumber = 45;
    /// <summary>
    /// TalentPointsFree and TalentPointsTotal are independent int32 values, and no code here checks
    /// that free stays at or below total.
    /// </summary>
    private int talentPointsFree_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int TalentPointsFree {
      get { return talentPointsFree_; }
      set {
        talentPointsFree_ = value;
      }
    }

    /// <summary>Field number for the "talent_points_total" field.</summary>
    public const int TalentPointsTotalFieldNumber = 46;
    private int talentPointsTotal_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int TalentPointsTotal {
      get { return talentPointsTotal_; }
      set {
        talentPointsTotal_ = value;
      }
    }

    /// <summary>Field number for the "damage_multiplier" field.</summary>
    public const int DamageMultiplierFieldNumber = 47;
    /// <summary>
    /// Doubles keep NaN and infinities exactly as assigned. Equals compares them by bit pattern, so
    /// two NaN values with the same bits count as equal.
    /// </summary>
    private double damageMultiplier_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public double DamageMultiplier {
      get { return damageMultiplier_; }
      set {
        damageMultiplier_ = value;
      }
    }

    /// <summary>Field number for the "energy_regen_per_second" field.</summary>
    public const int EnergyRegenPerSecondFieldNumber = 48;
    private double energyRegenPerSecond_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public double EnergyRegenPerSecond {
      get { return energyRegenPerSecond_; }
      set {
        energyRegenPerSecond_ = value;
      }
    }

    /// <summary>Field number for the "collect_radius" field.</summary>
    public const int CollectRadiusFieldNumber = 49;
    private double collectRadius_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public double CollectRadius {
      get { return collectRadius_; }
      set {
        collectRadius_ = value;
      }
    }

    /// <summary>Field number for the "repair_per_second" field.</summary>
    public const int RepairPerSecondFieldNumber = 50;
    private double repairPerSecond_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public double RepairPerSecond {
      get { return repairPerSecond_; }
      set {
        repairPerSecond_ = value;
      }
    }

    /// <summary>Field number for the "talent_respec_cost" field.</summary>
    public const int TalentRespecCostFieldNumber = 51;
    /// <summary>
    /// Int64 written under tag 408 (51 &lt;&lt; 3 | 0). Zero is not written.
    /// </summary>
    private long talentRespecCost_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public long TalentRespecCost {
      get { return talentRespecCost_; }
      set {
        talentRespecCost_ = value;
      }
    }

    /// <summary>Field number for the "sell_bonus_active" field.</summary>
    public const int SellBonusActiveFieldNumber = 52;
    private bool sellBonusActive_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool SellBonusActive {
      get { return sellBonusActive_; }
      set {
        sellBonusActive_ = value;
      }
    }

    /// <summary>Field number for the "sell_estimate" field.</summary>
    public const int SellEstimateFieldNumber = 53;
    private long sellEstimate_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public long SellEstimate {
      get { return sellEstimate_; }
      set {
        sellEstimate_ = value;
      }
    }

    /// <summary>Field number for the "drone_mode" field.</summary>
    public const int DroneModeFieldNumber = 54;
    /// <summary>
    /// Read back with a plain cast from the wire integer in InternalMergeFrom, so numbers that
    /// match no declared DroneMode member are kept as they are.
    /// </summary>
    private global::Priviria.V1.DroneMode droneMode_ = global::Priviria.V1.DroneMode.Unspecified;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public global::Priviria.V1.DroneMode DroneMode {
      get { return droneMode_; }
      set {
        droneMode_ = value;
      }
    }

    /// <summary>Field number for the "drone_target_entity_id" field.</summary>
    public const int DroneTargetEntityIdFieldNumber = 55;
    /// <summary>
    /// Unsigned 64-bit, written with WriteUInt64, so the full unsigned range survives a round trip.
    /// Zero is not written.
    /// </summary>
    private ulong droneTargetEntityId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public ulong DroneTargetEntityId {
      get { return droneTargetEntityId_; }
      set {
        droneTargetEntityId_ = value;
      }
    }

    /// <summary>Field number for the "energy_regen_delay_remaining" field.</summary>
    public const int EnergyRegenDelayRemainingFieldNumber = 56;
    /// <summary>
    /// Fixed 64-bit double under tag 449 (56 &lt;&lt; 3 | 1).
    /// </summary>
    private double energyRegenDelayRemaining_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public double EnergyRegenDelayRemaining {
      get { return energyRegenDelayRemaining_; }
      set {
        energyRegenDelayRemaining_ = value;
      }
    }

    /// <summary>Field number for the "boost_active" field.</summary>
    public const int BoostActiveFieldNumber = 57;
    private bool boostActive_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool BoostActive {
      get { return boostActive_; }
      set {
        boostActive_ = value;
      }
    }

    /// <summary>Field number for the "premium_exchange_enabled" field.</summary>
    public const int PremiumExchangeEnabledFieldNumber = 58;
    private bool premiumExchangeEnabled_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool PremiumExchangeEnabled {
      get { return premiumExchangeEnabled_; }
      set {
        premiumExchangeEnabled_ = value;
      }
    }

    /// <summary>Field number for the "premium_exchanged_today" field.</summary>
    public const int PremiumExchangedTodayFieldNumber = 59;
    /// <summary>
    /// Int64 under tag 472 (59 &lt;&lt; 3 | 0), with no bound in the setter.
    /// </summary>
    private long premiumExchangedToday_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public long PremiumExchangedToday {
      get { return premiumExchangedToday_; }
      set {
        premiumExchangedToday_ = value;
      }
    }

    /// <summary>Field number for the "premium_locked" field.</summary>
    public const int PremiumLockedFieldNumber = 60;
    private bool premiumLocked_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool PremiumLocked {
      get { return premiumLocked_; }
      set {
        premiumLocked_ = value;
      }
    }

    /// <summary>Field number for the "service_quotes" field.</summary>
    public const int ServiceQuotesFieldNumber = 61;
    /// <summary>
    /// Tag 490 is field 61 &lt;&lt; 3 | 2.
    /// </summary>
    private static readonly pb::FieldCodec<global::Priviria.V1.ServiceQuote> _repeated_serviceQuotes_codec
        = pb::FieldCodec.ForMessage(490, global::Priviria.V1.ServiceQuote.Parser);
    private readonly pbc::RepeatedField<global::Priviria.V1.ServiceQuote> serviceQuotes_ = new pbc::RepeatedField<global::Priviria.V1.ServiceQuote>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<global::Priviria.V1.ServiceQuote> ServiceQuotes {
      get { return serviceQuotes_; }
    }

    /// <summary>Field number for the "map_marker_limit" field.</summary>
    public const int MapMarkerLimitFieldNumber = 62;
    private int mapMarkerLimit_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int MapMarkerLimit {
      get { return mapMarkerLimit_; }
      set {
        mapMarkerLimit_ = value;
      }
    }

    /// <summary>Field number for the "refine_job_limit" field.</summary>
    public const int RefineJobLimitFieldNumber = 63;
    private int refineJobLimit_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int RefineJobLimit {
      get { return refineJobLimit_; }
      set {
        refineJobLimit_ = value;
      }
    }

    /// <summary>Field number for the "logout_remaining_ms" field.</summary>
    public const int LogoutRemainingMsFieldNumber = 64;
    /// <summary>
    /// Tag 512 is 64 &lt;&lt; 3 | 0, sent as bytes 128, 4. The low seven bits of 512 are zero, so
    /// the first byte is only the continuation bit, and 512 &gt;&gt; 7 is 4.
    /// </summary>
    private long logoutRemainingMs_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public long LogoutRemainingMs {
      get { return logoutRemainingMs_; }
      set {
        logoutRemainingMs_ = value;
      }
    }

    /// <summary>Field number for the "onboarding" field.</summary>
    public const int OnboardingFieldNumber = 65;
    /// <summary>
    /// Null until it is set, merged or read from input. Its tag is 522 (65 &lt;&lt; 3 | 2).
    /// </summary>
    private global::Priviria.V1.OnboardingState onboarding_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public global::Priviria.V1.OnboardingState Onboarding {
      get { return onboarding_; }
      set {
        onboarding_ = value;
      }
    }

    /// <summary>Field number for the "ability_cooldown_reduction" field.</summary>
    public const int AbilityCooldownReductionFieldNumber = 66;
    /// <summary>
    /// AbilityCooldownReduction, AbilityEnergyCostReduction and TalentSellBonus are plain doubles
    /// that each take 2 + 8 bytes when nonzero.
    /// </summary>
    private double abilityCooldownReduction_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public double AbilityCooldownReduction {
      get { return abilityCooldownReduction_; }
      set {
        abilityCooldownReduction_ = value;
      }
    }

    /// <summary>Field number for the "ability_energy_cost_reduction" field.</summary>
    public const int AbilityEnergyCostReductionFieldNumber = 67;
    private double abilityEnergyCostReduction_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public double AbilityEnergyCostReduction {
      get { return abilityEnergyCostReduction_; }
      set {
        abilityEnergyCostReduction_ = value;
      }
    }

    /// <summary>Field number for the "talent_sell_bonus" field.</summary>
    public const int TalentSellBonusFieldNumber = 68;
    private double talentSellBonus_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public double TalentSellBonus {
      get { return talentSellBonus_; }
      set {
        talentSellBonus_ = value;
      }
    }

    /// <summary>Field number for the "premium_purchases_blocked" field.</summary>
    public const int PremiumPurchasesBlockedFieldNumber = 69;
    private bool premiumPurchasesBlocked_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool PremiumPurchasesBlocked {
      get { return premiumPurchasesBlocked_; }
      set {
        premiumPurchasesBlocked_ = value;
      }
    }

    /// <summary>Field number for the "premium_debt" field.</summary>
    public const int PremiumDebtFieldNumber = 70;
    /// <summary>
    /// Int64 with no sign check, so a negative value is stored and written as given.
    /// </summary>
    private long premiumDebt_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public long PremiumDebt {
      get { return premiumDebt_; }
      set {
        premiumDebt_ = value;
      }
    }

    /// <summary>Field number for the "prestige" field.</summary>
    public const int PrestigeFieldNumber = 71;
    private long prestige_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public long Prestige {
      get { return prestige_; }
      set {
        prestige_ = value;
      }
    }

    /// <summary>Field number for the "active_contracts" field.</summary>
    public const int ActiveContractsFieldNumber = 72;
    /// <summary>
    /// Tag 578 is field 72 &lt;&lt; 3 | 2.
    /// </summary>
    private static readonly pb::FieldCodec<global::Priviria.V1.ContractInfo> _repeated_activeContracts_codec
        = pb::FieldCodec.ForMessage(578, global::Priviria.V1.ContractInfo.Parser);
    private readonly pbc::RepeatedField<global::Priviria.V1.ContractInfo> activeContracts_ = new pbc::RepeatedField<global::Priviria.V1.ContractInfo>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<global::Priviria.V1.ContractInfo> ActiveContracts {
      get { return activeContracts_; }
    }

    /// <summary>Field number for the "drone_type_orders" field.</summary>
    public const int DroneTypeOrdersFieldNumber = 73;
    /// <summary>
    /// Tag 586 is field 73 &lt;&lt; 3 | 2.
    /// </summary>
    private static readonly pb::FieldCodec<global::Priviria.V1.DroneTypeOrder> _repeated_droneTypeOrders_codec
        = pb::FieldCodec.ForMessage(586, global::Priviria.V1.DroneTypeOrder.Parser);
    private readonly pbc::RepeatedField<global::Priviria.V1.DroneTypeOrder> droneTypeOrders_ = new pbc::RepeatedField<global::Priviria.V1.DroneTypeOrder>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<global::Priviria.V1.DroneTypeOrder> DroneTypeOrders {
      get { return droneTypeOrders_; }
    }

    /// <summary>Field number for the "drone_formation_id" field.</summary>
    public const int DroneFormationIdFieldNumber = 74;
    /// <summary>
    /// DroneFormationId and DroneFormationActiveId are separate strings, and each is written only
    /// when nonempty.
    /// </summary>
    private string droneFormationId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public string DroneFormationId {
      get { return droneFormationId_; }
      set {
        droneFormationId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "drone_formation_active_id" field.</summary>
    public const int DroneFormationActiveIdFieldNumber = 75;
    private string droneFormationActiveId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public string DroneFormationActiveId {
      get { return droneFormationActiveId_; }
      set {
        droneFormationActiveId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "drone_bay" field.</summary>
    public const int DroneBayFieldNumber = 76;
    /// <summary>
    /// Tag 610 is 76 &lt;&lt; 3 | 2. The same rule as WaypointOverride and Onboarding applies: null
    /// means unset.
    /// </summary>
    private global::Priviria.V1.DroneBayState droneBay_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public global::Priviria.V1.DroneBayState DroneBay {
      get { return droneBay_; }
      set {
        droneBay_ = value;
      }
    }

    /// <summary>Field number for the "name_choice_pending" field.</summary>
    public const int NameChoicePendingFieldNumber = 77;
    /// <summary>
    /// Highest field number here, 77. Its tag 616 is the last case in InternalMergeFrom and the
    /// last known field that InternalWriteTo writes.
    /// </summary>
    private bool nameChoicePending_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool NameChoicePending {
      get { return nameChoicePending_; }
      set {
        nameChoicePending_ = value;
      }
    }

    /// <summary>
    /// The cast with as turns any argument that is not a PlayerState, null included, into null,
    /// which the typed overload treats as unequal.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as PlayerState);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool Equals(PlayerState other) {
      // A null argument is never equal.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      // Same-instance shortcut that skips the field-by-field walk.
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Fields are compared in declaration order, and the first mismatch returns false. Scalars
      // use ==, and strings compare by value.
      if (Money != other.Money) return false;
      // RepeatedField.Equals compares elements one by one in order, so the same entries in a
      // different order make the messages unequal.
      if(!cargo_.Equals(other.cargo_)) return false;
      if (CargoCapacity != other.CargoCapacity) return false;
      if (ActiveShipId != other.ActiveShipId) return false;
      if(!ownedShipIds_.Equals(other.ownedShipIds_)) return false;
      if(!ownedModules_.Equals(other.ownedModules_)) return false;
      if(!fittedModules_.Equals(other.fittedModules_)) return false;
      if (AtStation != other.AtStation) return false;
      if(!ammo_.Equals(other.ammo_)) return false;
      if(!ammoSlots1_.Equals(other.ammoSlots1_)) return false;
      if (ActiveAmmoSlot != other.ActiveAmmoSlot) return false;
      if(!ammoSlots2_.Equals(other.ammoSlots2_)) return false;
      if (ActiveAmmoSlot2 != other.ActiveAmmoSlot2) return false;
      if (Experience != other.Experience) return false;
      if (Level != other.Level) return false;
      if (LevelExperience != other.LevelExperience) return false;
      if (NextExperience != other.NextExperience) return false;
      if (LevelMax != other.LevelMax) return false;
      if (InDangerZone != other.InDangerZone) return false;
      if (Rank != other.Rank) return false;
      if (InProtectionZone != other.InProtectionZone) return false;
      if (PremiumCurrency != other.PremiumCurrency) return false;
      if (RepairActive != other.RepairActive) return false;
      // Compares by bit pattern rather than with ==. NaN equals NaN when the bits match, and 0.0
      // differs from -0.0.
      if(!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Energy, other.Energy)) return false;
      if(!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(MaxEnergy, other.MaxEnergy)) return false;
      if (CombatDisplayOverride != other.CombatDisplayOverride) return false;
      if(!ownedDrones_.Equals(other.ownedDrones_)) return false;
      if(!fittedDrones_.Equals(other.fittedDrones_)) return false;
      if(!ownedDesignIds_.Equals(other.ownedDesignIds_)) return false;
      if(!selectedDesigns_.Equals(other.selectedDesigns_)) return false;
      if(!activeQuests_.Equals(other.activeQuests_)) return false;
      // object.Equals treats two nulls as equal and a null against a set message as unequal.
      // Otherwise it calls the nested message's own Equals.
      if (!object.Equals(WaypointOverride, other.WaypointOverride)) return false;
      if(!achievementProgress_.Equals(other.achievementProgress_)) return false;
      if(!unlockedTitleIds_.Equals(other.unlockedTitleIds_)) return false;
      if (ActiveTitleId != other.ActiveTitleId) return false;
      if(!shipRefits_.Equals(other.shipRefits_)) return false;
      if(!ownedAbilityIds_.Equals(other.ownedAbilityIds_)) return false;
      if (EquippedAbilityId != other.EquippedAbilityId) return false;
      if(!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(AbilityCooldownRemaining, other.AbilityCooldownRemaining)) return false;
      if(!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(AbilityEffectRemaining, other.AbilityEffectRemaining)) return false;
      if(!refineJobs_.Equals(other.refineJobs_)) return false;
      if (NearestStationId != other.NearestStationId) return false;
      if(!talents_.Equals(other.talents_)) return false;
      if (TalentPointsFree != other.TalentPointsFree) return false;
      if (TalentPointsTotal != other.TalentPointsTotal) return false;
      if(!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(DamageMultiplier, other.DamageMultiplier)) return false;
      if(!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(EnergyRegenPerSecond, other.EnergyRegenPerSecond)) return false;
      if(!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(CollectRadius, other.CollectRadius)) return false;
      if(!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(RepairPerSecond, other.RepairPerSecond)) return false;
      if (TalentRespecCost != other.TalentRespecCost) return false;
      if (SellBonusActive != other.SellBonusActive) return false;
      if (SellEstimate != other.SellEstimate) return false;
      if (DroneMode != other.DroneMode) return false;
      if (DroneTargetEntityId != other.DroneTargetEntityId) return false;
      if(!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(EnergyRegenDelayRemaining, other.EnergyRegenDelayRemaining)) return false;
      if (BoostActive != other.BoostActive) return false;
      if (PremiumExchangeEnabled != other.PremiumExchangeEnabled) return false;
      if (PremiumExchangedToday != other.PremiumExchangedToday) return false;
      if (PremiumLocked != other.PremiumLocked) return false;
      if(!serviceQuotes_.Equals(other.serviceQuotes_)) return false;
      if (MapMarkerLimit != other.MapMarkerLimit) return false;
      if (RefineJobLimit != other.RefineJobLimit) return false;
      if (LogoutRemainingMs != other.LogoutRemainingMs) return false;
      if (!object.Equals(Onboarding, other.Onboarding)) return false;
      if(!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(AbilityCooldownReduction, other.AbilityCooldownReduction)) return false;
      if(!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(AbilityEnergyCostReduction, other.AbilityEnergyCostReduction)) return false;
      if(!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(TalentSellBonus, other.TalentSellBonus)) return false;
      if (PremiumPurchasesBlocked != other.PremiumPurchasesBlocked) return false;
      if (PremiumDebt != other.PremiumDebt) return false;
      if (Prestige != other.Prestige) return false;
      if(!activeContracts_.Equals(other.activeContracts_)) return false;
      if(!droneTypeOrders_.Equals(other.droneTypeOrders_)) return false;
      if (DroneFormationId != other.DroneFormationId) return false;
      if (DroneFormationActiveId != other.DroneFormationActiveId) return false;
      if (!object.Equals(DroneBay, other.DroneBay)) return false;
      if (NameChoicePending != other.NameChoicePending) return false;
      // Unknown fields count too, so two messages with equal known fields but different extra
      // bytes from input are unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each field that is not at its default, so a zero or
      // empty scalar leaves the hash unchanged. The instance is mutable, so its hash changes with
      // its fields: do not change a message while it serves as a dictionary or set key.
      int hash = 1;
      if (Money != 0L) hash ^= Money.GetHashCode();
      // Lists are XORed in even when empty, and each list's hash depends on its elements.
      hash ^= cargo_.GetHashCode();
      if (CargoCapacity != 0L) hash ^= CargoCapacity.GetHashCode();
      if (ActiveShipId.Length != 0) hash ^= ActiveShipId.GetHashCode();
      hash ^= ownedShipIds_.GetHashCode();
      hash ^= ownedModules_.GetHashCode();
      hash ^= fittedModules_.GetHashCode();
      if (AtStation != false) hash ^= AtStation.GetHashCode();
      hash ^= ammo_.GetHashCode();
      hash ^= ammoSlots1_.GetHashCode();
      if (ActiveAmmoSlot != 0) hash ^= ActiveAmmoSlot.GetHashCode();
      hash ^= ammoSlots2_.GetHashCode();
      if (ActiveAmmoSlot2 != 0) hash ^= ActiveAmmoSlot2.GetHashCode();
      if (Experience != 0L) hash ^= Experience.GetHashCode();
      if (Level != 0) hash ^= Level.GetHashCode();
      if (LevelExperience != 0L) hash ^= LevelExperience.GetHashCode();
      if (NextExperience != 0L) hash ^= NextExperience.GetHashCode();
      if (LevelMax != false) hash ^= LevelMax.GetHashCode();
      if (InDangerZone != false) hash ^= InDangerZone.GetHashCode();
      if (Rank != 0) hash ^= Rank.GetHashCode();
      if (InProtectionZone != false) hash ^= InProtectionZone.GetHashCode();
      if (PremiumCurrency != 0L) hash ^= PremiumCurrency.GetHashCode();
      if (RepairActive != false) hash ^= RepairActive.GetHashCode();
      // Uses the same bitwise comparer as Equals, so doubles with equal bit patterns always hash
      // alike.
      if (Energy != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Energy);
      if (MaxEnergy != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(MaxEnergy);
      if (CombatDisplayOverride != 0) hash ^= CombatDisplayOverride.GetHashCode();
      hash ^= ownedDrones_.GetHashCode();
      hash ^= fittedDrones_.GetHashCode();
      hash ^= ownedDesignIds_.GetHashCode();
      hash ^= selectedDesigns_.GetHashCode();
      hash ^= activeQuests_.GetHashCode();
      // A nested message adds its hash only when set, which matches Equals treating null apart
      // from a set message.
      if (waypointOverride_ != null) hash ^= WaypointOverride.GetHashCode();
      hash ^= achievementProgress_.GetHashCode();
      hash ^= unlockedTitleIds_.GetHashCode();
      if (ActiveTitleId.Length != 0) hash ^= ActiveTitleId.GetHashCode();
      hash ^= shipRefits_.GetHashCode();
      hash ^= ownedAbilityIds_.GetHashCode();
      if (EquippedAbilityId.Length != 0) hash ^= EquippedAbilityId.GetHashCode();
      if (AbilityCooldownRemaining != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(AbilityCooldownRemaining);
      if (AbilityEffectRemaining != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(AbilityEffectRemaining);
      hash ^= refineJobs_.GetHashCode();
      if (NearestStationId.Length != 0) hash ^= NearestStationId.GetHashCode();
      hash ^= talents_.GetHashCode();
      if (TalentPointsFree != 0) hash ^= TalentPointsFree.GetHashCode();
      if (TalentPointsTotal != 0) hash ^= TalentPointsTotal.GetHashCode();
      if (DamageMultiplier != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(DamageMultiplier);
      if (EnergyRegenPerSecond != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(EnergyRegenPerSecond);
      if (CollectRadius != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(CollectRadius);
      if (RepairPerSecond != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(RepairPerSecond);
      if (TalentRespecCost != 0L) hash ^= TalentRespecCost.GetHashCode();
      if (SellBonusActive != false) hash ^= SellBonusActive.GetHashCode();
      if (SellEstimate != 0L) hash ^= SellEstimate.GetHashCode();
      // DRONE_MODE_UNSPECIFIED is the field's initial value and the value treated as "not set". It is
      // left out of the hash, the wire and merges exactly as 0 is for the number fields.
      if (DroneMode != global::Priviria.V1.DroneMode.Unspecified) hash ^= DroneMode.GetHashCode();
      if (DroneTargetEntityId != 0UL) hash ^= DroneTargetEntityId.GetHashCode();
      if (EnergyRegenDelayRemaining != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(EnergyRegenDelayRemaining);
      if (BoostActive != false) hash ^= BoostActive.GetHashCode();
      if (PremiumExchangeEnabled != false) hash ^= PremiumExchangeEnabled.GetHashCode();
      if (PremiumExchangedToday != 0L) hash ^= PremiumExchangedToday.GetHashCode();
      if (PremiumLocked != false) hash ^= PremiumLocked.GetHashCode();
      hash ^= serviceQuotes_.GetHashCode();
      if (MapMarkerLimit != 0) hash ^= MapMarkerLimit.GetHashCode();
      if (RefineJobLimit != 0) hash ^= RefineJobLimit.GetHashCode();
      if (LogoutRemainingMs != 0L) hash ^= LogoutRemainingMs.GetHashCode();
      if (onboarding_ != null) hash ^= Onboarding.GetHashCode();
      if (AbilityCooldownReduction != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(AbilityCooldownReduction);
      if (AbilityEnergyCostReduction != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(AbilityEnergyCostReduction);
      if (TalentSellBonus != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(TalentSellBonus);
      if (PremiumPurchasesBlocked != false) hash ^= PremiumPurchasesBlocked.GetHashCode();
      if (PremiumDebt != 0L) hash ^= PremiumDebt.GetHashCode();
      if (Prestige != 0L) hash ^= Prestige.GetHashCode();
      hash ^= activeContracts_.GetHashCode();
      hash ^= droneTypeOrders_.GetHashCode();
      if (DroneFormationId.Length != 0) hash ^= DroneFormationId.GetHashCode();
      if (DroneFormationActiveId.Length != 0) hash ^= DroneFormationActiveId.GetHashCode();
      if (droneBay_ != null) hash ^= DroneBay.GetHashCode();
      if (NameChoicePending != false) hash ^= NameChoicePending.GetHashCode();
      // Unknown fields join the hash only when some were read, in line with their part in Equals.
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    /// <summary>
    /// Returns the diagnostic JSON text from JsonFormatter. The class's DebuggerDisplay attribute
    /// shows this text in the debugger.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    /// <summary>
    /// Hands the stream to WriteRawMessage, which ends in InternalWriteTo below.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    /// <summary>
    /// Writes fields in ascending field-number order, not declaration order, so Cargo (22) follows
    /// InProtectionZone (21) and AmmoSlots2 (18) follows InDangerZone (17). Scalars at their
    /// default and null messages are skipped, and an empty list writes nothing.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (Money != 0L) {
        // Tag 8 is field 1 << 3 | 0 (varint). WriteRawTag emits the precomputed tag bytes, and
        // WriteInt64 then writes the value.
        output.WriteRawTag(8);
        output.WriteInt64(Money);
      }
      if (CargoCapacity != 0L) {
        output.WriteRawTag(24);
        output.WriteInt64(CargoCapacity);
      }
      if (ActiveShipId.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(ActiveShipId);
      }
      // The codec puts tag 42 ahead of every string, one tag per entry.
      ownedShipIds_.WriteTo(ref output, _repeated_ownedShipIds_codec);
      ownedModules_.WriteTo(ref output, _repeated_ownedModules_codec);
      fittedModules_.WriteTo(ref output, _repeated_fittedModules_codec);
      if (AtStation != false) {
        output.WriteRawTag(64);
        output.WriteBool(AtStation);
      }
      ammo_.WriteTo(ref output, _repeated_ammo_codec);
      ammoSlots1_.WriteTo(ref output, _repeated_ammoSlots1_codec);
      if (ActiveAmmoSlot != 0) {
        output.WriteRawTag(88);
        output.WriteInt32(ActiveAmmoSlot);
      }
      if (Experience != 0L) {
        output.WriteRawTag(96);
        output.WriteInt64(Experience);
      }
      if (Level != 0) {
        output.WriteRawTag(104);
        output.WriteInt32(Level);
      }
      if (LevelExperience != 0L) {
        output.WriteRawTag(112);
        output.WriteInt64(LevelExperience);
      }
      if (NextExperience != 0L) {
        output.WriteRawTag(120);
        output.WriteInt64(NextExperience);
      }
      if (LevelMax != false) {
        // Two-byte tag for field 16: 128 is 16 << 3, encoded as varint bytes 128 and 1.
        output.WriteRawTag(128, 1);
        output.WriteBool(LevelMax);
      }
      if (InDangerZone != false) {
        output.WriteRawTag(136, 1);
        output.WriteBool(InDangerZone);
      }
      // Field 18 is placed here, between 17 and 19, to keep the ascending order.
      ammoSlots2_.WriteTo(ref output, _repeated_ammoSlots2_codec);
      if (ActiveAmmoSlot2 != 0) {
        output.WriteRawTag(152, 1);
        output.WriteInt32(ActiveAmmoSlot2);
      }
      if (Rank != 0) {
        output.WriteRawTag(160, 1);
        output.WriteInt32(Rank);
      }
      if (InProtectionZone != false) {
        output.WriteRawTag(168, 1);
        output.WriteBool(InProtectionZone);
      }
      // Cargo is written here by its number, 22, even though it is declared first.
      cargo_.WriteTo(ref output, _repeated_cargo_codec);
      if (PremiumCurrency != 0L) {
        output.WriteRawTag(184, 1);
        output.WriteInt64(PremiumCurrency);
      }
      if (RepairActive != false) {
        output.WriteRawTag(192, 1);
        output.WriteBool(RepairActive);
      }
      if (Energy != 0D) {
        // The bytes 201, 1 are the varint for 201 = 25 << 3 | 1. Wire type 1 means a fixed 8-byte
        // value follows.
        output.WriteRawTag(201, 1);
        output.WriteDouble(Energy);
      }
      if (MaxEnergy != 0D) {
        output.WriteRawTag(209, 1);
        output.WriteDouble(MaxEnergy);
      }
      if (CombatDisplayOverride != 0) {
        output.WriteRawTag(216, 1);
        output.WriteInt32(CombatDisplayOverride);
      }
      ownedDrones_.WriteTo(ref output, _repeated_ownedDrones_codec);
      fittedDrones_.WriteTo(ref output, _repeated_fittedDrones_codec);
      ownedDesignIds_.WriteTo(ref output, _repeated_ownedDesignIds_codec);
      selectedDesigns_.WriteTo(ref output, _repeated_selectedDesigns_codec);
      activeQuests_.WriteTo(ref output, _repeated_activeQuests_codec);
      // A set message is written even when all its own fields are default: tag 266 as bytes 138,
      // 2, followed by a zero length.
      if (waypointOverride_ != null) {
        output.WriteRawTag(138, 2);
        output.WriteMessage(WaypointOverride);
      }
      achievementProgress_.WriteTo(ref output, _repeated_achievementProgress_codec);
      unlockedTitleIds_.WriteTo(ref output, _repeated_unlockedTitleIds_codec);
      if (ActiveTitleId.Length != 0) {
        output.WriteRawTag(162, 2);
        output.WriteString(ActiveTitleId);
      }
      shipRefits_.WriteTo(ref output, _repeated_shipRefits_codec);
      ownedAbilityIds_.WriteTo(ref output, _repeated_ownedAbilityIds_codec);
      if (EquippedAbilityId.Length != 0) {
        output.WriteRawTag(186, 2);
        output.WriteString(EquippedAbilityId);
      }
      if (AbilityCooldownRemaining != 0D) {
        output.WriteRawTag(193, 2);
        output.WriteDouble(AbilityCooldownRemaining);
      }
      if (AbilityEffectRemaining != 0D) {
        output.WriteRawTag(201, 2);
        output.WriteDouble(AbilityEffectRemaining);
      }
      refineJobs_.WriteTo(ref output, _repeated_refineJobs_codec);
      if (NearestStationId.Length != 0) {
        output.WriteRawTag(218, 2);
        output.WriteString(NearestStationId);
      }
      talents_.WriteTo(ref output, _repeated_talents_codec);
      if (TalentPointsFree != 0) {
        output.WriteRawTag(232, 2);
        output.WriteInt32(TalentPointsFree);
      }
      if (TalentPointsTotal != 0) {
        output.WriteRawTag(240, 2);
        output.WriteInt32(TalentPointsTotal);
      }
      if (DamageMultiplier != 0D) {
        output.WriteRawTag(249, 2);
        output.WriteDouble(DamageMultiplier);
      }
      if (EnergyRegenPerSecond != 0D) {
        output.WriteRawTag(129, 3);
        output.WriteDouble(EnergyRegenPerSecond);
      }
      if (CollectRadius != 0D) {
        output.WriteRawTag(137, 3);
        output.WriteDouble(CollectRadius);
      }
      if (RepairPerSecond != 0D) {
        output.WriteRawTag(145, 3);
        output.WriteDouble(RepairPerSecond);
      }
      if (TalentRespecCost != 0L) {
        output.WriteRawTag(152, 3);
        output.WriteInt64(TalentRespecCost);
      }
      if (SellBonusActive != false) {
        output.WriteRawTag(160, 3);
        output.WriteBool(SellBonusActive);
      }
      if (SellEstimate != 0L) {
        output.WriteRawTag(168, 3);
        output.WriteInt64(SellEstimate);
      }
      if (DroneMode != global::Priviria.V1.DroneMode.Unspecified) {
        output.WriteRawTag(176, 3);
        // The enum is written as its int value through WriteEnum, the same varint encoding an
        // int32 uses.
        output.WriteEnum((int) DroneMode);
      }
      if (DroneTargetEntityId != 0UL) {
        output.WriteRawTag(184, 3);
        output.WriteUInt64(DroneTargetEntityId);
      }
      if (EnergyRegenDelayRemaining != 0D) {
        output.WriteRawTag(193, 3);
        output.WriteDouble(EnergyRegenDelayRemaining);
      }
      if (BoostActive != false) {
        output.WriteRawTag(200, 3);
        output.WriteBool(BoostActive);
      }
      if (PremiumExchangeEnabled != false) {
        output.WriteRawTag(208, 3);
        output.WriteBool(PremiumExchangeEnabled);
      }
      if (PremiumExchangedToday != 0L) {
        output.WriteRawTag(216, 3);
        output.WriteInt64(PremiumExchangedToday);
      }
      if (PremiumLocked != false) {
        output.WriteRawTag(224, 3);
        output.WriteBool(PremiumLocked);
      }
      serviceQuotes_.WriteTo(ref output, _repeated_serviceQuotes_codec);
      if (MapMarkerLimit != 0) {
        output.WriteRawTag(240, 3);
        output.WriteInt32(MapMarkerLimit);
      }
      if (RefineJobLimit != 0) {
        output.WriteRawTag(248, 3);
        output.WriteInt32(RefineJobLimit);
      }
      if (LogoutRemainingMs != 0L) {
        // 512 = 64 << 3 is encoded as bytes 128, 4.
        output.WriteRawTag(128, 4);
        output.WriteInt64(LogoutRemainingMs);
      }
      if (onboarding_ != null) {
        output.WriteRawTag(138, 4);
        output.WriteMessage(Onboarding);
      }
      if (AbilityCooldownReduction != 0D) {
        output.WriteRawTag(145, 4);
        output.WriteDouble(AbilityCooldownReduction);
      }
      if (AbilityEnergyCostReduction != 0D) {
        output.WriteRawTag(153, 4);
        output.WriteDouble(AbilityEnergyCostReduction);
      }
      if (TalentSellBonus != 0D) {
        output.WriteRawTag(161, 4);
        output.WriteDouble(TalentSellBonus);
      }
      if (PremiumPurchasesBlocked != false) {
        output.WriteRawTag(168, 4);
        output.WriteBool(PremiumPurchasesBlocked);
      }
      if (PremiumDebt != 0L) {
        output.WriteRawTag(176, 4);
        output.WriteInt64(PremiumDebt);
      }
      if (Prestige != 0L) {
        output.WriteRawTag(184, 4);
        output.WriteInt64(Prestige);
      }
      activeContracts_.WriteTo(ref output, _repeated_activeContracts_codec);
      droneTypeOrders_.WriteTo(ref output, _repeated_droneTypeOrders_codec);
      if (DroneFormationId.Length != 0) {
        output.WriteRawTag(210, 4);
        output.WriteString(DroneFormationId);
      }
      if (DroneFormationActiveId.Length != 0) {
        output.WriteRawTag(218, 4);
        output.WriteString(DroneFormationActiveId);
      }
      if (droneBay_ != null) {
        output.WriteRawTag(226, 4);
        output.WriteMessage(DroneBay);
      }
      if (NameChoicePending != false) {
        output.WriteRawTag(232, 4);
        output.WriteBool(NameChoicePending);
      }
      // Unknown fields go last, after every known field.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    /// <summary>
    /// Adds up the bytes InternalWriteTo would write, under the same default-skipping conditions.
    /// The result sizes buffers and, when this message is nested, its length prefix. Any field
    /// added to one method must be added to the other with the same condition and tag length.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (Money != 0L) {
        // One tag byte for fields 1 to 15, plus the varint length of the value. For example,
        // ComputeInt64Size(300) is 2, so Money = 300 adds 3.
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(Money);
      }
      // A repeated field's size already includes one tag per element and each element's length
      // prefix.
      size += cargo_.CalculateSize(_repeated_cargo_codec);
      if (CargoCapacity != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(CargoCapacity);
      }
      if (ActiveShipId.Length != 0) {
        // ComputeStringSize counts the length prefix plus the UTF-8 bytes. For the id "abc" that
        // is 1 + 3, so 1 + 4 = 5 in total.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ActiveShipId);
      }
      size += ownedShipIds_.CalculateSize(_repeated_ownedShipIds_codec);
      size += ownedModules_.CalculateSize(_repeated_ownedModules_codec);
      size += fittedModules_.CalculateSize(_repeated_fittedModules_codec);
      if (AtStation != false) {
        // A true bool costs one tag byte plus one value byte, because true is the varint 1.
        size += 1 + 1;
      }
      size += ammo_.CalculateSize(_repeated_ammo_codec);
      size += ammoSlots1_.CalculateSize(_repeated_ammoSlots1_codec);
      if (ActiveAmmoSlot != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(ActiveAmmoSlot);
      }
      size += ammoSlots2_.CalculateSize(_repeated_ammoSlots2_codec);
      if (ActiveAmmoSlot2 != 0) {
        // Field 19 needs a two-byte tag, hence 2 rather than 1.
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(ActiveAmmoSlot2);
      }
      if (Experience != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(Experience);
      }
      if (Level != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Level);
      }
      if (LevelExperience != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(LevelExperience);
      }
      if (NextExperience != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(NextExperience);
      }
      if (LevelMax != false) {
        // Fields 16 and up: two tag bytes plus one value byte.
        size += 2 + 1;
      }
      if (InDangerZone != false) {
        size += 2 + 1;
      }
      if (Rank != 0) {
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(Rank);
      }
      if (InProtectionZone != false) {
        size += 2 + 1;
      }
      if (PremiumCurrency != 0L) {
        size += 2 + pb::CodedOutputStream.ComputeInt64Size(PremiumCurrency);
      }
      if (RepairActive != false) {
        size += 2 + 1;
      }
      if (Energy != 0D) {
        // A fixed 64-bit double costs 2 tag bytes plus 8 value bytes, 10 in all, whatever its
        // value.
        size += 2 + 8;
      }
      if (MaxEnergy != 0D) {
        size += 2 + 8;
      }
      if (CombatDisplayOverride != 0) {
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(CombatDisplayOverride);
      }
      size += ownedDrones_.CalculateSize(_repeated_ownedDrones_codec);
      size += fittedDrones_.CalculateSize(_repeated_fittedDrones_codec);
      size += ownedDesignIds_.CalculateSize(_repeated_ownedDesignIds_codec);
      size += selectedDesigns_.CalculateSize(_repeated_selectedDesigns_codec);
      size += activeQuests_.CalculateSize(_repeated_activeQuests_codec);
      if (waypointOverride_ != null) {
        // ComputeMessageSize includes the nested message's own length prefix, so an empty
        // WaypointOverride still adds 2 + 1 = 3.
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(WaypointOverride);
      }
      size += achievementProgress_.CalculateSize(_repeated_achievementProgress_codec);
      size += unlockedTitleIds_.CalculateSize(_repeated_unlockedTitleIds_codec);
      if (ActiveTitleId.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(ActiveTitleId);
      }
      size += shipRefits_.CalculateSize(_repeated_shipRefits_codec);
      size += ownedAbilityIds_.CalculateSize(_repeated_ownedAbilityIds_codec);
      if (EquippedAbilityId.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(EquippedAbilityId);
      }
      if (AbilityCooldownRemaining != 0D) {
        size += 2 + 8;
      }
      if (AbilityEffectRemaining != 0D) {
        size += 2 + 8;
      }
      size += refineJobs_.CalculateSize(_repeated_refineJobs_codec);
      if (NearestStationId.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(NearestStationId);
      }
      size += talents_.CalculateSize(_repeated_talents_codec);
      if (TalentPointsFree != 0) {
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(TalentPointsFree);
      }
      if (TalentPointsTotal != 0) {
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(TalentPointsTotal);
      }
      if (DamageMultiplier != 0D) {
        size += 2 + 8;
      }
      if (EnergyRegenPerSecond != 0D) {
        size += 2 + 8;
      }
      if (CollectRadius != 0D) {
        size += 2 + 8;
      }
      if (RepairPerSecond != 0D) {
        size += 2 + 8;
      }
      if (TalentRespecCost != 0L) {
        size += 2 + pb::CodedOutputStream.ComputeInt64Size(TalentRespecCost);
      }
      if (SellBonusActive != false) {
        size += 2 + 1;
      }
      if (SellEstimate != 0L) {
        size += 2 + pb::CodedOutputStream.ComputeInt64Size(SellEstimate);
      }
      if (DroneMode != global::Priviria.V1.DroneMode.Unspecified) {
        // The enum is sized as the varint of its int value, so a negative value would take ten
        // bytes.
        size += 2 + pb::CodedOutputStream.ComputeEnumSize((int) DroneMode);
      }
      if (DroneTargetEntityId != 0UL) {
        // An unsigned varint takes 1 to 10 bytes, and values below 128 take 1.
        size += 2 + pb::CodedOutputStream.ComputeUInt64Size(DroneTargetEntityId);
      }
      if (EnergyRegenDelayRemaining != 0D) {
        size += 2 + 8;
      }
      if (BoostActive != false) {
        size += 2 + 1;
      }
      if (PremiumExchangeEnabled != false) {
        size += 2 + 1;
      }
      if (PremiumExchangedToday != 0L) {
        size += 2 + pb::CodedOutputStream.ComputeInt64Size(PremiumExchangedToday);
      }
      if (PremiumLocked != false) {
        size += 2 + 1;
      }
      size += serviceQuotes_.CalculateSize(_repeated_serviceQuotes_codec);
      if (MapMarkerLimit != 0) {
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(MapMarkerLimit);
      }
      if (RefineJobLimit != 0) {
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(RefineJobLimit);
      }
      if (LogoutRemainingMs != 0L) {
        size += 2 + pb::CodedOutputStream.ComputeInt64Size(LogoutRemainingMs);
      }
      if (onboarding_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(Onboarding);
      }
      if (AbilityCooldownReduction != 0D) {
        size += 2 + 8;
      }
      if (AbilityEnergyCostReduction != 0D) {
        size += 2 + 8;
      }
      if (TalentSellBonus != 0D) {
        size += 2 + 8;
      }
      if (PremiumPurchasesBlocked != false) {
        size += 2 + 1;
      }
      if (PremiumDebt != 0L) {
        size += 2 + pb::CodedOutputStream.ComputeInt64Size(PremiumDebt);
      }
      if (Prestige != 0L) {
        size += 2 + pb::CodedOutputStream.ComputeInt64Size(Prestige);
      }
      size += activeContracts_.CalculateSize(_repeated_activeContracts_codec);
      size += droneTypeOrders_.CalculateSize(_repeated_droneTypeOrders_codec);
      if (DroneFormationId.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(DroneFormationId);
      }
      if (DroneFormationActiveId.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(DroneFormationActiveId);
      }
      if (droneBay_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(DroneBay);
      }
      if (NameChoicePending != false) {
        size += 2 + 1;
      }
      // Unknown fields count toward the size only when present, just as in InternalWriteTo.
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// Merges other into this instance. A scalar is copied only when other's value is not its
    /// default; repeated fields are appended; nested messages merge recursively; unknown fields are
    /// combined. A merge therefore never sets a field back to 0, false or "", so assign a field
    /// directly to clear it.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void MergeFrom(PlayerState other) {
      // A null argument is ignored rather than rejected.
      if (other == null) {
        return;
      }
      // Example: with this.Money = 50, merging other.Money = 0 leaves 50, while other.Money = 70
      // replaces it with 70.
      if (other.Money != 0L) {
        Money = other.Money;
      }
      // Appends other's Cargo entries after this one's without removing duplicates, so merging the
      // same message twice doubles the list.
      cargo_.Add(other.cargo_);
      if (other.CargoCapacity != 0L) {
        CargoCapacity = other.CargoCapacity;
      }
      if (other.ActiveShipId.Length != 0) {
        ActiveShipId = other.ActiveShipId;
      }
      ownedShipIds_.Add(other.ownedShipIds_);
      ownedModules_.Add(other.ownedModules_);
      fittedModules_.Add(other.fittedModules_);
      if (other.AtStation != false) {
        AtStation = other.AtStation;
      }
      ammo_.Add(other.ammo_);
      ammoSlots1_.Add(other.ammoSlots1_);
      if (other.ActiveAmmoSlot != 0) {
        ActiveAmmoSlot = other.ActiveAmmoSlot;
      }
      ammoSlots2_.Add(other.ammoSlots2_);
      if (other.ActiveAmmoSlot2 != 0) {
        ActiveAmmoSlot2 = other.ActiveAmmoSlot2;
      }
      if (other.Experience != 0L) {
        Experience = other.Experience;
      }
      if (other.Level != 0) {
        Level = other.Level;
      }
      if (other.LevelExperience != 0L) {
        LevelExperience = other.LevelExperience;
      }
      if (other.NextExperience != 0L) {
        NextExperience = other.NextExperience;
      }
      if (other.LevelMax != false) {
        LevelMax = other.LevelMax;
      }
      if (other.InDangerZone != false) {
        InDangerZone = other.InDangerZone;
      }
      if (other.Rank != 0) {
        Rank = other.Rank;
      }
      if (other.InProtectionZone != false) {
        InProtectionZone = other.InProtectionZone;
      }
      if (other.PremiumCurrency != 0L) {
        PremiumCurrency = other.PremiumCurrency;
      }
      if (other.RepairActive != false) {
        RepairActive = other.RepairActive;
      }
      if (other.Energy != 0D) {
        Energy = other.Energy;
      }
      if (other.MaxEnergy != 0D) {
        MaxEnergy = other.MaxEnergy;
      }
      if (other.CombatDisplayOverride != 0) {
        CombatDisplayOverride = other.CombatDisplayOverride;
      }
      ownedDrones_.Add(other.ownedDrones_);
      fittedDrones_.Add(other.fittedDrones_);
      ownedDesignIds_.Add(other.ownedDesignIds_);
      selectedDesigns_.Add(other.selectedDesigns_);
      activeQuests_.Add(other.activeQuests_);
      // When other has a WaypointOverride and this instance has none, an empty one is created
      // first so MergeFrom has a target. An existing one is merged into, not replaced.
      if (other.waypointOverride_ != null) {
        if (waypointOverride_ == null) {
          WaypointOverride = new global::Priviria.V1.WaypointOverride();
        }
        WaypointOverride.MergeFrom(other.WaypointOverride);
      }
      achievementProgress_.Add(other.achievementProgress_);
      unlockedTitleIds_.Add(other.unlockedTitleIds_);
      if (other.ActiveTitleId.Length != 0) {
        ActiveTitleId = other.ActiveTitleId;
      }
      shipRefits_.Add(other.shipRefits_);
      ownedAbilityIds_.Add(other.ownedAbilityIds_);
      if (other.EquippedAbilityId.Length != 0) {
        EquippedAbilityId = other.EquippedAbilityId;
      }
      if (other.AbilityCooldownRemaining != 0D) {
        AbilityCooldownRemaining = other.AbilityCooldownRemaining;
      }
      if (other.AbilityEffectRemaining != 0D) {
        AbilityEffectRemaining = other.AbilityEffectRemaining;
      }
      refineJobs_.Add(other.refineJobs_);
      if (other.NearestStationId.Length != 0) {
        NearestStationId = other.NearestStationId;
      }
      talents_.Add(other.talents_);
      if (other.TalentPointsFree != 0) {
        TalentPointsFree = other.TalentPointsFree;
      }
      if (other.TalentPointsTotal != 0) {
        TalentPointsTotal = other.TalentPointsTotal;
      }
      if (other.DamageMultiplier != 0D) {
        DamageMultiplier = other.DamageMultiplier;
      }
      if (other.EnergyRegenPerSecond != 0D) {
        EnergyRegenPerSecond = other.EnergyRegenPerSecond;
      }
      if (other.CollectRadius != 0D) {
        CollectRadius = other.CollectRadius;
      }
      if (other.RepairPerSecond != 0D) {
        RepairPerSecond = other.RepairPerSecond;
      }
      if (other.TalentRespecCost != 0L) {
        TalentRespecCost = other.TalentRespecCost;
      }
      if (other.SellBonusActive != false) {
        SellBonusActive = other.SellBonusActive;
      }
      if (other.SellEstimate != 0L) {
        SellEstimate = other.SellEstimate;
      }
      // DroneMode is copied only when other's value is not Unspecified, the same rule the number
      // fields follow.
      if (other.DroneMode != global::Priviria.V1.DroneMode.Unspecified) {
        DroneMode = other.DroneMode;
      }
      if (other.DroneTargetEntityId != 0UL) {
        DroneTargetEntityId = other.DroneTargetEntityId;
      }
      if (other.EnergyRegenDelayRemaining != 0D) {
        EnergyRegenDelayRemaining = other.EnergyRegenDelayRemaining;
      }
      if (other.BoostActive != false) {
        BoostActive = other.BoostActive;
      }
      if (other.PremiumExchangeEnabled != false) {
        PremiumExchangeEnabled = other.PremiumExchangeEnabled;
      }
      if (other.PremiumExchangedToday != 0L) {
        PremiumExchangedToday = other.PremiumExchangedToday;
      }
      if (other.PremiumLocked != false) {
        PremiumLocked = other.PremiumLocked;
      }
      serviceQuotes_.Add(other.serviceQuotes_);
      if (other.MapMarkerLimit != 0) {
        MapMarkerLimit = other.MapMarkerLimit;
      }
      if (other.RefineJobLimit != 0) {
        RefineJobLimit = other.RefineJobLimit;
      }
      if (other.LogoutRemainingMs != 0L) {
        LogoutRemainingMs = other.LogoutRemainingMs;
      }
      if (other.onboarding_ != null) {
        // Same create-then-merge handling as WaypointOverride.
        if (onboarding_ == null) {
          Onboarding = new global::Priviria.V1.OnboardingState();
        }
        Onboarding.MergeFrom(other.Onboarding);
      }
      if (other.AbilityCooldownReduction != 0D) {
        AbilityCooldownReduction = other.AbilityCooldownReduction;
      }
      if (other.AbilityEnergyCostReduction != 0D) {
        AbilityEnergyCostReduction = other.AbilityEnergyCostReduction;
      }
      if (other.TalentSellBonus != 0D) {
        TalentSellBonus = other.TalentSellBonus;
      }
      if (other.PremiumPurchasesBlocked != false) {
        PremiumPurchasesBlocked = other.PremiumPurchasesBlocked;
      }
      if (other.PremiumDebt != 0L) {
        PremiumDebt = other.PremiumDebt;
      }
      if (other.Prestige != 0L) {
        Prestige = other.Prestige;
      }
      activeContracts_.Add(other.activeContracts_);
      droneTypeOrders_.Add(other.droneTypeOrders_);
      if (other.DroneFormationId.Length != 0) {
        DroneFormationId = other.DroneFormationId;
      }
      if (other.DroneFormationActiveId.Length != 0) {
        DroneFormationActiveId = other.DroneFormationActiveId;
      }
      if (other.droneBay_ != null) {
        // Same create-then-merge handling as WaypointOverride.
        if (droneBay_ == null) {
          DroneBay = new global::Priviria.V1.DroneBayState();
        }
        DroneBay.MergeFrom(other.DroneBay);
      }
      if (other.NameChoicePending != false) {
        NameChoicePending = other.NameChoicePending;
      }
      // UnknownFieldSet.MergeFrom returns the combined set, and the result is stored back in
      // _unknownFields.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Passes the stream to ReadRawMessage, which drives InternalMergeFrom below. Fields already
    /// set stay unless the input overwrites them, and lists are appended to.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    /// <summary>
    /// Reads tag after tag until ReadTag returns 0 at the end of the input. A scalar read simply
    /// assigns, so a repeated scalar's last value wins, and unlike MergeFrom(PlayerState) an
    /// explicit zero in the input does overwrite. Repeated fields gain one entry per occurrence,
    /// and nested messages merge into the existing instance.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // A tag whose low three bits are 4 is an end-group marker. It appears when this message is
      // read as a group, and it ends this message.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      // Tags are matched whole, field number and wire type together, so a known field number
      // arriving with another wire type falls through to default.
      switch(tag) {
          default:
            // Unmatched tags are read into _unknownFields instead of being dropped, and the set is
            // created on first use. InternalWriteTo writes them back out.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          // Tag 8 is field 1 with wire type 0.
          case 8: {
            Money = input.ReadInt64();
            break;
          }
          // Tag 24 is field 3. No case exists for field 2, so any field-2 data ends up among the
          // unknown fields.
          case 24: {
            CargoCapacity = input.ReadInt64();
            break;
          }
          case 34: {
            ActiveShipId = input.ReadString();
            break;
          }
          case 42: {
            // Each occurrence of tag 42 adds one ship id, because AddEntriesFrom reads one string
            // per tag.
            ownedShipIds_.AddEntriesFrom(ref input, _repeated_ownedShipIds_codec);
            break;
          }
          case 50: {
            ownedModules_.AddEntriesFrom(ref input, _repeated_ownedModules_codec);
            break;
          }
          case 58: {
            fittedModules_.AddEntriesFrom(ref input, _repeated_fittedModules_codec);
            break;
          }
          case 64: {
            AtStation = input.ReadBool();
            break;
          }
          case 74: {
            ammo_.AddEntriesFrom(ref input, _repeated_ammo_codec);
            break;
          }
          case 82: {
            ammoSlots1_.AddEntriesFrom(ref input, _repeated_ammoSlots1_codec);
            break;
          }
          case 88: {
            ActiveAmmoSlot = input.ReadInt32();
            break;
          }
          case 96: {
            Experience = input.ReadInt64();
            break;
          }
          case 104: {
            Level = input.ReadInt32();
            break;
          }
          case 112: {
            LevelExperience = input.ReadInt64();
            break;
          }
          case 120: {
            NextExperience = input.ReadInt64();
            break;
          }
          // 128 is the decoded value of the two-byte tag 128, 1 for field 16.
          case 128: {
            LevelMax = input.ReadBool();
            break;
          }
          case 136: {
            InDangerZone = input.ReadBool();
            break;
          }
          case 146: {
            ammoSlots2_.AddEntriesFrom(ref input, _repeated_ammoSlots2_codec);
            break;
          }
          case 152: {
            ActiveAmmoSlot2 = input.ReadInt32();
            break;
          }
          case 160: {
            Rank = input.ReadInt32();
            break;
          }
          case 168: {
            InProtectionZone = input.ReadBool();
            break;
          }
          // Cargo entries are taken under tag 178 wherever they appear in the input.
          case 178: {
            cargo_.AddEntriesFrom(ref input, _repeated_cargo_codec);
            break;
          }
          case 184: {
            PremiumCurrency = input.ReadInt64();
            break;
          }
          case 192: {
            RepairActive = input.ReadBool();
            break;
          }
          // Tag 201 is 25 << 3 | 1, and ReadDouble reads the following 8 bytes as a little-endian
          // double.
          case 201: {
            Energy = input.ReadDouble();
            break;
          }
          case 209: {
            MaxEnergy = input.ReadDouble();
            break;
          }
          case 216: {
            CombatDisplayOverride = input.ReadInt32();
            break;
          }
          case 226: {
            ownedDrones_.AddEntriesFrom(ref input, _repeated_ownedDrones_codec);
            break;
          }
          case 234: {
            fittedDrones_.AddEntriesFrom(ref input, _repeated_fittedDrones_codec);
            break;
          }
          case 242: {
            ownedDesignIds_.AddEntriesFrom(ref input, _repeated_ownedDesignIds_codec);
            break;
          }
          case 250: {
            selectedDesigns_.AddEntriesFrom(ref input, _repeated_selectedDesigns_codec);
            break;
          }
          case 258: {
            activeQuests_.AddEntriesFrom(ref input, _repeated_activeQuests_codec);
            break;
          }
          case 266: {
            // The WaypointOverride is created only the first time it appears. A second occurrence
            // in the same input merges into that instance rather than replacing it.
            if (waypointOverride_ == null) {
              WaypointOverride = new global::Priviria.V1.WaypointOverride();
            }
            input.ReadMessage(WaypointOverride);
            break;
          }
          case 274: {
            achievementProgress_.AddEntriesFrom(ref input, _repeated_achievementProgress_codec);
            break;
          }
          case 282: {
            unlockedTitleIds_.AddEntriesFrom(ref input, _repeated_unlockedTitleIds_codec);
            break;
          }
          case 290: {
            ActiveTitleId = input.ReadString();
            break;
          }
          case 298: {
            shipRefits_.AddEntriesFrom(ref input, _repeated_shipRefits_codec);
            break;
          }
          case 306: {
            ownedAbilityIds_.AddEntriesFrom(ref input, _repeated_ownedAbilityIds_codec);
            break;
          }
          case 314: {
            EquippedAbilityId = input.ReadString();
            break;
          }
          // Tag 321 is 40 << 3 | 1, a fixed 64-bit double.
          case 321: {
            AbilityCooldownRemaining = input.ReadDouble();
            break;
          }
          case 329: {
            AbilityEffectRemaining = input.ReadDouble();
            break;
          }
          case 338: {
            refineJobs_.AddEntriesFrom(ref input, _repeated_refineJobs_codec);
            break;
          }
          case 346: {
            NearestStationId = input.ReadString();
            break;
          }
          case 354: {
            talents_.AddEntriesFrom(ref input, _repeated_talents_codec);
            break;
          }
          case 360: {
            TalentPointsFree = input.ReadInt32();
            break;
          }
          case 368: {
            TalentPointsTotal = input.ReadInt32();
            break;
          }
          case 377: {
            DamageMultiplier = input.ReadDouble();
            break;
          }
          case 385: {
            EnergyRegenPerSecond = input.ReadDouble();
            break;
          }
          case 393: {
            CollectRadius = input.ReadDouble();
            break;
          }
          case 401: {
            RepairPerSecond = input.ReadDouble();
            break;
          }
          case 408: {
            TalentRespecCost = input.ReadInt64();
            break;
          }
          case 416: {
            SellBonusActive = input.ReadBool();
            break;
          }
          case 424: {
            SellEstimate = input.ReadInt64();
            break;
          }
          case 432: {
            // Any integer is accepted and cast, so a value outside DroneMode's declared members is
            // kept as that number and written back unchanged.
            DroneMode = (global::Priviria.V1.DroneMode) input.ReadEnum();
            break;
          }
          case 440: {
            DroneTargetEntityId = input.ReadUInt64();
            break;
          }
          case 449: {
            EnergyRegenDelayRemaining = input.ReadDouble();
            break;
          }
          case 456: {
            BoostActive = input.ReadBool();
            break;
          }
          case 464: {
            PremiumExchangeEnabled = input.ReadBool();
            break;
          }
          case 472: {
            PremiumExchangedToday = input.ReadInt64();
            break;
          }
          case 480: {
            PremiumLocked = input.ReadBool();
            break;
          }
          case 490: {
            serviceQuotes_.AddEntriesFrom(ref input, _repeated_serviceQuotes_codec);
            break;
          }
          case 496: {
            MapMarkerLimit = input.ReadInt32();
            break;
          }
          case 504: {
            RefineJobLimit = input.ReadInt32();
            break;
          }
          // Tag 512 is 64 << 3 | 0.
          case 512: {
            LogoutRemainingMs = input.ReadInt64();
            break;
          }
          case 522: {
            // Same create-then-merge handling as WaypointOverride.
            if (onboarding_ == null) {
              Onboarding = new global::Priviria.V1.OnboardingState();
            }
            input.ReadMessage(Onboarding);
            break;
          }
          case 529: {
            AbilityCooldownReduction = input.ReadDouble();
            break;
          }
          case 537: {
            AbilityEnergyCostReduction = input.ReadDouble();
            break;
          }
          case 545: {
            TalentSellBonus = input.ReadDouble();
            break;
          }
          case 552: {
            PremiumPurchasesBlocked = input.ReadBool();
            break;
          }
          case 560: {
            PremiumDebt = input.ReadInt64();
            break;
          }
          case 568: {
            Prestige = input.ReadInt64();
            break;
          }
          case 578: {
            activeContracts_.AddEntriesFrom(ref input, _repeated_activeContracts_codec);
            break;
          }
          case 586: {
            droneTypeOrders_.AddEntriesFrom(ref input, _repeated_droneTypeOrders_codec);
            break;
          }
          case 594: {
            DroneFormationId = input.ReadString();
            break;
          }
          case 602: {
            DroneFormationActiveId = input.ReadString();
            break;
          }
          case 610: {
            // Same create-then-merge handling as WaypointOverride.
            if (droneBay_ == null) {
              DroneBay = new global::Priviria.V1.DroneBayState();
            }
            input.ReadMessage(DroneBay);
            break;
          }
          // Tag 616 is 77 << 3 | 0, the highest known tag.
          case 616: {
            NameChoicePending = input.ReadBool();
            break;
          }
        }
      }
    }

  }

}
