/*
 * Two protocol buffer message classes for player identity data, built on the Google.Protobuf
 * runtime. PlayerIdentity holds one player's number, string, enum and flag fields plus a list of
 * badge strings, and IdentityBatch wraps a repeated list of PlayerIdentity. Bytes enter through
 * Parser or MergeFrom, which pass a parse context to InternalMergeFrom. Its tag switch routes each
 * field to a setter or collection and keeps unrecognized fields in _unknownFields. Output goes the
 * other way: WriteTo reaches InternalWriteTo, which emits only non-default fields in field-number
 * order and then the unknown fields, and CalculateSize must predict exactly those bytes.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using scg = global::System.Collections.Generic;
namespace Priviria.V1 {
  /// <summary>
  /// Identity batch containing multiple player identities
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class IdentityBatch : pb::IMessage<IdentityBatch>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser; the factory yields an empty batch that parsing then fills through
    /// InternalMergeFrom.
    /// </summary>
    private static readonly pb::MessageParser<IdentityBatch> _parser = new pb::MessageParser<IdentityBatch>(() => new IdentityBatch());
    /// <summary>
    /// Holds fields read from the wire whose tag this class does not recognize; stays null until
    /// one is seen, so every use either checks for null or goes through UnknownFieldSet helpers
    /// that accept null.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    public static pb::MessageParser<IdentityBatch> Parser { get { return _parser; } }

    public static pb::Reflection.MessageDescriptor Descriptor {
      // Looks up this message by position in the file descriptor's message list, so index 5 has to
      // track the order in which messages are declared in the schema behind SnapshotReflection.
      get { return global::Priviria.V1.SnapshotReflection.Descriptor.MessageTypes[5]; }
    }

    pb::Reflection.MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    public IdentityBatch() {
    }

    public IdentityBatch(IdentityBatch other) : this() {
      // Cloning the repeated field gives the copy its own list, so adding or removing identities
      // in one batch does not change the other.
      identities_ = other.identities_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    public IdentityBatch Clone() {
      return new IdentityBatch(this);
    }

    /// <summary>Field number for the "identities" field.</summary>
    public const int IdentitiesFieldNumber = 1;
    /// <summary>
    /// Codec for field 1 as length-delimited messages: tag 10 is (1 &lt;&lt; 3) | 2, field number 1
    /// with wire type 2, and each element is decoded with PlayerIdentity.Parser.
    /// </summary>
    private static readonly pb::FieldCodec<global::Priviria.V1.PlayerIdentity> _repeated_identities_codec
        = pb::FieldCodec.ForMessage(10, global::Priviria.V1.PlayerIdentity.Parser);
    /// <summary>
    /// Readonly and created at construction, so Identities is never null; callers change its
    /// contents in place rather than replacing the list.
    /// </summary>
    private readonly pbc::RepeatedField<global::Priviria.V1.PlayerIdentity> identities_ = new pbc::RepeatedField<global::Priviria.V1.PlayerIdentity>();
    /// <summary>
    /// List of player identities
    /// </summary>
    public pbc::RepeatedField<global::Priviria.V1.PlayerIdentity> Identities {
      get { return identities_; }
    }

    public override bool Equals(object other) {
      // A null argument or an object of another type becomes null through the as cast and so
      // compares unequal.
      return Equals(other as IdentityBatch);
    }

    public bool Equals(IdentityBatch other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // RepeatedField equality compares count and elements in order, so two batches holding the
      // same identities in a different order are unequal.
      if(!identities_.Equals(other.identities_)) return false;
      // The static object Equals handles the case where one or both unknown-field sets are null.
      return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode() {
      int hash = 1;
      // Equal lists and equal unknown fields give equal hashes, which keeps this consistent with
      // Equals.
      hash ^= identities_.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    public override string ToString() {
      // Produces JSON text for debugging, which is also what the DebuggerDisplay attribute on the
      // class shows.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage routes back into InternalWriteTo below through the IBufferMessage
      // interface.
      output.WriteRawMessage(this);
    }

    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each element is written as tag 10, a length prefix taken from that identity's
      // CalculateSize, then its bytes; an empty list writes nothing at all.
      identities_.WriteTo(ref output, _repeated_identities_codec);
      if (_unknownFields != null) {
        // Unknown fields are emitted after the known ones, so a message that is read and rewritten
        // keeps fields this class does not understand.
        _unknownFields.WriteTo(ref output);
      }
    }

    public int CalculateSize() {
      int size = 0;
      // Must add up to exactly the bytes InternalWriteTo emits, since the length prefix a parent
      // writes for this message comes from this value.
      size += identities_.CalculateSize(_repeated_identities_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// Identities from other are appended after the existing ones rather than replacing them, and a
    /// null argument leaves this batch unchanged.
    /// </summary>
    public void MergeFrom(IdentityBatch other) {
      if (other == null) {
        return;
      }
      identities_.Add(other.identities_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 once the input, or the current length-limited sub-message, is exhausted,
      // which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 in the low three bits marks an end-group tag, and reading of this message
      // stops at it.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Any tag other than 10, including field 1 sent with a different wire type, is stored
            // in the unknown-field set rather than dropped.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Each occurrence of tag 10 appends one identity, so repeated occurrences accumulate,
            // and parsing into a non-empty batch adds to what is already there.
            identities_.AddEntriesFrom(ref input, _repeated_identities_codec);
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// Identity information for a player entity
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class PlayerIdentity : pb::IMessage<PlayerIdentity>
      , pb::IBufferMessage
  {
    private static readonly pb::MessageParser<PlayerIdentity> _parser = new pb::MessageParser<PlayerIdentity>(() => new PlayerIdentity());
    private pb::UnknownFieldSet _unknownFields;

    public static pb::MessageParser<PlayerIdentity> Parser { get { return _parser; } }

    public static pb::Reflection.MessageDescriptor Descriptor {
      // Index 6 picks this message from the same descriptor list and must stay in step with the
      // schema's declaration order.
      get { return global::Priviria.V1.SnapshotReflection.Descriptor.MessageTypes[6]; }
    }

    pb::Reflection.MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    public PlayerIdentity() {
    }

    public PlayerIdentity(PlayerIdentity other) : this() {
      // Strings are immutable, so copying references is enough for the scalar and string fields;
      // only badges_ needs a list of its own.
      entityId_ = other.entityId_;
      name_ = other.name_;
      level_ = other.level_;
      factionId_ = other.factionId_;
      rank_ = other.rank_;
      isGm_ = other.isGm_;
      clanTag_ = other.clanTag_;
      activeTitleId_ = other.activeTitleId_;
      shipDisplayName_ = other.shipDisplayName_;
      clanCrestShape_ = other.clanCrestShape_;
      clanCrestColor_ = other.clanCrestColor_;
      staffBadge_ = other.staffBadge_;
      relation_ = other.relation_;
      clanRole_ = other.clanRole_;
      badges_ = other.badges_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    public PlayerIdentity Clone() {
      return new PlayerIdentity(this);
    }

    /// <summary>Field number for the "entityId" field.</summary>
    public const int EntityIdFieldNumber = 1;
    private ulong entityId_;
    /// <summary>
    /// Player entity ID.
    /// </summary>
    public ulong EntityId {
      get { return entityId_; }
      set {
        entityId_ = value;
      }
    }

    /// <summary>Field number for the "name" field.</summary>
    public const int NameFieldNumber = 2;
    /// <summary>
    /// String fields start as empty rather than null, and every string setter rejects null through
    /// CheckNotNull, which throws ArgumentNullException, so the rest of the class can read Length
    /// without a null check.
    /// </summary>
    private string name_ = "";
    /// <summary>
    /// Display name / nickname
    /// </summary>
    public string Name {
      get { return name_; }
      set {
        name_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "level" field.</summary>
    public const int LevelFieldNumber = 3;
    private int level_;
    /// <summary>
    /// Player level
    /// </summary>
    public int Level {
      get { return level_; }
      set {
        level_ = value;
      }
    }

    /// <summary>Field number for the "faction_id" field.</summary>
    public const int FactionIdFieldNumber = 4;
    private string factionId_ = "";
    /// <summary>
    /// Faction identifier
    /// </summary>
    public string FactionId {
      get { return factionId_; }
      set {
        factionId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "rank" field.</summary>
    public const int RankFieldNumber = 5;
    private int rank_;
    /// <summary>
    /// Player rank
    /// </summary>
    public int Rank {
      get { return rank_; }
      set {
        rank_ = value;
      }
    }

    /// <summary>Field number for the "is_gm" field.</summary>
    public const int IsGmFieldNumber = 6;
    private bool isGm_;
    /// <summary>
    /// Whether this player is a GM/Admin
    /// </summary>
    public bool IsGm {
      get { return isGm_; }
      set {
        isGm_ = value;
      }
    }

    /// <summary>Field number for the "clan_tag" field.</summary>
    public const int ClanTagFieldNumber = 7;
    private string clanTag_ = "";
    /// <summary>
    /// Clan/Outfit tag (empty if none)
    /// </summary>
    public string ClanTag {
      get { return clanTag_; }
      set {
        clanTag_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "active_title_id" field.</summary>
    public const int ActiveTitleIdFieldNumber = 8;
    private string activeTitleId_ = "";
    /// <summary>
    /// Active title identifier (empty if none)
    /// </summary>
    public string ActiveTitleId {
      get { return activeTitleId_; }
      set {
        activeTitleId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "ship_display_name" field.</summary>
    public const int ShipDisplayNameFieldNumber = 9;
    private string shipDisplayName_ = "";
    /// <summary>
    /// Ship display name
    /// </summary>
    public string ShipDisplayName {
      get { return shipDisplayName_; }
      set {
        shipDisplayName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "clan_crest_shape" field.</summary>
    public const int ClanCrestShapeFieldNumber = 10;
    private string clanCrestShape_ = "";
    /// <summary>
    /// Clan crest shape identifier (empty if none)
    /// </summary>
    public string ClanCrestShape {
      get { return clanCrestShape_; }
      set {
        clanCrestShape_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "clan_crest_color" field.</summary>
    public const int ClanCrestColorFieldNumber = 11;
    private string clanCrestColor_ = "";
    /// <summary>
    /// Clan crest colors (empty if none)
    /// </summary>
    public string ClanCrestColor {
      get { return clanCrestColor_; }
      set {
        clanCrestColor_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "staff_badge" field.</summary>
    public const int StaffBadgeFieldNumber = 12;
    private string staffBadge_ = "";
    /// <summary>
    /// Staff badge/role (empty if none)
    /// </summary>
    public string StaffBadge {
      get { return staffBadge_; }
      set {
        staffBadge_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "relation" field.</summary>
    public const int RelationFieldNumber = 13;
    /// <summary>
    /// Unspecified is this field's starting value and, like zero, false and the empty string,
    /// counts as not set and is never written.
    /// </summary>
    private global::Priviria.V1.PlayerRelation relation_ = global::Priviria.V1.PlayerRelation.Unspecified;
    /// <summary>
    /// Player relation
    /// </summary>
    public global::Priviria.V1.PlayerRelation Relation {
      get { return relation_; }
      set {
        relation_ = value;
      }
    }

    /// <summary>Field number for the "clan_role" field.</summary>
    public const int ClanRoleFieldNumber = 14;
    private global::Priviria.V1.ClanRole clanRole_ = global::Priviria.V1.ClanRole.Unspecified;
    /// <summary>
    /// Clan role
    /// </summary>
    public global::Priviria.V1.ClanRole ClanRole {
      get { return clanRole_; }
      set {
        clanRole_ = value;
      }
    }

    /// <summary>Field number for the "badges" field.</summary>
    public const int BadgesFieldNumber = 15;
    /// <summary>
    /// Tag 122 is (15 &lt;&lt; 3) | 2: field 15, length-delimited, one string per occurrence.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_badges_codec
        = pb::FieldCodec.ForString(122);
    private readonly pbc::RepeatedField<string> badges_ = new pbc::RepeatedField<string>();
    /// <summary>
    /// Active player badges
    /// </summary>
    public pbc::RepeatedField<string> Badges {
      get { return badges_; }
    }

    public override bool Equals(object other) {
      return Equals(other as PlayerIdentity);
    }

    public bool Equals(PlayerIdentity other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Strings compare by value with !=, and enums by their numeric value.
      if (EntityId != other.EntityId) return false;
      if (Name != other.Name) return false;
      if (Level != other.Level) return false;
      if (FactionId != other.FactionId) return false;
      if (Rank != other.Rank) return false;
      if (IsGm != other.IsGm) return false;
      if (ClanTag != other.ClanTag) return false;
      if (ActiveTitleId != other.ActiveTitleId) return false;
      if (ShipDisplayName != other.ShipDisplayName) return false;
      if (ClanCrestShape != other.ClanCrestShape) return false;
      if (ClanCrestColor != other.ClanCrestColor) return false;
      if (StaffBadge != other.StaffBadge) return false;
      if (Relation != other.Relation) return false;
      if (ClanRole != other.ClanRole) return false;
      // Badge order matters here, so the same badges in another order make the identities unequal.
      if(!badges_.Equals(other.badges_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode() {
      int hash = 1;
      // Fields at their default value are skipped, matching how they are left out of the encoding;
      // a default field and an absent field cannot be told apart, so equal messages still hash
      // equal.
      if (EntityId != 0UL) hash ^= EntityId.GetHashCode();
      if (Name.Length != 0) hash ^= Name.GetHashCode();
      if (Level != 0) hash ^= Level.GetHashCode();
      if (FactionId.Length != 0) hash ^= FactionId.GetHashCode();
      if (Rank != 0) hash ^= Rank.GetHashCode();
      if (IsGm != false) hash ^= IsGm.GetHashCode();
      if (ClanTag.Length != 0) hash ^= ClanTag.GetHashCode();
      if (ActiveTitleId.Length != 0) hash ^= ActiveTitleId.GetHashCode();
      if (ShipDisplayName.Length != 0) hash ^= ShipDisplayName.GetHashCode();
      if (ClanCrestShape.Length != 0) hash ^= ClanCrestShape.GetHashCode();
      if (ClanCrestColor.Length != 0) hash ^= ClanCrestColor.GetHashCode();
      if (StaffBadge.Length != 0) hash ^= StaffBadge.GetHashCode();
      if (Relation != global::Priviria.V1.PlayerRelation.Unspecified) hash ^= Relation.GetHashCode();
      if (ClanRole != global::Priviria.V1.ClanRole.Unspecified) hash ^= ClanRole.GetHashCode();
      hash ^= badges_.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    /// <summary>
    /// Fields go out in ascending field-number order, each only when not default; for example, a
    /// player with EntityId 7 and every other field default encodes as just two bytes, tag 8 and
    /// then varint 7.
    /// </summary>
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (EntityId != 0UL) {
        // 8 is (1 << 3) | 0: field 1 with wire type 0, a varint.
        output.WriteRawTag(8);
        output.WriteUInt64(EntityId);
      }
      if (Name.Length != 0) {
        // 18 is (2 << 3) | 2, a length-delimited string; the other string fields follow the same
        // pattern with their own field numbers, such as 58 for field 7.
        output.WriteRawTag(18);
        output.WriteString(Name);
      }
      if (Level != 0) {
        output.WriteRawTag(24);
        output.WriteInt32(Level);
      }
      if (FactionId.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(FactionId);
      }
      if (Rank != 0) {
        output.WriteRawTag(40);
        output.WriteInt32(Rank);
      }
      if (IsGm != false) {
        output.WriteRawTag(48);
        output.WriteBool(IsGm);
      }
      if (ClanTag.Length != 0) {
        output.WriteRawTag(58);
        output.WriteString(ClanTag);
      }
      if (ActiveTitleId.Length != 0) {
        output.WriteRawTag(66);
        output.WriteString(ActiveTitleId);
      }
      if (ShipDisplayName.Length != 0) {
        output.WriteRawTag(74);
        output.WriteString(ShipDisplayName);
      }
      if (ClanCrestShape.Length != 0) {
        output.WriteRawTag(82);
        output.WriteString(ClanCrestShape);
      }
      if (ClanCrestColor.Length != 0) {
        output.WriteRawTag(90);
        output.WriteString(ClanCrestColor);
      }
      if (StaffBadge.Length != 0) {
        output.WriteRawTag(98);
        output.WriteString(StaffBadge);
      }
      if (Relation != global::Priviria.V1.PlayerRelation.Unspecified) {
        output.WriteRawTag(104);
        // Enums are written as their int value, so any value held, whether it has a name or not,
        // round-trips.
        output.WriteEnum((int) Relation);
      }
      if (ClanRole != global::Priviria.V1.ClanRole.Unspecified) {
        output.WriteRawTag(112);
        output.WriteEnum((int) ClanRole);
      }
      // Each badge is written as its own tag-122 entry, empty strings included, since repeated
      // elements are not filtered by value.
      badges_.WriteTo(ref output, _repeated_badges_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    public int CalculateSize() {
      int size = 0;
      if (EntityId != 0UL) {
        // Every field number here is 15 or less, so each tag fits in one varint byte, hence the
        // leading 1; ComputeUInt64Size adds the varint length of the value, e.g. 1 byte for 7 and
        // 2 for 300.
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(EntityId);
      }
      if (Name.Length != 0) {
        // ComputeStringSize counts the UTF-8 byte length plus its varint length prefix, so a
        // five-character ASCII name costs 1 + 1 + 5 = 7 bytes in all.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Name);
      }
      if (Level != 0) {
        // Negative int32 values are sign-extended to 64 bits on the wire, so ComputeInt32Size
        // returns 10 bytes for them.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Level);
      }
      if (FactionId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(FactionId);
      }
      if (Rank != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Rank);
      }
      if (IsGm != false) {
        // A bool varint is one byte, so tag plus value is a fixed 2.
        size += 1 + 1;
      }
      if (ClanTag.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ClanTag);
      }
      if (ActiveTitleId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ActiveTitleId);
      }
      if (ShipDisplayName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ShipDisplayName);
      }
      if (ClanCrestShape.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ClanCrestShape);
      }
      if (ClanCrestColor.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ClanCrestColor);
      }
      if (StaffBadge.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(StaffBadge);
      }
      if (Relation != global::Priviria.V1.PlayerRelation.Unspecified) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Relation);
      }
      if (ClanRole != global::Priviria.V1.ClanRole.Unspecified) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) ClanRole);
      }
      // Counts one tag byte, a length prefix and the UTF-8 bytes for each badge.
      size += badges_.CalculateSize(_repeated_badges_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// Only non-default values in other overwrite this message, so merging never clears a field
    /// back to zero, empty or Unspecified: merging a Level of 0 into Level 12 keeps 12, while a
    /// Level of 5 replaces it. Badges are appended and unknown fields combined.
    /// </summary>
    public void MergeFrom(PlayerIdentity other) {
      if (other == null) {
        return;
      }
      if (other.EntityId != 0UL) {
        EntityId = other.EntityId;
      }
      if (other.Name.Length != 0) {
        Name = other.Name;
      }
      if (other.Level != 0) {
        Level = other.Level;
      }
      if (other.FactionId.Length != 0) {
        FactionId = other.FactionId;
      }
      if (other.Rank != 0) {
        Rank = other.Rank;
      }
      if (other.IsGm != false) {
        IsGm = other.IsGm;
      }
      if (other.ClanTag.Length != 0) {
        ClanTag = other.ClanTag;
      }
      if (other.ActiveTitleId.Length != 0) {
        ActiveTitleId = other.ActiveTitleId;
      }
      if (other.ShipDisplayName.Length != 0) {
        ShipDisplayName = other.ShipDisplayName;
      }
      if (other.ClanCrestShape.Length != 0) {
        ClanCrestShape = other.ClanCrestShape;
      }
      if (other.ClanCrestColor.Length != 0) {
        ClanCrestColor = other.ClanCrestColor;
      }
      if (other.StaffBadge.Length != 0) {
        StaffBadge = other.StaffBadge;
      }
      if (other.Relation != global::Priviria.V1.PlayerRelation.Unspecified) {
        Relation = other.Relation;
      }
      if (other.ClanRole != global::Priviria.V1.ClanRole.Unspecified) {
        ClanRole = other.ClanRole;
      }
      badges_.Add(other.badges_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      // For scalars, strings and enums a field seen more than once replaces the earlier value, so
      // the last occurrence wins.
      switch(tag) {
          default:
            // Unrecognized tags, and known field numbers arriving with an unexpected wire type, go
            // to the unknown-field set and are written back out by InternalWriteTo.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            EntityId = input.ReadUInt64();
            break;
          }
          case 18: {
            Name = input.ReadString();
            break;
          }
          case 24: {
            Level = input.ReadInt32();
            break;
          }
          case 34: {
            FactionId = input.ReadString();
            break;
          }
          case 40: {
            Rank = input.ReadInt32();
            break;
          }
          case 48: {
            IsGm = input.ReadBool();
            break;
          }
          case 58: {
            ClanTag = input.ReadString();
            break;
          }
          case 66: {
            ActiveTitleId = input.ReadString();
            break;
          }
          case 74: {
            ShipDisplayName = input.ReadString();
            break;
          }
          case 82: {
            ClanCrestShape = input.ReadString();
            break;
          }
          case 90: {
            ClanCrestColor = input.ReadString();
            break;
          }
          case 98: {
            StaffBadge = input.ReadString();
            break;
          }
          case 104: {
            // The cast does not check the number against the enum's named values, so values
            // outside them are kept as they are and written back out unchanged.
            Relation = (global::Priviria.V1.PlayerRelation) input.ReadEnum();
            break;
          }
          case 112: {
            ClanRole = (global::Priviria.V1.ClanRole) input.ReadEnum();
            break;
          }
          case 122: {
            // Each tag-122 entry adds one badge, appended to any already present.
            badges_.AddEntriesFrom(ref input, _repeated_badges_codec);
            break;
          }
        }
      }
    }
  }
}

#endregion
