/*
 * Opens multi-volume archives with SharpCompress, checks them and extracts them.
 * ValidatePartsAsync checks only that each part file is present and non-empty.
 * ValidateArchiveIntegrityAsync runs that check first, then decompresses every entry and throws
 * the bytes away. ExtractAsync writes each entry under the destination folder. Both reading paths
 * pass each entry name through ValidateEntryPath before touching its data. Cancellation propagates
 * as an exception; any other exception becomes a failed Result with its own error code.
 */
using Microsoft.Extensions.Logging;
using GalteNo.Common.Results;
using SharpCompress.Archives;

namespace GalteNo.Installation;

/// <summary>
/// <see cref="IArchiveService"/> backed by SharpCompress. Failures come back as a <see cref="Result"/>; only cancellation is rethrown.
/// The file handles are released by the time a call returns.
/// </summary>
internal sealed class SharpCompressArchiveService : IArchiveService
{
    private readonly ILogger<SharpCompressArchiveService> _logger;

    public SharpCompressArchiveService(ILogger<SharpCompressArchiveService> logger) => _logger = logger;

    /// <summary>
    /// Runs synchronously and ignores the token; the Task is already completed when returned.
    /// </summary>
    public Task<Result> ValidatePartsAsync(IReadOnlyList<ArchivePart> parts, CancellationToken cancellationToken = default)
    {
        if (parts.Count == 0)
        {
            return Task.FromResult(Result.Failure(new Error("Archive.NoParts", "هیچ پارتی برای این باکس یافت نشد.")));
        }

        // Every missing or empty part file is collected so all of them can be named, not just the first one.
        List<string> missingTitles = new();
        foreach (ArchivePart part in parts)
        {
            FileInfo file = new(part.FilePath);
            // A zero-length file counts as missing, the same as one that does not exist.
            if (!file.Exists || file.Length == 0)
            {
                missingTitles.Add(part.PartTitle);
            }
        }

        if (missingTitles.Count > 0)
        {
            // One missing part gets a single-title message; several are joined, so titles "A" and
            // "B" become "A، B".
            string message = missingTitles.Count == 1
                ? missingTitles[0] + " فایل بازی پیدا نشد."
                : "این پارت\u200Cها پیدا نشدند: " + string.Join("، ", missingTitles);
            return Task.FromResult(Result.Failure(new Error("Archive.MissingPart", message)));
        }

        return Task.FromResult(Result.Success());
    }

    public async Task<Result> ValidateArchiveIntegrityAsync(IReadOnlyList<ArchivePart> parts, CancellationToken cancellationToken = default)
    {
        // Running this first guarantees at least one part, so indexing parts[0] below cannot fail.
        Result assembly = await ValidatePartsAsync(parts, cancellationToken).ConfigureAwait(false);
        if (assembly.IsFailure)
        {
            return assembly;
        }

        string archiveName = Path.GetFileName(parts[0].FilePath);
        // Nothing is written here, so entry names are checked as if extracted beside the first
        // volume. GetDirectoryName returns null for a root path, and the file path itself is then
        // used.
        string traversalAnchor = Path.GetFullPath(Path.GetDirectoryName(parts[0].FilePath) ?? parts[0].FilePath);

        try
        {
            List<FileInfo> volumes = parts.Select(p => new FileInfo(p.FilePath)).ToList();

            // Same one-pass reading as extraction, but the decompressed bytes are discarded instead of written.
            using IArchive archive = ArchiveFactory.OpenArchive(volumes);
            // Corrupt or truncated volumes surface as exceptions while entries are decompressed,
            // and the general catch below handles them.
            foreach (IArchiveEntry entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (entry.IsDirectory)
                {
                    continue;
                }

                // A null or empty key is rejected inside ValidateEntryPath, despite the
                // null-forgiving operator.
                Result guard = ValidateEntryPath(traversalAnchor, entry.Key!);
                if (guard.IsFailure)
                {
                    _logger.LogWarning("Backup Install archive path traversal attempt blocked — entry {EntryKey} in archive {ArchiveName}.", entry.Key, archiveName);
                    // The check stops at the first offending entry without reading the rest.
                    return guard;
                }

                await using Stream entryStream = await entry.OpenEntryStreamAsync(cancellationToken).ConfigureAwait(false);
                await entryStream.CopyToAsync(Stream.Null, cancellationToken).ConfigureAwait(false);
            }

            return Result.Success();
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the caller sees cancellation rather than a failed Result; this catch
            // must precede the general one.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Backup Install archive integrity check failed for {ArchiveName} ({ExceptionType}): {Message}", archiveName, ex.GetType().Name, ex.Message);
            return Result.Failure(new Error("Archive.InvalidOrIncomplete", "فایل\u200Cهای بکاپ یک آرشیو معتبر و کامل تشکیل نمی\u200Cدهند: " + ex.Message));
        }
    }

