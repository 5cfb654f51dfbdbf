#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Priviria.V1 {

  #region Enums
  /// <summary>
  /// The binary format serializes each member's number, not its name. A member may be renamed, but
  /// its number must never change or be reused, or stored and in-flight messages would decode as a
  /// different action. The numbers run without gaps from 0 to 40, so a new kind takes 41.
  /// </summary>
  public enum ShopActionKind {
    /// <summary>
    /// Zero is the protobuf default, so a message whose kind was never set reads back as
    /// Unspecified, not as Sell. Handlers need to treat it as no action.
    /// </summary>
    [pbr::OriginalName("SHOP_ACTION_KIND_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("SHOP_ACTION_KIND_SELL")] Sell = 1,
    [pbr::OriginalName("SHOP_ACTION_KIND_BUY_SHIP")] BuyShip = 2,
    [pbr::OriginalName("SHOP_ACTION_KIND_SWITCH_SHIP")] SwitchShip = 3,
    [pbr::OriginalName("SHOP_ACTION_KIND_BUY_MODULE")] BuyModule = 4,
    [pbr::OriginalName("SHOP_ACTION_KIND_FIT_MODULE")] FitModule = 5,
    [pbr::OriginalName("SHOP_ACTION_KIND_UNFIT_MODULE")] UnfitModule = 6,
    [pbr::OriginalName("SHOP_ACTION_KIND_BUY_AMMO")] BuyAmmo = 7,
    [pbr::OriginalName("SHOP_ACTION_KIND_SET_AMMO_SLOTS")] SetAmmoSlots = 8,
    [pbr::OriginalName("SHOP_ACTION_KIND_REPAIR_HULL")] RepairHull = 9,
    [pbr::OriginalName("SHOP_ACTION_KIND_REPAIR_SHIELD")] RepairShield = 10,
    [pbr::OriginalName("SHOP_ACTION_KIND_REPAIR_ENERGY")] RepairEnergy = 11,
    [pbr::OriginalName("SHOP_ACTION_KIND_RESUPPLY_AMMO")] ResupplyAmmo = 12,
    [pbr::OriginalName("SHOP_ACTION_KIND_BUY_DRONE")] BuyDrone = 13,
    [pbr::OriginalName("SHOP_ACTION_KIND_FIT_DRONE")] FitDrone = 14,
    [pbr::OriginalName("SHOP_ACTION_KIND_UNFIT_DRONE")] UnfitDrone = 15,
    [pbr::OriginalName("SHOP_ACTION_KIND_BUY_DESIGN")] BuyDesign = 16,
    [pbr::OriginalName("SHOP_ACTION_KIND_SELECT_DESIGN")] SelectDesign = 17,
    [pbr::OriginalName("SHOP_ACTION_KIND_RENAME_SHIP")] RenameShip = 18,
    [pbr::OriginalName("SHOP_ACTION_KIND_EXPAND_MODULE_SLOT")] ExpandModuleSlot = 19,
    [pbr::OriginalName("SHOP_ACTION_KIND_REPAIR_OVERHAUL")] RepairOverhaul = 20,
    /// <summary>
    /// Sell (1) and SellShip (21) are separate kinds, so a switch that handles selling must list
    /// both if both are supported.
    /// </summary>
    [pbr::OriginalName("SHOP_ACTION_KIND_SELL_SHIP")] SellShip = 21,
    [pbr::OriginalName("SHOP_ACTION_KIND_BUY_ABILITY")] BuyAbility = 22,
    [pbr::OriginalName("SHOP_ACTION_KIND_EQUIP_ABILITY")] EquipAbility = 23,
    [pbr::OriginalName("SHOP_ACTION_KIND_UNEQUIP_ABILITY")] UnequipAbility = 24,
    /// <summary>
    /// Refine, StartRefine, CollectRefine and FinishRefine are four distinct numbers: 25, 26, 27
    /// and 38. FinishRefine sits apart from the other three, so a range check such as 25 to 27
    /// would miss it.
    /// </summary>
    [pbr::OriginalName("SHOP_ACTION_KIND_REFINE")] Refine = 25,
    [pbr::OriginalName("SHOP_ACTION_KIND_START_REFINE")] StartRefine = 26,
    [pbr::OriginalName("SHOP_ACTION_KIND_COLLECT_REFINE")] CollectRefine = 27,
    [pbr::OriginalName("SHOP_ACTION_KIND_SPEND_TALENT")] SpendTalent = 28,
    [pbr::OriginalName("SHOP_ACTION_KIND_RESPEC_TALENTS")] RespecTalents = 29,
    [pbr::OriginalName("SHOP_ACTION_KIND_PLACE_STRUCTURE")] PlaceStructure = 30,
    [pbr::OriginalName("SHOP_ACTION_KIND_PAY_STRUCTURE_UPKEEP")] PayStructureUpkeep = 31,
    [pbr::OriginalName("SHOP_ACTION_KIND_COLLECT_STRUCTURE_STORE")] CollectStructureStore = 32,
    [pbr::OriginalName("SHOP_ACTION_KIND_LOAD_STRUCTURE_AMMO")] LoadStructureAmmo = 33,
    [pbr::OriginalName("SHOP_ACTION_KIND_EXCHANGE_PREMIUM")] ExchangePremium = 34,
    [pbr::OriginalName("SHOP_ACTION_KIND_RENAME_PILOT")] RenamePilot = 35,
    [pbr::OriginalName("SHOP_ACTION_KIND_BUY_MAP_MARKER_PACK")] BuyMapMarkerPack = 36,
    [pbr::OriginalName("SHOP_ACTION_KIND_BUY_REFINE_SLOT")] BuyRefineSlot = 37,
    [pbr::OriginalName("SHOP_ACTION_KIND_FINISH_REFINE")] FinishRefine = 38,
    [pbr::OriginalName("SHOP_ACTION_KIND_UNLOCK_SEASON_PASS")] UnlockSeasonPass = 39,
    [pbr::OriginalName("SHOP_ACTION_KIND_CLAIM_SEASON_PASS_REWARD")] ClaimSeasonPassReward = 40,
  }

  /// <summary>
  /// Only 0 to 5 are named, but any int casts to a C# enum, so a field of this type can hold an
  /// undefined number such as 9. A switch over it needs a default branch.
  /// </summary>
  public enum TradeActionKind {
    [pbr::OriginalName("TRADE_ACTION_KIND_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("TRADE_ACTION_KIND_PROPOSE")] Propose = 1,
    [pbr::OriginalName("TRADE_ACTION_KIND_ACCEPT")] Accept = 2,
    [pbr::OriginalName("TRADE_ACTION_KIND_UPDATE_OFFER")] UpdateOffer = 3,
    [pbr::OriginalName("TRADE_ACTION_KIND_CONFIRM")] Confirm = 4,
    [pbr::OriginalName("TRADE_ACTION_KIND_CANCEL")] Cancel = 5,
  }

  /// <summary>
  /// Besides Unspecified, only Pending and Open are named. An unset status field reads as 0, so it
  /// cannot be told apart from a status sent as Unspecified.
  /// </summary>
  public enum TradeStatus {
    [pbr::OriginalName("TRADE_STATUS_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("TRADE_STATUS_PENDING")] Pending = 1,
    [pbr::OriginalName("TRADE_STATUS_OPEN")] Open = 2,
  }

  /// <summary>
  /// Every OriginalName carries the type's prefix (ONBOARDING_STATUS_...), which is the form JSON
  /// and text output show. The C# member names drop that prefix, and the same holds for every enum
  /// here.
  /// </summary>
  public enum OnboardingStatus {
    [pbr::OriginalName("ONBOARDING_STATUS_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("ONBOARDING_STATUS_ACTIVE")] Active = 1,
    [pbr::OriginalName("ONBOARDING_STATUS_AVAILABLE")] Available = 2,
    [pbr::OriginalName("ONBOARDING_STATUS_WAITING_LEVEL")] WaitingLevel = 3,
  }

  /// <summary>
  /// Numbers 1 to 28 are contiguous. Any quest data that stores a condition by number relies on
  /// them staying fixed; for example, 16 must keep meaning DroneCommandKill.
  /// </summary>
  public enum QuestConditionKind {
    [pbr::OriginalName("QUEST_CONDITION_KIND_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("QUEST_CONDITION_KIND_DESTROY_NPCS")] DestroyNpcs = 1,
    [pbr::OriginalName("QUEST_CONDITION_KIND_DELIVER_RESOURCE")] DeliverResource = 2,
    [pbr::OriginalName("QUEST_CONDITION_KIND_REACH_SECTOR")] ReachSector = 3,
    [pbr::OriginalName("QUEST_CONDITION_KIND_EQUIP_MODULE_TIER")] EquipModuleTier = 4,
    [pbr::OriginalName("QUEST_CONDITION_KIND_REFINE_RECIPE")] RefineRecipe = 5,
    [pbr::OriginalName("QUEST_CONDITION_KIND_DELIVER_TO_STATION")] DeliverToStation = 6,
    [pbr::OriginalName("QUEST_CONDITION_KIND_WORLD_EVENT_PARTICIPATE")] WorldEventParticipate = 7,
    [pbr::OriginalName("QUEST_CONDITION_KIND_SELL_RESOURCE")] SellResource = 8,
    [pbr::OriginalName("QUEST_CONDITION_KIND_DEFEAT_BOSS")] DefeatBoss = 9,
    [pbr::OriginalName("QUEST_CONDITION_KIND_DEFEAT_ELITE")] DefeatElite = 10,
    [pbr::OriginalName("QUEST_CONDITION_KIND_ANOMALY_SUCCESS")] AnomalySuccess = 11,
    [pbr::OriginalName("QUEST_CONDITION_KIND_TALENT_BRANCH_COMPLETE")] TalentBranchComplete = 12,
    [pbr::OriginalName("QUEST_CONDITION_KIND_PLACE_STRUCTURE")] PlaceStructure = 13,
    [pbr::OriginalName("QUEST_CONDITION_KIND_COLLECT_STRUCTURE_STORE")] CollectStructureStore = 14,
    [pbr::OriginalName("QUEST_CONDITION_KIND_TRADE_COMPLETED")] TradeCompleted = 15,
    [pbr::OriginalName("QUEST_CONDITION_KIND_DRONE_COMMAND_KILL")] DroneCommandKill = 16,
    [pbr::OriginalName("QUEST_CONDITION_KIND_ENTER_SECTOR")] EnterSector = 17,
    [pbr::OriginalName("QUEST_CONDITION_KIND_REACH_RANK")] ReachRank = 18,
    [pbr::OriginalName("QUEST_CONDITION_KIND_TIME_PLAYED_MINUTES")] TimePlayedMinutes = 19,
    [pbr::OriginalName("QUEST_CONDITION_KIND_FLY_DISTANCE")] FlyDistance = 20,
    [pbr::OriginalName("QUEST_CONDITION_KIND_COLLECT_RESOURCE")] CollectResource = 21,
    [pbr::OriginalName("QUEST_CONDITION_KIND_ACCEPT_DAILY_GOAL")] AcceptDailyGoal = 22,
    [pbr::OriginalName("QUEST_CONDITION_KIND_PARTICIPATE_BOSS")] ParticipateBoss = 23,
    [pbr::OriginalName("QUEST_CONDITION_KIND_SPEND_TALENT")] SpendTalent = 24,
    [pbr::OriginalName("QUEST_CONDITION_KIND_EQUIP_ABILITY")] EquipAbility = 25,
    [pbr::OriginalName("QUEST_CONDITION_KIND_FIT_DRONE")] FitDrone = 26,
    [pbr::OriginalName("QUEST_CONDITION_KIND_COMPLETE_CONTRACT")] CompleteContract = 27,
    [pbr::OriginalName("QUEST_CONDITION_KIND_CODEX_ENTRIES")] CodexEntries = 28,
  }

  /// <summary>
  /// Each value is one relation, not a bit flag. Group is 2 and Clan is 3, so OR-ing them gives 3,
  /// which reads as Clan alone rather than both.
  /// </summary>
  public enum PlayerRelation {
    [pbr::OriginalName("PLAYER_RELATION_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("PLAYER_RELATION_SELF")] Self = 1,
    [pbr::OriginalName("PLAYER_RELATION_GROUP")] Group = 2,
    [pbr::OriginalName("PLAYER_RELATION_CLAN")] Clan = 3,
    [pbr::OriginalName("PLAYER_RELATION_FRIEND")] Friend = 4,
    [pbr::OriginalName("PLAYER_RELATION_NEUTRAL")] Neutral = 5,
    [pbr::OriginalName("PLAYER_RELATION_HOSTILE")] Hostile = 6,
    [pbr::OriginalName("PLAYER_RELATION_FACTION")] Faction = 7,
  }

  /// <summary>
  /// Free is 1 and Premium is 2, which leaves 0 for an unset track. A reward with no track set is
  /// therefore neither free nor premium.
  /// </summary>
  public enum SeasonPassTrack {
    [pbr::OriginalName("SEASON_PASS_TRACK_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("SEASON_PASS_TRACK_FREE")] Free = 1,
    [pbr::OriginalName("SEASON_PASS_TRACK_PREMIUM")] Premium = 2,
  }

  /// <summary>
  /// Private, Friends and Public are 1, 2 and 3. An unset field reads as Unspecified (0), which
  /// this enum keeps distinct from Private.
  /// </summary>
  public enum ProfilePrivacy {
    [pbr::OriginalName("PROFILE_PRIVACY_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("PROFILE_PRIVACY_PRIVATE")] Private = 1,
    [pbr::OriginalName("PROFILE_PRIVACY_FRIENDS")] Friends = 2,
    [pbr::OriginalName("PROFILE_PRIVACY_PUBLIC")] Public = 3,
  }

  /// <summary>
  /// Codes 1 to 21 form one contiguous run. StaffWarning at 500 is the only member outside it.
  /// </summary>
  public enum SystemMessageCode {
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_BOSS_SPAWNED")] BossSpawned = 1,
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_BOSS_DEFEATED")] BossDefeated = 2,
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_ELITE_SPAWNED")] EliteSpawned = 3,
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_ELITE_DEFEATED")] EliteDefeated = 4,
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_FACTION_CONTROL_CHANGED")] FactionControlChanged = 5,
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_FACTION_CONTROL_DEFENDED")] FactionControlDefended = 6,
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_FACTION_CONTROL_NONE")] FactionControlNone = 7,
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_OPERATOR")] Operator = 8,
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_SEASON_ENDED")] SeasonEnded = 9,
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_AFK_WARNING")] AfkWarning = 10,
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_WORLD_EVENT_STARTED")] WorldEventStarted = 11,
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_WORLD_EVENT_ENDED")] WorldEventEnded = 12,
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_TERRITORY_CONTROL_CHANGED")] TerritoryControlChanged = 13,
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_SEASON_ENDING_SOON")] SeasonEndingSoon = 14,
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_BOSS_PHASE")] BossPhase = 15,
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_BOSS_ENRAGED")] BossEnraged = 16,
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_BOSS_RESPAWN_SOON")] BossRespawnSoon = 17,
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_BOSS_RESET")] BossReset = 18,
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_LIVEOPS_ANNOUNCED")] LiveopsAnnounced = 19,
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_LIVEOPS_STARTED")] LiveopsStarted = 20,
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_LIVEOPS_ENDED")] LiveopsEnded = 21,
    /// <summary>
    /// Numbers 22 to 499 are unassigned, so new codes appended to the run cannot collide with
    /// StaffWarning while they stay below 500. Enum.IsDefined returns false for any value in that
    /// gap, for example 300.
    /// </summary>
    [pbr::OriginalName("SYSTEM_MESSAGE_CODE_STAFF_WARNING")] StaffWarning = 500,
  }

  #endregion

}

#endregion Designer generated code
