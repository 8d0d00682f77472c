namespace ScannerSDK.Internal;

/// <summary>Source, SDK, and native-asset identity embedded in a release artifact.</summary>
internal sealed record BuildManifest(string SourceRevision, bool? Dirty, string SdkVersion, string ManagedSha256, string NativeSha256);
