using System.Reflection;
using System.Reflection.Emit;
using GalteNo.Installation.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNo.Tests.Installation;

/// <summary>The installation services as the launcher wires them.</summary>
internal static class InstallationServices
{
    public static ServiceProvider Build() =>
        new ServiceCollection()
            .AddLogging()
            .AddInstallationModule(new ConfigurationBuilder().Build())
            .BuildServiceProvider();
}

/// <summary>A temp folder removed with everything in it on dispose.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("galteno-install-").FullName;

    /// <summary>Writes a file at a relative path, creating its folders; returns the full path.</summary>
    public string Write(string relativePath, byte[]? content = null)
    {
        var full = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, content ?? [0x4D, 0x5A]);
        return full;
    }

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>Reports on the calling thread, unlike Progress&lt;T&gt;.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

internal static class CraftedFiles
{
    /// <summary>
    /// Writes a small PE whose version info carries the comment Inno Setup puts in its installers
    /// and uninstallers. On Linux FileVersionInfo reads it from the assembly's attributes.
    /// </summary>
    public static string WriteInnoSetupExecutable(string path)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        var builder = new PersistedAssemblyBuilder(new AssemblyName(System.IO.Path.GetFileNameWithoutExtension(path)), typeof(object).Assembly);
        builder.SetCustomAttribute(new CustomAttributeBuilder(
            typeof(AssemblyDescriptionAttribute).GetConstructor([typeof(string)])!,
            ["This installation was built with Inno Setup."]));
        builder.DefineDynamicModule("setup");
        builder.Save(path);
        return path;
    }
}
