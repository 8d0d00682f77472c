/*
 * Gathers evidence of which build is running, to decide whether the running SDK can be tied to a
 * known build. Capture reads an optional JSON manifest from the path in NSDK_VALIDATION_MANIFEST.
 * It hashes the managed assembly and the loaded native library with SHA-256, then passes these
 * values, the embedded revision and NSDK_COMMIT to Evaluate. Evaluate turns each mismatch or
 * missing value into an issue text. Provenance counts as complete only when no issue was recorded,
 * either in Evaluate or during collection.
 */
using System.Linq;
using System.Collections.Concurrent;
using ScannerSDK.Internal;
using System.Security.Cryptography;
using System.Text.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Threading.Channels;
using System.Runtime.CompilerServices;
using System.IO.Ports;
using HidSharp;
using Microsoft.Win32;

namespace ScannerSDK.Internal;

internal sealed record BuildEvidence(
    string SdkCommit,
    string ExpectedCommit,
    string SourceRevision,
    bool? Dirty,
    string SdkVersion,
    string ManagedSha256,
    string NativeSha256,
    string ProcessArchitecture,
    string OperatingSystem,
    DateTimeOffset CapturedAt,
    bool ProvenanceComplete,
    IReadOnlyList<string> Issues)
{
    /// <summary>
    /// Takes the text after the first '+' in the informational version, so "1.2.3+abc" gives "abc".
    /// If there is no attribute or no '+', it gives an empty string.
    /// </summary>
    internal static string EmbeddedRevision()
    {
        string? value = typeof(ScannerSdk).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        int marker = value?.IndexOf('+') ?? -1;
        return marker < 0 ? string.Empty : value![(marker + 1)..];
    }

    internal static BuildEvidence Capture(string sdkVersion)
    {
        var issues = new List<string>();
        BuildManifest? manifest = null;
        // If the variable is unset or blank, no manifest is read, and Evaluate later reports
        // "build manifest missing".
        string? manifestPath = Environment.GetEnvironmentVariable("NSDK_VALIDATION_MANIFEST");
        if (!string.IsNullOrWhiteSpace(manifestPath))
        {
            try
            {
                manifest = JsonSerializer.Deserialize<BuildManifest>(
                    File.ReadAllText(manifestPath),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
            {
                issues.Add("manifest unreadable: " + error.GetType().Name);
            }
        }

        string managedHash = HashFile(typeof(ScannerSdk).Assembly.Location);
        string nativeHash = string.Empty;
        try
        {
            using Process process = Process.GetCurrentProcess();
            // Finds the first loaded module whose file name matches the native library name,
            // ignoring case. If none is loaded, HashFile gets null and returns an empty string.
            nativeHash = HashFile(process.Modules.Cast<ProcessModule>()
                .FirstOrDefault(module => string.Equals(
                    Path.GetFileName(module.FileName),
                    NativeMethods.NativeLibraryFileName,
                    StringComparison.OrdinalIgnoreCase))
                ?.FileName);
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
        {
            issues.Add("native module inspection unavailable: " + error.GetType().Name);
        }

        BuildEvidence evaluated = Evaluate(EmbeddedRevision(),
            Environment.GetEnvironmentVariable("NSDK_COMMIT") ?? string.Empty,
            sdkVersion, managedHash, nativeHash, manifest);
        // Problems found during collection go after Evaluate's issues and force ProvenanceComplete
        // to false, even if Evaluate found nothing.
        return issues.Count == 0 ? evaluated : evaluated with
        {
            ProvenanceComplete = false,
            Issues = evaluated.Issues.Concat(issues).ToArray()
        };
    }

    /// <summary>
    /// Pure check over supplied values, apart from reading runtime and clock info. Every failed
    /// rule adds one issue, and the result is complete only if the list stays empty.
    /// </summary>
    internal static BuildEvidence Evaluate(string actual, string expected, string version,
        string managedHash, string nativeHash, BuildManifest? manifest)
    {
        var issues = new List<string>();
        if (!Regex.IsMatch(actual, "^[0-9a-fA-F]{40}$"))
        {
            issues.Add("missing or non-final embedded SDK revision");
        }

        // An empty expected commit skips this comparison entirely.
        if (!string.IsNullOrEmpty(expected) &&
            !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
        {
            issues.Add("expected revision differs from embedded SDK revision");
        }

        if (manifest is null)
        {
            issues.Add("build manifest missing");
        }
        else
        {
            if (!string.Equals(manifest.SourceRevision, actual, StringComparison.OrdinalIgnoreCase))
            {
                issues.Add("source revision differs from embedded SDK revision");
            }

            // Both true and null (field missing from the JSON) count as not clean.
            if (manifest.Dirty != false)
            {
                issues.Add("working tree dirty or unknown; development evidence only");
            }

            if (manifest.SdkVersion != version)
            {
                issues.Add("manifest SDK version mismatch");
            }

            // Convert.ToHexString produces uppercase, so the case-insensitive comparison lets the
            // manifest hold lowercase hashes. Two empty strings compare equal here, but the format
            // checks below still flag an empty hash.
            if (!string.Equals(manifest.ManagedSha256, managedHash, StringComparison.OrdinalIgnoreCase))
            {
                issues.Add("managed binary hash mismatch");
            }

            if (!string.Equals(manifest.NativeSha256, nativeHash, StringComparison.OrdinalIgnoreCase))
            {
                issues.Add("native binary hash mismatch");
            }
        }

        // A valid hash is exactly 64 hex characters, so the empty string returned by HashFile on
        // failure is reported here.
        if (!Regex.IsMatch(managedHash, "^[0-9a-fA-F]{64}$"))
        {
            issues.Add("managed binary hash unavailable");
        }

        if (!Regex.IsMatch(nativeHash, "^[0-9a-fA-F]{64}$"))
        {
            issues.Add("loaded native binary hash unavailable");
        }

        // SourceRevision falls back to an empty string and Dirty to null when there is no
        // manifest.
        return new BuildEvidence(actual, expected, manifest?.SourceRevision ?? string.Empty,
            manifest?.Dirty, version, managedHash, nativeHash,
            RuntimeInformation.ProcessArchitecture.ToString(),
            RuntimeInformation.OSDescription, DateTimeOffset.UtcNow, issues.Count == 0, issues);
    }

    private static string HashFile(string? path)
    {
        // An empty result means "unavailable", both for a missing path and for read failures
        // caught below.
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        try
        {
            using FileStream stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }
}
