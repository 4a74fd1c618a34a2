/*
 * Registers the download services on the container: one shared aria2 process manager and download
 * engine per container, plus an RPC client that receives its HttpClient from the HTTP client
 * factory.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GalteNo.Download.Aria2;

namespace GalteNo.Download.DependencyInjection;

/// <summary>
/// 提供下载模块的依赖注入扩展方法。
/// </summary>
public static class DownloadModule
{
    /// <summary>
    /// 向服务集合中注册下载模块所需的全部服务。
    /// </summary>
    /// <param name="services">目标服务集合。</param>
    /// <param name="configuration">当前应用配置。</param>
    /// <returns>注册完成后的服务集合。</returns>
    public static IServiceCollection AddDownloadModule(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<IAria2ProcessManager, Aria2ProcessManager>();
        // The typed-client registration makes Aria2RpcClient transient, with each instance built
        // around a factory-managed HttpClient.
        services.AddHttpClient<Aria2RpcClient>();
        services.AddSingleton<IDownloadEngine, Aria2DownloadEngine>();

        // Returning the same collection lets callers chain further registrations.
        return services;
    }
}
