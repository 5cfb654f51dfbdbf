/*
 * Defines a protobuf message that holds auction rule settings: a repeated list of int32 durations
 * and eleven scalar int32 or int64 values, each with a property and a field-number constant.
 * Parsing goes through Parser or MergeFrom into InternalMergeFrom, a tag-by-tag loop that sets
 * known fields and keeps unrecognised ones in _unknownFields. Serialising goes through WriteTo
 * into InternalWriteTo, and CalculateSize counts exactly the bytes that method emits. A
 * zero-valued scalar is not written, hashed or merged, so zero and absent look the same to every
 * reader. Equals, GetHashCode, Clone and ToString all work over the same fields plus the unknown
 * fields.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Priviria.V1 {
#region Messages
[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed class AuctionRulesInfo : pb::IMessage<AuctionRulesInfo>
    , pb::IMessage
    , global::System.IEquatable<AuctionRulesInfo>
    , pb::IDeepCloneable<AuctionRulesInfo>
    , pb::IBufferMessage
{
  /// <summary>
  /// Shared parser whose factory makes a fresh empty instance for every parse, so two parsed
  /// messages never share field state.
  /// </summary>
  private static readonly pb::MessageParser<AuctionRulesInfo> _parser = new pb::MessageParser<AuctionRulesInfo>(() => new AuctionRulesInfo());
  /// <summary>
  /// Keeps fields whose tags this type does not recognise, so they survive a parse-then-write round
  /// trip. It stays null until the first such field is read, which is why each use below checks for
  /// null.
  /// </summary>
  private pb::UnknownFieldSet _unknownFields;

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public static pb::MessageParser<AuctionRulesInfo> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public static pbr::MessageDescriptor Descriptor {
    // Finds this message's descriptor by position in the SnapshotReflection file descriptor's
    // message list, so the index must stay in step with that list's order.
    get { return global::Priviria.V1.SnapshotReflection.Descriptor.MessageTypes[43]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    // The interface form only forwards to the static descriptor, so both return the same object.
    get { return Descriptor; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public AuctionRulesInfo() {
  }

  /// <summary>
  /// Copies every field of other. The list and the unknown fields are cloned rather than shared, so
  /// changing the copy's DurationsHours leaves the source untouched. A null other throws
  /// NullReferenceException at the first dereference.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public AuctionRulesInfo(AuctionRulesInfo other) : this() {
    durationsHours_ = other.durationsHours_.Clone();
    maxActivePerCharacter_ = other.maxActivePerCharacter_;
    listingFeeBp_ = other.listingFeeBp_;
    listingFeeMin_ = other.listingFeeMin_;
    saleFeeBp_ = other.saleFeeBp_;
    priceBandMinPercent_ = other.priceBandMinPercent_;
    priceBandMaxPercent_ = other.priceBandMaxPercent_;
    maxBuyoutPrice_ = other.maxBuyoutPrice_;
    minBidIncrementBp_ = other.minBidIncrementBp_;
    minBidIncrementAbs_ = other.minBidIncrementAbs_;
    pageSize_ = other.pageSize_;
    historyMaxDays_ = other.historyMaxDays_;
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public AuctionRulesInfo Clone() {
    // Clone relies on the copy constructor, so a field added there is cloned here too.
    return new AuctionRulesInfo(this);
  }

  /// <summary>Field number for the "durations_hours" field.</summary>
  public const int DurationsHoursFieldNumber = 1;
  /// <summary>
  /// The codec carries tag 10, which is field 1 with wire type 2 (1 &lt;&lt; 3 | 2). The list is
  /// therefore written packed: one tag, one length prefix, then every value as a varint.
  /// </summary>
  private static readonly pb::FieldCodec<int> _repeated_durationsHours_codec
      = pb::FieldCodec.ForInt32(10);
  /// <summary>
  /// Readonly and created up front, so DurationsHours is never null. Callers change the list
  /// through the returned collection; they cannot assign a new one.
  /// </summary>
  private readonly pbc::RepeatedField<int> durationsHours_ = new pbc::RepeatedField<int>();
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public pbc::RepeatedField<int> DurationsHours {
    get { return durationsHours_; }
  }

  /// <summary>Field number for the "max_active_per_character" field.</summary>
  public const int MaxActivePerCharacterFieldNumber = 2;
  /// <summary>
  /// As with every scalar here, 0 counts as unset: it is skipped when writing, sizing, hashing and
  /// merging, so a reader cannot tell an explicit 0 from a missing field.
  /// </summary>
  private int maxActivePerCharacter_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public int MaxActivePerCharacter {
    get { return maxActivePerCharacter_; }
    set {
      maxActivePerCharacter_ = value;
    }
  }

  /// <summary>Field number for the "listing_fee_bp" field.</summary>
  public const int ListingFeeBpFieldNumber = 3;
  private int listingFeeBp_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public int ListingFeeBp {
    get { return listingFeeBp_; }
    set {
      listingFeeBp_ = value;
    }
  }

  /// <summary>Field number for the "listing_fee_min" field.</summary>
  public const int ListingFeeMinFieldNumber = 4;
  /// <summary>
  /// The int64 fields use ReadInt64, WriteInt64 and ComputeInt64Size rather than the int32 forms.
  /// If a field's type changes, all four methods must change together.
  /// </summary>
  private long listingFeeMin_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public long ListingFeeMin {
    get { return listingFeeMin_; }
    set {
      listingFeeMin_ = value;
    }
  }

  /// <summary>Field number for the "sale_fee_bp" field.</summary>
  public const int SaleFeeBpFieldNumber = 5;
  private int saleFeeBp_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public int SaleFeeBp {
    get { return saleFeeBp_; }
    set {
      saleFeeBp_ = value;
    }
  }

  /// <summary>Field number for the "price_band_min_percent" field.</summary>
  public const int PriceBandMinPercentFieldNumber = 6;
  private int priceBandMinPercent_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public int PriceBandMinPercent {
    get { return priceBandMinPercent_; }
    set {
      priceBandMinPercent_ = value;
    }
  }

  /// <summary>Field number for the "price_band_max_percent" field.</summary>
  public const int PriceBandMaxPercentFieldNumber = 7;
  private int priceBandMaxPercent_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public int PriceBandMaxPercent {
    get { return priceBandMaxPercent_; }
    set {
      priceBandMaxPercent_ = value;
    }
  }

  /// <summary>Field number for the "max_buyout_price" field.</summary>
  public const int MaxBuyoutPriceFieldNumber = 8;
  private long maxBuyoutPrice_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public long MaxBuyoutPrice {
    get { return maxBuyoutPrice_; }
    set {
      maxBuyoutPrice_ = value;
    }
  }

  /// <summary>Field number for the "min_bid_increment_bp" field.</summary>
  public const int MinBidIncrementBpFieldNumber = 9;
  private int minBidIncrementBp_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public int MinBidIncrementBp {
    get { return minBidIncrementBp_; }
    set {
      minBidIncrementBp_ = value;
    }
  }

  /// <summary>Field number for the "min_bid_increment_abs" field.</summary>
  public const int MinBidIncrementAbsFieldNumber = 10;
  private long minBidIncrementAbs_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public long MinBidIncrementAbs {
    get { return minBidIncrementAbs_; }
    set {
      minBidIncrementAbs_ = value;
    }
  }

  /// <summary>Field number for the "page_size" field.</summary>
  public const int PageSizeFieldNumber = 11;
  private int pageSize_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public int PageSize {
    get { return pageSize_; }
    set {
      pageSize_ = value;
    }
  }

  /// <summary>Field number for the "history_max_days" field.</summary>
  public const int HistoryMaxDaysFieldNumber = 12;
  private int historyMaxDays_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public int HistoryMaxDays {
    get { return historyMaxDays_; }
    set {
      historyMaxDays_ = value;
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public override bool Equals(object other) {
    return Equals(other as AuctionRulesInfo);
  }

  /// <summary>
  /// Compares the list element by element in order, then each scalar, then the unknown fields. A
  /// list holding the same values in a different order is not equal.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public bool Equals(AuctionRulesInfo other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    if(!durationsHours_.Equals(other.durationsHours_)) return false;
    if (MaxActivePerCharacter != other.MaxActivePerCharacter) return false;
    if (ListingFeeBp != other.ListingFeeBp) return false;
    if (ListingFeeMin != other.ListingFeeMin) return false;
    if (SaleFeeBp != other.SaleFeeBp) return false;
    if (PriceBandMinPercent != other.PriceBandMinPercent) return false;
    if (PriceBandMaxPercent != other.PriceBandMaxPercent) return false;
    if (MaxBuyoutPrice != other.MaxBuyoutPrice) return false;
    if (MinBidIncrementBp != other.MinBidIncrementBp) return false;
    if (MinBidIncrementAbs != other.MinBidIncrementAbs) return false;
    if (PageSize != other.PageSize) return false;
    if (HistoryMaxDays != other.HistoryMaxDays) return false;
    // The static object.Equals treats two null sets as equal, so messages without unknown fields
    // still compare equal.
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public override int GetHashCode() {
    // XORs the hashes of non-zero fields into a seed of 1. Skipping zeros keeps the hash
    // consistent with Equals. Because XOR ignores order, MaxActivePerCharacter = 5 with PageSize =
    // 7 hashes the same as 7 and 5; Equals still tells these apart.
    int hash = 1;
    hash ^= durationsHours_.GetHashCode();
    if (MaxActivePerCharacter != 0) hash ^= MaxActivePerCharacter.GetHashCode();
    if (ListingFeeBp != 0) hash ^= ListingFeeBp.GetHashCode();
    if (ListingFeeMin != 0L) hash ^= ListingFeeMin.GetHashCode();
    if (SaleFeeBp != 0) hash ^= SaleFeeBp.GetHashCode();
    if (PriceBandMinPercent != 0) hash ^= PriceBandMinPercent.GetHashCode();
    if (PriceBandMaxPercent != 0) hash ^= PriceBandMaxPercent.GetHashCode();
    if (MaxBuyoutPrice != 0L) hash ^= MaxBuyoutPrice.GetHashCode();
    if (MinBidIncrementBp != 0) hash ^= MinBidIncrementBp.GetHashCode();
    if (MinBidIncrementAbs != 0L) hash ^= MinBidIncrementAbs.GetHashCode();
    if (PageSize != 0) hash ^= PageSize.GetHashCode();
    if (HistoryMaxDays != 0) hash ^= HistoryMaxDays.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public override string ToString() {
    // Gives the JSON form of the message, which the DebuggerDisplay attribute on the class also
    // shows.
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public void WriteTo(pb::CodedOutputStream output) {
    // Hands the stream to the buffer-based writer, which calls InternalWriteTo.
    output.WriteRawMessage(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    // Fields are written in field-number order with the list first. An empty list writes no bytes
    // at all, not even its tag.
    durationsHours_.WriteTo(ref output, _repeated_durationsHours_codec);
    if (MaxActivePerCharacter != 0) {
      // Each raw tag is the field number times 8 plus wire type 0 for a varint, so field 2 gives
      // 16 and field 12 gives 96. Every tag here fits in one byte, which is why CalculateSize adds
      // 1 per field.
      output.WriteRawTag(16);
      output.WriteInt32(MaxActivePerCharacter);
    }
    if (ListingFeeBp != 0) {
      output.WriteRawTag(24);
      output.WriteInt32(ListingFeeBp);
    }
    if (ListingFeeMin != 0L) {
      output.WriteRawTag(32);
      output.WriteInt64(ListingFeeMin);
    }
    if (SaleFeeBp != 0) {
      output.WriteRawTag(40);
      output.WriteInt32(SaleFeeBp);
    }
    if (PriceBandMinPercent != 0) {
      output.WriteRawTag(48);
      output.WriteInt32(PriceBandMinPercent);
    }
    if (PriceBandMaxPercent != 0) {
      output.WriteRawTag(56);
      output.WriteInt32(PriceBandMaxPercent);
    }
    if (MaxBuyoutPrice != 0L) {
      output.WriteRawTag(64);
      output.WriteInt64(MaxBuyoutPrice);
    }
    if (MinBidIncrementBp != 0) {
      output.WriteRawTag(72);
      output.WriteInt32(MinBidIncrementBp);
    }
    if (MinBidIncrementAbs != 0L) {
      output.WriteRawTag(80);
      output.WriteInt64(MinBidIncrementAbs);
    }
    if (PageSize != 0) {
      output.WriteRawTag(88);
      output.WriteInt32(PageSize);
    }
    if (HistoryMaxDays != 0) {
      output.WriteRawTag(96);
      output.WriteInt32(HistoryMaxDays);
    }
    // Unknown fields go out after all known ones, in the order they were read.
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public int CalculateSize() {
    // Mirrors InternalWriteTo step by step with the same zero checks, so the total equals the
    // number of bytes written. Any change to one method must be repeated in the other.
    int size = 0;
    size += durationsHours_.CalculateSize(_repeated_durationsHours_codec);
    if (MaxActivePerCharacter != 0) {
      // A varint takes one byte per 7 bits, so a value of 300 takes 2 bytes and this adds 3 in
      // all. A negative int32 is sign-extended and takes 10 bytes.
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(MaxActivePerCharacter);
    }
    if (ListingFeeBp != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(ListingFeeBp);
    }
    if (ListingFeeMin != 0L) {
      size += 1 + pb::CodedOutputStream.ComputeInt64Size(ListingFeeMin);
    }
    if (SaleFeeBp != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(SaleFeeBp);
    }
    if (PriceBandMinPercent != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(PriceBandMinPercent);
    }
    if (PriceBandMaxPercent != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(PriceBandMaxPercent);
    }
    if (MaxBuyoutPrice != 0L) {
      size += 1 + pb::CodedOutputStream.ComputeInt64Size(MaxBuyoutPrice);
    }
    if (MinBidIncrementBp != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(MinBidIncrementBp);
    }
    if (MinBidIncrementAbs != 0L) {
      size += 1 + pb::CodedOutputStream.ComputeInt64Size(MinBidIncrementAbs);
    }
    if (PageSize != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(PageSize);
    }
    if (HistoryMaxDays != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(HistoryMaxDays);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public void MergeFrom(AuctionRulesInfo other) {
    // Merging a null message is a no-op.
    if (other == null) {
      return;
    }
    // Appends rather than replaces: merging a list [24, 48] into [12] gives [12, 24, 48].
    durationsHours_.Add(other.durationsHours_);
    // A scalar is overwritten only when other's value is non-zero, so a merge can never reset a
    // field to 0. To clear a field, set its property directly.
    if (other.MaxActivePerCharacter != 0) {
      MaxActivePerCharacter = other.MaxActivePerCharacter;
    }
    if (other.ListingFeeBp != 0) {
      ListingFeeBp = other.ListingFeeBp;
    }
    if (other.ListingFeeMin != 0L) {
      ListingFeeMin = other.ListingFeeMin;
    }
    if (other.SaleFeeBp != 0) {
      SaleFeeBp = other.SaleFeeBp;
    }
    if (other.PriceBandMinPercent != 0) {
      PriceBandMinPercent = other.PriceBandMinPercent;
    }
    if (other.PriceBandMaxPercent != 0) {
      PriceBandMaxPercent = other.PriceBandMaxPercent;
    }
    if (other.MaxBuyoutPrice != 0L) {
      MaxBuyoutPrice = other.MaxBuyoutPrice;
    }
    if (other.MinBidIncrementBp != 0) {
      MinBidIncrementBp = other.MinBidIncrementBp;
    }
    if (other.MinBidIncrementAbs != 0L) {
      MinBidIncrementAbs = other.MinBidIncrementAbs;
    }
    if (other.PageSize != 0) {
      PageSize = other.PageSize;
    }
    if (other.HistoryMaxDays != 0) {
      HistoryMaxDays = other.HistoryMaxDays;
    }
    // Combines both unknown-field sets and stores the result, which may be a new set when this one
    // was null.
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public void MergeFrom(pb::CodedInputStream input) {
    // Hands the stream to the buffer-based reader, which calls InternalMergeFrom. Fields already
    // set stay unless the input overwrites them.
    input.ReadRawMessage(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    // ReadTag returns 0 at the end of input, which ends the loop. Each tag selects one field, and
    // the matching read consumes its value before the next tag is read.
    while ((tag = input.ReadTag()) != 0) {
    // Wire type 4 closes a group, so control returns to the reader that opened it, leaving the
    // remaining input unread by this message.
    if ((tag & 7) == 4) {
      // Abort on any end group tag.
      return;
    }
    switch(tag) {
        default:
          // Unrecognised tags are kept rather than dropped. This includes a known field number
          // arriving with an unexpected wire type, such as tag 17 for field 2.
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
          break;
        // Tag 10 is the packed form and tag 8 is a single unpacked varint (1 << 3 | 0). Accepting
        // both lets the list read either encoding, and every read appends.
        case 10:
        case 8: {
          durationsHours_.AddEntriesFrom(ref input, _repeated_durationsHours_codec);
          break;
        }
        case 16: {
          // A repeated scalar tag overwrites the earlier value, so the last occurrence in the
          // input wins.
          MaxActivePerCharacter = input.ReadInt32();
          break;
        }
        case 24: {
          ListingFeeBp = input.ReadInt32();
          break;
        }
        case 32: {
          // Values are read as int64 varints, matching the WriteInt64 call for this field.
          ListingFeeMin = input.ReadInt64();
          break;
        }
        case 40: {
          SaleFeeBp = input.ReadInt32();
          break;
        }
        case 48: {
          PriceBandMinPercent = input.ReadInt32();
          break;
        }
        case 56: {
          PriceBandMaxPercent = input.ReadInt32();
          break;
        }
        case 64: {
          MaxBuyoutPrice = input.ReadInt64();
          break;
        }
        case 72: {
          MinBidIncrementBp = input.ReadInt32();
          break;
        }
        case 80: {
          MinBidIncrementAbs = input.ReadInt64();
          break;
        }
        case 88: {
          PageSize = input.ReadInt32();
          break;
        }
        case 96: {
          // A zero read here is stored as is, but it will not be written back out.
          HistoryMaxDays = input.ReadInt32();
          break;
        }
      }
    }
  }

}

#endregion

}
