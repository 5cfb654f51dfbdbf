/*
 * Defines a protobuf message that carries a tick counter, a server timestamp and a list of entity
 * snapshots, and supports copying, equality, hashing and binary encoding and decoding. Public
 * WriteTo and MergeFrom(CodedInputStream) pass the work to InternalWriteTo and InternalMergeFrom
 * through the Protobuf runtime. Scalar fields equal to zero are treated as unset: they are not
 * written, hashed or merged. CalculateSize must apply the same rules as InternalWriteTo so that
 * the byte count matches what is written. Tags the parser does not recognise are stored in
 * _unknownFields and written back out on serialisation.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Priviria.V1 {

#region Messages
[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed class SectorSnapshot : pb::IMessage<SectorSnapshot>
    , pb::IBufferMessage
{
  /// <summary>
  /// A shared parser that creates an empty SectorSnapshot for each message it parses.
  /// </summary>
  private static readonly pb::MessageParser<SectorSnapshot> _parser = new pb::MessageParser<SectorSnapshot>(() => new SectorSnapshot());
  /// <summary>
  /// Stays null until an unrecognised field is read or merged in, so every use below checks it for
  /// null first.
  /// </summary>
  private pb::UnknownFieldSet _unknownFields;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public static pb::MessageParser<SectorSnapshot> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public static pbr::MessageDescriptor Descriptor {
    // Picks the second message type declared in the SnapshotReflection file descriptor.
    get { return global::Priviria.V1.SnapshotReflection.Descriptor.MessageTypes[1]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public SectorSnapshot() {
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public SectorSnapshot(SectorSnapshot other) : this() {
    tick_ = other.tick_;
    serverTimeUnixMs_ = other.serverTimeUnixMs_;
    // The list is cloned instead of shared, so adding or removing entities on one copy leaves the
    // other unchanged.
    entities_ = other.entities_.Clone();
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public SectorSnapshot Clone() {
    return new SectorSnapshot(this);
  }

  /// <summary>Field number for the "tick" field.</summary>
  public const int TickFieldNumber = 1;
  private ulong tick_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public ulong Tick {
    get { return tick_; }
    set {
      tick_ = value;
    }
  }

  /// <summary>Field number for the "server_time_unix_ms" field.</summary>
  public const int ServerTimeUnixMsFieldNumber = 2;
  private long serverTimeUnixMs_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public long ServerTimeUnixMs {
    get { return serverTimeUnixMs_; }
    set {
      serverTimeUnixMs_ = value;
    }
  }

  /// <summary>Field number for the "entities" field.</summary>
  public const int EntitiesFieldNumber = 3;
  /// <summary>
  /// The codec tag 26 is field 3 shifted left by three bits, with wire type 2 (length-delimited)
  /// added: 3*8+2 = 26.
  /// </summary>
  private static readonly pb::FieldCodec<global::Priviria.V1.EntitySnapshot> _repeated_entities_codec
      = pb::FieldCodec.ForMessage(26, global::Priviria.V1.EntitySnapshot.Parser);
  /// <summary>
  /// The field is readonly and the property has no setter, so callers change the contents of this
  /// one list rather than replacing it.
  /// </summary>
  private readonly pbc::RepeatedField<global::Priviria.V1.EntitySnapshot> entities_ = new pbc::RepeatedField<global::Priviria.V1.EntitySnapshot>();
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public pbc::RepeatedField<global::Priviria.V1.EntitySnapshot> Entities {
    get { return entities_; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public override bool Equals(object other) {
    return Equals(other as SectorSnapshot);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public bool Equals(SectorSnapshot other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    if (Tick != other.Tick) return false;
    if (ServerTimeUnixMs != other.ServerTimeUnixMs) return false;
    // RepeatedField equality compares the elements pairwise in order, so two snapshots holding the
    // same entities in a different order are not equal.
    if(!entities_.Equals(other.entities_)) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public override int GetHashCode() {
    int hash = 1;
    // Skipping zero values keeps the hash consistent with the encoding rule that a zero field is
    // the same as an unset one.
    if (Tick != 0UL) hash ^= Tick.GetHashCode();
    if (ServerTimeUnixMs != 0L) hash ^= ServerTimeUnixMs.GetHashCode();
    hash ^= entities_.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public void WriteTo(pb::CodedOutputStream output) {
    output.WriteRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    if (Tick != 0UL) {
      // Tag 8 is field 1 with wire type 0 (varint).
      output.WriteRawTag(8);
      output.WriteUInt64(Tick);
    }
    if (ServerTimeUnixMs != 0L) {
      // Tag 16 is field 2 with wire type 0; a negative value always takes ten varint bytes.
      output.WriteRawTag(16);
      output.WriteInt64(ServerTimeUnixMs);
    }
    // Each entity is written as its own tag-26, length-prefixed record. An empty list writes
    // nothing.
    entities_.WriteTo(ref output, _repeated_entities_codec);
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public int CalculateSize() {
    int size = 0;
    if (Tick != 0UL) {
      // The 1 counts the one-byte tag. For example, Tick = 300 is a two-byte varint, which adds 1
      // + 2 = 3 bytes.
      size += 1 + pb::CodedOutputStream.ComputeUInt64Size(Tick);
    }
    if (ServerTimeUnixMs != 0L) {
      size += 1 + pb::CodedOutputStream.ComputeInt64Size(ServerTimeUnixMs);
    }
    size += entities_.CalculateSize(_repeated_entities_codec);
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public void MergeFrom(SectorSnapshot other) {
    if (other == null) {
      return;
    }
    // A zero in other counts as unset, so it cannot clear a nonzero value already held here.
    if (other.Tick != 0UL) {
      Tick = other.Tick;
    }
    if (other.ServerTimeUnixMs != 0L) {
      ServerTimeUnixMs = other.ServerTimeUnixMs;
    }
    // Entities are appended, not replaced. Merging a snapshot that has 2 entities into one that
    // has 3 leaves 5.
    entities_.Add(other.entities_);
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public void MergeFrom(pb::CodedInputStream input) {
    // Decoded values are merged into the current state, so parse into a fresh instance to get only
    // the stream's contents.
    input.ReadRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    while ((tag = input.ReadTag()) != 0) {
    // Wire type 4 marks an end-group tag, which ends this message's parsing and returns control to
    // the enclosing reader.
    if ((tag & 7) == 4) {
      // Abort on any end group tag.
      return;
    }
    switch(tag) {
        default:
          // Unrecognised fields are kept, so they are written back out unchanged when the message
          // is encoded again.
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
          break;
        case 8: {
          // If tag 8 appears more than once, the last value read is the one kept.
          Tick = input.ReadUInt64();
          break;
        }
        case 16: {
          ServerTimeUnixMs = input.ReadInt64();
          break;
        }
        case 26: {
          // Each tag-26 record read from the stream appends one entity to the list.
          entities_.AddEntriesFrom(ref input, _repeated_entities_codec);
          break;
        }
      }
    }
  }
}

#endregion

}

#endregion Designer generated code
