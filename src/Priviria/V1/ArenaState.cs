/*
 * Defines two protocol buffer message classes: ArenaState, an arena queue or match snapshot, and
 * StatEntry, a key with a 64-bit value. Parser or MergeFrom(CodedInputStream) hands the bytes to
 * InternalMergeFrom, which dispatches on each wire tag and keeps unrecognised tags in
 * _unknownFields. WriteTo goes through InternalWriteTo, which skips fields holding their default
 * value, and CalculateSize must predict exactly the bytes that method writes. Clone and the copy
 * constructor make deep copies, and MergeFrom(other) overlays one message onto another.
 */
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using System;
using System.Diagnostics;

namespace Priviria.V1
{
    // Arena matchmaking / match snapshot as reported by the server.
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class ArenaState : IMessage<ArenaState>, IMessage, IEquatable<ArenaState>, IDeepCloneable<ArenaState>, IBufferMessage
    {
        /// <summary>
        /// The factory gives the parser a fresh empty instance to fill, so each parse starts from
        /// default values.
        /// </summary>
        private static readonly MessageParser<ArenaState> _parser = new MessageParser<ArenaState>(() => new ArenaState());
        /// <summary>
        /// Codec tags follow field number times eight plus wire type: players are field 6 with
        /// length-delimited type 2, giving 50, and ratings below are field 10, giving 82.
        /// </summary>
        private static readonly FieldCodec<ArenaPlayerInfo> _repeated_players_codec = FieldCodec.ForMessage(50u, ArenaPlayerInfo.Parser);
        private static readonly FieldCodec<ArenaRatingInfo> _repeated_ratings_codec = FieldCodec.ForMessage(82u, ArenaRatingInfo.Parser);

        /// <summary>
        /// Each wire tag is built from these numbers, for example Stage (1, varint) gives 8, ModeId
        /// (2, length-delimited) gives 18, QueueSize (13, varint) gives 104.
        /// </summary>
        public const int StageFieldNumber = 1;
        public const int ModeIdFieldNumber = 2;
        public const int QueuedAtUnixMsFieldNumber = 3;
        public const int MatchIdFieldNumber = 4;
        public const int AcceptDeadlineUnixMsFieldNumber = 5;
        public const int PlayersFieldNumber = 6;
        public const int MatchFieldNumber = 7;
        public const int OwnTeamFieldNumber = 8;
        public const int ResultFieldNumber = 9;
        public const int RatingsFieldNumber = 10;
        public const int CooldownUntilUnixMsFieldNumber = 11;
        public const int ReasonFieldNumber = 12;
        public const int QueueSizeFieldNumber = 13;

        /// <summary>
        /// Stays null until a tag outside the switch in InternalMergeFrom is read; those bytes are
        /// kept and written back out so they survive a round trip.
        /// </summary>
        private UnknownFieldSet _unknownFields;
        private ArenaStage stage_;
        /// <summary>
        /// String fields start as "" and their setters reject null, so the Length checks in
        /// hashing, sizing and writing can read them without a null check.
        /// </summary>
        private string modeId_ = "";
        private long queuedAtUnixMs_;
        private string matchId_ = "";
        private long acceptDeadlineUnixMs_;
        /// <summary>
        /// Repeated fields are readonly and have no property setter; callers change their contents
        /// in place. Only the copy constructor assigns them a different list.
        /// </summary>
        private readonly RepeatedField<ArenaPlayerInfo> players_ = new RepeatedField<ArenaPlayerInfo>();
        /// <summary>
        /// A null submessage means the field is absent; a non-null but empty instance is still
        /// written, as a zero-length field.
        /// </summary>
        private ArenaMatchInfo match_;
        private int ownTeam_;
        private ArenaResultInfo result_;
        private readonly RepeatedField<ArenaRatingInfo> ratings_ = new RepeatedField<ArenaRatingInfo>();
        private long cooldownUntilUnixMs_;
        private string reason_ = "";
        private int queueSize_;

        public static MessageParser<ArenaState> Parser => _parser;

        public static MessageDescriptor Descriptor => SnapshotReflection.Descriptor.MessageTypes[185];

        MessageDescriptor IMessage.Descriptor => Descriptor;

        public ArenaState()
        {
        }

        /// <summary>
        /// Scalars and immutable strings are assigned directly, while both lists and both
        /// submessages are cloned, so later edits to either copy do not reach the other.
        /// </summary>
        public ArenaState(ArenaState other) : this()
        {
            stage_ = other.stage_;
            modeId_ = other.modeId_;
            queuedAtUnixMs_ = other.queuedAtUnixMs_;
            matchId_ = other.matchId_;
            acceptDeadlineUnixMs_ = other.acceptDeadlineUnixMs_;
            players_ = other.players_.Clone();
            match_ = other.match_ != null ? other.match_.Clone() : null;
            ownTeam_ = other.ownTeam_;
            result_ = other.result_ != null ? other.result_.Clone() : null;
            ratings_ = other.ratings_.Clone();
            cooldownUntilUnixMs_ = other.cooldownUntilUnixMs_;
            reason_ = other.reason_;
            queueSize_ = other.queueSize_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        public ArenaState Clone() => new ArenaState(this);

        public ArenaStage Stage
        {
            get { return stage_; }
            set { stage_ = value; }
        }

        public string ModeId
        {
            get { return modeId_; }
            // ProtoPreconditions.CheckNotNull throws ArgumentNullException for null; use "" to
            // clear the field.
            set { modeId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public long QueuedAtUnixMs
        {
            get { return queuedAtUnixMs_; }
            set { queuedAtUnixMs_ = value; }
        }

        public string MatchId
        {
            get { return matchId_; }
            set { matchId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public long AcceptDeadlineUnixMs
        {
            get { return acceptDeadlineUnixMs_; }
            set { acceptDeadlineUnixMs_ = value; }
        }

        /// <summary>
        /// Replace the list's contents with Clear and Add, since the property cannot be reassigned.
        /// </summary>
        public RepeatedField<ArenaPlayerInfo> Players => players_;

        public ArenaMatchInfo Match
        {
            get { return match_; }
            set { match_ = value; }
        }

        public int OwnTeam
        {
            get { return ownTeam_; }
            set { ownTeam_ = value; }
        }

        public ArenaResultInfo Result
        {
            get { return result_; }
            set { result_ = value; }
        }

        public RepeatedField<ArenaRatingInfo> Ratings => ratings_;

        public long CooldownUntilUnixMs
        {
            get { return cooldownUntilUnixMs_; }
            set { cooldownUntilUnixMs_ = value; }
        }

        public string Reason
        {
            get { return reason_; }
            set { reason_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public int QueueSize
        {
            get { return queueSize_; }
            set { queueSize_ = value; }
        }

        /// <summary>
        /// A null or non-ArenaState argument becomes null through the as cast and compares unequal.
        /// </summary>
        public override bool Equals(object other) => Equals(other as ArenaState);

        /// <summary>
        /// RepeatedField.Equals compares elements pairwise in order, and object.Equals treats two
        /// null submessages as equal. Unknown fields take part too, so messages that differ only in
        /// unread data are not equal.
        /// </summary>
        public bool Equals(ArenaState other)
        {
            if (other == null) return false;
            if (ReferenceEquals(other, this)) return true;
            if (Stage != other.Stage) return false;
            if (ModeId != other.ModeId) return false;
            if (QueuedAtUnixMs != other.QueuedAtUnixMs) return false;
            if (MatchId != other.MatchId) return false;
            if (AcceptDeadlineUnixMs != other.AcceptDeadlineUnixMs) return false;
            if (!players_.Equals(other.players_)) return false;
            if (!object.Equals(Match, other.Match)) return false;
            if (OwnTeam != other.OwnTeam) return false;
            if (!object.Equals(Result, other.Result)) return false;
            if (!ratings_.Equals(other.ratings_)) return false;
            if (CooldownUntilUnixMs != other.CooldownUntilUnixMs) return false;
            if (Reason != other.Reason) return false;
            if (QueueSize != other.QueueSize) return false;
            return object.Equals(_unknownFields, other._unknownFields);
        }

        /// <summary>
        /// Starts at 1 and XORs in only non-default fields, matching the fields InternalWriteTo
        /// emits; both lists are always mixed in, even when empty.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 1;
            if (Stage != default(ArenaStage)) hash ^= Stage.GetHashCode();
            if (ModeId.Length != 0) hash ^= ModeId.GetHashCode();
            if (QueuedAtUnixMs != 0L) hash ^= QueuedAtUnixMs.GetHashCode();
            if (MatchId.Length != 0) hash ^= MatchId.GetHashCode();
            if (AcceptDeadlineUnixMs != 0L) hash ^= AcceptDeadlineUnixMs.GetHashCode();
            hash ^= players_.GetHashCode();
            if (match_ != null) hash ^= Match.GetHashCode();
            if (OwnTeam != 0) hash ^= OwnTeam.GetHashCode();
            if (result_ != null) hash ^= Result.GetHashCode();
            hash ^= ratings_.GetHashCode();
            if (CooldownUntilUnixMs != 0L) hash ^= CooldownUntilUnixMs.GetHashCode();
            if (Reason.Length != 0) hash ^= Reason.GetHashCode();
            if (QueueSize != 0) hash ^= QueueSize.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        public override string ToString() => JsonFormatter.ToDiagnosticString(this);

        public void WriteTo(CodedOutputStream output)
        {
            // WriteRawMessage calls back into IBufferMessage.InternalWriteTo below.
            output.WriteRawMessage(this);
        }

        /// <summary>
        /// Fields are written in field-number order and zero, empty-string and null values are
        /// skipped. For example QueueSize 5 produces tag 104 and varint 5, two bytes, while
        /// QueueSize 0 writes nothing.
        /// </summary>
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (Stage != default(ArenaStage))
            {
                output.WriteRawTag(8);
                output.WriteEnum((int)Stage);
            }
            if (ModeId.Length != 0)
            {
                output.WriteRawTag(18);
                output.WriteString(ModeId);
            }
            if (QueuedAtUnixMs != 0L)
            {
                output.WriteRawTag(24);
                output.WriteInt64(QueuedAtUnixMs);
            }
            if (MatchId.Length != 0)
            {
                output.WriteRawTag(34);
                output.WriteString(MatchId);
            }
            if (AcceptDeadlineUnixMs != 0L)
            {
                output.WriteRawTag(40);
                output.WriteInt64(AcceptDeadlineUnixMs);
            }
            // The codec writes each player as its own tag 50, length and body; an empty list
            // writes no bytes.
            players_.WriteTo(ref output, _repeated_players_codec);
            // Presence rather than content decides this, so an empty Match is still emitted as tag
            // 58 with length 0 and is non-null again after parsing.
            if (match_ != null)
            {
                output.WriteRawTag(58);
                output.WriteMessage(Match);
            }
            if (OwnTeam != 0)
            {
                output.WriteRawTag(64);
                output.WriteInt32(OwnTeam);
            }
            if (result_ != null)
            {
                output.WriteRawTag(74);
                output.WriteMessage(Result);
            }
            ratings_.WriteTo(ref output, _repeated_ratings_codec);
            if (CooldownUntilUnixMs != 0L)
            {
                output.WriteRawTag(88);
                output.WriteInt64(CooldownUntilUnixMs);
            }
            if (Reason.Length != 0)
            {
                output.WriteRawTag(98);
                output.WriteString(Reason);
            }
            if (QueueSize != 0)
            {
                output.WriteRawTag(104);
                output.WriteInt32(QueueSize);
            }
            // Unknown fields go last, after every known field.
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        /// <summary>
        /// Must add up the same fields as InternalWriteTo. Every tag here is below 128, so each
        /// costs one byte, hence the 1 +. QueueSize 5 costs 1 + 1 = 2, and a negative int32 is
        /// sign-extended and costs 1 + 10.
        /// </summary>
        public int CalculateSize()
        {
            int size = 0;
            if (Stage != default(ArenaStage)) size += 1 + CodedOutputStream.ComputeEnumSize((int)Stage);
            if (ModeId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(ModeId);
            if (QueuedAtUnixMs != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(QueuedAtUnixMs);
            if (MatchId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(MatchId);
            if (AcceptDeadlineUnixMs != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(AcceptDeadlineUnixMs);
            size += players_.CalculateSize(_repeated_players_codec);
            if (match_ != null) size += 1 + CodedOutputStream.ComputeMessageSize(Match);
            if (OwnTeam != 0) size += 1 + CodedOutputStream.ComputeInt32Size(OwnTeam);
            if (result_ != null) size += 1 + CodedOutputStream.ComputeMessageSize(Result);
            size += ratings_.CalculateSize(_repeated_ratings_codec);
            if (CooldownUntilUnixMs != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(CooldownUntilUnixMs);
            if (Reason.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Reason);
            if (QueueSize != 0) size += 1 + CodedOutputStream.ComputeInt32Size(QueueSize);
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        /// <summary>
        /// Non-default scalars and strings in other overwrite ours, lists are appended and
        /// submessages merge recursively. A default in other therefore never clears a field: with
        /// our QueueSize 5 and theirs 0, ours stays 5.
        /// </summary>
        public void MergeFrom(ArenaState other)
        {
            if (other == null) return;
            if (other.Stage != default(ArenaStage)) Stage = other.Stage;
            if (other.ModeId.Length != 0) ModeId = other.ModeId;
            if (other.QueuedAtUnixMs != 0L) QueuedAtUnixMs = other.QueuedAtUnixMs;
            if (other.MatchId.Length != 0) MatchId = other.MatchId;
            if (other.AcceptDeadlineUnixMs != 0L) AcceptDeadlineUnixMs = other.AcceptDeadlineUnixMs;
            // Appends rather than replaces, so merging the same message twice duplicates its
            // players.
            players_.Add(other.players_);
            if (other.match_ != null)
            {
                // A fresh target is created and filled through MergeFrom, so other's submessage
                // instance is never shared with this one.
                if (match_ == null) Match = new ArenaMatchInfo();
                Match.MergeFrom(other.Match);
            }
            if (other.OwnTeam != 0) OwnTeam = other.OwnTeam;
            if (other.result_ != null)
            {
                if (result_ == null) Result = new ArenaResultInfo();
                Result.MergeFrom(other.Result);
            }
            ratings_.Add(other.ratings_);
            if (other.CooldownUntilUnixMs != 0L) CooldownUntilUnixMs = other.CooldownUntilUnixMs;
            if (other.Reason.Length != 0) Reason = other.Reason;
            if (other.QueueSize != 0) QueueSize = other.QueueSize;
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        /// <summary>
        /// Reads tags until ReadTag returns 0 at the end of input. A scalar that occurs twice keeps
        /// the last value, list tags append, and repeated submessage tags merge into one instance.
        /// </summary>
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0u)
            {
                // Wire type 4 ends a group, so parsing of this message stops and control returns
                // to the reader of the enclosing data.
                if ((tag & 7u) == 4u) return;
                switch (tag)
                {
                    case 8:
                        // The integer is cast without a range check, so values outside the
                        // declared ArenaStage members are kept as they are.
                        Stage = (ArenaStage)input.ReadEnum();
                        break;
                    case 18:
                        ModeId = input.ReadString();
                        break;
                    case 24:
                        QueuedAtUnixMs = input.ReadInt64();
                        break;
                    case 34:
                        MatchId = input.ReadString();
                        break;
                    case 40:
                        AcceptDeadlineUnixMs = input.ReadInt64();
                        break;
                    case 50:
                        // Each occurrence of tag 50 adds elements; players spread across several
                        // tags end up in one list in arrival order.
                        players_.AddEntriesFrom(ref input, _repeated_players_codec);
                        break;
                    case 58:
                        // Later occurrences of field 7 merge into the existing Match instead of
                        // replacing it.
                        if (match_ == null) Match = new ArenaMatchInfo();
                        input.ReadMessage(Match);
                        break;
                    case 64:
                        OwnTeam = input.ReadInt32();
                        break;
                    case 74:
                        if (result_ == null) Result = new ArenaResultInfo();
                        input.ReadMessage(Result);
                        break;
                    case 82:
                        ratings_.AddEntriesFrom(ref input, _repeated_ratings_codec);
                        break;
                    case 88:
                        CooldownUntilUnixMs = input.ReadInt64();
                        break;
                    case 98:
                        Reason = input.ReadString();
                        break;
                    case 104:
                        QueueSize = input.ReadInt32();
                        break;
                    default:
                        // The switch matches whole tags, so a known field number with another wire
                        // type, such as field 1 arriving as tag 10, also lands here and is kept as
                        // unknown data.
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }

    // Named statistic value.
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class StatEntry : IMessage<StatEntry>, IMessage, IEquatable<StatEntry>, IDeepCloneable<StatEntry>, IBufferMessage
    {
        /// <summary>
        /// Parsing starts from a new instance whose Key is "" and Value is 0.
        /// </summary>
        private static readonly MessageParser<StatEntry> _parser = new MessageParser<StatEntry>(() => new StatEntry());

        /// <summary>
        /// Key is length-delimited, giving tag 10, and Value is a varint, giving tag 16.
        /// </summary>
        public const int KeyFieldNumber = 1;
        public const int ValueFieldNumber = 2;

        private UnknownFieldSet _unknownFields;
        private string key_ = "";
        private long value_;

        public static MessageParser<StatEntry> Parser => _parser;

        public static MessageDescriptor Descriptor => SnapshotReflection.Descriptor.MessageTypes[186];

        MessageDescriptor IMessage.Descriptor => Descriptor;

        public StatEntry()
        {
        }

        /// <summary>
        /// Both fields are value-like, so the only deep copy is the unknown field set.
        /// </summary>
        public StatEntry(StatEntry other) : this()
        {
            key_ = other.key_;
            value_ = other.value_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        public StatEntry Clone() => new StatEntry(this);

        public string Key
        {
            get { return key_; }
            // Null is rejected by CheckNotNull; "" is the empty and default key.
            set { key_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public long Value
        {
            get { return value_; }
            set { value_ = value; }
        }

        public override bool Equals(object other) => Equals(other as StatEntry);

        /// <summary>
        /// Compares key, value and unknown fields; the same reference returns true before any field
        /// is read.
        /// </summary>
        public bool Equals(StatEntry other)
        {
            if (other == null) return false;
            if (ReferenceEquals(other, this)) return true;
            if (Key != other.Key) return false;
            if (Value != other.Value) return false;
            return object.Equals(_unknownFields, other._unknownFields);
        }

        /// <summary>
        /// An entry with an empty key, zero value and no unknown fields hashes to 1, the same as a
        /// new instance, which it also equals.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 1;
            if (Key.Length != 0) hash ^= Key.GetHashCode();
            if (Value != 0L) hash ^= Value.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        public override string ToString() => JsonFormatter.ToDiagnosticString(this);

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        /// <summary>
        /// Key "wins" with Value 3 writes tag 10, length 4, the four characters, tag 16 and varint
        /// 3, eight bytes in all.
        /// </summary>
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (Key.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteString(Key);
            }
            if (Value != 0L)
            {
                output.WriteRawTag(16);
                output.WriteInt64(Value);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        /// <summary>
        /// For the "wins" and 3 example this is (1 + 5) + (1 + 1) = 8, matching InternalWriteTo
        /// byte for byte.
        /// </summary>
        public int CalculateSize()
        {
            int size = 0;
            if (Key.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Key);
            if (Value != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(Value);
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        /// <summary>
        /// An empty key or zero value in other leaves ours unchanged, so merging cannot reset a
        /// field to its default.
        /// </summary>
        public void MergeFrom(StatEntry other)
        {
            if (other == null) return;
            if (other.Key.Length != 0) Key = other.Key;
            if (other.Value != 0L) Value = other.Value;
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            // The last occurrence of each tag wins, and anything else is kept in _unknownFields.
            uint tag;
            while ((tag = input.ReadTag()) != 0u)
            {
                // An end-group tag stops parsing here, as in ArenaState.
                if ((tag & 7u) == 4u) return;
                switch (tag)
                {
                    case 10:
                        Key = input.ReadString();
                        break;
                    case 16:
                        Value = input.ReadInt64();
                        break;
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }
}
