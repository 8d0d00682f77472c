/*
 * Keeps a short list of recently connected devices in a versioned JSON file of at most eight
 * entries. Reads validate the whole file strictly. Malformed, oversized or unknown-version content
 * becomes an IOException and the file is left as it is, while a missing file or folder reads as an
 * empty list. Each change goes through UpdateAsync, which takes an exclusive handle on a sibling
 * ".lock" file, rereads the current file, applies the change, keeps the newest eight and writes
 * them through a temporary file that is then moved over the target. On non-Windows systems the
 * folder and files are created readable only by the owner.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Scanner.Application.Features.Device;
using Scanner.Application.Shared;
using Scanner.Domain.Device;

namespace Scanner.Infrastructure.Persistence;

public sealed class JsonLiveDeviceRecentStore : ILiveDeviceRecentStore
{
    private const int CurrentVersion = 1;
    /// <summary>
    /// Capacity limits both what is written and what a read accepts, so a file holding nine devices
    /// is rejected as damaged rather than trimmed.
    /// </summary>
    private const int Capacity = 8;
    private const int MaxFileBytes = 128 * 1024;
    private const int MaxFieldLength = 512;
    private const int LockAttempts = 20;
    /// <summary>
    /// Unknown JSON properties, nulls where the type forbids them and missing constructor values
    /// all make deserialization throw, which ReadAsync reports as a damaged file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    private readonly string? _filePath;

    public JsonLiveDeviceRecentStore(string? filePath)
    {
        // A null or empty path is stored as null so construction still succeeds; every later load
        // or change then fails through FilePath with an IOException.
        _filePath = string.IsNullOrEmpty(filePath) ? null : Path.GetFullPath(filePath);
    }

    public async Task<IReadOnlyList<RecentDevice>> LoadAsync(CancellationToken cancellationToken)
    {
        return (await ReadAsync(FilePath, cancellationToken).ConfigureAwait(false))
            .Select(static record => record.ToRecentDevice())
            .ToArray();
    }

    public Task UpsertAsync(RecentDevice recent, CancellationToken cancellationToken)
    {
        var record = RecentRecord.FromRecentDevice(recent);
        // IsValid is the same check ReadAsync applies, so a record that a later read would refuse
        // as invalid is never written.
        if (!IsValid(record))
        {
            throw new IOException(WorkspaceText.Get("最近设备记录格式无效，无法保存。"));
        }

        return UpdateAsync(records =>
        {
            var index = records.FindIndex(existing => existing.Id == record.Id);
            if (index < 0)
            {
                records.Add(record);
                return true;
            }

            var existing = records[index];
            // An older timestamp never replaces a newer stored entry, so late or out-of-order
            // saves cannot roll a device back; an equal timestamp still goes on to the update.
            if (existing.LastConnectedAt > record.LastConnectedAt)
            {
                return false;
            }

            // The stored entry is handed to PreserveRecordedModel, and the replacement is built
            // from that merged result rather than from record.
            var candidate = RecentRecord.FromRecentDevice(recent.PreserveRecordedModel(existing.ToRecentDevice()));
            // Record equality compares every field, so an unchanged entry returns false and
            // UpdateAsync skips the write.
            if (candidate == existing)
            {
                return false;
            }

            records[index] = candidate;
            return true;
        }, cancellationToken);
    }

    public Task RemoveAsync(IReadOnlyList<RecentDevice> recentDevices, CancellationToken cancellationToken)
    {
        if (recentDevices.Count == 0)
        {
            return Task.CompletedTask;
        }

        // An entry is removed only when its id matches and its stored timestamp is not newer than
        // the caller's, so a device reconnected after the caller's snapshot stays; the lambda
        // returns true only if something was removed.
        return UpdateAsync(records => records.RemoveAll(record => recentDevices.Any(recent =>
            record.Id == recent.Device.Id && record.LastConnectedAt <= recent.LastConnectedAt)) > 0,
            cancellationToken);
    }

    private string FilePath => _filePath
        ?? throw new IOException(WorkspaceText.Get("无法找到当前用户的应用数据目录。"));

    /// <summary>
    /// change edits the list in place and returns whether it changed anything; on false nothing is
    /// written. The lock handle is disposed at method exit, so it is held across the read, the
    /// change and the write.
    /// </summary>
    private async Task UpdateAsync(Func<List<RecentRecord>, bool> change, CancellationToken cancellationToken)
    {
        var path = FilePath;
        await using var writeLock = await OpenWriteLockAsync(path, cancellationToken).ConfigureAwait(false);
        var records = await ReadAsync(path, cancellationToken).ConfigureAwait(false);
        if (!change(records))
        {
            return;
        }

        // Newest first, ties broken by ordinal id, then the first eight kept. For example, nine
        // entries after an add means the one with the oldest LastConnectedAt is dropped.
        var retained = records.OrderByDescending(static record => record.LastConnectedAt)
            .ThenBy(static record => record.Id, StringComparer.Ordinal)
            .Take(Capacity)
            .ToArray();
        await WriteAsync(path, retained, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<List<RecentRecord>> ReadAsync(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // The sharing flags let this read open the file even while another handle has it open,
            // and still allow the writer's move to replace it.
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 4096, useAsync: true);
            // The size is checked before parsing, so a file over 128 KiB is reported as damaged
            // without being deserialized.
            if (stream.Length > MaxFileBytes)
            {
                throw new JsonException();
            }

            var document = await JsonSerializer.DeserializeAsync<RecentFile>(stream, JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            // The duplicate check compares distinct ordinal ids with the array length: two entries
            // with id "a" give one distinct id against a length of two, and the file is rejected.
            if (document is null || document.Version != CurrentVersion || document.Devices is null
                || document.Devices.Length > Capacity || !document.Devices.All(IsValid)
                || document.Devices.Select(static device => device.Id).Distinct(StringComparer.Ordinal).Count()
                    != document.Devices.Length)
            {
                throw new JsonException();
            }

            return [.. document.Devices];
        }
        catch (FileNotFoundException)
        {
            return [];
        }
        catch (DirectoryNotFoundException)
        {
            return [];
        }
        catch (JsonException exception)
        {
            // This catch comes before the general IOException one, so damaged content gets its own
            // message, with the JsonException as the inner exception.
            throw new IOException(WorkspaceText.Get("最近设备记录损坏或版本无法识别，原文件已保留。"), exception);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new IOException(WorkspaceText.Get("无法读取最近设备记录，请检查本地存储权限。"), exception);
        }
    }

    private static async Task<FileStream> OpenWriteLockAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            CreatePrivateDirectory(Path.GetDirectoryName(path)!);

            // Up to 20 attempts with 50 ms between them, roughly one second of waiting. On the
            // 20th attempt the filter no longer matches, so that IOException reaches the outer
            // catch and is wrapped.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    // FileShare.None on the lock file is what keeps two updates, in this process
                    // or another, from interleaving their read, change and write.
                    return OpenPrivateWriteFile(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite);
                }
                catch (IOException) when (attempt < LockAttempts)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(50), cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new IOException(
                WorkspaceText.Get("无法锁定最近设备记录，请检查本地存储权限或重试。"), exception);
        }
    }

    private static async Task WriteAsync(string path, RecentRecord[] records, CancellationToken cancellationToken)
    {
        // The temporary file sits beside the target under a unique name, so concurrent writers
        // never collide and the move stays within one folder.
        var temporaryPath = path + $".{Guid.NewGuid():N}.tmp";
        var created = false;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            await using (var stream = OpenPrivateWriteFile(temporaryPath, FileMode.CreateNew, FileAccess.Write))
            {
                // created is set only once the open succeeds, so the finally block never deletes a
                // file that this call did not create.
                created = true;
                await JsonSerializer.SerializeAsync(stream, new RecentFile(CurrentVersion, records),
                    JsonOptions, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // FlushAsync empties the stream's buffer, and Flush(true) then asks the operating
                // system to commit the bytes to disk before the file is renamed over the target.
                stream.Flush(flushToDisk: true);
            }

            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporaryPath, path, overwrite: true);
            // After a successful move the temporary name no longer exists, so clearing the flag
            // stops the finally block from trying to delete it.
            created = false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new IOException(WorkspaceText.Get("无法保存最近设备记录，请检查本地存储权限和可用空间。"), exception);
        }
        finally
        {
            if (created)
            {
                // Cleanup also runs after cancellation or serialization errors; delete failures
                // are swallowed so the original exception is the one that propagates.
                try { File.Delete(temporaryPath); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// On Unix a new data folder is created accessible only to the current user.
    /// </summary>
    internal static void CreatePrivateDirectory(string directory)
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directory);
        }
        else
        {
            Directory.CreateDirectory(directory,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    internal static FileStream OpenPrivateWriteFile(string path, FileMode mode, FileAccess access)
    {
        var options = new FileStreamOptions
        {
            Mode = mode,
            Access = access,
            Share = FileShare.None,
            Options = FileOptions.Asynchronous
        };
        if (!OperatingSystem.IsWindows())
        {
            // UnixCreateMode takes effect only when the call creates the file, giving it owner
            // read and write permissions only; an existing file keeps its permissions.
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        return new FileStream(path, options);
    }

    /// <summary>
    /// Model may be empty or whitespace but not null, DeviceNumber must be null or positive, and
    /// ModelSource must be one of three named values, which rejects out-of-range numbers read from
    /// JSON.
    /// </summary>
    private static bool IsValid(RecentRecord? record) => record is not null
        && record.Id is { Length: <= MaxFieldLength } id
        && !string.IsNullOrWhiteSpace(id)
        && record.DisplayName is { Length: <= MaxFieldLength } displayName
        && !string.IsNullOrWhiteSpace(displayName)
        && record.Model is { Length: <= MaxFieldLength }
        && record.Transport is { Length: <= MaxFieldLength } transport
        && !string.IsNullOrWhiteSpace(transport)
        && record.DeviceNumber is null or > 0
        && record.LastConnectedAt != default
        && record.ModelSource is DeviceModelSource.Unknown or DeviceModelSource.Automatic
            or DeviceModelSource.Manual;

    private sealed record RecentFile(int Version, RecentRecord[]? Devices);

    /// <summary>
    /// Because ModelSource is skipped when it equals its default, Unknown is left out of the file
    /// and restored from the parameter default on read.
    /// </summary>
    private sealed record RecentRecord(
        string? Id,
        string? DisplayName,
        string? Model,
        string? Transport,
        DateTimeOffset LastConnectedAt,
        int? DeviceNumber = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        DeviceModelSource ModelSource = DeviceModelSource.Unknown)
    {
        public static RecentRecord FromRecentDevice(RecentDevice recent)
        {
            var device = recent.Device;
            return new RecentRecord(device.Id, device.DisplayName, device.Model, device.Transport, recent.LastConnectedAt,
                device.DeviceNumber, device.ModelSource);
        }

        /// <summary>
        /// Only validated records reach this conversion, so Id, DisplayName, Model and Transport
        /// are known to be non-null here; restored entries are always marked as not previews.
        /// </summary>
        public RecentDevice ToRecentDevice() => new(new DiscoveredDevice(Id!, DisplayName!, Model!,
            Transport!, null)
        {
            IsPreview = false,
            DeviceNumber = DeviceNumber,
            ModelSource = ModelSource
        }, LastConnectedAt);
    }
}
