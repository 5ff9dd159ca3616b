/*
 * Protobuf-generated enum for the protocol version, with the warning suppressions that generated
 * code carries.
 */
#pragma warning disable 1591, 0612, 3021, 8981, CS0657
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace ZaltaVanGrpcAPI {

#region Messages

#region Enums
#nullable enable

/// <summary>Protocol version</summary>
public enum ProtocolVersion {
  [pbr::OriginalName("PROTOCOL_CURRENT")] ProtocolCurrent = 0,
  /// <summary>
  /// Shares value 0 with ProtocolCurrent; PreferredAlias = false makes Google.Protobuf use the
  /// PROTOCOL_CURRENT name when formatting that value.
  /// </summary>
  [pbr::OriginalName("PROTOCOL_V0", PreferredAlias = false)] ProtocolV0 = 0,
}

#endregion

#endregion Messages

}

#endregion Designer generated code
