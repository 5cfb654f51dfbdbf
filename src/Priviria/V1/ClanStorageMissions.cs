using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace Priviria.V1
{
    // --- Clan storage log ---
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class ClanStorageLog : IMessage<ClanStorageLog>, IMessage, System.IEquatable<ClanStorageLog>, IDeepCloneable<ClanStorageLog>, IBufferMessage
    {
        private static readonly MessageParser<ClanStorageLog> _parser = new MessageParser<ClanStorageLog>(() => new ClanStorageLog());
        private UnknownFieldSet _unknownFields;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<ClanStorageLog> Parser { get { return _parser; } }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor
        {
            get { return SnapshotReflection.Descriptor.MessageTypes[147]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ClanStorageLog()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ClanStorageLog(ClanStorageLog other) : this()
        {
            entries_ = other.entries_.Clone();
            page_ = other.page_;
            total_ = other.total_;
            pageSize_ = other.pageSize_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ClanStorageLog Clone()
        {
            return new ClanStorageLog(this);
        }

        public const int EntriesFieldNumber = 1;
        private static readonly FieldCodec<ClanStorageLogEntry> _repeated_entries_codec
            = FieldCodec.ForMessage(10, ClanStorageLogEntry.Parser);
        private readonly RepeatedField<ClanStorageLogEntry> entries_ = new RepeatedField<ClanStorageLogEntry>();

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public RepeatedField<ClanStorageLogEntry> Entries
        {
            get { return entries_; }
        }

        public const int PageFieldNumber = 2;
        private int page_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int Page
        {
            get { return page_; }
            set { page_ = value; }
        }

        public const int TotalFieldNumber = 3;
        private long total_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public long Total
        {
            get { return total_; }
            set { total_ = value; }
        }

        public const int PageSizeFieldNumber = 4;
        private int pageSize_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int PageSize
        {
            get { return pageSize_; }
            set { pageSize_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as ClanStorageLog);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(ClanStorageLog other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (!entries_.Equals(other.entries_)) return false;
            if (Page != other.Page) return false;
            if (Total != other.Total) return false;
            if (PageSize != other.PageSize) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            hash ^= entries_.GetHashCode();
            if (Page != 0) hash ^= Page.GetHashCode();
            if (Total != 0L) hash ^= Total.GetHashCode();
            if (PageSize != 0) hash ^= PageSize.GetHashCode();
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            entries_.WriteTo(ref output, _repeated_entries_codec);
            if (Page != 0)
            {
                output.WriteRawTag(16);
                output.WriteInt32(Page);
            }
            if (Total != 0L)
            {
                output.WriteRawTag(24);
                output.WriteInt64(Total);
            }
            if (PageSize != 0)
            {
                output.WriteRawTag(32);
                output.WriteInt32(PageSize);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            size += entries_.CalculateSize(_repeated_entries_codec);
            if (Page != 0)
            {
                size += 1 + CodedOutputStream.ComputeInt32Size(Page);
            }
            if (Total != 0L)
            {
                size += 1 + CodedOutputStream.ComputeInt64Size(Total);
            }
            if (PageSize != 0)
            {
                size += 1 + CodedOutputStream.ComputeInt32Size(PageSize);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(ClanStorageLog other)
        {
            if (other == null)
            {
                return;
            }
            entries_.Add(other.entries_);
            if (other.Page != 0)
            {
                Page = other.Page;
            }
            if (other.Total != 0L)
            {
                Total = other.Total;
            }
            if (other.PageSize != 0)
            {
                PageSize = other.PageSize;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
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
                    case 10:
                        entries_.AddEntriesFrom(ref input, _repeated_entries_codec);
                        break;
                    case 16:
                        Page = input.ReadInt32();
                        break;
                    case 24:
                        Total = input.ReadInt64();
                        break;
                    case 32:
                        PageSize = input.ReadInt32();
                        break;
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }

    // --- Clan missions (weekly) ---
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class ClanMissionState : IMessage<ClanMissionState>, IMessage, System.IEquatable<ClanMissionState>, IDeepCloneable<ClanMissionState>, IBufferMessage
    {
        private static readonly MessageParser<ClanMissionState> _parser = new MessageParser<ClanMissionState>(() => new ClanMissionState());
        private UnknownFieldSet _unknownFields;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<ClanMissionState> Parser { get { return _parser; } }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor
        {
            get { return SnapshotReflection.Descriptor.MessageTypes[148]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ClanMissionState()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ClanMissionState(ClanMissionState other) : this()
        {
            missionId_ = other.missionId_;
            goal_ = other.goal_;
            progress_ = other.progress_;
            completed_ = other.completed_;
            completedAtUnixMs_ = other.completedAtUnixMs_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ClanMissionState Clone()
        {
            return new ClanMissionState(this);
        }

        public const int MissionIdFieldNumber = 1;
        private string missionId_ = "";

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string MissionId
        {
            get { return missionId_; }
            set { missionId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int GoalFieldNumber = 2;
        private long goal_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public long Goal
        {
            get { return goal_; }
            set { goal_ = value; }
        }

        public const int ProgressFieldNumber = 3;
        private long progress_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public long Progress
        {
            get { return progress_; }
            set { progress_ = value; }
        }

        public const int CompletedFieldNumber = 4;
        private bool completed_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Completed
        {
            get { return completed_; }
            set { completed_ = value; }
        }

        public const int CompletedAtUnixMsFieldNumber = 5;
        private long completedAtUnixMs_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public long CompletedAtUnixMs
        {
            get { return completedAtUnixMs_; }
            set { completedAtUnixMs_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as ClanMissionState);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(ClanMissionState other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (MissionId != other.MissionId) return false;
            if (Goal != other.Goal) return false;
            if (Progress != other.Progress) return false;
            if (Completed != other.Completed) return false;
            if (CompletedAtUnixMs != other.CompletedAtUnixMs) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (MissionId.Length != 0) hash ^= MissionId.GetHashCode();
            if (Goal != 0L) hash ^= Goal.GetHashCode();
            if (Progress != 0L) hash ^= Progress.GetHashCode();
            if (Completed) hash ^= Completed.GetHashCode();
            if (CompletedAtUnixMs != 0L) hash ^= CompletedAtUnixMs.GetHashCode();
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (MissionId.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteString(MissionId);
            }
            if (Goal != 0L)
            {
                output.WriteRawTag(16);
                output.WriteInt64(Goal);
            }
            if (Progress != 0L)
            {
                output.WriteRawTag(24);
                output.WriteInt64(Progress);
            }
            if (Completed)
            {
                output.WriteRawTag(32);
                output.WriteBool(Completed);
            }
            if (CompletedAtUnixMs != 0L)
            {
                output.WriteRawTag(40);
                output.WriteInt64(CompletedAtUnixMs);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (MissionId.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(MissionId);
            }
            if (Goal != 0L)
            {
                size += 1 + CodedOutputStream.ComputeInt64Size(Goal);
            }
            if (Progress != 0L)
            {
                size += 1 + CodedOutputStream.ComputeInt64Size(Progress);
            }
            if (Completed)
            {
                size += 1 + 1;
            }
            if (CompletedAtUnixMs != 0L)
            {
                size += 1 + CodedOutputStream.ComputeInt64Size(CompletedAtUnixMs);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(ClanMissionState other)
        {
            if (other == null)
            {
                return;
            }
            if (other.MissionId.Length != 0)
            {
                MissionId = other.MissionId;
            }
            if (other.Goal != 0L)
            {
                Goal = other.Goal;
            }
            if (other.Progress != 0L)
            {
                Progress = other.Progress;
            }
            if (other.Completed)
            {
                Completed = other.Completed;
            }
            if (other.CompletedAtUnixMs != 0L)
            {
                CompletedAtUnixMs = other.CompletedAtUnixMs;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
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
                    case 10:
                        MissionId = input.ReadString();
                        break;
                    case 16:
                        Goal = input.ReadInt64();
                        break;
                    case 24:
                        Progress = input.ReadInt64();
                        break;
                    case 32:
                        Completed = input.ReadBool();
                        break;
                    case 40:
                        CompletedAtUnixMs = input.ReadInt64();
                        break;
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }

    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class ClanMissionsState : IMessage<ClanMissionsState>, IMessage, System.IEquatable<ClanMissionsState>, IDeepCloneable<ClanMissionsState>, IBufferMessage
    {
        private static readonly MessageParser<ClanMissionsState> _parser = new MessageParser<ClanMissionsState>(() => new ClanMissionsState());
        private UnknownFieldSet _unknownFields;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<ClanMissionsState> Parser { get { return _parser; } }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor
        {
            get { return SnapshotReflection.Descriptor.MessageTypes[149]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ClanMissionsState()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ClanMissionsState(ClanMissionsState other) : this()
        {
            weekStartUnixMs_ = other.weekStartUnixMs_;
            weekEndUnixMs_ = other.weekEndUnixMs_;
            missions_ = other.missions_.Clone();
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ClanMissionsState Clone()
        {
            return new ClanMissionsState(this);
        }

        public const int WeekStartUnixMsFieldNumber = 1;
        private long weekStartUnixMs_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public long WeekStartUnixMs
        {
            get { return weekStartUnixMs_; }
            set { weekStartUnixMs_ = value; }
        }

        public const int WeekEndUnixMsFieldNumber = 2;
        private long weekEndUnixMs_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public long WeekEndUnixMs
        {
            get { return weekEndUnixMs_; }
            set { weekEndUnixMs_ = value; }
        }

        public const int MissionsFieldNumber = 3;
        private static readonly FieldCodec<ClanMissionState> _repeated_missions_codec
            = FieldCodec.ForMessage(26, ClanMissionState.Parser);
        private readonly RepeatedField<ClanMissionState> missions_ = new RepeatedField<ClanMissionState>();

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public RepeatedField<ClanMissionState> Missions
        {
            get { return missions_; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as ClanMissionsState);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(ClanMissionsState other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (WeekStartUnixMs != other.WeekStartUnixMs) return false;
            if (WeekEndUnixMs != other.WeekEndUnixMs) return false;
            if (!missions_.Equals(other.missions_)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (WeekStartUnixMs != 0L) hash ^= WeekStartUnixMs.GetHashCode();
            if (WeekEndUnixMs != 0L) hash ^= WeekEndUnixMs.GetHashCode();
            hash ^= missions_.GetHashCode();
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (WeekStartUnixMs != 0L)
            {
                output.WriteRawTag(8);
                output.WriteInt64(WeekStartUnixMs);
            }
            if (WeekEndUnixMs != 0L)
            {
                output.WriteRawTag(16);
                output.WriteInt64(WeekEndUnixMs);
            }
            missions_.WriteTo(ref output, _repeated_missions_codec);
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (WeekStartUnixMs != 0L)
            {
                size += 1 + CodedOutputStream.ComputeInt64Size(WeekStartUnixMs);
            }
            if (WeekEndUnixMs != 0L)
            {
                size += 1 + CodedOutputStream.ComputeInt64Size(WeekEndUnixMs);
            }
            size += missions_.CalculateSize(_repeated_missions_codec);
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(ClanMissionsState other)
        {
            if (other == null)
            {
                return;
            }
            if (other.WeekStartUnixMs != 0L)
            {
                WeekStartUnixMs = other.WeekStartUnixMs;
            }
            if (other.WeekEndUnixMs != 0L)
            {
                WeekEndUnixMs = other.WeekEndUnixMs;
            }
            missions_.Add(other.missions_);
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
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
                    case 8:
                        WeekStartUnixMs = input.ReadInt64();
                        break;
                    case 16:
                        WeekEndUnixMs = input.ReadInt64();
                        break;
                    case 26:
                        missions_.AddEntriesFrom(ref input, _repeated_missions_codec);
                        break;
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }
}
