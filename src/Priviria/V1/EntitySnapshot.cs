/*
 * Holds one entity's state as a protocol buffer message with eighteen scalar fields: an id, a
 * kind, position, velocity, rotation, hull and shield values, an amount, an invulnerability flag,
 * and several numeric type, owner, index and rank codes. Data comes in through the property
 * setters, through MergeFrom on another instance, or from bytes, which InternalMergeFrom reads tag
 * by tag and routes to fields. Data goes out through InternalWriteTo, and CalculateSize predicts
 * the exact byte count of that output. A zero, false or Unknown value counts as unset, and
 * writing, sizing, hashing and merging all skip it in the same way. Tags that the reader does not
 * recognise are kept in an unknown-field set, so they survive a parse, copy and re-serialise round
 * trip.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Priviria.V1 {

  #region Messages
  /// <summary>
  /// The debugger shows the JSON text from ToString without surrounding quotes, so inspecting an
  /// instance lists only its fields that are not at their default values.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class EntitySnapshot : pb::IMessage<EntitySnapshot>, pb::IBufferMessage {
    /// <summary>
    /// Shared parser whose factory creates a fresh, all-default instance for each parse, so parsed
    /// messages never share state.
    /// </summary>
    private static readonly pb::MessageParser<EntitySnapshot> _parser = new pb::MessageParser<EntitySnapshot>(() => new EntitySnapshot());
    /// <summary>
    /// Stays null until an unrecognised tag is read or merged in; every consumer below checks for
    /// null before using it.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public static pb::MessageParser<EntitySnapshot> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Resolves to the first message type registered in the snapshot file descriptor, so this
      // message's position among those types must not change.
      get { return global::Priviria.V1.SnapshotReflection.Descriptor.MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public EntitySnapshot() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public EntitySnapshot(EntitySnapshot other) : this() {
      entityId_ = other.entityId_;
      kind_ = other.kind_;
      x_ = other.x_;
      y_ = other.y_;
      vx_ = other.vx_;
      vy_ = other.vy_;
      rotation_ = other.rotation_;
      hull_ = other.hull_;
      maxHull_ = other.maxHull_;
      shield_ = other.shield_;
      maxShield_ = other.maxShield_;
      amount_ = other.amount_;
      invulnerable_ = other.invulnerable_;
      shipType_ = other.shipType_;
      ownerEntityId_ = other.ownerEntityId_;
      designIndex_ = other.designIndex_;
      npcRank_ = other.npcRank_;
      npcType_ = other.npcType_;
      // Cloning the unknown fields keeps the copy from sharing that set with the source, so
      // merging more unknown data into one does not alter the other.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public EntitySnapshot Clone() {
      // Delegates to the copy constructor, so a clone compares equal to its source until either
      // one is changed.
      return new EntitySnapshot(this);
    }

    /// <summary>Field number for the "entity_id" field.</summary>
    public const int EntityIdFieldNumber = 1;
    private ulong entityId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public ulong EntityId {
      get { return entityId_; }
      set {
        entityId_ = value;
      }
    }

    /// <summary>Field number for the "kind" field.</summary>
    public const int KindFieldNumber = 2;
    /// <summary>
    /// Starts at Unknown, the same value the write, size, hash and merge paths test for, so a kind
    /// that was never set is not written.
    /// </summary>
    private global::Priviria.V1.EntityKind kind_ = global::Priviria.V1.EntityKind.Unknown;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public global::Priviria.V1.EntityKind Kind {
      get { return kind_; }
      set {
        kind_ = value;
      }
    }

    /// <summary>Field number for the "x" field.</summary>
    public const int XFieldNumber = 3;
    /// <summary>
    /// Position and velocity components use doubles, which are written as fixed 8-byte values
    /// rather than varints.
    /// </summary>
    private double x_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public double X {
      get { return x_; }
      set {
        x_ = value;
      }
    }

    /// <summary>Field number for the "y" field.</summary>
    public const int YFieldNumber = 4;
    private double y_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public double Y {
      get { return y_; }
      set {
        y_ = value;
      }
    }

    /// <summary>Field number for the "vx" field.</summary>
    public const int VxFieldNumber = 5;
    private double vx_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public double Vx {
      get { return vx_; }
      set {
        vx_ = value;
      }
    }

    /// <summary>Field number for the "vy" field.</summary>
    public const int VyFieldNumber = 6;
    private double vy_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public double Vy {
      get { return vy_; }
      set {
        vy_ = value;
      }
    }

    /// <summary>Field number for the "rotation" field.</summary>
    public const int RotationFieldNumber = 7;
    private double rotation_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public double Rotation {
      get { return rotation_; }
      set {
        rotation_ = value;
      }
    }

    /// <summary>Field number for the "hull" field.</summary>
    public const int HullFieldNumber = 8;
    /// <summary>
    /// Hull and shield values are signed 32-bit ints encoded as plain varints, so a negative value
    /// costs the full 10 bytes on the wire. Nothing here keeps hull within the range from 0 to
    /// MaxHull.
    /// </summary>
    private int hull_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int Hull {
      get { return hull_; }
      set {
        hull_ = value;
      }
    }

    /// <summary>Field number for the "max_hull" field.</summary>
    public const int MaxHullFieldNumber = 9;
    private int maxHull_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int MaxHull {
      get { return maxHull_; }
      set {
        maxHull_ = value;
      }
    }

    /// <summary>Field number for the "shield" field.</summary>
    public const int ShieldFieldNumber = 10;
    private int shield_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int Shield {
      get { return shield_; }
      set {
        shield_ = value;
      }
    }

    /// <summary>Field number for the "max_shield" field.</summary>
    public const int MaxShieldFieldNumber = 11;
    private int maxShield_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int MaxShield {
      get { return maxShield_; }
      set {
        maxShield_ = value;
      }
    }

    /// <summary>Field number for the "amount" field.</summary>
    public const int AmountFieldNumber = 12;
    private long amount_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public long Amount {
      get { return amount_; }
      set {
        amount_ = value;
      }
    }

    /// <summary>Field number for the "invulnerable" field.</summary>
    public const int InvulnerableFieldNumber = 13;
    private bool invulnerable_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool Invulnerable {
      get { return invulnerable_; }
      set {
        invulnerable_ = value;
      }
    }

    /// <summary>Field number for the "ship_type" field.</summary>
    public const int ShipTypeFieldNumber = 14;
    private uint shipType_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public uint ShipType {
      get { return shipType_; }
      set {
        shipType_ = value;
      }
    }

    /// <summary>Field number for the "owner_entity_id" field.</summary>
    public const int OwnerEntityIdFieldNumber = 15;
    private ulong ownerEntityId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public ulong OwnerEntityId {
      get { return ownerEntityId_; }
      set {
        ownerEntityId_ = value;
      }
    }

    /// <summary>Field number for the "design_index" field.</summary>
    public const int DesignIndexFieldNumber = 16;
    /// <summary>
    /// Field numbers 16 to 18 no longer fit in a one-byte tag, so this field and the two after it
    /// cost one extra byte per write.
    /// </summary>
    private uint designIndex_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public uint DesignIndex {
      get { return designIndex_; }
      set {
        designIndex_ = value;
      }
    }

    /// <summary>Field number for the "npc_rank" field.</summary>
    public const int NpcRankFieldNumber = 17;
    private uint npcRank_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public uint NpcRank {
      get { return npcRank_; }
      set {
        npcRank_ = value;
      }
    }

    /// <summary>Field number for the "npc_type" field.</summary>
    public const int NpcTypeFieldNumber = 18;
    private uint npcType_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public uint NpcType {
      get { return npcType_; }
      set {
        npcType_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override bool Equals(object other) {
      // Through the `as` cast, an argument of any other type, or null, becomes null and compares
      // unequal.
      return Equals(other as EntitySnapshot);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool Equals(EntitySnapshot other) {
      // Null is never equal. The same reference is equal at once, without comparing any fields.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (EntityId != other.EntityId) return false;
      if (Kind != other.Kind) return false;
      // Doubles are compared by their bit patterns, not with ==. So two NaN values with identical
      // bits count as equal, and 0.0 and -0.0 count as different. This keeps Equals consistent
      // with GetHashCode.
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(X, other.X)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Y, other.Y)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Vx, other.Vx)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Vy, other.Vy)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Rotation, other.Rotation)) return false;
      if (Hull != other.Hull) return false;
      if (MaxHull != other.MaxHull) return false;
      if (Shield != other.Shield) return false;
      if (MaxShield != other.MaxShield) return false;
      if (Amount != other.Amount) return false;
      if (Invulnerable != other.Invulnerable) return false;
      if (ShipType != other.ShipType) return false;
      if (OwnerEntityId != other.OwnerEntityId) return false;
      if (DesignIndex != other.DesignIndex) return false;
      if (NpcRank != other.NpcRank) return false;
      if (NpcType != other.NpcType) return false;
      // Unknown fields take part in equality, so two snapshots with identical known fields still
      // differ if only one of them carried an unrecognised tag.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each field that is not at its default value. A default
      // field adds nothing, which matches the way writing skips such fields.
      int hash = 1;
      if (EntityId != 0UL) hash ^= EntityId.GetHashCode();
      if (Kind != global::Priviria.V1.EntityKind.Unknown) hash ^= Kind.GetHashCode();
      // Uses the bitwise double hash so that values Equals treats as equal, such as NaNs with
      // identical bits, also hash the same.
      if (X != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(X);
      if (Y != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Y);
      if (Vx != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Vx);
      if (Vy != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Vy);
      if (Rotation != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Rotation);
      if (Hull != 0) hash ^= Hull.GetHashCode();
      if (MaxHull != 0) hash ^= MaxHull.GetHashCode();
      if (Shield != 0) hash ^= Shield.GetHashCode();
      if (MaxShield != 0) hash ^= MaxShield.GetHashCode();
      if (Amount != 0L) hash ^= Amount.GetHashCode();
      if (Invulnerable != false) hash ^= Invulnerable.GetHashCode();
      if (ShipType != 0) hash ^= ShipType.GetHashCode();
      if (OwnerEntityId != 0UL) hash ^= OwnerEntityId.GetHashCode();
      if (DesignIndex != 0) hash ^= DesignIndex.GetHashCode();
      if (NpcRank != 0) hash ^= NpcRank.GetHashCode();
      if (NpcType != 0) hash ^= NpcType.GetHashCode();
      // Unknown fields are hashed only when present, in line with Equals comparing them.
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override string ToString() {
      // Produces the diagnostic JSON form, which also backs the debugger display.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands the message to the stream, which calls back into InternalWriteTo below.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields are written in ascending field-number order, and only when they differ from their
      // default. A snapshot with every field at its default therefore writes zero bytes, apart
      // from any unknown fields.
      if (EntityId != 0UL) {
        // Each tag is the field number shifted left by three bits, ORed with the wire type. Field
        // 1 with varint type 0 gives 1<<3|0 = 8.
        output.WriteRawTag(8);
        output.WriteUInt64(EntityId);
      }
      if (Kind != global::Priviria.V1.EntityKind.Unknown) {
        output.WriteRawTag(16);
        output.WriteEnum((int) Kind);
      }
      // -0.0 compares equal to 0D, so a negative zero is skipped here and reads back as positive
      // zero.
      if (X != 0D) {
        // Field 3 with 64-bit wire type 1 gives 3<<3|1 = 25, and the value follows as 8
        // little-endian bytes.
        output.WriteRawTag(25);
        output.WriteDouble(X);
      }
      if (Y != 0D) {
        output.WriteRawTag(33);
        output.WriteDouble(Y);
      }
      if (Vx != 0D) {
        output.WriteRawTag(41);
        output.WriteDouble(Vx);
      }
      if (Vy != 0D) {
        output.WriteRawTag(49);
        output.WriteDouble(Vy);
      }
      if (Rotation != 0D) {
        output.WriteRawTag(57);
        output.WriteDouble(Rotation);
      }
      if (Hull != 0) {
        // Field 8 with varint type 0 gives 64. A Hull of -1 is sign-extended and written as a
        // 10-byte varint.
        output.WriteRawTag(64);
        output.WriteInt32(Hull);
      }
      if (MaxHull != 0) {
        output.WriteRawTag(72);
        output.WriteInt32(MaxHull);
      }
      if (Shield != 0) {
        output.WriteRawTag(80);
        output.WriteInt32(Shield);
      }
      if (MaxShield != 0) {
        output.WriteRawTag(88);
        output.WriteInt32(MaxShield);
      }
      if (Amount != 0L) {
        output.WriteRawTag(96);
        output.WriteInt64(Amount);
      }
      if (Invulnerable != false) {
        // A true flag costs two bytes, tag 104 and the value 1. A false flag is not written at
        // all.
        output.WriteRawTag(104);
        output.WriteBool(Invulnerable);
      }
      if (ShipType != 0) {
        output.WriteRawTag(112);
        output.WriteUInt32(ShipType);
      }
      if (OwnerEntityId != 0UL) {
        output.WriteRawTag(120);
        output.WriteUInt64(OwnerEntityId);
      }
      if (DesignIndex != 0) {
        // Tag 16<<3|0 = 128 needs two varint bytes: 128 with its continuation bit set, then 1.
        output.WriteRawTag(128, 1);
        output.WriteUInt32(DesignIndex);
      }
      if (NpcRank != 0) {
        output.WriteRawTag(136, 1);
        output.WriteUInt32(NpcRank);
      }
      if (NpcType != 0) {
        output.WriteRawTag(144, 1);
        output.WriteUInt32(NpcType);
      }
      // Unknown fields are always written after all known fields, whatever their field numbers.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int CalculateSize() {
      // Must add up exactly what InternalWriteTo emits, with the same skip tests and tag widths,
      // because callers size buffers from this figure.
      int size = 0;
      if (EntityId != 0UL) {
        // One tag byte plus the varint length. For EntityId = 300 that is 1 + 2 = 3 bytes, since
        // 300 needs two 7-bit groups.
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(EntityId);
      }
      if (Kind != global::Priviria.V1.EntityKind.Unknown) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Kind);
      }
      if (X != 0D) {
        // A double always takes its tag byte plus 8 fixed bytes, whatever its value.
        size += 1 + 8;
      }
      if (Y != 0D) {
        size += 1 + 8;
      }
      if (Vx != 0D) {
        size += 1 + 8;
      }
      if (Vy != 0D) {
        size += 1 + 8;
      }
      if (Rotation != 0D) {
        size += 1 + 8;
      }
      if (Hull != 0) {
        // For a negative Hull, ComputeInt32Size returns 10, so the field costs 11 bytes. A Hull of
        // 100 costs 2.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Hull);
      }
      if (MaxHull != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(MaxHull);
      }
      if (Shield != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Shield);
      }
      if (MaxShield != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(MaxShield);
      }
      if (Amount != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(Amount);
      }
      if (Invulnerable != false) {
        // A true bool is always the tag byte plus one value byte.
        size += 1 + 1;
      }
      if (ShipType != 0) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(ShipType);
      }
      if (OwnerEntityId != 0UL) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(OwnerEntityId);
      }
      if (DesignIndex != 0) {
        // The leading 2 is the two-byte tag for field numbers 16 to 18, matching the two-byte
        // WriteRawTag calls.
        size += 2 + pb::CodedOutputStream.ComputeUInt32Size(DesignIndex);
      }
      if (NpcRank != 0) {
        size += 2 + pb::CodedOutputStream.ComputeUInt32Size(NpcRank);
      }
      if (NpcType != 0) {
        size += 2 + pb::CodedOutputStream.ComputeUInt32Size(NpcType);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void MergeFrom(EntitySnapshot other) {
      // Merging from null leaves this instance unchanged instead of throwing.
      if (other == null) {
        return;
      }
      // Only fields that are not at their default in other overwrite this instance. So a zero,
      // false or Unknown value in other can never clear a field. Example: if this has Hull 50 and
      // other has Hull 0, Hull stays 50.
      if (other.EntityId != 0UL) {
        EntityId = other.EntityId;
      }
      if (other.Kind != global::Priviria.V1.EntityKind.Unknown) {
        Kind = other.Kind;
      }
      if (other.X != 0D) {
        X = other.X;
      }
      if (other.Y != 0D) {
        Y = other.Y;
      }
      if (other.Vx != 0D) {
        Vx = other.Vx;
      }
      if (other.Vy != 0D) {
        Vy = other.Vy;
      }
      if (other.Rotation != 0D) {
        Rotation = other.Rotation;
      }
      if (other.Hull != 0) {
        Hull = other.Hull;
      }
      if (other.MaxHull != 0) {
        MaxHull = other.MaxHull;
      }
      if (other.Shield != 0) {
        Shield = other.Shield;
      }
      if (other.MaxShield != 0) {
        MaxShield = other.MaxShield;
      }
      if (other.Amount != 0L) {
        Amount = other.Amount;
      }
      if (other.Invulnerable != false) {
        Invulnerable = other.Invulnerable;
      }
      if (other.ShipType != 0) {
        ShipType = other.ShipType;
      }
      if (other.OwnerEntityId != 0UL) {
        OwnerEntityId = other.OwnerEntityId;
      }
      if (other.DesignIndex != 0) {
        DesignIndex = other.DesignIndex;
      }
      if (other.NpcRank != 0) {
        NpcRank = other.NpcRank;
      }
      if (other.NpcType != 0) {
        NpcType = other.NpcType;
      }
      // Unknown fields from both sides are combined, not replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // The stream calls back into InternalMergeFrom, and fields already set here are overwritten
      // only by tags present in the input.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop. Fields may arrive in any
      // order, and a repeated scalar tag simply overwrites the value before it, so the last one
      // wins.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 marks the end of a group. Seeing it means this message was nested in a group,
      // so parsing returns to the caller.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Any tag not listed below, including a known field number sent with a different wire
            // type, is stored as an unknown field and later written back out unchanged.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            EntityId = input.ReadUInt64();
            break;
          }
          case 16: {
            // The raw enum number is cast without any range check, so a value this EntityKind does
            // not define is kept as that number.
            Kind = (global::Priviria.V1.EntityKind) input.ReadEnum();
            break;
          }
          case 25: {
            X = input.ReadDouble();
            break;
          }
          case 33: {
            Y = input.ReadDouble();
            break;
          }
          case 41: {
            Vx = input.ReadDouble();
            break;
          }
          case 49: {
            Vy = input.ReadDouble();
            break;
          }
          case 57: {
            Rotation = input.ReadDouble();
            break;
          }
          case 64: {
            Hull = input.ReadInt32();
            break;
          }
          case 72: {
            MaxHull = input.ReadInt32();
            break;
          }
          case 80: {
            Shield = input.ReadInt32();
            break;
          }
          case 88: {
            MaxShield = input.ReadInt32();
            break;
          }
          case 96: {
            Amount = input.ReadInt64();
            break;
          }
          case 104: {
            Invulnerable = input.ReadBool();
            break;
          }
          case 112: {
            ShipType = input.ReadUInt32();
            break;
          }
          case 120: {
            OwnerEntityId = input.ReadUInt64();
            break;
          }
          // Matches the single number that the two-byte tag 128,1 decodes to: field 16, wire type
          // 0.
          case 128: {
            DesignIndex = input.ReadUInt32();
            break;
          }
          case 136: {
            NpcRank = input.ReadUInt32();
            break;
          }
          case 144: {
            NpcType = input.ReadUInt32();
            break;
          }
        }
      }
    }
  }

  #endregion
}
