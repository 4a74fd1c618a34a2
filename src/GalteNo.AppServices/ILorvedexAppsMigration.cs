namespace GalteNo.AppServices;

/// <summary>
/// Moves user data left behind at the old <c>Lorvedex Apps</c> directory into the current
/// per-user app-local directory, exactly once (the <c>lorvedex-apps-migration.done</c> stamp
/// makes every later launch a no-op). Runs from App startup.
/// </summary>
public interface ILorvedexAppsMigration
{
    /// <remarks>
    /// Every move is an overwrite-forbidding <c>File.Move</c> and the stamp is only written when
    /// none of the moves failed, so the migration retries on the next launch — a failed read is
    /// never recorded as "nothing to migrate".
    /// </remarks>
    Task RunAsync(CancellationToken cancellationToken = default);
}
