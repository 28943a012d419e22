/*
 * Defines the SimpleResponse protobuf message and the reflection class that builds its file
 * descriptor; the descriptor also declares the ResultCodes enum. A SimpleResponse holds a 64-bit
 * RequestId (field 1) and a ResultCode (field 2). It follows proto3 rules: a field at its default
 * value (0 or ResultOk) is neither written nor counted in the size, and on merge it does not
 * overwrite the target. Parsing dispatches on raw wire tags, and any tag it does not know is kept
 * in _unknownFields and written back out unchanged.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
public static class SimpleResponseReflection {

  #region Descriptor
  public static pbr::FileDescriptor Descriptor {
    get { return descriptor; }
  }
  private static pbr::FileDescriptor descriptor;

  static SimpleResponseReflection() {
    // The serialized descriptor for this file is embedded as Base64 text and decoded once, in the
    // static constructor, the first time the class is used.
    byte[] descriptorData = global::System.Convert.FromBase64String(
        string.Concat(
          "ChVzaW1wbGVfcmVzcG9uc2UucHJvdG8iRwoOU2ltcGxlUmVzcG9uc2USEgoK",
          "cmVxdWVzdF9pZBgBIAEoBBIhCgtyZXN1bHRfY29kZRgCIAEoDjIMLlJlc3Vs",
          "dENvZGVzKq8CCgtSZXN1bHRDb2RlcxIRCg1SRVNVTFRDT0RFX09LEAASJQoh",
          "UkVTVUxUQ09ERV9VTklNUExFTUVOVEVEX0ZVTkNUSU9OEAISHwobUkVTVUxU",
          "Q09ERV9JTlZBTElEX0VORFBPSU5UEAMSIwofUkVTVUxUQ09ERV9DTElFTlRf",
          "UkVRVUVTVF9FUlJPUhAHEiQKIFJFU1VMVENPREVfQ0xJRU5UX1JFU1BPTlNF",
          "X0VSUk9SEAgSHAoYUkVTVUxUQ09ERV9VTktOT1dOX0VSUk9SEAoSIAocUkVT",
          "VUxUQ09ERV9NQUxGT1JNRURfUkVRVUVTVBALEhwKGFJFU1VMVENPREVfQkFE",
          "X1BBUkFNRVRFUhAMEhwKGFJFU1VMVENPREVfVElNRU9VVF9FUlJPUhAUYgZw",
          "cm90bzM="));
    // Links the decoded descriptor to the CLR types: ResultCodes is the file's only enum, and
    // SimpleResponse is its only message, with properties RequestId and ResultCode in field order.
    // The empty array means the descriptor depends on no other proto files.
    descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
        new pbr::FileDescriptor[] { },
        new pbr::GeneratedClrTypeInfo(new[] {typeof(global::KNX_Middleware.ResultCodes), }, null, new pbr::GeneratedClrTypeInfo[] {
          new pbr::GeneratedClrTypeInfo(typeof(global::SimpleResponse), global::SimpleResponse.Parser, new[]{ "RequestId", "ResultCode" }, null, null, null, null)
        }));
  }
  #endregion

}
#region Messages
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
public sealed class SimpleResponse : pb::IMessage<SimpleResponse>, pb::IBufferMessage {
  private static readonly pb::MessageParser<SimpleResponse> _parser = new pb::MessageParser<SimpleResponse>(() => new SimpleResponse());
  private pb::UnknownFieldSet _unknownFields;

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pb::MessageParser<SimpleResponse> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pbr::MessageDescriptor Descriptor {
    // SimpleResponse is the first and only message in this file's descriptor, hence index 0.
    get { return global::SimpleResponseReflection.Descriptor.MessageTypes[0]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public SimpleResponse() {
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public SimpleResponse(SimpleResponse other) : this() {
    // Both fields are value types, so plain assignment gives an independent copy; only the unknown
    // fields need a real clone.
    requestId_ = other.requestId_;
    resultCode_ = other.resultCode_;
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public SimpleResponse Clone() {
    return new SimpleResponse(this);
  }

  public const int RequestIdFieldNumber = 1;
  private ulong requestId_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public ulong RequestId {
    get { return requestId_; }
    set {
      requestId_ = value;
    }
  }

  public const int ResultCodeFieldNumber = 2;
  private global::KNX_Middleware.ResultCodes resultCode_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public global::KNX_Middleware.ResultCodes ResultCode {
    get { return resultCode_; }
    set {
      resultCode_ = value;
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override bool Equals(object other) {
    return Equals(other as SimpleResponse);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool Equals(SimpleResponse other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    if (RequestId != other.RequestId) return false;
    if (ResultCode != other.ResultCode) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override int GetHashCode() {
    int hash = 1;
    // Fields at their default are left out of the hash, matching how they are left out of the wire
    // form, so equal messages hash the same.
    if (RequestId != 0UL) hash ^= RequestId.GetHashCode();
    if (ResultCode != global::KNX_Middleware.ResultCodes.ResultcodeOk) hash ^= ResultCode.GetHashCode();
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
    // A RequestId of 0 is the proto3 default and is left out of the output, so a reader cannot
    // tell 0 apart from "not set".
    if (RequestId != 0UL) {
      // Tag 8 is (1 << 3) | 0, meaning field 1 with the varint wire type.
      output.WriteRawTag(8);
      output.WriteUInt64(RequestId);
    }
    if (ResultCode != global::KNX_Middleware.ResultCodes.ResultcodeOk) {
      // Tag 16 is (2 << 3) | 0, meaning field 2 as a varint. ResultOk is treated as the default
      // and never written.
      output.WriteRawTag(16);
      output.WriteEnum((int) ResultCode);
    }
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int CalculateSize() {
    int size = 0;
    if (RequestId != 0UL) {
      // One tag byte plus the varint length. For example, RequestId 300 takes 2 varint bytes, so
      // the field adds 3 bytes.
      size += 1 + pb::CodedOutputStream.ComputeUInt64Size(RequestId);
    }
    if (ResultCode != global::KNX_Middleware.ResultCodes.ResultcodeOk) {
      size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) ResultCode);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void MergeFrom(SimpleResponse other) {
    if (other == null) {
      return;
    }
    // Only non-default values from other overwrite this message, so merging in a message that
    // holds ResultOk leaves an existing error code in place.
    if (other.RequestId != 0UL) {
      RequestId = other.RequestId;
    }
    if (other.ResultCode != global::KNX_Middleware.ResultCodes.ResultcodeOk) {
      ResultCode = other.ResultCode;
    }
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
    // The loop runs until ReadTag returns 0 at the end of the input. A later occurrence of the
    // same field overwrites an earlier one.
    while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Unrecognised tags are kept so that re-serialising does not lose fields this schema
            // lacks.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            RequestId = input.ReadUInt64();
            break;
          }
          case 16: {
            // The raw integer is cast straight to ResultCodes, so an enum number outside the known
            // names is kept as that number and not rejected.
            ResultCode = (global::KNX_Middleware.ResultCodes) input.ReadEnum();
            break;
          }
      }
    }
  }
}
#endregion


#endregion Designer generated code
