/*
 * Checks that a publisher id saved through IPublisherConfigStore lands in the per-user override
 * JSON. The saved value is then read back both as raw configuration and through
 * IOptions<LorvedexOptions>. The test points XDG_DATA_HOME at a temp folder, so it runs in a
 * non-parallel collection and restores the previous value afterwards.
 */
using GalteNo.Common.Configuration;
using GalteNo.Infrastructure.DependencyInjection;
using GalteNo.Infrastructure.PublisherConfig;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace GalteNo.Tests.Infrastructure;

/// <summary>
/// Runs alone: the test points the per-user data folder (an environment variable, process-wide)
/// at a temp folder.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class UserDataFolderCollection
{
    /// <summary>
    /// The shared name that ties the collection definition to the test class.
    /// </summary>
    public const string Name = "UserDataFolder";
}

[Collection(UserDataFolderCollection.Name)]
public sealed class PublisherConfigStoreTests
{
    [Fact]
    public async Task SavedPublisherId_IsReadBackFromTheOverrideFile()
    {
        // On Linux LocalApplicationData is $XDG_DATA_HOME.
        var home = Directory.CreateTempSubdirectory("galteno-userdata-");
        // Kept so finally can put it back; a null previous value removes the variable again.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home.FullName);
        try
        {
            var store = new ServiceCollection()
                .AddInfrastructureModule(new ConfigurationBuilder().Build())
                .BuildServiceProvider()
                .GetRequiredService<IPublisherConfigStore>();

            // Saving twice checks that the second value replaces the first: only 1234 may be read
            // back.
            await store.SavePublisherIdAsync(5);
            await store.SavePublisherIdAsync(1234);

            // Confirms the override file sits under the redirected folder, not the real user data.
            Assert.StartsWith(home.FullName, PublisherConfigPaths.OverrideFilePath);
            var config = new ConfigurationBuilder().AddJsonFile(PublisherConfigPaths.OverrideFilePath).Build();
            Assert.Equal("1234", config["Lorvedex:PublisherId"]);
            // A second provider, built on the file just read, shows the module binds
            // Lorvedex:PublisherId into LorvedexOptions.
            var options = new ServiceCollection().AddInfrastructureModule(config).BuildServiceProvider()
                .GetRequiredService<IOptions<LorvedexOptions>>();
            Assert.Equal(1234, options.Value.PublisherId);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            home.Delete(recursive: true);
        }
    }
}