    /// <summary>
    /// Part files are not prechecked here, so a missing volume shows up as an exception and becomes
    /// Archive.ExtractionFailed.
    /// </summary>
    public async Task<Result<string>> ExtractAsync(IReadOnlyList<ArchivePart> parts, string destinationDirectory, CancellationToken cancellationToken = default)
    {
        if (parts.Count == 0)
        {
            return Result.Failure<string>(new Error("Archive.NoParts", "هیچ پارتی برای استخراج وجود ندارد."));
        }

        // The whole set of volumes is passed so SharpCompress reads the split archive as one.
        string archiveName = Path.GetFileName(parts[0].FilePath);

        try
        {
            Directory.CreateDirectory(destinationDirectory);
            // The resolved destination is both the traversal anchor and the value returned on
            // success.
            string destinationFullPath = Path.GetFullPath(destinationDirectory);

            List<FileInfo> volumes = parts.Select(p => new FileInfo(p.FilePath)).ToList();

            using IArchive archive = ArchiveFactory.OpenArchive(volumes);
            foreach (IArchiveEntry entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (entry.IsDirectory)
                {
                    continue;
                }

                // The guard runs before this entry's file is created. Files from earlier entries
                // stay on disk if a later entry fails.
                Result guard = ValidateEntryPath(destinationFullPath, entry.Key!);
                if (guard.IsFailure)
                {
                    _logger.LogWarning("Archive path traversal attempt blocked — entry {EntryKey} in archive {ArchiveName}.", entry.Key, archiveName);
                    return Result.Failure<string>(guard.Error);
                }

                // This matches the path the guard just resolved, so the file lands where it was
                // checked.
                string entryFullPath = Path.GetFullPath(Path.Combine(destinationFullPath, entry.Key!));

                string? entryFolder = Path.GetDirectoryName(entryFullPath);
                if (!string.IsNullOrEmpty(entryFolder))
                {
                    Directory.CreateDirectory(entryFolder);
                }

                await using Stream entryStream = await entry.OpenEntryStreamAsync(cancellationToken).ConfigureAwait(false);
                // File.Create overwrites an existing file of the same name.
                await using FileStream fileStream = File.Create(entryFullPath);
                await entryStream.CopyToAsync(fileStream, cancellationToken).ConfigureAwait(false);
            }

            return Result.Success(destinationFullPath);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected extraction failure for archive {ArchiveName} ({ExceptionType}): {Message}", archiveName, ex.GetType().Name, ex.Message);
            return Result.Failure<string>(new Error("Archive.ExtractionFailed", "استخراج آرشیو با خطا مواجه شد: " + ex.Message));
        }
    }

    /// <summary>
    /// Rejects any entry that would land outside the destination folder once its relative name is joined under it — the classic "../" / absolute-path trick baked into a
    /// crafted archive. The resolved path must still begin with the folder it has to stay inside. The check is logical path arithmetic, nothing touching the disk.
    /// </summary>
    private static Result ValidateEntryPath(string destinationFullPath, string entryKey)
    {
        if (string.IsNullOrEmpty(entryKey))
        {
            return Result.Failure(new Error("Archive.PathTraversal", "یک ورودی نامعتبر (بدون نام) در آرشیو یافت شد."));
        }

        // When the key is rooted, Path.Combine returns the key itself, so an absolute entry name
        // resolves outside and fails.
        string resolved = Path.GetFullPath(Path.Combine(destinationFullPath, entryKey));
        // The trailing separator stops a sibling folder passing. With destination C:\Games\X the
        // prefix is C:\Games\X\, so C:\Games\X2\a.txt fails, and ..\Y\a.txt resolves to
        // C:\Games\Y\a.txt and fails too.
        string prefix = destinationFullPath.EndsWith(Path.DirectorySeparatorChar) ? destinationFullPath : destinationFullPath + Path.DirectorySeparatorChar;
        // The comparison ignores case, matching how Windows paths compare.
        bool staysInside = resolved.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

        return staysInside
            ? Result.Success()
            : Result.Failure(new Error("Archive.PathTraversal", "مسیر نامعتبر در آرشیو شناسایی شد: " + entryKey));
    }
}
