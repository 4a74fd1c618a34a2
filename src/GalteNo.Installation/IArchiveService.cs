/*
 * Archive operations over a list of parts: validating the parts, checking archive integrity, and
 * extracting into a destination directory with a string result.
 */
using GalteNo.Common.Results;

namespace GalteNo.Installation;

public interface IArchiveService
{
    Task<Result> ValidatePartsAsync(
        IReadOnlyList<ArchivePart> parts,
        CancellationToken cancellationToken = default);

    Task<Result> ValidateArchiveIntegrityAsync(
        IReadOnlyList<ArchivePart> parts,
        CancellationToken cancellationToken = default);

    Task<Result<string>> ExtractAsync(
        IReadOnlyList<ArchivePart> parts,
        string destinationDirectory,
        CancellationToken cancellationToken = default);
}
