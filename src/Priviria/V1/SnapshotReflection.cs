/*
 * Exposes a Protocol Buffers file descriptor through a static read-only property backed by a
 * private static field.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Priviria.V1 {

  public static partial class SnapshotReflection {

    /// <summary>
    /// Returns the backing field as is, so it yields null until that field is assigned.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

  }
#region Messages
#endregion

}

#endregion Designer generated code
