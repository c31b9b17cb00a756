#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Calrorel.Runner.V1 {

  /// <summary>Holder for reflection information generated from runner.proto</summary>
  public static class RunnerReflection {

    #region Descriptor
    /// <summary>
    /// Assigned exactly once, inside the static constructor. The runtime runs a type initializer
    /// once and blocks other threads until it finishes, so no lock or null check is needed around
    /// this field.
    /// </summary>
    private static pbr::FileDescriptor descriptor;
    /// <summary>
    /// Reading this property triggers the static constructor on first use. The same FileDescriptor
    /// instance comes back on every later read, so callers may cache it or compare it by reference.
    /// </summary>
    public static pbr::FileDescriptor Descriptor => descriptor;

    /// <summary>
    /// If Base64 decoding or descriptor building throws here, the runtime wraps the error in a
    /// TypeInitializationException. Every later access to this class then fails with that same
    /// exception for the rest of the process, rather than retrying. Keep the bytes and the type
    /// table below consistent with each other.
    /// </summary>
    static RunnerReflection() {
      // string.Concat rejoins the pieces in their listed order before decoding, so adding,
      // dropping or reordering a piece corrupts the bytes. Convert.FromBase64String throws
      // FormatException if the joined text has invalid characters or a length that is not a
      // multiple of four.
      byte[] descriptorData = global::System.Convert.FromBase64String(string.Concat(
            "CgxydW5uZXIucHJvdG8SEmNvcmVmbHV4LnJ1bm5lci52MSIYChZHZXRDYXBh",
            "YmlsaXRpZXNSZXF1ZXN0IoYBCgtSdW50aW1lSW5mbxIuCghsYW5ndWFnZRgB",
            "IAEoDjIcLmNvcmVmbHV4LnJ1bm5lci52MS5MYW5ndWFnZRIQCgh2ZXJzaW9u",
            "cxgCIAMoCRIdChV0aWVyMV9tYW5pZmVzdF9kaWdlc3QYAyABKAkSFgoOdGll",
            "cjFfcGFja2FnZXMYBCADKAkihwQKDENhcGFiaWxpdGllcxIYChBwcm90b2Nv",
            "bF92ZXJzaW9uGAEgASgJEhYKDnJ1bm5lcl92ZXJzaW9uGAIgASgJEg8KB2Jh",
            "Y2tlbmQYAyABKAkSOwoPaXNvbGF0aW9uX2xldmVsGAQgASgOMiIuY29yZWZs",
            "dXgucnVubmVyLnYxLklzb2xhdGlvbkxldmVsEhcKD21heF9jb25jdXJyZW5j",
            "eRgFIAEoDRIXCg9tYXhfcXVldWVfZGVwdGgYBiABKA0SOgoObGltaXRfY2Vp",
            "bGluZ3MYByABKAsyIi5jb3JlZmx1eC5ydW5uZXIudjEuUmVzb3VyY2VMaW1p",
            "dHMSMQoIcnVudGltZXMYCCADKAsyHy5jb3JlZmx1eC5ydW5uZXIudjEuUnVu",
            "dGltZUluZm8SIAoYbmV0d29ya19lZ3Jlc3Nfc3VwcG9ydGVkGAkgASgIEhkK",
            "EW1heF9yZXF1ZXN0X2J5dGVzGAogASgEEhwKFGNvZGVfY2FjaGVfc3VwcG9y",
            "dGVkGAsgASgIEhgKEG1heF9idW5kbGVfYnl0ZXMYDCABKAQSJQodbWF4X2J1",
            "bmRsZV91bmNvbXByZXNzZWRfYnl0ZXMYDSABKAQSOgoPYXJjaGl2ZV9mb3Jt",
            "YXRzGA4gAygOMiEuY29yZWZsdXgucnVubmVyLnYxLkFyY2hpdmVGb3JtYXQi",
            "tQEKDlJlc291cmNlTGltaXRzEhQKDHdhbGxfdGltZV9tcxgBIAEoBBITCgtj",
            "cHVfdGltZV9tcxgCIAEoBBIUCgxtZW1vcnlfYnl0ZXMYAyABKAQSEAoIbWF4",
            "X3BpZHMYBCABKA0SGAoQbWF4X291dHB1dF9ieXRlcxgFIAEoBBIaChJzY3Jh",
            "dGNoX2Rpc2tfYnl0ZXMYBiABKAQSGgoSbWF4X2FydGlmYWN0X2J5dGVzGAcg",
            "ASgEIqkBCg1OZXR3b3JrUG9saWN5EjQKBG1vZGUYASABKA4yJi5jb3JlZmx1",
            "eC5ydW5uZXIudjEuTmV0d29ya1BvbGljeS5Nb2RlEhUKDWFsbG93ZWRfaG9z",
            "dHMYAiADKAkiSwoETW9kZRIUChBNT0RFX1VOU1BFQ0lGSUVEEAASDAoIRElT",
            "QUJMRUQQARINCglBTExPV0xJU1QQAhIQCgxVTlJFU1RSSUNURUQQAyI4CglJ",
            "bnB1dEZpbGUSDAoEcGF0aBgBIAEoCRIPCgdjb250ZW50GAIgASgMEgwKBG1v",
            "ZGUYAyABKA0iwgQKDkV4ZWN1dGVSZXF1ZXN0EhQKDGV4ZWN1dGlvbl9pZBgB",
            "IAEoCRIuCghsYW5ndWFnZRgCIAEoDjIcLmNvcmVmbHV4LnJ1bm5lci52MS5M",
            "YW5ndWFnZRIVCgtpbmxpbmVfY29kZRgDIAEoCUgAEhQKCmVudHJ5X2ZpbGUY",
            "BCABKAlIABI0CgdhcmNoaXZlGA0gASgLMiEuY29yZWZsdXgucnVubmVyLnYx",
            "LklubGluZUFyY2hpdmVIABIwCgZidW5kbGUYDiABKAsyHi5jb3JlZmx1eC5y",
            "dW5uZXIudjEuQnVuZGxlRXhlY0gAEgwKBGFyZ3MYBSADKAkSOAoDZW52GAYg",
            "AygLMisuY29yZWZsdXgucnVubmVyLnYxLkV4ZWN1dGVSZXF1ZXN0LkVudkVu",
            "dHJ5Eg0KBXN0ZGluGAcgASgMEiwKBWZpbGVzGAggAygLMh0uY29yZWZsdXgu",
            "cnVubmVyLnYxLklucHV0RmlsZRIyCgZsaW1pdHMYCSABKAsyIi5jb3JlZmx1",
            "eC5ydW5uZXIudjEuUmVzb3VyY2VMaW1pdHMSMgoHbmV0d29yaxgKIAEoCzIh",
            "LmNvcmVmbHV4LnJ1bm5lci52MS5OZXR3b3JrUG9saWN5EhcKD3J1bnRpbWVf",
            "dmVyc2lvbhgLIAEoCRIZChFjb2xsZWN0X2FydGlmYWN0cxgMIAMoCRoqCghF",
            "bnZFbnRyeRILCgNrZXkYASABKAkSDQoFdmFsdWUYAiABKAk6AjgBQggKBnNv",
            "dXJjZSJjCgVVc2FnZRIUCgx3YWxsX3RpbWVfbXMYASABKAQSEwoLY3B1X3Rp",
            "bWVfbXMYAiABKAQSGQoRcGVha19tZW1vcnlfYnl0ZXMYAyABKAQSFAoMb3V0",
            "cHV0X2J5dGVzGAQgASgEIq4BCgdTdGFydGVkEhEKCXdvcmtlcl9pZBgBIAEo",
            "CRI7Cg9pc29sYXRpb25fbGV2ZWwYAiABKA4yIi5jb3JlZmx1eC5ydW5uZXIu",
            "djEuSXNvbGF0aW9uTGV2ZWwSPAoQZWZmZWN0aXZlX2xpbWl0cxgDIAEoCzIi",
            "LmNvcmVmbHV4LnJ1bm5lci52MS5SZXNvdXJjZUxpbWl0cxIVCg1xdWV1ZV90",
            "aW1lX21zGAQgASgEIhsKC091dHB1dENodW5rEgwKBGRhdGEYASABKAwiQwoI",
            "QXJ0aWZhY3QSDAoEcGF0aBgBIAEoCRIOCgZvZmZzZXQYAiABKAQSDAoEZGF0",
            "YRgDIAEoDBILCgNlb2YYBCABKAgiigEKCEZpbmlzaGVkEjAKBnJlYXNvbhgB",
            "IAEoDjIgLmNvcmVmbHV4LnJ1bm5lci52MS5GaW5pc2hSZWFzb24SEQoJZXhp",
            "dF9jb2RlGAIgASgFEigKBXVzYWdlGAMgASgLMhkuY29yZWZsdXgucnVubmVy",
            "LnYxLlVzYWdlEg8KB21lc3NhZ2UYBCABKAki0wIKDEV4ZWN1dGVFdmVudBIU",
            "Cgx0aW1lc3RhbXBfbXMYASABKAQSLgoHc3RhcnRlZBgCIAEoCzIbLmNvcmVm",
            "bHV4LnJ1bm5lci52MS5TdGFydGVkSAASMQoGc3Rkb3V0GAMgASgLMh8uY29y",
            "ZWZsdXgucnVubmVyLnYxLk91dHB1dENodW5rSAASMQoGc3RkZXJyGAQgASgL",
            "Mh8uY29yZWZsdXgucnVubmVyLnYxLk91dHB1dENodW5rSAASKgoFdXNhZ2UY",
            "BSABKAsyGS5jb3JlZmx1eC5ydW5uZXIudjEuVXNhZ2VIABIwCghhcnRpZmFj",
            "dBgGIAEoCzIcLmNvcmVmbHV4LnJ1bm5lci52MS5BcnRpZmFjdEgAEjAKCGZp",
            "bmlzaGVkGAcgASgLMhwuY29yZWZsdXgucnVubmVyLnYxLkZpbmlzaGVkSABC",
            "BwoFZXZlbnQiJQoNQ2FuY2VsUmVxdWVzdBIUCgxleGVjdXRpb25faWQYASAB",
            "KAkilgEKDkNhbmNlbFJlc3BvbnNlEjcKBXN0YXRlGAEgASgOMiguY29yZWZs",
            "dXgucnVubmVyLnYxLkNhbmNlbFJlc3BvbnNlLlN0YXRlIksKBVN0YXRlEhUK",
            "EVNUQVRFX1VOU1BFQ0lGSUVEEAASDgoKQ0FOQ0VMTElORxABEgwKCEZJTklT",
            "SEVEEAISDQoJTk9UX0ZPVU5EEAMiDwoNSGVhbHRoUmVxdWVzdCLnAQoOSGVh",
            "bHRoUmVzcG9uc2USOQoGc3RhdHVzGAEgASgOMikuY29yZWZsdXgucnVubmVy",
            "LnYxLkhlYWx0aFJlc3BvbnNlLlN0YXR1cxIUCgx3YXJtX3dvcmtlcnMYAiAB",
            "KA0SFAoMYnVzeV93b3JrZXJzGAMgASgNEhMKC3F1ZXVlX2RlcHRoGAQgASgN",
            "Eg4KBmRldGFpbBgFIAEoCSJJCgZTdGF0dXMSFgoSU1RBVFVTX1VOU1BFQ0lG",
            "SUVEEAASCwoHU0VSVklORxABEgwKCERFR1JBREVEEAISDAoIRFJBSU5JTkcQ",
            "AyIpCg9TaHV0ZG93blJlcXVlc3QSFgoOZ3JhY2VfcGVyaW9kX3MYASABKA0i",
            "EgoQU2h1dGRvd25SZXNwb25zZSJoCg1JbmxpbmVBcmNoaXZlEg8KB2NvbnRl",
            "bnQYASABKAwSMQoGZm9ybWF0GAIgASgOMiEuY29yZWZsdXgucnVubmVyLnYx",
            "LkFyY2hpdmVGb3JtYXQSEwoLZW50cnlfcG9pbnQYAyABKAkiLgoKQnVuZGxl",
            "RXhlYxILCgNyZWYYASABKAkSEwoLZW50cnlfcG9pbnQYAiABKAkitAEKDkJ1",
            "bmRsZU1ldGFkYXRhEi4KCGxhbmd1YWdlGAEgASgOMhwuY29yZWZsdXgucnVu",
            "bmVyLnYxLkxhbmd1YWdlEjEKBmZvcm1hdBgCIAEoDjIhLmNvcmVmbHV4LnJ1",
            "bm5lci52MS5BcmNoaXZlRm9ybWF0EhsKE2RlZmF1bHRfZW50cnlfcG9pbnQY",
            "AyABKAkSDQoFYWxpYXMYBCABKAkSEwoLdG90YWxfYnl0ZXMYBSABKAQiZgoT",
            "VXBsb2FkQnVuZGxlUmVxdWVzdBI2CghtZXRhZGF0YRgBIAEoCzIiLmNvcmVm",
            "bHV4LnJ1bm5lci52MS5CdW5kbGVNZXRhZGF0YUgAEg8KBWNodW5rGAIgASgM",
            "SABCBgoEcGFydCJWCglCdW5kbGVSZWYSDgoGZGlnZXN0GAEgASgJEg0KBWFs",
            "aWFzGAIgASgJEhQKDHN0b3JlZF9ieXRlcxgDIAEoBBIUCgxkZWR1cGxpY2F0",
            "ZWQYBCABKAgiIgoTRGVsZXRlQnVuZGxlUmVxdWVzdBILCgNyZWYYASABKAki",
            "JwoURGVsZXRlQnVuZGxlUmVzcG9uc2USDwoHZXhpc3RlZBgBIAEoCCIUChJM",
            "aXN0QnVuZGxlc1JlcXVlc3QipQEKCkJ1bmRsZUluZm8SDgoGZGlnZXN0GAEg",
            "ASgJEg0KBWFsaWFzGAIgASgJEi4KCGxhbmd1YWdlGAMgASgOMhwuY29yZWZs",
            "dXgucnVubmVyLnYxLkxhbmd1YWdlEhQKDHN0b3JlZF9ieXRlcxgEIAEoBBIX",
            "Cg9jcmVhdGVkX3VuaXhfbXMYBSABKAQSGQoRbGFzdF91c2VkX3VuaXhfbXMY",
            "BiABKAQiRgoTTGlzdEJ1bmRsZXNSZXNwb25zZRIvCgdidW5kbGVzGAEgAygL",
            "Mh4uY29yZWZsdXgucnVubmVyLnYxLkJ1bmRsZUluZm8q2wEKDklzb2xhdGlv",
            "bkxldmVsEh8KG0lTT0xBVElPTl9MRVZFTF9VTlNQRUNJRklFRBAAEhgKFElT",
            "T0xBVElPTl9MRVZFTF9OT05FEAESJgoiSVNPTEFUSU9OX0xFVkVMX1JFU1RS",
            "SUNURURfUFJPQ0VTUxACEiEKHUlTT0xBVElPTl9MRVZFTF9PU19OQU1FU1BB",
            "Q0VTEAMSJQohSVNPTEFUSU9OX0xFVkVMX1VTRVJfU1BBQ0VfS0VSTkVMEAQS",
            "HAoYSVNPTEFUSU9OX0xFVkVMX01JQ1JPX1ZNEAUqZQoITGFuZ3VhZ2USGAoU",
            "TEFOR1VBR0VfVU5TUEVDSUZJRUQQABITCg9MQU5HVUFHRV9QWVRIT04QARIX",
            "ChNMQU5HVUFHRV9KQVZBU0NSSVBUEAISEQoNTEFOR1VBR0VfQkFTSBADKkcK",
            "DUFyY2hpdmVGb3JtYXQSHgoaQVJDSElWRV9GT1JNQVRfVU5TUEVDSUZJRUQQ",
            "ABIWChJBUkNISVZFX0ZPUk1BVF9aSVAQASraAQoMRmluaXNoUmVhc29uEh0K",
            "GUZJTklTSF9SRUFTT05fVU5TUEVDSUZJRUQQABINCglDT01QTEVURUQQARIQ",
            "CgxXQUxMX1RJTUVPVVQQAhIPCgtDUFVfVElNRU9VVBADEhAKDE1FTU9SWV9M",
            "SU1JVBAEEhAKDE9VVFBVVF9MSU1JVBAFEg0KCVBJRF9MSU1JVBAGEg0KCUNB",
            "TkNFTExFRBAHEhMKD1NBTkRCT1hfRkFJTFVSRRAIEgwKCFJFSkVDVEVEEAkS",
            "FAoQQlVORExFX05PVF9GT1VORBAKMtIFCgZSdW5uZXISXwoPR2V0Q2FwYWJp",
            "bGl0aWVzEiouY29yZWZsdXgucnVubmVyLnYxLkdldENhcGFiaWxpdGllc1Jl",
            "cXVlc3QaIC5jb3JlZmx1eC5ydW5uZXIudjEuQ2FwYWJpbGl0aWVzElEKB0V4",
            "ZWN1dGUSIi5jb3JlZmx1eC5ydW5uZXIudjEuRXhlY3V0ZVJlcXVlc3QaIC5j",
            "b3JlZmx1eC5ydW5uZXIudjEuRXhlY3V0ZUV2ZW50MAESTwoGQ2FuY2VsEiEu",
            "Y29yZWZsdXgucnVubmVyLnYxLkNhbmNlbFJlcXVlc3QaIi5jb3JlZmx1eC5y",
            "dW5uZXIudjEuQ2FuY2VsUmVzcG9uc2USTwoGSGVhbHRoEiEuY29yZWZsdXgu",
            "cnVubmVyLnYxLkhlYWx0aFJlcXVlc3QaIi5jb3JlZmx1eC5ydW5uZXIudjEu",
            "SGVhbHRoUmVzcG9uc2USVQoIU2h1dGRvd24SIy5jb3JlZmx1eC5ydW5uZXIu",
            "djEuU2h1dGRvd25SZXF1ZXN0GiQuY29yZWZsdXgucnVubmVyLnYxLlNodXRk",
            "b3duUmVzcG9uc2USWAoMVXBsb2FkQnVuZGxlEicuY29yZWZsdXgucnVubmVy",
            "LnYxLlVwbG9hZEJ1bmRsZVJlcXVlc3QaHS5jb3JlZmx1eC5ydW5uZXIudjEu",
            "QnVuZGxlUmVmKAESYQoMRGVsZXRlQnVuZGxlEicuY29yZWZsdXgucnVubmVy",
            "LnYxLkRlbGV0ZUJ1bmRsZVJlcXVlc3QaKC5jb3JlZmx1eC5ydW5uZXIudjEu",
            "RGVsZXRlQnVuZGxlUmVzcG9uc2USXgoLTGlzdEJ1bmRsZXMSJi5jb3JlZmx1",
            "eC5ydW5uZXIudjEuTGlzdEJ1bmRsZXNSZXF1ZXN0GicuY29yZWZsdXgucnVu",
            "bmVyLnYxLkxpc3RCdW5kbGVzUmVzcG9uc2ViBnByb3RvMw=="));
      // The empty FileDescriptor array means this descriptor is built with no dependencies on
      // other descriptor files. The first GeneratedClrTypeInfo lists the four top-level enums,
      // then null for extensions, then one entry per message. These entries are matched to the
      // serialized message and enum definitions by position, not by name, so their order must
      // match the byte data. Each property-name string is bound to a C# property by reflection, so
      // renaming a property without changing its string here breaks field access.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Calrorel.Runner.V1.IsolationLevel), typeof(global::Calrorel.Runner.V1.Language), typeof(global::Calrorel.Runner.V1.ArchiveFormat), typeof(global::Calrorel.Runner.V1.FinishReason), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.GetCapabilitiesRequest), global::Calrorel.Runner.V1.GetCapabilitiesRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.RuntimeInfo), global::Calrorel.Runner.V1.RuntimeInfo.Parser, new[]{ "Language", "Versions", "Tier1ManifestDigest", "Tier1Packages" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.Capabilities), global::Calrorel.Runner.V1.Capabilities.Parser, new[]{ "ProtocolVersion", "RunnerVersion", "Backend", "IsolationLevel", "MaxConcurrency", "MaxQueueDepth", "LimitCeilings", "Runtimes", "NetworkEgressSupported", "MaxRequestBytes", "CodeCacheSupported", "MaxBundleBytes", "MaxBundleUncompressedBytes", "ArchiveFormats" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.ResourceLimits), global::Calrorel.Runner.V1.ResourceLimits.Parser, new[]{ "WallTimeMs", "CpuTimeMs", "MemoryBytes", "MaxPids", "MaxOutputBytes", "ScratchDiskBytes", "MaxArtifactBytes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.NetworkPolicy), global::Calrorel.Runner.V1.NetworkPolicy.Parser, new[]{ "Mode", "AllowedHosts" }, null, new[]{ typeof(global::Calrorel.Runner.V1.NetworkPolicy.Types.Mode) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.InputFile), global::Calrorel.Runner.V1.InputFile.Parser, new[]{ "Path", "Content", "Mode" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.ExecuteRequest), global::Calrorel.Runner.V1.ExecuteRequest.Parser, new[]{ "ExecutionId", "Language", "InlineCode", "EntryFile", "Archive", "Bundle", "Args", "Env", "Stdin", "Files", "Limits", "Network", "RuntimeVersion", "CollectArtifacts" }, new[]{ "Source" }, null, null, new pbr::GeneratedClrTypeInfo[] { null, }),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.Usage), global::Calrorel.Runner.V1.Usage.Parser, new[]{ "WallTimeMs", "CpuTimeMs", "PeakMemoryBytes", "OutputBytes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.Started), global::Calrorel.Runner.V1.Started.Parser, new[]{ "WorkerId", "IsolationLevel", "EffectiveLimits", "QueueTimeMs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.OutputChunk), global::Calrorel.Runner.V1.OutputChunk.Parser, new[]{ "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.Artifact), global::Calrorel.Runner.V1.Artifact.Parser, new[]{ "Path", "Offset", "Data", "Eof" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.Finished), global::Calrorel.Runner.V1.Finished.Parser, new[]{ "Reason", "ExitCode", "Usage", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.ExecuteEvent), global::Calrorel.Runner.V1.ExecuteEvent.Parser, new[]{ "TimestampMs", "Started", "Stdout", "Stderr", "Usage", "Artifact", "Finished" }, new[]{ "Event" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.CancelRequest), global::Calrorel.Runner.V1.CancelRequest.Parser, new[]{ "ExecutionId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.CancelResponse), global::Calrorel.Runner.V1.CancelResponse.Parser, new[]{ "State" }, null, new[]{ typeof(global::Calrorel.Runner.V1.CancelResponse.Types.State) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.HealthRequest), global::Calrorel.Runner.V1.HealthRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.HealthResponse), global::Calrorel.Runner.V1.HealthResponse.Parser, new[]{ "Status", "WarmWorkers", "BusyWorkers", "QueueDepth", "Detail" }, null, new[]{ typeof(global::Calrorel.Runner.V1.HealthResponse.Types.Status) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.ShutdownRequest), global::Calrorel.Runner.V1.ShutdownRequest.Parser, new[]{ "GracePeriodS" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.ShutdownResponse), global::Calrorel.Runner.V1.ShutdownResponse.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.InlineArchive), global::Calrorel.Runner.V1.InlineArchive.Parser, new[]{ "Content", "Format", "EntryPoint" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.BundleExec), global::Calrorel.Runner.V1.BundleExec.Parser, new[]{ "Ref", "EntryPoint" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.BundleMetadata), global::Calrorel.Runner.V1.BundleMetadata.Parser, new[]{ "Language", "Format", "DefaultEntryPoint", "Alias", "TotalBytes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.UploadBundleRequest), global::Calrorel.Runner.V1.UploadBundleRequest.Parser, new[]{ "Metadata", "Chunk" }, new[]{ "Part" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.BundleRef), global::Calrorel.Runner.V1.BundleRef.Parser, new[]{ "Digest", "Alias", "StoredBytes", "Deduplicated" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.DeleteBundleRequest), global::Calrorel.Runner.V1.DeleteBundleRequest.Parser, new[]{ "Ref" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.DeleteBundleResponse), global::Calrorel.Runner.V1.DeleteBundleResponse.Parser, new[]{ "Existed" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.ListBundlesRequest), global::Calrorel.Runner.V1.ListBundlesRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.BundleInfo), global::Calrorel.Runner.V1.BundleInfo.Parser, new[]{ "Digest", "Alias", "Language", "StoredBytes", "CreatedUnixMs", "LastUsedUnixMs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Calrorel.Runner.V1.ListBundlesResponse), global::Calrorel.Runner.V1.ListBundlesResponse.Parser, new[]{ "Bundles" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
