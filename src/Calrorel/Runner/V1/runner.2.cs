/*
 * Protobuf-generated enums for the runner v1 contract: the archive format, how a run finished, the
 * sandbox isolation level and the script language. Each member's OriginalName attribute keeps its
 * proto name, which Google.Protobuf reflection and JSON formatting use. Only the numeric values
 * travel on the binary wire.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Calrorel.Runner.V1 {

  #region Enums
  public enum ArchiveFormat {
    [pbr::OriginalName("ARCHIVE_FORMAT_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("ARCHIVE_FORMAT_ZIP")] Zip = 1,
  }

  /// <summary>
  /// Zero is Unspecified, the proto3 default, so a reply that never sets this field reads as
  /// Unspecified, not Completed.
  /// </summary>
  public enum FinishReason {
    [pbr::OriginalName("FINISH_REASON_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("COMPLETED")] Completed = 1,
    [pbr::OriginalName("WALL_TIMEOUT")] WallTimeout = 2,
    [pbr::OriginalName("CPU_TIMEOUT")] CpuTimeout = 3,
    [pbr::OriginalName("MEMORY_LIMIT")] MemoryLimit = 4,
    [pbr::OriginalName("OUTPUT_LIMIT")] OutputLimit = 5,
    [pbr::OriginalName("PID_LIMIT")] PidLimit = 6,
    [pbr::OriginalName("CANCELLED")] Cancelled = 7,
    [pbr::OriginalName("SANDBOX_FAILURE")] SandboxFailure = 8,
    [pbr::OriginalName("REJECTED")] Rejected = 9,
    [pbr::OriginalName("BUNDLE_NOT_FOUND")] BundleNotFound = 10,
  }

  /// <summary>
  /// Unspecified (0) differs from None (1): an unset field decodes as Unspecified, while None is an
  /// explicit choice.
  /// </summary>
  public enum IsolationLevel {
    [pbr::OriginalName("ISOLATION_LEVEL_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("ISOLATION_LEVEL_NONE")] None = 1,
    [pbr::OriginalName("ISOLATION_LEVEL_RESTRICTED_PROCESS")] RestrictedProcess = 2,
    [pbr::OriginalName("ISOLATION_LEVEL_OS_NAMESPACES")] OsNamespaces = 3,
    [pbr::OriginalName("ISOLATION_LEVEL_USER_SPACE_KERNEL")] UserSpaceKernel = 4,
    [pbr::OriginalName("ISOLATION_LEVEL_MICRO_VM")] MicroVm = 5,
  }

  public enum Language {
    [pbr::OriginalName("LANGUAGE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("LANGUAGE_PYTHON")] Python = 1,
    [pbr::OriginalName("LANGUAGE_JAVASCRIPT")] Javascript = 2,
    [pbr::OriginalName("LANGUAGE_BASH")] Bash = 3,
  }

  #endregion

#pragma warning restore 0612, 1591, 3021, 8981
}

#endregion Designer generated code
