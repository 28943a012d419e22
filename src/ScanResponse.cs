/*
 * Defines the ScanResponse protobuf message, which pairs an optional nested SimpleResponse (field
 * 1) with a repeated list of ScanResult entries (field 2). Reading and writing go through the
 * Google.Protobuf buffer interfaces: WriteTo and MergeFrom(CodedInputStream) hand off to
 * InternalWriteTo and InternalMergeFrom, which emit or dispatch on the raw wire tags. Fields left
 * unset are skipped on write, and tags the parser does not recognise are kept in _unknownFields so
 * they survive a parse-and-reserialise round trip. Clone, Equals, GetHashCode and MergeFrom all
 * cover the same three pieces of state.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Messages
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
public sealed class ScanResponse : pb::IMessage<ScanResponse>, pb::IBufferMessage {
  /// <summary>
  /// One shared parser whose factory builds a fresh ScanResponse for every parse, so parsed
  /// messages never share state.
  /// </summary>
  private static readonly pb::MessageParser<ScanResponse> _parser = new pb::MessageParser<ScanResponse>(() => new ScanResponse());
  private pb::UnknownFieldSet _unknownFields;

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pb::MessageParser<ScanResponse> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pbr::MessageDescriptor Descriptor {
    // The message is index 1 in ScanResponseReflection's file descriptor, so this index has to
    // match the order in which that descriptor declares its messages.
    get { return global::ScanResponseReflection.Descriptor.MessageTypes[1]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public ScanResponse() {
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public ScanResponse(ScanResponse other) : this() {
    // The nested message and the list are both cloned, so editing the copy never changes the
    // source; a missing nested message stays null.
    simpleResponse_ = other.simpleResponse_ != null ? other.simpleResponse_.Clone() : null;
    scanResults_ = other.scanResults_.Clone();
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public ScanResponse Clone() {
    return new ScanResponse(this);
  }

  public const int SimpleResponseFieldNumber = 1;
  private global::SimpleResponse simpleResponse_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public global::SimpleResponse SimpleResponse {
    get { return simpleResponse_; }
    set {
      simpleResponse_ = value;
    }
  }

  public const int ScanResultsFieldNumber = 2;
  private static readonly pb::FieldCodec<global::ScanResult> _repeated_scanResults_codec
      = pb::FieldCodec.ForMessage(18, global::ScanResult.Parser);
  private readonly pbc::RepeatedField<global::ScanResult> scanResults_ = new pbc::RepeatedField<global::ScanResult>();
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public pbc::RepeatedField<global::ScanResult> ScanResults {
    get { return scanResults_; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override bool Equals(object other) {
    return Equals(other as ScanResponse);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool Equals(ScanResponse other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    // object.Equals treats two null nested messages as equal, and the list comparison checks
    // elements in order, so the same results in a different order are not equal.
    if (!object.Equals(SimpleResponse, other.SimpleResponse)) return false;
    if(!scanResults_.Equals(other.scanResults_)) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override int GetHashCode() {
    int hash = 1;
    // The hash is XORed only from parts that are present, so equal messages always get equal
    // hashes.
    if (simpleResponse_ != null) hash ^= SimpleResponse.GetHashCode();
    hash ^= scanResults_.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void WriteTo(pb::CodedOutputStream output) {
    output.WriteRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    if (simpleResponse_ != null) {
      // Tag 10 is (1 << 3) | 2, meaning field 1, length-delimited. It is written only when the
      // nested message is set.
      output.WriteRawTag(10);
      output.WriteMessage(SimpleResponse);
    }
    scanResults_.WriteTo(ref output, _repeated_scanResults_codec);
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int CalculateSize() {
    int size = 0;
    if (simpleResponse_ != null) {
      // One byte for tag 10, plus the length prefix and body that ComputeMessageSize counts. The
      // list adds one tag and one length prefix per entry.
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(SimpleResponse);
    }
    size += scanResults_.CalculateSize(_repeated_scanResults_codec);
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void MergeFrom(ScanResponse other) {
    if (other == null) {
      return;
    }
    if (other.simpleResponse_ != null) {
      if (simpleResponse_ == null) {
        SimpleResponse = new global::SimpleResponse();
      }
      // A nested message present in other is merged field by field into this one rather than
      // replacing it, and one is created first if this side has none.
      SimpleResponse.MergeFrom(other.SimpleResponse);
    }
    // Repeated entries are appended, not replaced. Merging a message with 3 results into one with
    // 2 leaves 5.
    scanResults_.Add(other.scanResults_);
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void MergeFrom(pb::CodedInputStream input) {
    input.ReadRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    // ReadTag returns 0 at the end of the input, which ends the loop. Fields may arrive in any
    // order and may repeat.
    while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Any tag other than 10 or 18 is stored whole in _unknownFields and written back out
            // after the known fields.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            if (simpleResponse_ == null) {
              SimpleResponse = new global::SimpleResponse();
            }
            // If field 1 appears more than once, each occurrence is merged into the same nested
            // instance, following the protobuf rule for repeated singular message fields.
            input.ReadMessage(SimpleResponse);
            break;
          }
          case 18: {
            scanResults_.AddEntriesFrom(ref input, _repeated_scanResults_codec);
            break;
          }
      }
    }
  }
}

#endregion


#endregion Designer generated code
