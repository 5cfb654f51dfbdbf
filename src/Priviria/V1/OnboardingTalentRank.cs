using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace Priviria.V1
{
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class OnboardingState : IMessage<OnboardingState>, IMessage, IEquatable<OnboardingState>, IDeepCloneable<OnboardingState>, IBufferMessage
    {
        private static readonly MessageParser<OnboardingState> _parser = new MessageParser<OnboardingState>(() => new OnboardingState());

        private UnknownFieldSet _unknownFields;

        public const int CodeFieldNumber = 1;
        private string code_ = "";

        public const int StepFieldNumber = 2;
        private int step_;

        public const int TotalFieldNumber = 3;
        private int total_;

        public const int QuestIdFieldNumber = 4;
        private string questId_ = "";

        public const int StatusFieldNumber = 5;
        private OnboardingStatus status_;

        public const int MinLevelFieldNumber = 6;
        private int minLevel_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<OnboardingState> Parser
        {
            get { return _parser; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor
        {
            get { return SnapshotReflection.Descriptor.MessageTypes[19]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public OnboardingState()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public OnboardingState(OnboardingState other) : this()
        {
            code_ = other.code_;
            step_ = other.step_;
            total_ = other.total_;
            questId_ = other.questId_;
            status_ = other.status_;
            minLevel_ = other.minLevel_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public OnboardingState Clone()
        {
            return new OnboardingState(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string Code
        {
            get { return code_; }
            set { code_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int Step
        {
            get { return step_; }
            set { step_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int Total
        {
            get { return total_; }
            set { total_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string QuestId
        {
            get { return questId_; }
            set { questId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public OnboardingStatus Status
        {
            get { return status_; }
            set { status_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int MinLevel
        {
            get { return minLevel_; }
            set { minLevel_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as OnboardingState);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(OnboardingState other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (Code != other.Code) return false;
            if (Step != other.Step) return false;
            if (Total != other.Total) return false;
            if (QuestId != other.QuestId) return false;
            if (Status != other.Status) return false;
            if (MinLevel != other.MinLevel) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (Code.Length != 0) hash ^= Code.GetHashCode();
            if (Step != 0) hash ^= Step.GetHashCode();
            if (Total != 0) hash ^= Total.GetHashCode();
            if (QuestId.Length != 0) hash ^= QuestId.GetHashCode();
            if (Status != default(OnboardingStatus)) hash ^= Status.GetHashCode();
            if (MinLevel != 0) hash ^= MinLevel.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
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
            if (Code.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteString(Code);
            }
            if (Step != 0)
            {
                output.WriteRawTag(16);
                output.WriteInt32(Step);
            }
            if (Total != 0)
            {
                output.WriteRawTag(24);
                output.WriteInt32(Total);
            }
            if (QuestId.Length != 0)
            {
                output.WriteRawTag(34);
                output.WriteString(QuestId);
            }
            if (Status != default(OnboardingStatus))
            {
                output.WriteRawTag(40);
                output.WriteEnum((int)Status);
            }
            if (MinLevel != 0)
            {
                output.WriteRawTag(48);
                output.WriteInt32(MinLevel);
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
            if (Code.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Code);
            if (Step != 0) size += 1 + CodedOutputStream.ComputeInt32Size(Step);
            if (Total != 0) size += 1 + CodedOutputStream.ComputeInt32Size(Total);
            if (QuestId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(QuestId);
            if (Status != default(OnboardingStatus)) size += 1 + CodedOutputStream.ComputeEnumSize((int)Status);
            if (MinLevel != 0) size += 1 + CodedOutputStream.ComputeInt32Size(MinLevel);
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(OnboardingState other)
        {
            if (other == null) return;
            if (other.Code.Length != 0) Code = other.Code;
            if (other.Step != 0) Step = other.Step;
            if (other.Total != 0) Total = other.Total;
            if (other.QuestId.Length != 0) QuestId = other.QuestId;
            if (other.Status != default(OnboardingStatus)) Status = other.Status;
            if (other.MinLevel != 0) MinLevel = other.MinLevel;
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
                        Code = input.ReadString();
                        break;
                    case 16:
                        Step = input.ReadInt32();
                        break;
                    case 24:
                        Total = input.ReadInt32();
                        break;
                    case 34:
                        QuestId = input.ReadString();
                        break;
                    case 40:
                        Status = (OnboardingStatus)input.ReadEnum();
                        break;
                    case 48:
                        MinLevel = input.ReadInt32();
                        break;
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }

    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class TalentRank : IMessage<TalentRank>, IMessage, IEquatable<TalentRank>, IDeepCloneable<TalentRank>, IBufferMessage
    {
        private static readonly MessageParser<TalentRank> _parser = new MessageParser<TalentRank>(() => new TalentRank());

        private UnknownFieldSet _unknownFields;

        public const int TalentIdFieldNumber = 1;
        private string talentId_ = "";

        public const int RankFieldNumber = 2;
        private int rank_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<TalentRank> Parser
        {
            get { return _parser; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor
        {
            get { return SnapshotReflection.Descriptor.MessageTypes[20]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public TalentRank()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public TalentRank(TalentRank other) : this()
        {
            talentId_ = other.talentId_;
            rank_ = other.rank_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public TalentRank Clone()
        {
            return new TalentRank(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string TalentId
        {
            get { return talentId_; }
            set { talentId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int Rank
        {
            get { return rank_; }
            set { rank_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as TalentRank);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(TalentRank other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (TalentId != other.TalentId) return false;
            if (Rank != other.Rank) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (TalentId.Length != 0) hash ^= TalentId.GetHashCode();
            if (Rank != 0) hash ^= Rank.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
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
            if (TalentId.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteString(TalentId);
            }
            if (Rank != 0)
            {
                output.WriteRawTag(16);
                output.WriteInt32(Rank);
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
            if (TalentId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(TalentId);
            if (Rank != 0) size += 1 + CodedOutputStream.ComputeInt32Size(Rank);
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(TalentRank other)
        {
            if (other == null) return;
            if (other.TalentId.Length != 0) TalentId = other.TalentId;
            if (other.Rank != 0) Rank = other.Rank;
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
                        TalentId = input.ReadString();
                        break;
                    case 16:
                        Rank = input.ReadInt32();
                        break;
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }
}
