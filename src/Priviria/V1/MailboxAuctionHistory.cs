/*
 * Defines three protocol-buffer message classes: a mailbox collect result with a text reason, a
 * 64-bit id and two 32-bit counts; a point of five 64-bit figures; and a history that holds a
 * kind, an item id and a list of those points. Each class follows the same pattern: a shared
 * parser, a descriptor looked up by position, a copy constructor, and equality, hashing, sizing,
 * writing and merging that skip fields still at their default. Reading is a loop over wire tags
 * that dispatches on the tag and keeps unrecognised fields so they are written back out unchanged.
 * AuctionHistory nests AuctionHistoryPoint as repeated field 3 through a shared codec, so parsing
 * one history parses each point in turn.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace Priviria.V1
{
    // ------------------------------------------------------------------
    // Mailbox & auction-history snapshots
    // ------------------------------------------------------------------

    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class MailboxCollectResult : pb::IMessage<MailboxCollectResult>, pb::IBufferMessage
    {
        /// <summary>
        /// One parser is shared by every caller. Its factory returns an empty instance, which
        /// InternalMergeFrom then fills tag by tag.
        /// </summary>
        private static readonly pb::MessageParser<MailboxCollectResult> _parser = new pb::MessageParser<MailboxCollectResult>(() => new MailboxCollectResult());
        /// <summary>
        /// Stays null until an unrecognised tag is read or merged in. Every null check below treats
        /// null as "no extra fields", so a message that only has known fields adds nothing for them
        /// to the hash, the size or the output.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<MailboxCollectResult> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor
        {
            // The descriptor is picked by position in SnapshotReflection's message list, so this
            // index and the list's order have to stay in step.
            get { return SnapshotReflection.Descriptor.MessageTypes[120]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public MailboxCollectResult()
        {
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public MailboxCollectResult(MailboxCollectResult other) : this()
        {
            // Strings are immutable and the other fields are value types, so plain assignment
            // gives an independent copy. Only the unknown-field set is cloned, so that the two
            // messages do not share it.
            reason_ = other.reason_;
            entryId_ = other.entryId_;
            entriesTaken_ = other.entriesTaken_;
            entriesLeft_ = other.entriesLeft_;
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public MailboxCollectResult Clone()
        {
            return new MailboxCollectResult(this);
        }

        public const int ReasonFieldNumber = 1;
        /// <summary>
        /// Starts as the empty string, and the setter rejects null with an ArgumentNullException.
        /// Because Reason is never null, the Length checks below need no null test.
        /// </summary>
        private string reason_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Reason
        {
            get { return reason_; }
            set { reason_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int EntryIdFieldNumber = 2;
        /// <summary>
        /// Zero is the default and counts as absent: a result with EntryId 0 serialises to nothing
        /// for this field.
        /// </summary>
        private long entryId_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public long EntryId
        {
            get { return entryId_; }
            set { entryId_ = value; }
        }

        public const int EntriesTakenFieldNumber = 3;
        private int entriesTaken_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int EntriesTaken
        {
            get { return entriesTaken_; }
            set { entriesTaken_ = value; }
        }

        public const int EntriesLeftFieldNumber = 4;
        private int entriesLeft_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int EntriesLeft
        {
            get { return entriesLeft_; }
            set { entriesLeft_ = value; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            // A non-MailboxCollectResult argument becomes null through the cast, so the typed
            // overload returns false for it.
            return Equals(other as MailboxCollectResult);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(MailboxCollectResult other)
        {
            // Returns false for null and true for the same instance before comparing any fields.
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            // Every known field is compared by value, and then the unknown-field sets are
            // compared. Two messages that differ only in an unrecognised field are therefore not
            // equal.
            if (Reason != other.Reason) return false;
            if (EntryId != other.EntryId) return false;
            if (EntriesTaken != other.EntriesTaken) return false;
            if (EntriesLeft != other.EntriesLeft) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            // XORs in only the fields that are not at their default. Default fields are skipped,
            // but equal messages still hash alike, because equal messages have the same defaults.
            int hash = 1;
            if (Reason.Length != 0) hash ^= Reason.GetHashCode();
            if (EntryId != 0L) hash ^= EntryId.GetHashCode();
            if (EntriesTaken != 0) hash ^= EntriesTaken.GetHashCode();
            if (EntriesLeft != 0) hash ^= EntriesLeft.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString()
        {
            // Returns the JSON form of the message for debugging, which is also what the class's
            // DebuggerDisplay shows.
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output)
        {
            // WriteRawMessage hands control to InternalWriteTo below, which does the actual
            // encoding.
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output)
        {
            // Fields are written in ascending field-number order and only when not at their
            // default. CalculateSize must skip exactly the same fields, or any length prefix
            // computed from it will disagree with the bytes written.
            if (Reason.Length != 0)
            {
                // Tag 10 is (1 << 3) | 2: field 1 with the length-delimited wire type, followed by
                // the UTF-8 length and bytes.
                output.WriteRawTag(10);
                output.WriteString(Reason);
            }
            if (EntryId != 0L)
            {
                // Tag 16 is (2 << 3) | 0: field 2 as a varint. Tags 24 and 32 below follow the
                // same rule for fields 3 and 4.
                output.WriteRawTag(16);
                output.WriteInt64(EntryId);
            }
            if (EntriesTaken != 0)
            {
                output.WriteRawTag(24);
                output.WriteInt32(EntriesTaken);
            }
            if (EntriesLeft != 0)
            {
                output.WriteRawTag(32);
                output.WriteInt32(EntriesLeft);
            }
            if (_unknownFields != null)
            {
                // Unknown fields go out after all the known ones, in the order in which they were
                // collected.
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (Reason.Length != 0)
            {
                // One byte covers each tag here, because every field number is below 16. For
                // example, Reason "ok" costs 1 + (1 length byte + 2 bytes) = 4.
                size += 1 + pb::CodedOutputStream.ComputeStringSize(Reason);
            }
            if (EntryId != 0L)
            {
                size += 1 + pb::CodedOutputStream.ComputeInt64Size(EntryId);
            }
            if (EntriesTaken != 0)
            {
                // A negative count is sign-extended as a varint and takes 10 bytes, so
                // EntriesTaken = -1 adds 11 bytes, while 5 adds 2.
                size += 1 + pb::CodedOutputStream.ComputeInt32Size(EntriesTaken);
            }
            if (EntriesLeft != 0)
            {
                size += 1 + pb::CodedOutputStream.ComputeInt32Size(EntriesLeft);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(MailboxCollectResult other)
        {
            // Merging null is a no-op rather than an error.
            if (other == null)
            {
                return;
            }
            // Only non-default values overwrite. For example, if this has EntriesLeft 5 and other
            // has 0, the result keeps 5, so a merge can never reset a field to zero or empty.
            if (other.Reason.Length != 0)
            {
                Reason = other.Reason;
            }
            if (other.EntryId != 0L)
            {
                EntryId = other.EntryId;
            }
            if (other.EntriesTaken != 0)
            {
                EntriesTaken = other.EntriesTaken;
            }
            if (other.EntriesLeft != 0)
            {
                EntriesLeft = other.EntriesLeft;
            }
            // Merges the other message's unrecognised fields into this one's set and creates the
            // set if this one had none.
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input)
        {
            // ReadRawMessage hands control to InternalMergeFrom below. Fields present in the input
            // overwrite the current values; absent fields are left as they are.
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input)
        {
            uint tag;
            // ReadTag returns 0 at the end of the input or of the current length limit, which ends
            // the loop.
            while ((tag = input.ReadTag()) != 0)
            {
                // Wire type 4 marks an end-group tag. Returning here leaves that tag for an
                // enclosing group reader instead of treating it as a field.
                if ((tag & 7) == 4)
                {
                    return;
                }
                switch (tag)
                {
                    default:
                        // Any tag not listed below, including a known field number with an
                        // unexpected wire type, is stored as an unknown field instead of failing
                        // the parse.
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10:
                        // When a field appears more than once in the input, each read overwrites
                        // the previous one, so the last value wins.
                        Reason = input.ReadString();
                        break;
                    case 16:
                        EntryId = input.ReadInt64();
                        break;
                    case 24:
                        EntriesTaken = input.ReadInt32();
                        break;
                    case 32:
                        EntriesLeft = input.ReadInt32();
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Message of five 64-bit integer fields. Each is written as a varint and only when it is
    /// non-zero.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class AuctionHistoryPoint : pb::IMessage<AuctionHistoryPoint>, pb::IBufferMessage
    {
        /// <summary>
        /// Shared parser. Its factory creates the empty instance that InternalMergeFrom fills;
        /// AuctionHistory's points codec uses this parser for each element.
        /// </summary>
        private static readonly pb::MessageParser<AuctionHistoryPoint> _parser = new pb::MessageParser<AuctionHistoryPoint>(() => new AuctionHistoryPoint());
        private pb::UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<AuctionHistoryPoint> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor
        {
            // Looked up by position in the same SnapshotReflection list as the neighbouring
            // messages.
            get { return SnapshotReflection.Descriptor.MessageTypes[121]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public AuctionHistoryPoint()
        {
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public AuctionHistoryPoint(AuctionHistoryPoint other) : this()
        {
            // All five fields are value types, so the copy is independent. Only the unknown-field
            // set needs cloning.
            dayUnix_ = other.dayUnix_;
            sales_ = other.sales_;
            volumeUnits_ = other.volumeUnits_;
            volumeMoney_ = other.volumeMoney_;
            medianUnitPrice_ = other.medianUnitPrice_;
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public AuctionHistoryPoint Clone()
        {
            return new AuctionHistoryPoint(this);
        }

        public const int DayUnixFieldNumber = 1;
        private long dayUnix_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public long DayUnix
        {
            get { return dayUnix_; }
            set { dayUnix_ = value; }
        }

        public const int SalesFieldNumber = 2;
        private long sales_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public long Sales
        {
            get { return sales_; }
            set { sales_ = value; }
        }

        public const int VolumeUnitsFieldNumber = 3;
        private long volumeUnits_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public long VolumeUnits
        {
            get { return volumeUnits_; }
            set { volumeUnits_ = value; }
        }

        public const int VolumeMoneyFieldNumber = 4;
        private long volumeMoney_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public long VolumeMoney
        {
            get { return volumeMoney_; }
            set { volumeMoney_ = value; }
        }

        public const int MedianUnitPriceFieldNumber = 5;
        private long medianUnitPrice_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public long MedianUnitPrice
        {
            get { return medianUnitPrice_; }
            set { medianUnitPrice_ = value; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as AuctionHistoryPoint);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(AuctionHistoryPoint other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            // Compares fields in declaration order and stops at the first difference; unknown
            // fields are compared last.
            if (DayUnix != other.DayUnix) return false;
            if (Sales != other.Sales) return false;
            if (VolumeUnits != other.VolumeUnits) return false;
            if (VolumeMoney != other.VolumeMoney) return false;
            if (MedianUnitPrice != other.MedianUnitPrice) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            // A zero figure is skipped, just as it is skipped on the wire.
            if (DayUnix != 0L) hash ^= DayUnix.GetHashCode();
            if (Sales != 0L) hash ^= Sales.GetHashCode();
            if (VolumeUnits != 0L) hash ^= VolumeUnits.GetHashCode();
            if (VolumeMoney != 0L) hash ^= VolumeMoney.GetHashCode();
            if (MedianUnitPrice != 0L) hash ^= MedianUnitPrice.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output)
        {
            if (DayUnix != 0L)
            {
                // Tag 8 is (1 << 3) | 0. Each following field adds 8 to the tag (16, 24, 32, 40),
                // because each is the next field number with the varint wire type.
                output.WriteRawTag(8);
                output.WriteInt64(DayUnix);
            }
            if (Sales != 0L)
            {
                output.WriteRawTag(16);
                output.WriteInt64(Sales);
            }
            if (VolumeUnits != 0L)
            {
                output.WriteRawTag(24);
                output.WriteInt64(VolumeUnits);
            }
            if (VolumeMoney != 0L)
            {
                output.WriteRawTag(32);
                output.WriteInt64(VolumeMoney);
            }
            if (MedianUnitPrice != 0L)
            {
                output.WriteRawTag(40);
                // MedianUnitPrice uses the same int64 varint encoding as the other four fields.
                output.WriteInt64(MedianUnitPrice);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (DayUnix != 0L)
            {
                // ComputeInt64Size returns the varint length. For example, 1 takes 1 byte and 300
                // takes 2, so DayUnix = 300 adds 3 bytes. Any negative value takes 10.
                size += 1 + pb::CodedOutputStream.ComputeInt64Size(DayUnix);
            }
            if (Sales != 0L)
            {
                size += 1 + pb::CodedOutputStream.ComputeInt64Size(Sales);
            }
            if (VolumeUnits != 0L)
            {
                size += 1 + pb::CodedOutputStream.ComputeInt64Size(VolumeUnits);
            }
            if (VolumeMoney != 0L)
            {
                size += 1 + pb::CodedOutputStream.ComputeInt64Size(VolumeMoney);
            }
            if (MedianUnitPrice != 0L)
            {
                size += 1 + pb::CodedOutputStream.ComputeInt64Size(MedianUnitPrice);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(AuctionHistoryPoint other)
        {
            if (other == null)
            {
                return;
            }
            // A zero in other leaves this point's value unchanged, so merging cannot clear a
            // figure back to zero.
            if (other.DayUnix != 0L)
            {
                DayUnix = other.DayUnix;
            }
            if (other.Sales != 0L)
            {
                Sales = other.Sales;
            }
            if (other.VolumeUnits != 0L)
            {
                VolumeUnits = other.VolumeUnits;
            }
            if (other.VolumeMoney != 0L)
            {
                VolumeMoney = other.VolumeMoney;
            }
            if (other.MedianUnitPrice != 0L)
            {
                MedianUnitPrice = other.MedianUnitPrice;
            }
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                // An end-group tag stops this reader and leaves that tag to an enclosing group
                // reader.
                if ((tag & 7) == 4)
                {
                    return;
                }
                switch (tag)
                {
                    default:
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    // Each case tag has to match the tag that InternalWriteTo writes for the same
                    // field. Otherwise a written value would come back as an unknown field.
                    case 8:
                        DayUnix = input.ReadInt64();
                        break;
                    case 16:
                        Sales = input.ReadInt64();
                        break;
                    case 24:
                        VolumeUnits = input.ReadInt64();
                        break;
                    case 32:
                        VolumeMoney = input.ReadInt64();
                        break;
                    case 40:
                        MedianUnitPrice = input.ReadInt64();
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Message holding a kind, an item identifier and a repeated list of AuctionHistoryPoint
    /// messages. Points are read and written through a codec bound to field 3.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class AuctionHistory : pb::IMessage<AuctionHistory>, pb::IBufferMessage
    {
        private static readonly pb::MessageParser<AuctionHistory> _parser = new pb::MessageParser<AuctionHistory>(() => new AuctionHistory());
        private pb::UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<AuctionHistory> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor
        {
            get { return SnapshotReflection.Descriptor.MessageTypes[122]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public AuctionHistory()
        {
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public AuctionHistory(AuctionHistory other) : this()
        {
            // kind_ is an enum value and itemId_ an immutable string, so they are simply assigned.
            kind_ = other.kind_;
            itemId_ = other.itemId_;
            // Clone gives the new message its own RepeatedField, so adding or removing points on
            // the copy does not change the original's list.
            points_ = other.points_.Clone();
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public AuctionHistory Clone()
        {
            return new AuctionHistory(this);
        }

        public const int KindFieldNumber = 1;
        /// <summary>
        /// Holds an AuctionItemKind. Its zero value, default(AuctionItemKind), counts as unset and
        /// is never written.
        /// </summary>
        private AuctionItemKind kind_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public AuctionItemKind Kind
        {
            get { return kind_; }
            set { kind_ = value; }
        }

        public const int ItemIdFieldNumber = 2;
        private string itemId_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string ItemId
        {
            get { return itemId_; }
            // A null item id is rejected, so ItemId.Length can be checked without a null test.
            set { itemId_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int PointsFieldNumber = 3;
        /// <summary>
        /// Tag 26 is (3 &lt;&lt; 3) | 2: each point is written as its own length-delimited record
        /// under field 3, and each one is read back with AuctionHistoryPoint.Parser.
        /// </summary>
        private static readonly pb::FieldCodec<AuctionHistoryPoint> _repeated_points_codec
            = pb::FieldCodec.ForMessage(26, AuctionHistoryPoint.Parser);
        /// <summary>
        /// The field is readonly and the Points property has no setter, so callers change the list
        /// in place rather than replace it.
        /// </summary>
        private readonly pbc::RepeatedField<AuctionHistoryPoint> points_ = new pbc::RepeatedField<AuctionHistoryPoint>();
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::RepeatedField<AuctionHistoryPoint> Points
        {
            get { return points_; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as AuctionHistory);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(AuctionHistory other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (Kind != other.Kind) return false;
            if (ItemId != other.ItemId) return false;
            // RepeatedField equality compares element by element in order, so the same points in a
            // different order make the histories unequal.
            if (!points_.Equals(other.points_)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (Kind != default(AuctionItemKind)) hash ^= Kind.GetHashCode();
            if (ItemId.Length != 0) hash ^= ItemId.GetHashCode();
            // The list's hash is always XORed in, even when the list is empty; unlike the scalar
            // fields, it has no default-skip check.
            hash ^= points_.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output)
        {
            if (Kind != default(AuctionItemKind))
            {
                // Tag 8 is field 1 as a varint; the enum is written as its integer value.
                output.WriteRawTag(8);
                output.WriteEnum((int)Kind);
            }
            if (ItemId.Length != 0)
            {
                // Tag 18 is (2 << 3) | 2: the item id as a length-delimited string.
                output.WriteRawTag(18);
                output.WriteString(ItemId);
            }
            // Writes each point with tag 26 and a length prefix. An empty list writes nothing.
            points_.WriteTo(ref output, _repeated_points_codec);
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (Kind != default(AuctionItemKind))
            {
                size += 1 + pb::CodedOutputStream.ComputeEnumSize((int)Kind);
            }
            if (ItemId.Length != 0)
            {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(ItemId);
            }
            // For each point this counts one tag byte, the varint of the point's own
            // CalculateSize, and that size. For example, a point with only DayUnix = 300 is 3
            // bytes, which adds 1 + 1 + 3 = 5.
            size += points_.CalculateSize(_repeated_points_codec);
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(AuctionHistory other)
        {
            if (other == null)
            {
                return;
            }
            // Kind and ItemId follow the same rule as the scalar fields: only a non-default value
            // from other replaces the current one.
            if (other.Kind != default(AuctionItemKind))
            {
                Kind = other.Kind;
            }
            if (other.ItemId.Length != 0)
            {
                ItemId = other.ItemId;
            }
            // Points are appended, not replaced. Merging a history of 2 points into one of 3 gives
            // 5, with this history's points first.
            points_.Add(other.points_);
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4)
                {
                    return;
                }
                switch (tag)
                {
                    default:
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 8:
                        // The enum is cast from the raw integer that was read.
                        Kind = (AuctionItemKind)input.ReadEnum();
                        break;
                    case 18:
                        ItemId = input.ReadString();
                        break;
                    case 26:
                        // Every tag-26 record read is appended as a new point, so points spread
                        // across separate occurrences in the input are gathered into one list in
                        // arrival order.
                        points_.AddEntriesFrom(ref input, _repeated_points_codec);
                        break;
                }
            }
        }
    }
}
