using System.Text;
using GalteNo.Common.Security;
using GalteNo.Storage.DependencyInjection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNo.Tests.Storage;

/// <summary>
/// The store points at the user's local application data folder, which follows XDG_DATA_HOME off
/// Windows; these tests move it to a temp folder, so they run apart from every other test.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class StorageCollection
{
    public const string Name = "Storage";
}

/// <summary>
/// The storage module as the launcher wires it, migrated on a new, empty data folder.
/// </summary>
internal sealed class StorageHost : IAsyncDisposable
{
    private readonly string? _previousDataHome;

    private StorageHost()
    {
        Folder = Directory.CreateTempSubdirectory("galteno-storage-").FullName;
        _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);

        var services = new ServiceCollection();
        // DPAPI is Windows-only; registered first, this protector takes its place.
        services.AddSingleton<ISecretProtector, MarkerProtector>();
        services.AddStorageModule(new ConfigurationBuilder().Build());
        Services = services.BuildServiceProvider();
    }

    public string Folder { get; }

    public ServiceProvider Services { get; }

    public string DatabasePath => Path.Combine(Folder, "GalteNo", "lorvedex.db");

    public static async Task<StorageHost> StartAsync()
    {
        var host = new StorageHost();
        await host.Services.MigrateStorageAsync();
        return host;
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>A look at (or a change to) the stored rows, beside the repositories.</summary>
    public async Task<object?> SqlAsync(string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = new SqliteConnection($"Data Source={DatabasePath};Pooling=False");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }
        return await command.ExecuteScalarAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        Directory.Delete(Folder, recursive: true);
    }
}

/// <summary>
/// Stand-in for the DPAPI protector: a marker plus base64, null for anything without the marker.
/// </summary>
internal sealed class MarkerProtector : ISecretProtector
{
    private const string Marker = "test:";

    public string Protect(string plainText) => Marker + Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));

    public string? Unprotect(string? protectedText) =>
        IsProtected(protectedText) ? Encoding.UTF8.GetString(Convert.FromBase64String(protectedText![Marker.Length..])) : null;

    public bool IsProtected(string? value) => value is not null && value.StartsWith(Marker, StringComparison.Ordinal);
}
