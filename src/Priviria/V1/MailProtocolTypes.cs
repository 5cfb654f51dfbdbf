/*
 * Defines two protobuf messages for mail: a summary record made of scalar fields plus a list of
 * attachment entries, and a view that wraps one optional summary together with body, body-key and
 * reason strings. Each message writes only fields holding non-default values, and CalculateSize
 * follows the same conditions so that size and bytes agree. Parsing reads tags until the input
 * ends, assigns the matched fields and keeps unmatched ones in the unknown-field set so they are
 * written back out. MergeFrom and the copy constructors carry state between instances, and Clone
 * is built on the copy constructor.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace Priviria.V1 {
  [DebuggerDisplay("{ToString(),nq}")]
  public sealed partial class MailSummary : IMessage<MailSummary>, IMessage, IEquatable<MailSummary>, IDeepCloneable<MailSummary>, IBufferMessage {
    /// <summary>
    /// Stays null until parsing meets a tag that no case matches. After that it takes part in
    /// writing, sizing, equality, hashing, merging and cloning.
    /// </summary>
    private UnknownFieldSet _unknownFields;
    /// <summary>
    /// Each field number maps to a one-byte wire tag: (number &lt;&lt; 3) | wire type. For Id that
    /// is (1 &lt;&lt; 3) | 0 = 8, the case value the parser matches.
    /// </summary>
    public const int IdFieldNumber = 1;
    private long id_;
    public long Id { get => id_; set => id_ = value; }

    public const int KindFieldNumber = 2;
    /// <summary>
    /// UnspecifiedMailKind acts as the unset value. It is skipped when writing, sizing, hashing and
    /// merging.
    /// </summary>
    private MailKind kind_ = global::Priviria.V1.MailKind.UnspecifiedMailKind;
    public MailKind Kind { get => kind_; set => kind_ = value; }

    public const int SenderNameFieldNumber = 3;
    private string senderName_ = "";
    /// <summary>
    /// CheckNotNull throws on null, so these string fields are never null. An empty string is the
    /// unset state that the Length != 0 checks test.
    /// </summary>
    public string SenderName { get => senderName_; set => senderName_ = ProtoPreconditions.CheckNotNull(value, nameof(value)); }

    public const int SubjectFieldNumber = 4;
    private string subject_ = "";
    public string Subject { get => subject_; set => subject_ = ProtoPreconditions.CheckNotNull(value, nameof(value)); }

    public const int SubjectKeyFieldNumber = 5;
    private string subjectKey_ = "";
    public string SubjectKey { get => subjectKey_; set => subjectKey_ = ProtoPreconditions.CheckNotNull(value, nameof(value)); }

    public const int ReadFieldNumber = 6;
    private bool read_;
    public bool Read { get => read_; set => read_ = value; }

    public const int CreatedAtUnixMsFieldNumber = 7;
    private long createdAtUnixMs_;
    public long CreatedAtUnixMs { get => createdAtUnixMs_; set => createdAtUnixMs_ = value; }

    public const int ExpiresAtUnixMsFieldNumber = 8;
    private long expiresAtUnixMs_;
    public long ExpiresAtUnixMs { get => expiresAtUnixMs_; set => expiresAtUnixMs_ = value; }

    public const int HadAttachmentFieldNumber = 9;
    private bool hadAttachment_;
    public bool HadAttachment { get => hadAttachment_; set => hadAttachment_ = value; }

    public const int AttachmentsFieldNumber = 10;
    /// <summary>
    /// The list is readonly and has no setter, so callers change its contents instead of replacing
    /// it. Its tag is (10 &lt;&lt; 3) | 2 = 82, length-delimited.
    /// </summary>
    private readonly RepeatedField<MailAttachmentInfo> attachments_ = new RepeatedField<MailAttachmentInfo>();
    public RepeatedField<MailAttachmentInfo> Attachments { get => attachments_; }

    public override bool Equals(object other) => Equals(other as MailSummary);
    public bool Equals(MailSummary other) {
      if (other == null) return false;
      if (ReferenceEquals(other, this)) return true;
      if (Id != other.Id) return false;
      if (Kind != other.Kind) return false;
      if (SenderName != other.SenderName) return false;
      if (Subject != other.Subject) return false;
      if (SubjectKey != other.SubjectKey) return false;
      if (Read != other.Read) return false;
      if (CreatedAtUnixMs != other.CreatedAtUnixMs) return false;
      if (ExpiresAtUnixMs != other.ExpiresAtUnixMs) return false;
      if (HadAttachment != other.HadAttachment) return false;
      // RepeatedField equality compares elements pairwise in order, so the same attachments in a
      // different order make the messages unequal.
      if (!attachments_.Equals(other.attachments_)) return false;
      // The static object.Equals treats two null unknown-field sets as equal and a null set
      // against a non-null set as unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode() {
      // The hash starts at 1 and XORs in only non-default fields. A field left at its default
      // therefore adds nothing, in line with the write path skipping it.
      int hash = 1;
      if (Id != 0L) hash ^= Id.GetHashCode();
      if (Kind != global::Priviria.V1.MailKind.UnspecifiedMailKind) hash ^= Kind.GetHashCode();
      if (SenderName.Length != 0) hash ^= SenderName.GetHashCode();
      if (Subject.Length != 0) hash ^= Subject.GetHashCode();
      if (SubjectKey.Length != 0) hash ^= SubjectKey.GetHashCode();
      if (Read != false) hash ^= Read.GetHashCode();
      if (CreatedAtUnixMs != 0L) hash ^= CreatedAtUnixMs.GetHashCode();
      if (ExpiresAtUnixMs != 0L) hash ^= ExpiresAtUnixMs.GetHashCode();
      if (HadAttachment != false) hash ^= HadAttachment.GetHashCode();
      // The attachment list is hashed even when it is empty, unlike the scalar fields above.
      hash ^= attachments_.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);
    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);
    /// <summary>
    /// Fields go out in field-number order, each as a tag then a value. For example, SenderName is
    /// field 3 with wire type 2, so its tag is 3*8+2 = 26, followed by the length-prefixed UTF-8
    /// bytes.
    /// </summary>
    void IBufferMessage.InternalWriteTo(ref WriteContext output) {
      if (Id != 0L) {
        output.WriteRawTag(8);
        output.WriteInt64(Id);
      }
      if (Kind != global::Priviria.V1.MailKind.UnspecifiedMailKind) {
        output.WriteRawTag(16);
        output.WriteEnum((int) Kind);
      }
      if (SenderName.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(SenderName);
      }
      if (Subject.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(Subject);
      }
      if (SubjectKey.Length != 0) {
        output.WriteRawTag(42);
        output.WriteString(SubjectKey);
      }
      // Field 6 is a varint, so its tag is 6*8+0 = 48.
      if (Read != false) {
        output.WriteRawTag(48);
        output.WriteBool(Read);
      }
      if (CreatedAtUnixMs != 0L) {
        output.WriteRawTag(56);
        output.WriteInt64(CreatedAtUnixMs);
      }
      if (ExpiresAtUnixMs != 0L) {
        output.WriteRawTag(64);
        output.WriteInt64(ExpiresAtUnixMs);
      }
      if (HadAttachment != false) {
        output.WriteRawTag(72);
        output.WriteBool(HadAttachment);
      }
      // The codec writes each attachment as its own tag 82, then a length, then the message bytes.
      // An empty list writes nothing.
      attachments_.WriteTo(ref output, _repeated_attachments_codec);
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }

    public int CalculateSize() {
      int size = 0;
      // Each tag here is below 128, so it takes one varint byte. That byte is the 1 added before
      // each value size.
      if (Id != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(Id);
      if (Kind != global::Priviria.V1.MailKind.UnspecifiedMailKind) size += 1 + CodedOutputStream.ComputeEnumSize((int) Kind);
      if (SenderName.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(SenderName);
      if (Subject.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Subject);
      if (SubjectKey.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(SubjectKey);
      // A bool costs one tag byte plus one value byte, hence the constant 2.
      if (Read != false) size += 2;
      if (CreatedAtUnixMs != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(CreatedAtUnixMs);
      if (ExpiresAtUnixMs != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(ExpiresAtUnixMs);
      if (HadAttachment != false) size += 2;
      size += attachments_.CalculateSize(_repeated_attachments_codec);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }

    /// <summary>
    /// A null source does nothing. A scalar is overwritten only when the source holds a non-default
    /// value, so merging cannot clear a field. For example, Read stays true when the source's Read
    /// is false.
    /// </summary>
    public void MergeFrom(MailSummary other) {
      if (other == null) return;
      if (other.Id != 0L) Id = other.Id;
      if (other.Kind != global::Priviria.V1.MailKind.UnspecifiedMailKind) Kind = other.Kind;
      if (other.SenderName.Length != 0) SenderName = other.SenderName;
      if (other.Subject.Length != 0) Subject = other.Subject;
      if (other.SubjectKey.Length != 0) SubjectKey = other.SubjectKey;
      if (other.Read != false) Read = other.Read;
      if (other.CreatedAtUnixMs != 0L) CreatedAtUnixMs = other.CreatedAtUnixMs;
      if (other.ExpiresAtUnixMs != 0L) ExpiresAtUnixMs = other.ExpiresAtUnixMs;
      if (other.HadAttachment != false) HadAttachment = other.HadAttachment;
      // Attachments are appended, not replaced. Merging a source with 2 entries into a target with
      // 1 leaves 3.
      attachments_.Add(other.attachments_);
      _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);
    void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or the current length limit, which ends the
      // loop.
      while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 marks an end-group tag. Returning here gives control back to the enclosing
        // group's parser.
        if ((tag & 7) == 4) return;
        switch (tag) {
          default:
            // Any tag not listed, including a known field sent with an unexpected wire type, is
            // kept in the unknown set.
            _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8:
            Id = input.ReadInt64();
            break;
          case 16:
            // The raw number is cast without a range check, so values outside the declared enum
            // members are kept as they are.
            Kind = (MailKind) input.ReadEnum();
            break;
          case 26:
            SenderName = input.ReadString();
            break;
          case 34:
            Subject = input.ReadString();
            break;
          case 42:
            SubjectKey = input.ReadString();
            break;
          case 48:
            Read = input.ReadBool();
            break;
          case 56:
            CreatedAtUnixMs = input.ReadInt64();
            break;
          case 64:
            ExpiresAtUnixMs = input.ReadInt64();
            break;
          case 72:
            HadAttachment = input.ReadBool();
            break;
          case 82:
            // Entries are appended, so field 10 seen several times collects every attachment in
            // arrival order.
            attachments_.AddEntriesFrom(ref input, _repeated_attachments_codec);
            break;
        }
      }
    }
  }

  [DebuggerDisplay("{ToString(),nq}")]
  public sealed partial class MailView : IMessage<MailView>, IMessage, IEquatable<MailView>, IDeepCloneable<MailView>, IBufferMessage {
    private UnknownFieldSet _unknownFields;
    public const int MailFieldNumber = 1;
    /// <summary>
    /// Null means absent. An empty MailSummary that has been set is still written, as tag 10 with
    /// length 0.
    /// </summary>
    private MailSummary mail_;
    public MailSummary Mail { get => mail_; set => mail_ = value; }

    public const int BodyFieldNumber = 2;
    private string body_ = "";
    public string Body { get => body_; set => body_ = ProtoPreconditions.CheckNotNull(value, nameof(value)); }

    public const int BodyKeyFieldNumber = 3;
    private string bodyKey_ = "";
    public string BodyKey { get => bodyKey_; set => bodyKey_ = ProtoPreconditions.CheckNotNull(value, nameof(value)); }

    public const int ReasonFieldNumber = 4;
    private string reason_ = "";
    public string Reason { get => reason_; set => reason_ = ProtoPreconditions.CheckNotNull(value, nameof(value)); }

    public override bool Equals(object other) => Equals(other as MailView);
    public bool Equals(MailView other) {
      if (other == null) return false;
      if (ReferenceEquals(other, this)) return true;
      // object.Equals handles null on either side and otherwise calls MailSummary.Equals,
      // comparing the nested summaries by value.
      if (!object.Equals(Mail, other.Mail)) return false;
      if (Body != other.Body) return false;
      if (BodyKey != other.BodyKey) return false;
      if (Reason != other.Reason) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode() {
      int hash = 1;
      if (mail_ != null) hash ^= Mail.GetHashCode();
      if (Body.Length != 0) hash ^= Body.GetHashCode();
      if (BodyKey.Length != 0) hash ^= BodyKey.GetHashCode();
      if (Reason.Length != 0) hash ^= Reason.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);
    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);
    void IBufferMessage.InternalWriteTo(ref WriteContext output) {
      // The nested summary is written as tag (1 << 3) | 2 = 10, then its size and bytes, only when
      // it is present.
      if (mail_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(Mail);
      }
      if (Body.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(Body);
      }
      if (BodyKey.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(BodyKey);
      }
      if (Reason.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(Reason);
      }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }

    public int CalculateSize() {
      int size = 0;
      // ComputeMessageSize includes the nested message's length prefix as well as its body.
      if (mail_ != null) size += 1 + CodedOutputStream.ComputeMessageSize(Mail);
      if (Body.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Body);
      if (BodyKey.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(BodyKey);
      if (Reason.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Reason);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }

    public void MergeFrom(MailView other) {
      if (other == null) return;
      // The nested summary is merged field by field rather than replaced, and is created empty
      // first if the target has none.
      if (other.mail_ != null) {
        if (mail_ == null) Mail = new MailSummary();
        Mail.MergeFrom(other.Mail);
      }
      if (other.Body.Length != 0) Body = other.Body;
      if (other.BodyKey.Length != 0) BodyKey = other.BodyKey;
      if (other.Reason.Length != 0) Reason = other.Reason;
      _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);
    void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default:
            _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10:
            // A repeated field 1 merges into the existing summary instead of replacing it, so
            // later occurrences add to earlier ones.
            if (mail_ == null) Mail = new MailSummary();
            input.ReadMessage(Mail);
            break;
          case 18:
            Body = input.ReadString();
            break;
          case 26:
            BodyKey = input.ReadString();
            break;
          case 34:
            Reason = input.ReadString();
            break;
        }
      }
    }
  }

  public sealed partial class MailSummary {
    /// <summary>
    /// The factory gives each parse a fresh, empty instance to merge the input into.
    /// </summary>
    private static readonly MessageParser<MailSummary> _parser = new MessageParser<MailSummary>(() => new MailSummary());
    public static MessageParser<MailSummary> Parser { get => _parser; }
    /// <summary>
    /// The descriptor is looked up by position 194 in SnapshotReflection's message list. That
    /// position has to line up with this message in that descriptor.
    /// </summary>
    public static MessageDescriptor Descriptor { get => SnapshotReflection.Descriptor.MessageTypes[194]; }
    MessageDescriptor IMessage.Descriptor { get => Descriptor; }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public MailSummary() {
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public MailSummary(MailSummary other) : this() {
      // Strings are immutable, so copying references is enough for the scalar and string fields.
      id_ = other.id_;
      kind_ = other.kind_;
      senderName_ = other.senderName_;
      subject_ = other.subject_;
      subjectKey_ = other.subjectKey_;
      read_ = other.read_;
      createdAtUnixMs_ = other.createdAtUnixMs_;
      expiresAtUnixMs_ = other.expiresAtUnixMs_;
      hadAttachment_ = other.hadAttachment_;
      // The list is cloned so the copy's attachments can change without touching the source.
      attachments_ = other.attachments_.Clone();
      _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public MailSummary Clone() {
      // Returns an independent copy built by the copy constructor above.
      return new MailSummary(this);
    }

    /// <summary>
    /// Tag 82 here must match the parser's case 82 and the size and write calls that use this
    /// codec.
    /// </summary>
    private static readonly FieldCodec<MailAttachmentInfo> _repeated_attachments_codec = FieldCodec.ForMessage(82, MailAttachmentInfo.Parser);
  }

  public sealed partial class MailView {
    private static readonly MessageParser<MailView> _parser = new MessageParser<MailView>(() => new MailView());
    public static MessageParser<MailView> Parser { get => _parser; }
    /// <summary>
    /// Looked up by position 195, the entry after MailSummary's in the same list.
    /// </summary>
    public static MessageDescriptor Descriptor { get => SnapshotReflection.Descriptor.MessageTypes[195]; }
    MessageDescriptor IMessage.Descriptor { get => Descriptor; }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public MailView() {
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public MailView(MailView other) : this() {
      // The nested summary is cloned so the copy owns its own instance. Null stays null, which
      // keeps the field absent.
      mail_ = other.mail_ != null ? other.mail_.Clone() : null;
      body_ = other.body_;
      bodyKey_ = other.bodyKey_;
      reason_ = other.reason_;
      _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public MailView Clone() {
      // Nested summaries and attachment lists are cloned, not shared, through this constructor
      // chain.
      return new MailView(this);
    }
  }
}
